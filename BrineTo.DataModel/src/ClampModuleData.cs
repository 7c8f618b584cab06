/*
 * Keeps the serial port, the clamping and unclamping speeds and the clamp timeout. The constructor
 * sets a 12000 ms timeout, and InitWithDefault replaces it with 15000 ms along with setting the
 * port and speeds.
 */
namespace BrineTo.DataModel
{
    public class ClampModuleData : ModuleData
    {
        public string COMPort { get; set; }
        public int ClampingSpeed { get; set; }
        public int UnclampingSpeed { get; set; }
        public int ClampingTimeoutInMs { get; set; }

        public ClampModuleData()
        {
            ModuleName = "ClampModule";
            ClampingTimeoutInMs = 12000;
        }

        public override void InitWithDefault()
        {
            COMPort = "COM9";
            ClampingSpeed = 1000;
            UnclampingSpeed = 800;
            ClampingTimeoutInMs = 15000;
        }
    }
}
