/*
 * Decodes hex byte strings into instruction blocks with DecodeBlock, then passes those blocks to
 * Encode. The tests check decoded offsets, kinds, targets and lengths, and the exact relocated
 * bytes for near, far and 32-bit destinations. They also check the exception messages for input
 * that can't be decoded or relocated.
 */
using System;
using MonoMod.Core.Platforms.Architectures.AltEntryFactories;
using Xunit;

namespace Security.Tests {
    public class X86CodeRelocatorTests {
        /// <summary>
        /// The far-away tests use destination 0x100002000, which lies far more than 2 GiB below
        /// this address, so no rel32 can span the two.
        /// </summary>
        private const ulong Src = 0x7fff00001000;

        private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

        private static X86Instruction[] Decode(byte[] code, ulong ip, bool is64, int minLength, out int blockLength) {
            // Each instruction takes at least one byte and starts before minLength, so minLength
            // slots hold the block; the slice keeps only the reported count.
            var insns = new X86Instruction[minLength];
            var count = X86CodeRelocator.DecodeBlock(code, ip, is64, minLength, insns, out blockLength);
            return insns[..count];
        }

        private static byte[] Relocate(string hex, ulong srcIp, bool is64, ulong dstIp) {
            var code = Hex(hex);
            var insns = Decode(code, srcIp, is64, code.Length, out var blockLength);
            // This buffer is well above the 19 bytes per instruction plus 14 for the jump back
            // that the largest forms take.
            var output = new byte[64 * insns.Length + 16];
            var length = X86CodeRelocator.Encode(code, srcIp, insns, blockLength, is64, dstIp, output);
            return output[..length];
        }

        [Fact]
        public void DecodesA64BitBlock() {
            // push; mov; cmp byte [rip+0xf], 1; je; call; loop; xbegin; jmp
            var code = Hex("55 4889e5 803d0f00000001 7405 e8f0ffffff e2fe c7f800010000 e900010000");
            // Offset 27 falls inside the jmp at 26, so decoding finishes that instruction and the
            // block is 31 bytes.
            var insns = Decode(code, Src, true, 27, out var blockLength);

            Assert.Equal(31, blockLength);
            // Targets count from each instruction's end: the cmp ends at 11 because its imm8
            // follows the displacement, giving 11 + 0xf = 0x1a. The loop ends at 20, and its -2
            // lands on itself at 0x12.
            Assert.Equal(new[] {
                (0, 1, X86RelocKind.None, 0UL),
                (1, 3, X86RelocKind.None, 0UL),
                (4, 7, X86RelocKind.RipRelative, Src + 0x1a),
                (11, 2, X86RelocKind.Jcc, Src + 0x12),
                (13, 5, X86RelocKind.Call, Src + 0x02),
                (18, 2, X86RelocKind.CounterBranch, Src + 0x12),
                (20, 6, X86RelocKind.RelOperand, Src + 0x11a),
                (26, 5, X86RelocKind.Jmp, Src + 0x11f),
            }, Array.ConvertAll(insns, i => (i.Offset, i.Length, i.Kind, i.Target)));
        }

        [Fact]
        public void RelocatesToANearAddress() {
            // mov rax, [rip+0x1000]; je to the block end; call; jmp back to the first instruction
            var output = Relocate("488b0500100000 7407 e800010000 ebf0", Src, true, 0x7fff00100000);

            // The je to offset 16, the block end, is widened to 0F 84 aimed at the original
            // Src+0x10, where the trailing jump back also goes. The jmp to offset 0 becomes E9
            // -23, because it ends at new offset 23.
            Assert.Equal(Hex("488b050020f0ff 0f840310f0ff e8fc10f0ff e9e9ffffff e9f40ff0ff"), output);
        }

        [Fact]
        public void RelocatesFarAwayWithAbsoluteForms() {
            // jecxz; jne; call; jmp, all to targets outside the block
            var output = Relocate("67e310 7510 e810000000 e920000000", Src, true, 0x100002000);

            // Each branch becomes FF 25 through the 8-byte address after it. jecxz keeps its 67
            // prefix and hops 2 over an EB 0E that skips the 14-byte jump. jne is inverted to 74
            // 0E. The call uses FF 15 with an EB 08 that skips the address on return.
            Assert.Equal(Hex(
                "67e302eb0e ff2500000000 13100000ff7f0000" +
                "740e ff2500000000 15100000ff7f0000" +
                "ff1502000000eb08 1a100000ff7f0000" +
                "ff2500000000 2f100000ff7f0000" +
                "ff2500000000 0f100000ff7f0000"), output);
        }

