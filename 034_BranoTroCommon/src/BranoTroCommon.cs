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
        /// The valid axis values 0 to 2 double as array indices, so their order matters.
        /// </summary>
        Invalid = -1,
        X = 0,
        Y,
        Z
    }

    /// <summary>
    /// Serialized as the EnumMember strings, so renaming a value breaks stored JSON and the numbers
    /// themselves are not saved.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ImagingModeName
    {
        [EnumMember(Value = "None")]
        None = 0,
        [EnumMember(Value = "Brightfield")]
        Brightfield = 1,
        [EnumMember(Value = "Green fluorescence")]
        GreenFluorescence = 2,
        [EnumMember(Value = "Red fluorescence")]
        RedFluorescence = 3
    }

    public enum ScanType
    {
        None = 0,
        FullChannelScan = 1,
        FastChannelScan = 2,
        ResumeChannelScan = 3,
        PreChannelScan = 4,
        SampleFlowScan = 5,
        CoreFiducialScan = 6,
        CoreMagnetScan = 7,
        FullChannel3DScan = 8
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
        /// Negative values are non-capture or error cases; 0 is success.
        /// </summary>
        UnknownError = -3,
        Unknown = -2,
        FromFile = -1,
        Success = 0,
        TimeOutError = 1
    };
    
    /// <summary>
    /// The numeric values hold the temperatures in °C where there is one; JSON stores the
    /// EnumMember string, so those strings must stay stable.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Temperature
    {
        /// <summary>
        /// Negative values are combined settings that pair a cooling phase with a ramp target, not
        /// temperatures below zero.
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
        /// 0 together with the empty display name and icon stands for no temperature setting.
        /// </summary>
        [Description("Idle.")]
        [BranoTroDisplayName("")]
        [IconID("")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "IdleByTemperature")]
        IdleByTemperature = 0,

        [Description("Environmental temperature.  Not controlled.")]
        [BranoTroDisplayName("Ambient")]
        [IconID("TemperatureAmbientIcon")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "Ambient")]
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

        [Description("Controlled Room Temperature.")]
        [BranoTroDisplayName("CRT")]
        [IconID("TemperatureCRTIcon")]
        [RequireControl(false)]
        [IsCool(false)]
        [IsWarm(false)]
        [EnumMember(Value = "20C")]
        T20C = 20,

        [Description("Controlled temperature around 35°C.")]
        [BranoTroDisplayName("Warm")]
        [IconID("TemperatureWarmIcon")]
        [RequireControl(true)]
        [IsCool(false)]
        [IsWarm(true)]
        [EnumMember(Value = "37C")]
        T37C = 37,

        /// <summary>
        /// 999 and -999 are sentinels outside every real temperature.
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
        Invalid = -999
    }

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
