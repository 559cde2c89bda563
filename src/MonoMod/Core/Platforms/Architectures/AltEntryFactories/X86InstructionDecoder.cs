/*
 * Decodes one x86 or x64 instruction far enough to learn its length and, when it has a relative
 * operand, its kind and absolute target. Decode first consumes legacy prefixes and REX or REX2,
 * then picks an opcode table: the one-byte map, the 0F map, the VEX, EVEX and XOP maps, or the 0F
 * 38 and 0F 3A maps. The table's Op flags say whether a ModRM byte follows and which immediates
 * come after it. The ModRM, SIB and displacement bytes and the immediates are then counted, and
 * the instruction is classified as RIP-relative, a relative operand, a branch, or plain. The
 * opcode tables are built once, in static fields, and are only read afterwards.
 */
using System;

namespace MonoMod.Core.Platforms.Architectures.AltEntryFactories {
    internal static class X86InstructionDecoder {
        /// <summary>
        /// The architectural limit; Next and the final check both enforce it.
        /// </summary>
        public const int MaxInstructionLength = 15;

        [Flags]
        private enum Op : ushort {
            None = 0,
            ModRm = 1 << 0,
            Imm8 = 1 << 1,
            Imm16 = 1 << 2,
            Imm32 = 1 << 3,
            ImmZ = 1 << 4,
            ImmV = 1 << 5,
            Moffs = 1 << 6,
            FarPtr = 1 << 7,
            Rel8 = 1 << 8,
            RelZ = 1 << 9,
            Group3 = 1 << 10,
            Invalid64 = 1 << 11,
            Invalid = 1 << 12,
            RegOnly = 1 << 13,
            Imm64 = 1 << 14,
        }

        private static readonly Op[] OneByteMap = CreateOneByteMap();
        private static readonly Op[] TwoByteMap = CreateTwoByteMap();
        private static readonly Op[] EvexMap4 = CreateEvexMap4();

        private static Op[] CreateOneByteMap() {
            var map = new Op[256];
            // For 0x00 to 0x3F, the low three bits select the form: 0 to 3 take a ModRM, 4 takes
            // imm8, 5 takes a 16- or 32-bit immediate, and 6 and 7 are invalid in 64-bit mode.
            // Bytes in this range that are prefixes or the 0F escape are consumed earlier by
            // Decode and never looked up.
            for (var i = 0; i < 64; i++) {
                map[i] = (i & 7) switch {
                    < 4 => Op.ModRm,
                    4 => Op.Imm8,
                    5 => Op.ImmZ,
                    _ => Op.Invalid64,
                };
            }

            map[0x60] = map[0x61] = Op.Invalid64;
            map[0x62] = Op.ModRm | Op.Invalid64;
            map[0x63] = Op.ModRm;
            map[0x68] = Op.ImmZ;
            map[0x69] = Op.ModRm | Op.ImmZ;
            map[0x6a] = Op.Imm8;
            map[0x6b] = Op.ModRm | Op.Imm8;

            for (var op = 0x70; op <= 0x7f; op++) map[op] = Op.Rel8;

            map[0x80] = map[0x82] = Op.ModRm | Op.Imm8;
            map[0x81] = Op.ModRm | Op.ImmZ;
            // 0x82 has the same operands as 0x80 but is invalid in 64-bit mode.
            map[0x82] |= Op.Invalid64;
            map[0x83] = Op.ModRm | Op.Imm8;
            for (var op = 0x84; op <= 0x8f; op++) map[op] = Op.ModRm;
            map[0x9a] = Op.FarPtr | Op.Invalid64;
            for (var op = 0xa0; op <= 0xa3; op++) map[op] = Op.Moffs;
            map[0xa8] = Op.Imm8;
            map[0xa9] = Op.ImmZ;
            for (var op = 0xb0; op <= 0xb7; op++) map[op] = Op.Imm8;
            for (var op = 0xb8; op <= 0xbf; op++) map[op] = Op.ImmV;

            map[0xc0] = map[0xc1] = Op.ModRm | Op.Imm8;
            map[0xc2] = Op.Imm16;
            // In 64-bit mode these bytes start VEX and are caught before this table is read; the
            // entry only applies to the 32-bit memory forms.
            map[0xc4] = map[0xc5] = Op.ModRm | Op.Invalid64;
            map[0xc6] = Op.ModRm | Op.Imm8;
            map[0xc7] = Op.ModRm | Op.ImmZ;
            // Two immediates: 16 bits followed by 8 bits, 3 bytes in total.
            map[0xc8] = Op.Imm16 | Op.Imm8;
            map[0xca] = Op.Imm16;
            map[0xcd] = Op.Imm8;
            map[0xce] = Op.Invalid64;
            for (var op = 0xd0; op <= 0xd3; op++) map[op] = Op.ModRm;
            map[0xd4] = map[0xd5] = Op.Imm8 | Op.Invalid64;
            map[0xd6] = Op.Invalid64;
            for (var op = 0xd8; op <= 0xdf; op++) map[op] = Op.ModRm;

            for (var op = 0xe0; op <= 0xe3; op++) map[op] = Op.Rel8;
            for (var op = 0xe4; op <= 0xe7; op++) map[op] = Op.Imm8;
            map[0xe8] = Op.RelZ;
            map[0xe9] = Op.RelZ;
            map[0xea] = Op.FarPtr | Op.Invalid64;
            map[0xeb] = Op.Rel8;
            // F6 and F7 carry an immediate only when the ModRM reg field is 0 or 1, and that is
            // checked after the ModRM is read.
            map[0xf6] = Op.ModRm | Op.Group3;
            map[0xf7] = Op.ModRm | Op.Group3;
            map[0xfe] = Op.ModRm;
            map[0xff] = Op.ModRm;

            return map;
        }

