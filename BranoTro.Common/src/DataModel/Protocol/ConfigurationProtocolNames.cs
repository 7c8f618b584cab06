/*
 * Holds three fixed protocol names and tests whether a given name matches one of them.
 */
namespace BranoTro.Common.DataModel.Protocol
{
    public class ConfigurationProtocolNames
    {
        public const string ShippingPreparation = @"Shipping Preparation";
        public const string ShippingPreparationWithoutCore = @"Shipping Preparation (No Core)";
        public const string CoreCalibration = @"Core Calibration";

        public static bool IsConfigurationProtocol(string protocol_name)
        {
            // The == comparison is exact and case-sensitive, and a null name matches none of the
            // constants, so the result is false.
            return protocol_name == ShippingPreparation || 
                   protocol_name == ShippingPreparationWithoutCore || 
                   protocol_name == CoreCalibration;
        }
    }
}
