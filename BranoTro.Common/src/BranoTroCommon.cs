/*
 * Shared enums for axes, imaging modes, scan kinds, capture outcomes, temperature settings and
 * geometric transforms. Several enums give one number to many names, so a stored or compared value
 * stands for all of its aliases at once. ImagingModeName and Temperature are tied to
 * FormerNamesEnumConverter and carry EnumMember and FormerNames strings on their members, while
 * TransformationType uses Newtonsoft's StringEnumConverter. Temperature members also carry
 * description, display name, icon, control and cool/warm flag attributes, which can only be read
 * through reflection on the member.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using BranoTro.Common.Attributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BranoTro.Common
{
    /// <summary>
    /// For axis to index of array.
    /// </summary>
    public enum InstrumentAxis
    {
        /// <summary>
        /// Invalid is -1 so that X, Y and Z take 0, 1 and 2 and can index a three-element array
        /// directly; NONE is the same -1 value, so a check against either name matches both.
        /// </summary>
        Invalid = -1,
        NONE = Invalid,
        X = 0,
        Y,
        Z
    }

    /// <summary>
    /// For the fluorescence modes the EnumMember text differs from the identifier, e.g.
    /// GreenFluorescence carries "Green fluorescence", and FormerNames attaches further strings for
    /// this converter to use.
    /// </summary>
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum ImagingModeName
    {
        [EnumMember(Value = "None")]
        None = 0,
        [EnumMember(Value = "Brightfield")]
        [FormerNames("BF")]
        Brightfield = 1,
        [EnumMember(Value = "Green fluorescence")]
        [FormerNames("FL1", "FLBlue", "Fluorescent_Green", "FluoroGreen1", "G", "Green", "GreenFL", "Greenfield")]
        GreenFluorescence = 2,
        [EnumMember(Value = "Red fluorescence")]
        [FormerNames("FL2", "FLRed", "Fluorescent_Red", "FluoroRed", "R", "Red", "RedFL", "Redfield")]
        RedFluorescence = 3,
        /// <summary>
        /// From DOD on each value is the previous one plus one, so DOD is 4 and StainB is 14;
        /// inserting a member in this run renumbers every member after it.
        /// </summary>
        [EnumMember(Value = "DOD")] DOD = RedFluorescence + 1,
        [EnumMember(Value = "DartClassic")] DartClassic = DOD + 1,
        [EnumMember(Value = "G3_Trajectory")] G3_Trajectory = DartClassic + 1,
        [EnumMember(Value = "GLS")] GLS = G3_Trajectory + 1,
        [EnumMember(Value = "MLS")] MLS = GLS + 1,
        [EnumMember(Value = "Metadata")] Metadata = MLS + 1,
        [EnumMember(Value = "Multifluor")] Multifluor = Metadata + 1,
        [EnumMember(Value = "Normal")] Normal = Multifluor + 1,
        [EnumMember(Value = "Padding")] Padding = Normal + 1,
        [EnumMember(Value = "StainA")] StainA = Padding + 1,
        [EnumMember(Value = "StainB")] StainB = StainA + 1,
    }

    public enum ScanType
    {
        /// <summary>
        /// Many names share one value: None, NotDefined and New are all 0, and PreChannelScan,
        /// PreScan, PrescanIdentification, PreScanSepChannel, NonTipPreScan and MONTAGE are all 4,
        /// so Enum.ToString on such a value is not guaranteed to return the name that was assigned.
        /// </summary>
        None = 0,
        NotDefined = None,
        New = None,
        FullChannelScan = 1,
        FullChannel = FullChannelScan,
        FullScan1 = FullChannelScan,
        FastChannelScan = 2,
        ResumeChannelScan = 3,
        ResumeScanSepChannel = ResumeChannelScan,
        PreChannelScan = 4,
        PreScan = PreChannelScan,
        PrescanIdentification = PreChannelScan,
        PreScanSepChannel = PreChannelScan,
        NonTipPreScan = PreChannelScan,
        SampleFlowScan = 5,
        SampleFlow = SampleFlowScan,
        SampleFlowSingleChannel = SampleFlowScan,
        FlowScan_5th = SampleFlowScan,
        CoreFiducialScan = 6,
        CoreMagnetScan = 7,
        FullChannel3DScan = 8,
        Scan3D = FullChannel3DScan,
        BF_Full = FullChannel3DScan + 1,
        BackgroundCarrier = BF_Full + 1,
        ExperimentScan_2nd = BackgroundCarrier + 1,
        FIDUCIAL_JIG_FOCUS_STACK = ExperimentScan_2nd + 1,
        FOCUS_STACK = FIDUCIAL_JIG_FOCUS_STACK + 1,
        FocusOverlay = FOCUS_STACK + 1,
        Fractionation_TrajectoryCapture = FocusOverlay + 1,
        FullScan2 = Fractionation_TrajectoryCapture + 1,
        Global = FullScan2 + 1,
        GreyScale = Global + 1,
        ImageScan = GreyScale + 1,
        // The scan whose images establish the montage transforms (MontageImageAlignment) is the prescan.
        MONTAGE = PreChannelScan,
        /// <summary>
        /// ImageScan is 19, and ImageScan + 2 makes SingleChannelMontage 21, so no member has the
        /// value 20; SingleZ to ZStack then follow as 22 to 25.
        /// </summary>
        SingleChannelMontage = ImageScan + 2,
        SingleZ = SingleChannelMontage + 1,
        SubScan = SingleZ + 1,
        SubScanRecirculated = SubScan + 1,
        ZStack = SubScanRecirculated + 1,
    }

    /// <summary>
    /// Holds extra information about the image capture type.
    /// This is extra information to help differentiate between various
    /// Status values of LEDStatus class, because this is a more complete
    /// data structure than just its status value.
    /// </summary>
    /// 
    public enum ImageCaptureResult
    {
        /// <summary>
        /// Success is 0 with OK and Succeeded as aliases, and TimeOutError is 1 with Timeout as
        /// alias; the other outcomes use -1 to -3, so a test of value &lt; 0 picks exactly
        /// FromFile, Unknown and UnknownError.
        /// </summary>
        UnknownError = -3,
        Unknown = -2,
        FromFile = -1,
        Success = 0,
        OK = Success,
        Succeeded = Success,
        TimeOutError = 1,
        Timeout = TimeOutError,
    };
    
    /// <summary>
    /// Most numeric values match the degree figure in the identifier (T4C is 4, T37C is 37), while
    /// IdleByTemperature is 0 and All and Invalid use the sentinels 999 and -999.
    /// </summary>
    [JsonConverter(typeof(FormerNamesEnumConverter))]
    public enum Temperature
    {
        /// <summary>
        /// T_10C, T_15C and T_22C hold negative values, so a range test such as value &gt; 0 leaves
        /// them out even though each is a controlled, cool setting.
        /// </summary>
        [Description("Cold for 40 minutes and then ramp up to 10C.")]
        [BranoTroDisplayName("Cold-10C")]
        [IconID("TemperatureColdIcon")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "-10C")]
        T_10C = -10,

        [Description("Cool during levitation. Ramp up to 15C for 15 minutes before collection.")]
        [BranoTroDisplayName("Cool-15C")]
        [IconID("TemperatureCoolIcon")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "-15C")]
        T_15C = -15,

        [Description("Cool during levitation. Ramp up to 21C for 15 minutes before collection.")]
        [BranoTroDisplayName("Cool-21C")]
        [IconID("TemperatureCoolIcon")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "-22C")]
        T_22C = -22,

        /// <summary>
        /// IdleByTemperature is the zero value and so the default of any uninitialised Temperature
        /// field; it sets no control, cool or warm flag.
        /// </summary>
        [Description("Idle.")]
        [BranoTroDisplayName("")]
        [IconID("")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "IdleByTemperature")]
        [FormerNames("Default")]
        IdleByTemperature = 0,

        [Description("Environmental temperature.  Not controlled.")]
        [BranoTroDisplayName("Ambient")]
        [IconID("TemperatureAmbientIcon")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "Ambient")]
        [FormerNames("Room", "MC_Temp_25C")]
        Ambient = 25,

        [Description("Environment temperature with forced air flow.")]
        [BranoTroDisplayName("Air")]
        [IconID("TemperatureAirIcon")]
        [RequireControl(true)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "AmbientAir")]
        AmbientAir = 28,

        [Description("Average sample temperature ranges from 7°C to 10°C.")]
        [BranoTroDisplayName("Cold")]
        [IconID("TemperatureColdIcon")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "4C")]
        T4C = 4,

        [Description("Average sample temperature ranges from 12°C to 14°C.")]
        [BranoTroDisplayName("Cool")]
        [IconID("TemperatureCoolIcon")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "10C")]
        T10C = 10,

        [Description("Average sample temperature ranges from 16°C to 18°C.")]
        [BranoTroDisplayName("15°C")]
        [IconID("")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "15C")]
        T15C = 15,

        /// <summary>
        /// Must use this new settings, where 20C collection could cause controller/cartridge to exceed maximum heat power.
        /// Collection must still use 20C.
        /// </summary>
        [Description("Average sample temperature ranges from 18°C to 20°C (Controlled Room Temperature).")]
        [BranoTroDisplayName("CRT18")]
        [IconID("TemperatureCRTIcon")]
        [RequireControl(true)]
        [IsCool(true)]
        [IsWarm(false)]
        [EnumMember(Value = "18C")]
        T18C = 18,

        /// <summary>
        /// T20C requires control but, unlike T18C and the colder settings, has IsCool false.
        /// </summary>
        [Description("Controlled Room Temperature.")]
        [BranoTroDisplayName("CRT")]
        [IconID("TemperatureCRTIcon")]
        [RequireControl(true)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "20C")]
        T20C = 20,

        /// <summary>
        /// T37C is the only member whose IsWarm flag is true.
        /// </summary>
        [Description("Controlled temperature around 35°C.")]
        [BranoTroDisplayName("Warm")]
        [IconID("TemperatureWarmIcon")]
        [RequireControl(true)]
        [IsCool(false)]
        [IsWarm(true)]
        [EnumMember(Value = "37C")]
        T37C = 37,

        /// <summary>
        /// All (999) and Invalid (-999) lie far outside the range of the real settings and set no
        /// control, cool or warm flag.
        /// </summary>
        [Description("Denated for All Temperatures")]
        [BranoTroDisplayName("")]
        [IconID("")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "All")]
        All = 999,

        [Description("Not selected")]
        [BranoTroDisplayName("")]
        [IconID("")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "Invalid")]
        [FormerNames("None", "NotSet", "NoTemperatureDefined", "INVALID_TEMPERATURE", "Unknown")]
        Invalid = -999
    }

    /// <summary>
    /// Values 0 to 7 are given explicitly, and StringEnumConverter writes and reads each member by
    /// its EnumMember text.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TransformationType
    {
        [EnumMember(Value = "None")]
        None = 0,
        [EnumMember(Value = "Translation")]
        Translation = 1,
        [EnumMember(Value = "Rotation")]
        Rotation = 2,
        [EnumMember(Value = "Scaling")]
        Scaling = 3,
        [EnumMember(Value = "RotationX")]
        RotationX = 4,
        [EnumMember(Value = "RotationY")]
        RotationY = 5,
        [EnumMember(Value = "RotationZ")]
        RotationZ = 6,
        [EnumMember(Value = "XformMatrix")]
        XformMatrix = 7
    }
}
