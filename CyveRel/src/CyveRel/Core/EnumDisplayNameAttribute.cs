/*
 * Lets an enum member carry its own display name, which EnumExtensions uses instead of a name
 * spaced from the member's identifier.
 */
using System;
using System.ComponentModel;

namespace CyveRel.Core
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayNameAttribute : DisplayNameAttribute
    {
        public EnumDisplayNameAttribute(string displayName) : base(displayName)
        {
        }
    }
}
