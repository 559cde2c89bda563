using System;

namespace MonoMod.Core.Platforms.Architectures.AltEntryFactories {
    /// <summary>
    /// The size prefixes of a decoded instruction.
    /// </summary>
    [Flags]
    public enum X86InstructionFlags {
        None = 0,
        /// <summary>
        /// The operand size is 16 bits, so relative operands are rel16 and targets wrap within 64K.
        /// </summary>
        OperandSize16 = 1 << 0,
        /// <summary>
        /// A 67 prefix overrides the address size.
        /// </summary>
        AddressSizePrefix = 1 << 1,
    }
}
