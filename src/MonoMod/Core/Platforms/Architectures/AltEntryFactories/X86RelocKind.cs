namespace MonoMod.Core.Platforms.Architectures.AltEntryFactories {
    /// <summary>
    /// How an instruction is rewritten when it is relocated.
    /// </summary>
    public enum X86RelocKind {
        /// <summary>
        /// No relative operand; the bytes are copied as they are.
        /// </summary>
        None,
        /// <summary>
        /// A RIP-relative memory operand; its 32-bit displacement is rewritten.
        /// </summary>
        RipRelative,
        /// <summary>
        /// A relative operand that is not a branch; its 32-bit displacement is rewritten.
        /// </summary>
        RelOperand,
        /// <summary>
        /// An unconditional jump (EB or E9).
        /// </summary>
        Jmp,
        /// <summary>
        /// A relative call (E8).
        /// </summary>
        Call,
        /// <summary>
        /// A conditional jump (70–7F or 0F 80–8F).
        /// </summary>
        Jcc,
        /// <summary>
        /// A LOOP or JCXZ-style branch (E0–E3), which exists only with rel8.
        /// </summary>
        CounterBranch,
    }
}
