/*
 * Declares two internal attribute types in compiler namespaces; RefSafetyRulesAttribute stores its
 * constructor argument in Version.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [System.AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : System.Attribute
    {
        public RefSafetyRulesAttribute(int a) => Version = a;
    }
}