        private static Op[] CreateTwoByteMap() {
            var map = new Op[256];
            // Every 0F opcode defaults to ModRM and no immediate; the lists below override it.
            for (var i = 0; i < map.Length; i++) map[i] = Op.ModRm;

            foreach (var op in new byte[] { 0x05, 0x06, 0x07, 0x08, 0x09, 0x0b, 0x0e, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x37, 0x77, 0xa0, 0xa1, 0xa2, 0xa8, 0xa9, 0xaa, 0xc8, 0xc9, 0xca, 0xcb, 0xcc, 0xcd, 0xce, 0xcf }) {
                map[op] = Op.None;
            }

            foreach (var op in new byte[] { 0x04, 0x0a, 0x0c, 0x25, 0x27, 0x36, 0x39, 0x3b, 0x3c, 0x3d, 0x3e, 0x3f, 0x7a, 0x7b }) {
                map[op] = Op.Invalid;
            }

            foreach (var op in new byte[] { 0x0f, 0x70, 0x71, 0x72, 0x73, 0xa4, 0xac, 0xba, 0xc2, 0xc4, 0xc5, 0xc6 }) {
                map[op] = Op.ModRm | Op.Imm8;
            }

            // These always address registers, so the mod bits never add a SIB or displacement.
            foreach (var op in new byte[] { 0x20, 0x21, 0x22, 0x23, 0xa6, 0xa7 }) {
                map[op] = Op.ModRm | Op.RegOnly;
            }

            // 0F 80 to 0F 8F are near conditional branches with a 16- or 32-bit relative operand,
            // which Decode classifies as Jcc.
            for (var op = 0x80; op <= 0x8f; op++) map[op] = Op.RelZ;

            return map;
        }

