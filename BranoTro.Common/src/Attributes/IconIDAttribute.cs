/*
 * Attribute storing an icon identifier string that Temperature members attach.
 */
using System;

namespace BranoTro.Common.Attributes
{
    public class IconIDAttribute : Attribute
    {
        public string IconID { get; }
        public IconIDAttribute(string id)
        {
            IconID = id;
        }
    }
}
