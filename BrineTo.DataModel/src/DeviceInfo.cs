/*
 * Carries the identity read back from a device (module, name, hardware ID, serial number and
 * software version) and formats it as one log line.
 */
namespace BrineTo.DataModel
{
    /// <summary>
    /// The class contains the readback info of a device: 
    /// module name, name, SN, etc.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceModuleName
        { get; set; }

        public string DeviceBrineToName
        { get; set; }

        public string HardwareID
        { get; set; }

        public string SN
        { get; set; }

        public string SoftwareVersion
        { get; set; }

        /// <summary>
        /// Hardware ID, serial number and software version start as empty strings, not null, until
        /// a readback fills them.
        /// </summary>
        public DeviceInfo(string module_name, string brineto_name)
        {
            DeviceModuleName = module_name;
            DeviceBrineToName = brineto_name;
            SoftwareVersion = "";
            HardwareID = "";
            SN = "";
        }

        /// <summary>
        /// Any null or empty field prints as "na". A device with only module "Cam" and name "Main"
        /// set gives "Device Info:  Module=Cam,  Name=Main,  ID=na,  SN=na,  SW=na".
        /// </summary>
        public string ToFormatedString()
        {
            string moduleName = string.IsNullOrEmpty(DeviceModuleName) ? "na" : DeviceModuleName;
            string brineToName = string.IsNullOrEmpty(DeviceBrineToName) ? "na" : DeviceBrineToName;
            string hardwareID = string.IsNullOrEmpty(HardwareID) ? "na" : HardwareID;
            string sn = string.IsNullOrEmpty(SN) ? "na" : SN;
            string swVersion = string.IsNullOrEmpty(SoftwareVersion) ? "na" : SoftwareVersion;

            return $"Device Info:  Module={moduleName},  Name={brineToName},  ID={hardwareID},  SN={sn},  SW={swVersion}";
        }

    }
}
