/*
 * Declares a sealed marker attribute allowed on any target, carrying one settable AllMembers flag.
 */
using System;
using SmartAssembly.Attributes;

namespace CyveRel.Core
{
    [AttributeUsage(AttributeTargets.All)]
    [DoNotObfuscateType]
    [DoNotPruneType]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
    }
}