        private static Op[] CreateEvexMap4() {
            var map = new Op[256];
            // Opcodes missing from the lists below stay Invalid in EVEX map 4.
            for (var i = 0; i < map.Length; i++) map[i] = Op.Invalid;

            foreach (var op in new byte[] { 0x00, 0x01, 0x02, 0x03, 0x08, 0x09, 0x0a, 0x0b, 0x10, 0x11, 0x12, 0x13, 0x18, 0x19, 0x1a, 0x1b, 0x20, 0x21, 0x22, 0x23, 0x28, 0x29, 0x2a, 0x2b, 0x30, 0x31, 0x32, 0x33, 0x38, 0x39, 0x3a, 0x3b, 0x60, 0x61, 0x65, 0x66, 0x84, 0x85, 0x88, 0x8f, 0xa5, 0xad, 0xaf, 0xd0, 0xd1, 0xd2, 0xd3, 0xf0, 0xf1, 0xf2, 0xf4, 0xf5, 0xf8, 0xf9, 0xfe, 0xff }) {
                map[op] = Op.ModRm;
            }

            for (var op = 0x40; op <= 0x4f; op++) map[op] = Op.ModRm;
            foreach (var op in new byte[] { 0x24, 0x2c, 0x6b, 0x80, 0x83, 0xc0, 0xc1 }) {
                map[op] = Op.ModRm | Op.Imm8;
            }

            map[0x69] = map[0x81] = Op.ModRm | Op.ImmZ;
            map[0xf6] = map[0xf7] = Op.ModRm | Op.Group3;

            return map;
        }

        /// <summary>
        /// VEX map 1 opcodes that carry a trailing imm8.
        /// </summary>
        private static bool HasVexMap1Imm8(byte opcode) {
            return opcode is >= 0x70 and <= 0x73 or 0xc2 or >= 0xc4 and <= 0xc6;
        }

        private static InvalidOperationException Unsupported(ulong ip, string reason) {
            return new InvalidOperationException($"Cannot decode x86 instruction at 0x{ip:x16}: {reason}");
        }

        /// <summary>
        /// The limit is checked before every read, so an overlong prefix run throws the decode
        /// error instead of reading on.
        /// </summary>
        private static byte Next(ReadOnlySpan<byte> code, ref int pos, ulong ip) {
            if (pos >= MaxInstructionLength) {
                throw Unsupported(ip, "instruction is longer than 15 bytes");
            }
            return code[pos++];
        }

        /// <summary>
        /// Little-endian signed 32-bit read; no bounds beyond the span's own indexing are checked.
        /// </summary>
        private static int ReadInt32(ReadOnlySpan<byte> code, int pos) {
            return code[pos] | (code[pos + 1] << 8) | (code[pos + 2] << 16) | (code[pos + 3] << 24);
        }

