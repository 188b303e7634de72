// Stand-in for the obfuscator's attribute assembly (SmartAssembly.Attributes): the two attributes the
// code marks its types with. They have no effect here; no obfuscation or pruning is run.
using System;

namespace SmartAssembly.Attributes
{
    /// <summary>
    /// Marks a type whose name the obfuscator keeps.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class DoNotObfuscateTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a type the obfuscator does not remove.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class DoNotPruneTypeAttribute : Attribute
    {
    }
}
