/*
 * Attribute holding a display name string, set once in the constructor and read back through
 * DisplayName.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class BranoTroDisplayNameAttribute : Attribute
    {
        public string DisplayName { get; }
        public BranoTroDisplayNameAttribute(string name)
        {
            DisplayName = name;
        }
    }
}
