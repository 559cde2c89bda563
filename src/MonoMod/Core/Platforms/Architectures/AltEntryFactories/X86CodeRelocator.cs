/*
 * Copies the start of an x86 or x64 method to a new address so that its relative operands still
 * reach their original targets. DecodeBlock decodes whole instructions until a minimum byte count
 * is covered, and Encode rewrites that block for the new address. Encode makes three passes over
 * the decoded instructions. The first resolves branches that land inside the block. The second
 * lays out each instruction's new size and offset. The third emits the bytes, and a final jump
 * returns to the first original byte after the block.
 */
using System;

namespace MonoMod.Core.Platforms.Architectures.AltEntryFactories {
    /// <summary>
    /// An x86/x64 code relocator capable of relocating relative instructions.
    /// </summary>
    public static class X86CodeRelocator {
        /// <summary>
        /// Sizes of the emitted forms: JmpAbs64 is FF 25 with a zero displacement followed by the
        /// 8-byte target, CallAbs64 is a 6-byte indirect call plus a 2-byte short jump plus the
        /// 8-byte target, and JccAbs64 is a 2-byte short Jcc followed by a JmpAbs64.
        /// </summary>
        private const int JmpRel32Size = 5;
        private const int JmpAbs64Size = 14;
        private const int CallRel32Size = 5;
        private const int CallAbs64Size = 16;
        private const int JccRel32Size = 6;
        private const int JccAbs64Size = 16;
        /// <summary>
        /// The counter opcode, its rel8, the EB opcode and its displacement; an optional 67 prefix
        /// is counted separately.
        /// </summary>
        private const int CounterHeadSize = 4;

        /// <summary>
        /// Decodes a basic block until at least <paramref name="minLength"/> bytes have been decoded.
        /// </summary>
        /// <param name="code">The code to decode.</param>
        /// <param name="ip">The original instruction pointer.</param>
        /// <param name="is64">Whether to decode in 64-bit mode or not.</param>
        /// <param name="minLength">The minimum number of bytes to decode.</param>
        /// <param name="insns">A buffer large enough to hold the decoded instructions. The block cannot contain more than <paramref name="minLength"/> instructions.</param>
        /// <param name="blockLength">Receives the full block length in bytes.</param>
        /// <returns>The number of decoded instructions.</returns>
        public static int DecodeBlock(ReadOnlySpan<byte> code, ulong ip, bool is64, int minLength, Span<X86Instruction> insns, out int blockLength) {
            var count = 0;
            var pos = 0;

            // The last instruction may run past minLength, so blockLength can exceed it: with
            // minLength 5 and instructions of 3 and 4 bytes, two are decoded and blockLength is 7.
            // Every instruction is at least one byte, which bounds the count by minLength, and a
            // minLength of zero or less decodes nothing.
            while (pos < minLength) {
                // Passing ip + pos gives each instruction its own original address, so the Target
                // it records is absolute.
                X86InstructionDecoder.Decode(code[pos..], ip + (uint) pos, is64, out var insn);
                insn.Offset = pos;
                insns[count++] = insn;
                pos += insn.Length;
            }

            blockLength = pos;
            return count;
        }

