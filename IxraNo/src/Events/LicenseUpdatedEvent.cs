using BranoTro.Common.Licensing;
using Prism.Events;

namespace IxraNo.Events
{
    /// <summary>
    /// Published by the licence controller with the licence now in force, whenever it changes.
    /// </summary>
    public class LicenseUpdatedEvent : PubSubEvent<IFeatureLicense>
    {
    }
}