        public static void Decode(ReadOnlySpan<byte> code, ulong ip, bool is64, out X86Instruction insn) {
            insn = default;
            insn.TargetIndex = -1;

            var pos = 0;
            var opSizePrefix = false;
            var addressSizePrefix = false;
            var repnePrefix = false;
            var legacyPrefix = false;
            byte rexByte = 0;

            byte opcode;
            // Each legacy prefix clears rexByte, because REX counts only when it sits directly
            // before the opcode. legacyPrefix tracks 66, F2, F3 and F0, the prefixes that VEX,
            // EVEX and XOP refuse; 67 and segment prefixes are not included.
            while (true) {
                opcode = Next(code, ref pos, ip);
                switch (opcode) {
                    case 0x26 or 0x2e or 0x36 or 0x3e or 0x64 or 0x65:
                        rexByte = 0;
                        continue;
                    case 0xf0 or 0xf3:
                        legacyPrefix = true;
                        rexByte = 0;
                        continue;
                    case 0x66:
                        opSizePrefix = true;
                        legacyPrefix = true;
                        rexByte = 0;
                        continue;
                    case 0x67:
                        addressSizePrefix = true;
                        rexByte = 0;
                        continue;
                    case 0xf2:
                        repnePrefix = true;
                        legacyPrefix = true;
                        rexByte = 0;
                        continue;
                }

                // In 64-bit mode 0x40 to 0x4F are REX prefixes, and a later REX replaces an
                // earlier one; in 32-bit mode they reach the one-byte table as opcodes without
                // operands.
                if (is64 && (opcode & 0xf0) == 0x40) {
                    rexByte = opcode;
                    continue;
                }
                break;
            }

            var rex2 = is64 && opcode == 0xd5;
            var rex2Map1 = false;
            if (rex2) {
                if (rexByte != 0) {
                    throw Unsupported(ip, "REX2 preceded by REX");
                }

                var rex2Byte = Next(code, ref pos, ip);
                // The low nibble of the REX2 payload is mapped onto a REX byte, so bit 3 becomes
                // W, and bit 7 selects map 1, the 0F map.
                rexByte = (byte) (0x40 | (rex2Byte & 0x0f));
                rex2Map1 = (rex2Byte & 0x80) != 0;
                opcode = Next(code, ref pos, ip);
            }

            var w = (rexByte & 0x08) != 0;
            // REX.W overrides a 66 prefix, so operand size is 16 bits only with 66 and no W.
            var opSize16 = opSizePrefix && !w;

            // 67 halves the default address size: 64 to 32 in 64-bit mode, 32 to 16 otherwise.
            var addressSize = is64 ? addressSizePrefix ? 32 : 64 : addressSizePrefix ? 16 : 32;
            var opcodeByte = opcode;
            var inOneByteMap = false;
            var escape0F = false;

            Op op;
            if (rex2) {
                if (rex2Map1) {
                    escape0F = true;
                    // With REX2 the 0F 8x near branches and 0F 3x are refused, so a REX2
                    // instruction is never classified as Jcc.
                    op = opcodeByte is >= 0x80 and <= 0x8f || opcodeByte is >= 0x30 and <= 0x3f ? Op.Invalid : TwoByteMap[opcodeByte];
                    if (opcodeByte == 0x78 && (opSizePrefix || repnePrefix)) op |= Op.Imm16;
                } else {
                    inOneByteMap = true;
                    // An A1 without W under REX2 takes an 8-byte immediate. The other listed
                    // ranges, including every short, counter and relative branch in the one-byte
                    // map, are refused with REX2.
                    op = opcodeByte switch {
                        0xa1 when !w => Op.Imm64,
                        >= 0xa0 and <= 0xaf or >= 0xe0 and <= 0xef or >= 0x70 and <= 0x7f or >= 0x40 and <= 0x4f or 0x0f => Op.Invalid,
                        _ => OneByteMap[opcodeByte],
                    };
                }
            } else if (opcodeByte is 0x62 or >= 0xc4 and <= 0xc5 && (is64 || code[pos] >= 0xc0)) {
                // VEX and EVEX are detected in 32-bit mode only when the next byte is C0 or above.
                // A lower byte is a memory ModRM, so the one-byte opcode is decoded instead.
                if (rexByte != 0 || legacyPrefix) {
                    throw Unsupported(ip, "VEX/EVEX with REX, 66, F2, F3, or LOCK prefix");
                }

                int map;
                // C5 has one payload byte and implies map 1, C4 has two with the map in the low
                // five bits of the first, and 62 has three with the map in the low three bits of
                // the first.
                if (opcode == 0xc5) {
                    Next(code, ref pos, ip);
                    map = 1;
                } else if (opcode == 0xc4) {
                    map = Next(code, ref pos, ip) & 0x1f;
                    Next(code, ref pos, ip);
                } else {
                    map = Next(code, ref pos, ip) & 0x07;
                    var p = Next(code, ref pos, ip);
                    Next(code, ref pos, ip);
                    // In EVEX map 4, W comes from bit 7 of the second payload byte, and a pp value
                    // of 1 acts as a 66 prefix.
                    if (map == 4) {
                        w = (p & 0x80) != 0;
                        opSize16 = (p & 0x03) == 1 && !w;
                    }
                }

                opcode = Next(code, ref pos, ip);
                // Map 1 opcode 77 from VEX has no ModRM. Maps 4 to 6 are accepted only from EVEX,
                // and map 7 opcode F8 only from C4 or EVEX.
                op = map switch {
                    1 when opcode == 0x77 && opcodeByte != 0x62 => Op.None,
                    1 => Op.ModRm | (HasVexMap1Imm8(opcode) ? Op.Imm8 : Op.None),
                    2 => Op.ModRm,
                    3 => Op.ModRm | Op.Imm8,
                    4 when opcodeByte == 0x62 => EvexMap4[opcode],
                    5 or 6 when opcodeByte == 0x62 => Op.ModRm,
                    7 when opcode == 0xf8 && opcodeByte != 0xc5 => Op.ModRm | Op.Imm32,
                    _ => Op.Invalid,
                };
            } else if (opcodeByte == 0x8f && (code[pos] & 0x1f) >= 0x08) {
                // XOP is taken when the map field in the next byte is 8 or more. A POP r/m ModRM
                // has reg field 0, so its low five bits stay below 8.
                if (rexByte != 0 || legacyPrefix) {
                    throw Unsupported(ip, "XOP with REX, 66, F2, F3, or LOCK prefix");
                }

                var map = Next(code, ref pos, ip) & 0x1f;
                Next(code, ref pos, ip);
                opcode = Next(code, ref pos, ip);
                op = map switch {
                    8 => Op.ModRm | Op.Imm8,
                    9 => Op.ModRm,
                    10 => Op.ModRm | Op.Imm32,
                    _ => Op.Invalid,
                };
            } else if (opcodeByte == 0x0f) {
                // 0F 38 and 0F 3A read one more opcode byte. escape0F is set only for the plain 0F
                // map, so only 0F 8x near branches later become Jcc.
                opcode = Next(code, ref pos, ip);
                switch (opcode) {
                    case 0x38:
                        opcode = Next(code, ref pos, ip);
                        op = Op.ModRm;
                        break;
                    case 0x3a:
                        opcode = Next(code, ref pos, ip);
                        op = Op.ModRm | Op.Imm8;
                        break;
                    default:
                        escape0F = true;
                        op = TwoByteMap[opcode];
                        // With 66 or F2, 0F 78 carries two extra immediate bytes.
                        if (opcode == 0x78 && (opSizePrefix || repnePrefix)) op |= Op.Imm16;
                        break;
                }
            } else {
                inOneByteMap = true;
                op = OneByteMap[opcodeByte];
            }

            if ((op & Op.Invalid) != 0 || is64 && (op & Op.Invalid64) != 0) {
                // The message shows the final opcode byte that was looked up, not the escape or
                // VEX byte.
                throw Unsupported(ip, $"invalid opcode 0x{opcode:x2}");
            }

            byte modRm = 0;
            var ripRelativePos = -1;
            if ((op & Op.ModRm) != 0) {
                modRm = Next(code, ref pos, ip);
                var mod = modRm >> 6;
                var rm = modRm & 7;

                // Register-direct operands (mod 3) and RegOnly opcodes have no SIB and no
                // displacement.
                if (mod != 3 && (op & Op.RegOnly) == 0) {
                    if (addressSize == 16) {
                        // In 16-bit addressing there is no SIB: mod 0 with rm 6 is a bare disp16,
                        // mod 1 is disp8, and mod 2 is disp16. These bytes are skipped without
                        // Next, so only the final length check bounds them.
                        var displacement = mod switch {
                            0 => rm == 6 ? 2 : 0,
                            1 => 1,
                            _ => 2,
                        };
                        pos += displacement;
                    } else {
                        var hasDisp32 = mod == 2;
                        // With a SIB, base 5 and mod 0 means disp32 with no base. Without a SIB,
                        // mod 0 with rm 5 is disp32, and in 64-bit mode it is RIP-relative, so the
                        // displacement position is recorded.
                        if (rm == 4) {
                            var sib = Next(code, ref pos, ip);
                            hasDisp32 |= mod == 0 && (sib & 7) == 5;
                        } else if (mod == 0 && rm == 5) {
                            hasDisp32 = true;
                            if (is64) {
                                ripRelativePos = pos;
                            }
                        }
                        pos += hasDisp32 ? 4 : mod == 1 ? 1 : 0;
                    }
                }
            }

            // Any immediate or relative operand starts right after the ModRM and displacement
            // bytes.
            var relativeOperandPos = pos;
            var zOperandSize = opSize16 ? 2 : 4;
            if ((op & Op.Imm8) != 0) pos++;
            if ((op & Op.Imm16) != 0) pos += 2;
            if ((op & Op.Imm32) != 0) pos += 4;
            if ((op & Op.Imm64) != 0) pos += 8;
            if ((op & Op.ImmZ) != 0) pos += zOperandSize;
            // A 64-bit immediate is used only with W; otherwise the operand takes 2 or 4 bytes
            // like the other operand-size-dependent immediates.
            if ((op & Op.ImmV) != 0) pos += w ? 8 : zOperandSize;
            if ((op & Op.Moffs) != 0) pos += addressSize / 8;
            if ((op & Op.FarPtr) != 0) pos += zOperandSize + 2;
            if ((op & Op.Rel8) != 0) pos++;
            if ((op & Op.RelZ) != 0) pos += zOperandSize;
            // The immediate is 1 byte for F6 and 2 or 4 bytes for F7.
            if ((op & Op.Group3) != 0 && ((modRm >> 3) & 7) < 2) pos += opcode == 0xf6 ? 1 : zOperandSize;

            // Catches lengths that grew through skipped displacements and immediates, which Next
            // did not check.
            if (pos > MaxInstructionLength) {
                throw Unsupported(ip, "instruction is longer than 15 bytes");
            }

            insn.Length = pos;
            insn.Flags = (opSize16 ? X86InstructionFlags.OperandSize16 : X86InstructionFlags.None) |
                (addressSizePrefix ? X86InstructionFlags.AddressSizePrefix : X86InstructionFlags.None);

            // Every relative form counts from the end of the whole instruction, even when an
            // immediate follows a RIP-relative displacement.
            var nextIp = ip + (uint) pos;
            long displacementValue;
            ulong target;
            if (ripRelativePos >= 0) {
                insn.Kind = X86RelocKind.RipRelative;
                insn.RelOffset = (byte) ripRelativePos;
                displacementValue = ReadInt32(code, ripRelativePos);
            } else if (inOneByteMap && opcodeByte == 0xc7 && modRm == 0xf8) {
                // Only the exact one-byte form C7 F8 becomes RelOperand, with its 16- or 32-bit
                // operand read as a displacement.
                insn.Kind = X86RelocKind.RelOperand;
                insn.RelOffset = (byte) relativeOperandPos;
                displacementValue = opSize16
                    ? unchecked((short) (code[relativeOperandPos] | (code[relativeOperandPos + 1] << 8)))
                    : ReadInt32(code, relativeOperandPos);
            } else if ((op & (Op.Rel8 | Op.RelZ)) != 0) {
                // The branch kind keeps what Encode needs to rebuild it: the condition code in the
                // low nibble for Jcc, the original opcode for counter branches, and nothing for
                // Call and Jmp.
                if (escape0F) {
                    insn.Kind = X86RelocKind.Jcc;
                    insn.Opcode = (byte) (opcode & 0x0f);
                } else if (opcodeByte is >= 0xe0 and <= 0xe3) {
                    insn.Kind = X86RelocKind.CounterBranch;
                    insn.Opcode = opcodeByte;
                } else if (opcodeByte == 0xe8) {
                    insn.Kind = X86RelocKind.Call;
                } else if (opcodeByte is >= 0x70 and <= 0x7f) {
                    insn.Kind = X86RelocKind.Jcc;
                    insn.Opcode = (byte) (opcodeByte & 0x0f);
                } else {
                    insn.Kind = X86RelocKind.Jmp;
                }

                // Rel8 is sign-extended from one byte; otherwise the operand is 16 or 32 bits,
                // depending on operand size.
                displacementValue = (op & Op.Rel8) != 0
                    ? unchecked((sbyte) code[relativeOperandPos])
                    : opSize16
                        ? unchecked((short) (code[relativeOperandPos] | (code[relativeOperandPos + 1] << 8)))
                        : ReadInt32(code, relativeOperandPos);
            } else {
                // Instructions without a relative operand return here with no Kind set and a
                // TargetIndex of -1.
                return;
            }

            // Adding the sign-extended displacement wraps modulo 2^64. For example, EB FE at
            // 0x401000 gives nextIp 0x401002 plus -2, which is 0x401000.
            target = nextIp + (ulong) displacementValue;
            // A 16-bit operand size wraps the target to 16 bits. In 32-bit mode, and for
            // EIP-relative operands, it wraps to 32 bits.
            if (opSize16 && insn.Kind != X86RelocKind.RipRelative) {
                target &= 0xffff;
            } else if (!is64 || (insn.Kind == X86RelocKind.RipRelative && addressSizePrefix)) {
                target &= 0xffffffff;
            }

            insn.Target = target;
        }
    }
}
