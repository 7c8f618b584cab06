/*
 * Attribute carrying a read-only boolean that every Temperature member sets explicitly.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class IsCoolAttribute : Attribute
    {
        public bool IsCool { get; }
        public IsCoolAttribute(bool val)
        {
            IsCool = val;
        }
    }
}
