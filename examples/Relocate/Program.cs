using System;
using System.Globalization;
using MonoMod.Core.Platforms.Architectures.AltEntryFactories;

namespace Relocate {
    /// <summary>
    /// Decodes the code given on the command line and relocates it to another address.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// The largest form that <see cref="X86CodeRelocator.Encode"/> writes for one instruction
        /// is a counter branch with a 67 prefix and an absolute jump (1 + 4 + 14 bytes); the jump
        /// back adds at most 14.
        /// </summary>
        private const int MaxEncodedSize = 19;
        private const int MaxJumpBackSize = 14;

        private static int Main(string[] args) {
            if (args.Length is < 4 or > 5) {
                Console.Error.WriteLine("usage: Relocate 32|64 <source address> <destination address> <code> [minimum length]   (hex)");
                return 2;
            }

            var is64 = args[0] == "64";
            var srcIp = ulong.Parse(args[1], NumberStyles.HexNumber);
            var dstIp = ulong.Parse(args[2], NumberStyles.HexNumber);
            var code = Convert.FromHexString(args[3]);
            var minLength = args.Length > 4 ? int.Parse(args[4]) : code.Length;

            try {
                var insns = new X86Instruction[minLength];
                var count = X86CodeRelocator.DecodeBlock(code, srcIp, is64, minLength, insns, out var blockLength);
                var block = insns.AsSpan(0, count);
                foreach (var insn in block) {
                    Console.WriteLine($"{insn.Offset:x4} {insn.Length,2} {insn.Kind,-13} {insn.Target:x}");
                }

                var output = new byte[count * MaxEncodedSize + MaxJumpBackSize];
                var length = X86CodeRelocator.Encode(code, srcIp, block, blockLength, is64, dstIp, output);
                Console.WriteLine(Convert.ToHexString(output, 0, length).ToLowerInvariant());
                return 0;
            } catch (Exception e) when (e is InvalidOperationException or ArgumentException) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
