using System;

namespace BranoTro.Common.Attributes
{
    public class RequireControlAttribute : Attribute
    {
        /// <summary>
        /// Some temperature settings require additional hardware components to be connected to the instrument to
        /// successfully achieve those settings.  e.g., Warm for levitation, and 20C for collection.
        /// In these cases the following setting is "True".  Some settings, like "Cool" for levitation, "Ambient"
        /// for incubation, etc., are what we get by doing nothing, so these attributes are "False" for
        /// RequireControl.
        /// </summary>
        public bool RequireControl { get; }
        /// <summary>
        /// Read through reflection from the attributes on enum members such as Temperature.
        /// </summary>
        public RequireControlAttribute(bool val)
        {
            RequireControl = val;
        }
    }
}
