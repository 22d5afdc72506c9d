/*
 * Declares, inside this assembly, the attribute types that C# uses in metadata to record nullable
 * annotations, the ref-safety rules in effect and the marker for embedded types. Each one only
 * stores the value passed to its constructor in a public readonly field.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Method | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : global::System.Attribute
    {
        /// <summary>
        /// Holds one byte that applies as the default nullability to every reference type within
        /// the marked scope.
        /// </summary>
        public NullableContextAttribute(byte flag) { Flag = flag; }
        public readonly byte Flag;
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Parameter | global::System.AttributeTargets.ReturnValue | global::System.AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : global::System.Attribute
    {
        /// <summary>
        /// A single flag is wrapped in a one-element array, so readers only ever see NullableFlags.
        /// </summary>
        public NullableAttribute(byte flag) { NullableFlags = new byte[] { flag }; }
        /// <summary>
        /// The array is stored as passed, with one entry per reference type in the annotated
        /// signature.
        /// </summary>
        public NullableAttribute(byte[] flags) { NullableFlags = flags; }
        public readonly byte[] NullableFlags;
    }

    [global::System.AttributeUsage(global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : global::System.Attribute
    {
        /// <summary>
        /// Records which ref-safety rules version the module was built under.
        /// </summary>
        public RefSafetyRulesAttribute(int version) { Version = version; }
        public readonly int Version;
    }
}

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Has no members; applying it only marks a type as embedded in this assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
