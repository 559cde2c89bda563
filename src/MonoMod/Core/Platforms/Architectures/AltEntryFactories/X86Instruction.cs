namespace MonoMod.Core.Platforms.Architectures.AltEntryFactories {
    /// <summary>
    /// A decoded x86/x64 instruction, with the state that the relocator keeps for it.
    /// </summary>
    public struct X86Instruction {
        /// <summary>
        /// The offset of the instruction from the start of the decoded block.
        /// </summary>
        public int Offset;
        /// <summary>
        /// The length of the instruction in bytes, prefixes included.
        /// </summary>
        public int Length;
        /// <summary>
        /// How the instruction is rewritten when it is relocated.
        /// </summary>
        public X86RelocKind Kind;
        /// <summary>
        /// The size prefixes that change how the relative operand is read.
        /// </summary>
        public X86InstructionFlags Flags;
        /// <summary>
        /// The condition code (0–F) of a Jcc, or the full opcode of a counter branch.
        /// </summary>
        public byte Opcode;
        /// <summary>
        /// The offset of the 32-bit relative operand within the instruction, for
        /// <see cref="X86RelocKind.RipRelative"/> and <see cref="X86RelocKind.RelOperand"/>.
        /// </summary>
        public byte RelOffset;
        /// <summary>
        /// The absolute address that the relative operand points to in the original code.
        /// </summary>
        public ulong Target;
        /// <summary>
        /// The index of the instruction in the block that <see cref="Target"/> lands on, or -1 when
        /// the target lies outside the block.
        /// </summary>
        public int TargetIndex;
        /// <summary>
        /// The offset of the instruction in the relocated block.
        /// </summary>
        public int NewOffset;
        /// <summary>
        /// Whether the relocated branch uses the 64-bit absolute form.
        /// </summary>
        public bool UseAbsolute;
    }
}