        /// <summary>
        /// Encodes a relocated block and writes it only after it fits entirely into <paramref name="output"/>.
        /// </summary>
        /// <param name="code">The original block bytes.</param>
        /// <param name="srcIp">The original block start address.</param>
        /// <param name="insns">The decoded non-overlapping instructions.</param>
        /// <param name="blockLength">The full original block length.</param>
        /// <param name="is64">Whether the destination uses 64-bit absolute fallbacks.</param>
        /// <param name="dstIp">The relocated block start address.</param>
        /// <param name="output">The output buffer.</param>
        /// <returns>The number of bytes written.</returns>
        public static int Encode(ReadOnlySpan<byte> code, ulong srcIp, Span<X86Instruction> insns, int blockLength, bool is64, ulong dstIp, Span<byte> output) {
            // First pass: TargetIndex is -1 unless the branch lands inside the block, in which
            // case it holds the index of the instruction it lands on.
            for (var i = 0; i < insns.Length; i++) {
                ref var insn = ref insns[i];
                insn.TargetIndex = -1;

                // Plain instructions have no target, and RIP-relative operands always keep their
                // original absolute target, even one inside the block.
                if (insn.Kind is X86RelocKind.None or X86RelocKind.RipRelative) {
                    continue;
                }

                // Every emitted form carries a 32-bit displacement, so relative operands with
                // 16-bit operand size are refused here.
                if ((insn.Flags & X86InstructionFlags.OperandSize16) != 0) {
                    throw new InvalidOperationException($"Cannot relocate 16-bit relative operand at 0x{srcIp + (uint) insn.Offset:x16}");
                }

                // Unsigned subtraction makes a target below srcIp wrap to a huge value, so it
                // counts as outside the block. For example, srcIp 0x1000 with target 0x0FF0 gives
                // 0xFFFF...FFF0.
                var offset = insn.Target - srcIp;
                if (offset < (ulong) blockLength) {
                    // The target must be exactly the start of a decoded instruction, because only
                    // those get a new offset.
                    insn.TargetIndex = FindInstruction(insns, checked((int) offset));
                    if (insn.TargetIndex < 0) {
                        throw new InvalidOperationException($"Branch at 0x{srcIp + (uint) insn.Offset:x16} targets the middle of an instruction (0x{insn.Target:x16})");
                    }
                }
            }

            // Second pass: the layout is fixed before any byte is written, so forward branches
            // inside the block can use the NewOffset of later instructions.
            var bodyLength = 0;
            for (var i = 0; i < insns.Length; i++) {
                ref var insn = ref insns[i];

                insn.NewOffset = bodyLength;
                // The reach test measures from the end of the short form at this position. Targets
                // inside the block always use rel32, and in 32-bit mode rel32 wraps modulo 2^32
                // and reaches any address, so only 64-bit external branches switch to the absolute
                // form.
                insn.UseAbsolute = is64 && IsBranch(insn.Kind) && insn.TargetIndex < 0 &&
                    !FitsRel32(insn.Target, dstIp + (uint) (bodyLength + GetEncodedSize(in insn, false)));
                bodyLength += GetEncodedSize(in insn, insn.UseAbsolute);
            }

            // The closing jump resumes at the first original byte after the copied block.
            var fallthrough = srcIp + (uint) blockLength;
            var finalUseAbsolute = is64 && !FitsRel32(fallthrough, dstIp + (uint) (bodyLength + JmpRel32Size));
            var totalLength = bodyLength + (finalUseAbsolute ? JmpAbs64Size : JmpRel32Size);
            // The size check comes before the emit pass, so nothing is written to output when it
            // is too small.
            if (output.Length < totalLength) {
                throw new ArgumentException($"Output buffer is too small; {totalLength} bytes are required", nameof(output));
            }

            for (var i = 0; i < insns.Length; i++) {
                ref var insn = ref insns[i];
                var dst = output[insn.NewOffset..];
                var ip = dstIp + (uint) insn.NewOffset;
                // Targets inside the block are redirected to where that instruction now sits, and
                // all others keep their original address.
                var target = insn.TargetIndex >= 0 ? dstIp + (uint) insns[insn.TargetIndex].NewOffset : insn.Target;

                switch (insn.Kind) {
                    case X86RelocKind.None: {
                        code.Slice(insn.Offset, insn.Length).CopyTo(dst);
                        break;
                    }
                    case X86RelocKind.RipRelative or X86RelocKind.RelOperand: {
                        if ((insn.Flags & X86InstructionFlags.AddressSizePrefix) != 0 && insn.Kind == X86RelocKind.RipRelative) {
                            throw new InvalidOperationException($"Cannot relocate EIP-relative operand at 0x{srcIp + (uint) insn.Offset:x16}");
                        }

                        // The original bytes are copied, and only the 32-bit displacement at
                        // RelOffset is replaced. It is measured from the end of the whole
                        // instruction, including any immediate that follows it.
                        code.Slice(insn.Offset, insn.Length).CopyTo(dst);
                        var instructionEnd = ip + (uint) insn.Length;
                        // Relative operands are never widened, so in 64-bit mode one that cannot
                        // reach its target from the new address fails the whole encode.
                        if (is64 && !FitsRel32(target, instructionEnd)) {
                            throw new InvalidOperationException($"Relative operand at 0x{srcIp + (uint) insn.Offset:x16} cannot reach 0x{target:x16} from 0x{ip:x16}");
                        }
                        WriteInt32(dst[insn.RelOffset..], Rel32(target, instructionEnd));
                        break;
                    }
                    case X86RelocKind.Jmp: {
                        EmitJmp(dst, ip, target, insn.UseAbsolute);
                        break;
                    }
                    case X86RelocKind.Call: {
                        if (insn.UseAbsolute) {
                            // call qword ptr [rip + 2]
                            // jmp short +8
                            // dq target

                            dst[0] = 0xff;
                            dst[1] = 0x15;
                            // The displacement of 2 is counted from the end of the 6-byte call and
                            // points at offset 8, where the target is stored. The EB 08 skips
                            // those 8 bytes when the call returns.
                            WriteInt32(dst[2..], 2);
                            dst[6] = 0xeb;
                            dst[7] = 0x08;
                            WriteUInt64(dst[8..], target);
                        } else {
                            dst[0] = 0xe8;
                            WriteInt32(dst[1..], Rel32(target, ip + CallRel32Size));
                        }

                        break;
                    }
                    case X86RelocKind.Jcc: {
                        if (insn.UseAbsolute) {
                            // XOR 1 flips the low bit of the condition code, which inverts the
                            // condition. The short jump skips the 14-byte absolute jump when the
                            // original branch would not be taken, and falls into it otherwise.
                            dst[0] = (byte) (0x70 | (insn.Opcode ^ 1));
                            dst[1] = (byte) JmpAbs64Size;
                            EmitJmp(dst[2..], ip + 2, target, true);
                        } else {
                            dst[0] = 0x0f;
                            dst[1] = (byte) (0x80 | insn.Opcode);
                            WriteInt32(dst[2..], Rel32(target, ip + JccRel32Size));
                        }
                        break;
                    }
                    case X86RelocKind.CounterBranch: {
                        // Counter branches only have a rel8 form. They are rebuilt as: counter
                        // opcode with rel8 2, which lands past the following short jump onto the
                        // long jump to the target, then EB over that long jump for the not-taken
                        // path. The 67 prefix is kept so the same counter register size is tested.
                        var pos = 0;
                        if ((insn.Flags & X86InstructionFlags.AddressSizePrefix) != 0) {
                            dst[pos++] = 0x67;
                        }
                        dst[pos++] = insn.Opcode;
                        dst[pos++] = 0x02;
                        dst[pos++] = 0xeb;
                        dst[pos++] = (byte) (insn.UseAbsolute ? JmpAbs64Size : JmpRel32Size);
                        EmitJmp(dst[pos..], ip + (uint) pos, target, insn.UseAbsolute);
                        break;
                    }
                    default:
                        throw new InvalidOperationException($"Unknown relocation kind {insn.Kind}");
                }
            }

            // Output is still large enough here, because totalLength already included this jump.
            EmitJmp(output[bodyLength..], dstIp + (uint) bodyLength, fallthrough, finalUseAbsolute);
            return totalLength;
        }

