/*
 * Attribute carrying a read-only boolean that every Temperature member sets explicitly.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class IsWarmAttribute : Attribute
    {
        public bool IsWarm { get; }
        public IsWarmAttribute(bool val)
        {
            IsWarm = val;
        }
    }
}
