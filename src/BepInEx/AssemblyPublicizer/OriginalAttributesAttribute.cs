using System;
using System.Reflection;


#nullable enable
namespace BepInEx.AssemblyPublicizer
{
    /// <summary>
    /// An attribute that stores the original attributes of an entity.
    /// </summary>
    internal sealed class OriginalAttributesAttribute : Attribute
    {
        /// <summary>
        /// Constructs a new instance of the <see cref="OriginalAttributesAttribute"/> class for the provided type attributes.
        /// </summary>
        /// <param name="attributes">The original type attributes.</param>
        public OriginalAttributesAttribute(TypeAttributes attributes) { }

        /// <summary>
        /// Constructs a new instance of the <see cref="OriginalAttributesAttribute"/> class for the provided method attributes.
        /// </summary>
        /// <param name="attributes">The original method attributes.</param>
        public OriginalAttributesAttribute(MethodAttributes attributes) { }

        /// <summary>
        /// Constructs a new instance of the <see cref="OriginalAttributesAttribute"/> class for the provided field attributes.
        /// </summary>
        /// <param name="attributes">The original field attributes.</param>
        public OriginalAttributesAttribute(FieldAttributes attributes) { }
    }
}
