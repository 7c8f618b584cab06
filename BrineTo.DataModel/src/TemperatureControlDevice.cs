/*
 * Holds an instrument's thermal-control configuration and picks the protocols for a run.
 * TemperatureControlDevice identifies a controller by address and ordered channel list and carries
 * its initial parameter values. ThermalControl pairs a main device and an air-conditioning device
 * with one TemperatureControlParameters set per run Temperature, and each set carries optional
 * conditioning, control and post-run protocols. Lookups find a set by matching
 * ProtocolTemperature. The post-run methods weigh a set's own protocol against an unfinished one
 * that is kept only in memory.
 */
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.Extensions;
using BranoTro.Common.Strings.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BrineTo.DataModel
{
    public class ThermalControlID
    {
        public const string Main = "Main";
        public const string AirCond = "AirCond";
    }

    [Serializable]
    public class TemperatureControlDevice
    {
        [JsonProperty]
        public byte Address { get; private set; }


        [JsonProperty]
        public List<byte> Channels { get; private set; }

        [JsonProperty]
        public List<ITecParam> InitialParameterValues { get; private set; }

        [JsonProperty]
        public Tuple<double, double> AmbientReadingParams { get; private set; }

        /// <summary>
        /// Two devices are equal when they have the same runtime type, the same Address and the
        /// same Channels in the same order. InitialParameterValues and AmbientReadingParams play no
        /// part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((obj == null) || !GetType().Equals(obj.GetType()))
            {
                return false;
            }
            var dev = (TemperatureControlDevice)obj;
            return (Address == dev.Address) && Channels.SequenceEqual(dev.Channels);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public TemperatureControlDevice(byte address, List<byte> channels, List<ITecParam> tecParams)
        {
            Address = address;
            Channels = channels;
            InitialParameterValues = tecParams;
        }

        /// <summary>
        /// Leaves every member null. When Newtonsoft uses this constructor, it fills the
        /// [JsonProperty] members through their private setters.
        /// </summary>
        public TemperatureControlDevice()
        {
        }
    }

    [Serializable]
    public class ThermalControl
    {
        /// <summary>
        /// [JsonIgnore] keeps this out of JSON, so an unfinished post-run protocol lasts only as
        /// long as this instance.
        /// </summary>
        [JsonIgnore]
        private TemperatureControlProtocol _lastUnFinishedPostRunProtocol;

        [JsonProperty]
        public bool HasThermalControl { get; private set; }

        [JsonProperty]
        public TemperatureControlDevice MainControlDevice { get; private set; }

        [JsonProperty]
        public TemperatureControlDevice AirCondControlDevice { get; private set; }

        [JsonProperty]
        public List<TemperatureControlParameters> IncubationTemperatures { get; private set; }

        [JsonProperty]
        public TemperatureControlProtocol SystemPostRunProtocol { get; private set; }

        public ThermalControl()
        {
        }

        public ThermalControl(bool hasThermalControl, TemperatureControlDevice mainDevice, TemperatureControlDevice acDevice, List<TemperatureControlParameters> incubationTemperatures)
        {
            HasThermalControl = hasThermalControl;
            MainControlDevice = mainDevice;
            AirCondControlDevice = acDevice;
            IncubationTemperatures = incubationTemperatures;
        }

        /// <summary>
        /// When nothing is held, the argument is taken as is, null included. A null argument clears
        /// what is held. Otherwise the protocol with the longer GetMaxTemperatureReadyDuration is
        /// kept, and a tie keeps the held one: a held 30 is replaced by a 45 but kept against a 20.
        /// </summary>
        public void SetLastUnfinishedPostRun(TemperatureControlProtocol currUnfinishedPostRunProtocol)
        {
            if (_lastUnFinishedPostRunProtocol == null)
            {
                _lastUnFinishedPostRunProtocol = currUnfinishedPostRunProtocol;
                return;
            }

            if (currUnfinishedPostRunProtocol == null)
            {
                _lastUnFinishedPostRunProtocol = null;
                return;
            }

            if (currUnfinishedPostRunProtocol.GetMaxTemperatureReadyDuration() > _lastUnFinishedPostRunProtocol.GetMaxTemperatureReadyDuration())
            {
                _lastUnFinishedPostRunProtocol = currUnfinishedPostRunProtocol;
            }
        }

        /// <summary>
        /// Returns true when the set for this temperature has a post-run protocol or an unfinished
        /// one is held. A temperature with no set still gets true while an unfinished protocol is
        /// held.
        /// </summary>
        public bool IsPostRunHeatingRequired(Temperature runTemperature)
        {
            var parames = IncubationTemperatures.Find(x => x.ProtocolTemperature == runTemperature);

            if ((parames?.PostRunProtocol == null) && (_lastUnFinishedPostRunProtocol == null))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a PostRun task for runHour:00 today. It returns null when the set has no
        /// post-run protocol or the current hour has reached runHour, so any task it returns is due
        /// later today.
        /// </summary>
        public BranoTroTask GetFollowUpPostRunTask(Temperature runTemperature, int runHour)
        {
            var parames = IncubationTemperatures.Find(x => x.ProtocolTemperature == runTemperature);

            if (parames?.PostRunProtocol == null)
            {
                return null;
            }

            var now = DateTimeOffset.Now;
            if (now.Hour >= runHour)
            {
                return null;
            }

            var taskNameString = "";

            // Converts the 24-hour runHour into a 12-hour label: 12 gives "12 PM", 9 gives "9 AM"
            // and 15 gives "3 PM".
            if (runHour == 12)
            {
                taskNameString = string.Format(BranoTroStrings.FollowUpPostRunNotification, runHour + " PM");
            }
            else if (runHour < 12)
            {
                taskNameString = string.Format(BranoTroStrings.FollowUpPostRunNotification, runHour + " AM");
            }
            else
            {
                taskNameString = string.Format(BranoTroStrings.FollowUpPostRunNotification, runHour - 12 + " PM");
            }

            // runHour must lie between 0 and 23, since DateTimeOffset throws
            // ArgumentOutOfRangeException for other hours. The offset comes from now, so the time
            // is in the local zone.
            var scheduledTaskTime = new DateTimeOffset(
            now.Year,
            now.Month,
            now.Day,
            runHour,
            0,
            0,
            now.Offset);

            // The duration comes from SystemPostRunProtocol, not the temperature's own post-run
            // protocol, so SystemPostRunProtocol must be set when this runs.
            var duration = SystemPostRunProtocol.GetMaxTemperatureReadyDuration();

            return new BranoTroTask(BranoTroTaskType.PostRun, taskNameString, scheduledRunTime: scheduledTaskTime, duration: duration);
        }

        /// <summary>
        /// This method and IsResumePostRunHeatingRequired both report whether an unfinished
        /// post-run protocol is held.
        /// </summary>
        public bool IsPostRunHeatingRunning()
        {
            if (_lastUnFinishedPostRunProtocol != null)
            {
                return true;
            }
            return false;
        }

        public bool IsResumePostRunHeatingRequired()
        {
            if (_lastUnFinishedPostRunProtocol != null)
            {
                return true;
            }
            return false;
        }

        public bool IsRunThermalControlRequired(Temperature runTemperature)
        {
            // Returns true only when a set matches and has a ControlProtocol; RequireControl is
            // not consulted.
            var parames = IncubationTemperatures.Find(x => x.ProtocolTemperature == runTemperature);
            if (parames == null)
            {
                return false;
            }
            return parames.ControlProtocol == null ? false : true;
        }

        public TemperatureControlProtocol GetConditioningProtocol(Temperature runTemperature, out Range range)
        {
            // With no matching set, both the returned protocol and the range are null. Otherwise
            // both come from the same set, and either one may still be null.
            range = null;
            var parames = IncubationTemperatures.Find(x => x.ProtocolTemperature == runTemperature);
            range = parames?.ObjectTemperatureRangeForConditioningProtocol;

            return parames?.ConditioningProtocol;
        }

        public TemperatureControlProtocol GetControlProtocol(Temperature runTemperature)
        {
            var parames = IncubationTemperatures.Find(x => x.ProtocolTemperature == runTemperature);
            return parames?.ControlProtocol;
        }

        /// <summary>
        /// resumeOnly returns the held unfinished protocol even when ownOnly is set, and ownOnly
        /// returns the set's own protocol. Otherwise the method returns whichever protocol exists.
        /// When both exist it returns the one with the longer GetMaxTemperatureReadyDuration, and a
        /// tie goes to the unfinished one: own 60 against unfinished 40 returns the own protocol,
        /// while 60 against 60 returns the unfinished one.
        /// </summary>
        public TemperatureControlProtocol GetPostRunProtocol(Temperature runTemperature, bool ownOnly, bool resumeOnly)
        {
            var parames = IncubationTemperatures.Find(x => x.ProtocolTemperature == runTemperature);

            if (resumeOnly)
            {
                return _lastUnFinishedPostRunProtocol;
            }

            if (ownOnly)
            {
                return parames?.PostRunProtocol;
            }

            if (parames?.PostRunProtocol == null)
            {
                return _lastUnFinishedPostRunProtocol;
            }

            if (_lastUnFinishedPostRunProtocol == null)
            {
                return parames?.PostRunProtocol;
            }

            if (parames.PostRunProtocol.GetMaxTemperatureReadyDuration() > _lastUnFinishedPostRunProtocol.GetMaxTemperatureReadyDuration())
            {
                return parames.PostRunProtocol;
            }

            return _lastUnFinishedPostRunProtocol;
        }

        public void UpdateTemperatureProtocols(string folderPath)
        {
            // Without incubation sets the method returns here, so SystemPostRunProtocol is not
            // refreshed either.
            if (IncubationTemperatures == null) return;

            foreach (var incubationTemperature in IncubationTemperatures)
            {
                incubationTemperature.UpdateTemperatureProtocols(folderPath);
            }

            SystemPostRunProtocol = TemperatureControlProtocol.UpdateProtocolFromFile(SystemPostRunProtocol, folderPath);
        }
    }

    public class TemperatureControlParameters
    {
        [JsonProperty]
        public Temperature ProtocolTemperature { get; private set; }

        [JsonProperty]
        public bool RequireControl { get; private set; }

        /// <summary>
        /// Defaults to true, so a set whose JSON omits IsActive stays active.
        /// </summary>
        [JsonProperty]
        public bool IsActive { get; private set; } = true;

        [JsonProperty]
        public BranoTro.Common.Range OperationalEnvTemperatures { get; private set; }

        [JsonProperty]
        public BranoTro.Common.Range ObjectTemperatureRangeForConditioningProtocol { get; private set; }

        [JsonProperty]
        public TemperatureControlProtocol ConditioningProtocol { get; private set; }

        [JsonProperty]
        public TemperatureControlProtocol ControlProtocol { get; private set; }

        [JsonProperty]
        public TemperatureControlProtocol PostRunProtocol { get; private set; }

        [JsonIgnore]
        public string Name
        {
            get { return ProtocolTemperature.GetDisplayName(); }
        }

        [JsonIgnore]
        public string Description
        {
            get { return ProtocolTemperature.GetEnumDesc(); }
        }

        /// <summary>
        /// Not serialized, and NaN until a reading is assigned. AmbientWithinRange treats NaN as
        /// having no reading.
        /// </summary>
        [JsonIgnore]
        public double CurrAmbientTemperature { get; set; } = double.NaN;

        [JsonIgnore]
        public bool HasIcon
        {
            get { return !string.IsNullOrEmpty(ProtocolTemperature.GetIconID()); }
        }

        [JsonIgnore]
        public string IconID
        {
            get { return ProtocolTemperature.GetIconID(); }
        }

        [JsonIgnore]
        public bool AmbientWithinRange
        {
            // Returns false only when a range is configured, a reading exists and Range.Contain
            // rejects it. A missing range or a missing reading counts as within range.
            get
            {
                if (OperationalEnvTemperatures == null) return true;
                if (double.IsNaN(CurrAmbientTemperature)) return true;
                if (OperationalEnvTemperatures.Contain(CurrAmbientTemperature)) return true;
                return false;
            }
        }

        public TemperatureControlParameters()
        {
        }

        public TemperatureControlParameters(Temperature temperature, bool requireControl, TemperatureControlProtocol protocol, TemperatureControlProtocol postRunProtocol)
        {
            ProtocolTemperature = temperature;
            RequireControl = requireControl;
            ControlProtocol = protocol;
            PostRunProtocol = postRunProtocol;
        }

        public void UpdateTemperatureProtocols(string folderPath)
        {
            // Each of the three protocols is replaced by what UpdateProtocolFromFile returns for
            // it and the folder.
            ConditioningProtocol = TemperatureControlProtocol.UpdateProtocolFromFile(ConditioningProtocol, folderPath);
            ControlProtocol = TemperatureControlProtocol.UpdateProtocolFromFile(ControlProtocol, folderPath);
            PostRunProtocol = TemperatureControlProtocol.UpdateProtocolFromFile(PostRunProtocol, folderPath);
        }
    }

    /// <summary>
    /// Fixed label strings for readings: main-device labels exist for CH1 and CH2, air-conditioning
    /// labels for CH1 only.
    /// </summary>
    public class TCMDataLabels
    {
        public static string MainControlCH1 = "Main CH1 Control";
        public static string MainControlCH2 = "Main CH2 Control";
        public static string ACControl = "AirCond CH1 Control";

        public static string MainTargetCH1 = $"Main Target CH1 ({'\u00B0'}C)";
        public static string MainTargetCH2 = $"Main Target CH2 ({'\u00B0'}C)";
        public static string ACTarget = $"AirCond Target CH1 ({'\u00B0'}C)";

        public static string MainObjectCH1 = $"Main Object CH1 ({'\u00B0'}C)";
        public static string MainObjectCH2 = $"Main Object CH2 ({'\u00B0'}C)";
        public static string ACObject = $"AirCond Object CH1 ({'\u00B0'}C)";

        public static string MainSinkCH1 = $"Main Sink CH1 ({'\u00B0'}C)";
        public static string MainSinkCH2 = $"Main Sink CH2 ({'\u00B0'}C)";
        public static string ACSink = $"AirCond Sink CH1 ({'\u00B0'}C)";

        public static string MainFanSpeed = "Main Fan Speed";
        public static string ACFanSpeed = "AirCond Fan Speed";

        public static string MainErrorCode = "Main TEC Error Code";
        public static string ACErrorCode = "AirCond TEC Error Code";

        public static string MainOutputCurrentCH1 = "Main Output Current CH1 (A)";
        public static string MainOutputCurrentCH2 = "Main Output Current CH2 (A)";
        public static string ACOutputCurrent = "AirCond Output Current CH1 (A)";

        public static string MainOutputVoltageCH1 = "Main Output Voltage CH1 (V)";
        public static string MainOutputVoltageCH2 = "Main Output Voltage CH2 (V)";
        public static string ACOutputVoltage = "AirCond Output Voltage CH1 (V)";

        public static string ACOutputTemperature = "AC Output Temperature";
        public static string InstrumentTemperature = "Instrument Temperature";
        public static string InstrumentHumidity = "Instrument Humidity";
        public static string ACOutputHumidity = "AC Output Humidity";

        public static string Moisture = "Moisture";
    }
}