        [Theory]
        // legacy prefixes, REX.W over 66, a REX that a later prefix discards, REX.W imm64
        [InlineData("2e 66 c7 00 3412", true, 6)]
        [InlineData("66 48 c7 c0 78563412", true, 8)]
        [InlineData("48 66 b8 3412", true, 5)]
        [InlineData("48 b8 efcdab9078563412", true, 10)]
        // REX2: W in the payload, JMPABS, the 0F map
        [InlineData("d5 08 b8 efcdab9078563412", true, 11)]
        [InlineData("d5 00 a1 efcdab9078563412", true, 11)]
        [InlineData("d5 80 af c0", true, 4)]
        // VEX: vzeroupper, map 1 and map 3 with imm8
        [InlineData("c5 f8 77", true, 3)]
        [InlineData("c5 f9 70 c0 1b", true, 5)]
        [InlineData("c4 e3 79 0f c1 08", true, 6)]
        // EVEX: map 1, map 4 with a 16-bit immediate
        [InlineData("62 f1 7c 48 58 c1", true, 6)]
        [InlineData("62 f4 7d 08 81 c0 3412", true, 8)]
        // XOP maps 8 and 10, and 8F as POP
        [InlineData("8f e8 78 c0 c1 05", true, 6)]
        [InlineData("8f ea 78 10 c0 78563412", true, 9)]
        [InlineData("8f c0", true, 2)]
        // ModRM: SIB with disp8, SIB without base, disp32, a register-only operand
        [InlineData("8b 44 24 08", true, 4)]
        [InlineData("8b 04 25 78563412", true, 7)]
        [InlineData("8b 80 78563412", true, 6)]
        [InlineData("0f 20 05", true, 3)]
        // 16-bit addressing: bare disp16, mod 2
        [InlineData("67 8b 06 3412", false, 5)]
        [InlineData("67 8b 80 3412", false, 5)]
        // moffs by address size
        [InlineData("a1 efcdab9078563412", true, 9)]
        [InlineData("67 a1 78563412", true, 6)]
        [InlineData("67 a1 3412", false, 4)]
        // group 3: imm8, no immediate, imm16
        [InlineData("f6 c0 01", true, 3)]
        [InlineData("f7 d0", true, 2)]
        [InlineData("66 f7 c0 3412", true, 5)]
        // the 0F 38 and 0F 3A maps, 66 0F 78 with two immediates, ENTER
        [InlineData("66 0f 38 00 c1", true, 5)]
        [InlineData("66 0f 3a 0f c1 08", true, 6)]
        [InlineData("66 0f 78 c0 01 02", true, 6)]
        [InlineData("c8 1000 00", true, 4)]
        // 32-bit mode: INC, LES and BOUND rather than VEX and EVEX, far call
        [InlineData("40", false, 1)]
        [InlineData("c4 00", false, 2)]
        [InlineData("62 00", false, 2)]
        [InlineData("9a 78563412 3412", false, 7)]
        public void DecodesInstructionLengths(string hex, bool is64, int length) {
            // A minimum length of 1 stops after the first instruction, so the block length equals
            // that instruction's length.
            Decode(Hex(hex), Src, is64, 1, out var blockLength);

            Assert.Equal(length, blockLength);
        }

        [Fact]
        public void RelocatesIn32BitModeWithWrappingTargets() {
            // 0xfffffff5 + 0x20 wraps past 32 bits to 0x15.
            var insns = Decode(Hex("e920000000"), 0xfffffff0, false, 5, out _);
            Assert.Equal(0x15UL, insns[0].Target);

            // 64-bit mode would need the absolute form for the jump back to 0xfffffff5.
            var output = Relocate("e920000000", 0xfffffff0, false, 0x1000);
            // After 0x1005, the displacement 0xfffff010 reaches 0x15 modulo 2^32. The jump back
            // after 0x100a wraps to 0xfffffff5.
            Assert.Equal(Hex("e910f0ffff e9ebefffff"), output);
        }

        [Theory]
        [InlineData("06", "invalid opcode")]
        [InlineData("0f 04", "invalid opcode")]
        [InlineData("48 c5 f8 77", "VEX/EVEX with REX")]
        [InlineData("66 8f e8 78 c0 c1 05", "XOP with REX")]
        [InlineData("48 d5 00 90", "REX2 preceded by REX")]
        [InlineData("666666666666666666666666666666 90", "longer than 15 bytes")]
        [InlineData("666666666666 48 b8 efcdab9078563412", "longer than 15 bytes")]
        public void RejectsUndecodableInstructions(string hex, string reason) {
            var code = Hex(hex);

            // Each 16-byte case is one past the 15-byte limit: fifteen 66 prefixes plus NOP, and
            // six 66 prefixes plus a 10-byte mov rax, imm64.
            var e = Assert.Throws<InvalidOperationException>(() => Decode(code, Src, true, code.Length, out _));
            Assert.Contains(reason, e.Message);
        }

        [Theory]
        [InlineData("eb01 4889e5", 0x7fff00100000, "middle of an instruction")]
        [InlineData("66e91000", 0x7fff00100000, "16-bit relative operand")]
        [InlineData("67488b0500000000", 0x7fff00100000, "EIP-relative operand")]
        [InlineData("488b0500000000", 0x100002000, "cannot reach")]
        public void RejectsUnrelocatableBlocks(string hex, ulong dstIp, string reason) {
            // eb01 ends at 2 and lands at 3, inside the mov that spans 2 to 5.
            var e = Assert.Throws<InvalidOperationException>(() => Relocate(hex, Src, true, dstIp));
            Assert.Contains(reason, e.Message);
        }

        [Fact]
        public void LeavesATooSmallOutputUntouched() {
            var code = Hex("7407 e800010000");
            var insns = Decode(code, Src, true, code.Length, out var blockLength);
            // Near the source, je widens to 6 bytes, the call stays 5 and the jump back adds 5, so
            // 16 bytes are needed, one more than this buffer holds.
            var output = new byte[15];
            Array.Fill(output, (byte) 0xcc);

            var e = Assert.Throws<ArgumentException>(() => X86CodeRelocator.Encode(code, Src, insns, blockLength, true, 0x7fff00100000, output));
            Assert.Contains("16 bytes", e.Message);
            // Every byte still reading 0xcc shows Encode throws before writing anything.
            Assert.All(output, b => Assert.Equal(0xcc, b));
        }
    }
}
