/*
 * Contract for the central instrument control: it exposes configuration, network and serial-port
 * details, runs and queues commands, checks device state and move safety against safe zones,
 * decides whether shutdown may proceed, saves the system config, and drives the display. A static
 * extension class adds a second SaveSystemConfig overload that forwards to the interface method.
 */
using System.Collections.Generic;
using BranoTro.Common;
using BranoTro.MessagingInterfaces;

namespace BrineTo.DataModel
{
    public interface IInstrumentControl
    {
        bool IsReleaseMode { get; }
        string LocalIPAddress { get; }
        SystemConfig SystemConfig { get; }
        Dictionary<string, string> SerialPortsUsage { get; set; }

        bool RunActions(CommandMessage theCmd);
        bool InsertCommand(CommandType cmdID, byte[] byteArrayP);
        bool RunCallbackCommand(CommandMessage theData);
        bool ValidateDeviceState(DeviceOperation action);
        bool EnableSafeMoveCheck(SafeMoveType sf_type, bool enable);
        void UpdateSafeZonesInDeviceCoordinates(List<SafeZone> safeZones);
        bool IsMoveSafe(SafeMoveType move, Point3D currDevicePos, Point3D newDevicePos);
        bool CanInstrumentShutDown(out List<string> msgs, out bool showAsInfo, out bool startScheduledTask);
        bool SaveSystemConfig(bool backup_config = false, string backup_reason = "", bool send_config_to_client = false);
        bool ScanComPort();
        void SaveAndClearScheduledTasks();

        void WakeUpDisplay();
        void SetDisplayIdle();
    }

    /// <summary>
    /// The call form SaveSystemConfig(attachDateTime:, backupReason, blocking:) used by MagneticCoreLx.
    /// The save always runs to completion before returning, and the config is not sent to the client.
    /// </summary>
    public static class InstrumentControlExtensions
    {
        /// <summary>
        /// attachDateTime is passed on as backup_config. A call with three positional arguments
        /// binds to the interface method instead, because C# prefers instance methods; this
        /// overload is picked only when the named arguments attachDateTime or blocking are used.
        /// </summary>
        public static bool SaveSystemConfig(this IInstrumentControl insControl, bool attachDateTime, string backup_reason, bool blocking)
        {
            return insControl.SaveSystemConfig(attachDateTime, backup_reason, false);
        }
    }
}