        /// <summary>
        /// RelOperand is not a branch here, so it is never given an absolute form.
        /// </summary>
        private static bool IsBranch(X86RelocKind kind) {
            return kind is X86RelocKind.Jmp or X86RelocKind.Call or X86RelocKind.Jcc or X86RelocKind.CounterBranch;
        }

        /// <summary>
        /// Instructions that are not branches keep their original length, because they are copied
        /// and at most patched in place.
        /// </summary>
        private static int GetEncodedSize(in X86Instruction insn, bool useAbsolute) {
            return insn.Kind switch {
                X86RelocKind.Jmp => useAbsolute ? JmpAbs64Size : JmpRel32Size,
                X86RelocKind.Call => useAbsolute ? CallAbs64Size : CallRel32Size,
                X86RelocKind.Jcc => useAbsolute ? JccAbs64Size : JccRel32Size,
                X86RelocKind.CounterBranch => ((insn.Flags & X86InstructionFlags.AddressSizePrefix) != 0 ? 1 : 0) +
                    CounterHeadSize + (useAbsolute ? JmpAbs64Size : JmpRel32Size),
                _ => insn.Length,
            };
        }

        /// <summary>
        /// Linear search for an instruction starting exactly at offset. It returns -1 when the
        /// offset falls inside an instruction.
        /// </summary>
        private static int FindInstruction(ReadOnlySpan<X86Instruction> insns, int offset) {
            for (var i = 0; i < insns.Length; i++) {
                if (insns[i].Offset == offset) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The difference is taken modulo 2^64 and read as signed. For example, target 0x1000 and
        /// end 0x2000 give -0x1000, which fits; a gap of 2^31 or more does not.
        /// </summary>
        private static bool FitsRel32(ulong target, ulong end) {
            var delta = unchecked((long) (target - end));
            return delta is >= int.MinValue and <= int.MaxValue;
        }

        /// <summary>
        /// Truncates to the low 32 bits, which callers use only after a reach check or in 32-bit
        /// mode, where wrapping is the intended arithmetic.
        /// </summary>
        private static int Rel32(ulong target, ulong end) {
            return unchecked((int) (target - end));
        }

        /// <summary>
        /// The absolute form is FF 25 with displacement 0, so it jumps through the 8 bytes that
        /// follow it directly.
        /// </summary>
        private static void EmitJmp(Span<byte> dst, ulong ip, ulong target, bool absolute) {
            if (absolute) {
                dst[0] = 0xff;
                dst[1] = 0x25;
                WriteInt32(dst[2..], 0);
                WriteUInt64(dst[6..], target);
            } else {
                dst[0] = 0xe9;
                WriteInt32(dst[1..], Rel32(target, ip + JmpRel32Size));
            }
        }

        /// <summary>
        /// Little-endian, least significant byte first.
        /// </summary>
        private static void WriteInt32(Span<byte> dst, int value) {
            dst[0] = (byte) value;
            dst[1] = (byte) (value >> 8);
            dst[2] = (byte) (value >> 16);
            dst[3] = (byte) (value >> 24);
        }

        private static void WriteUInt64(Span<byte> dst, ulong value) {
            WriteInt32(dst, unchecked((int) value));
            WriteInt32(dst[4..], unchecked((int) (value >> 32)));
        }
    }
}
