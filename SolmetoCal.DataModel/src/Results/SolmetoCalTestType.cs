/*
 * Enumerates the calibration and commissioning tests and tags each one with a readable label, its
 * position on the checklist and in reports, and whether it is reportable for a core and for an
 * instrument. Every member has an explicit integer, so reordering or inserting members leaves
 * existing values unchanged. In every member that carries positions, the checklist and report
 * orders are equal. Every core-reportable test is also instrument-reportable.
 */
using BranoTro.Common.Attributes;
using System.ComponentModel;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// Positions are not unique. Order 1 is shared by six uniformity tests (values 4, 5, 6, 23, 24
    /// and 25), order 8 by values 7, 21 and 29, and order 15 by values 16, 17 and 22, so sorting on
    /// the attribute alone leaves those ties to the sort. No member uses order 7.
    /// </summary>
    public enum SolmetoCalTestType
    {
        /// <summary>
        /// Zero is the default of the enum, so an uninitialised test type reads as Unknown. It has
        /// no display positions and is reportable nowhere.
        /// </summary>
        [Description("Unknown")]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(false)]
        Unknown=0,
        [Description("Optics Alignment")]
        [ChecklistDisplayOrder(2)]
        [ReportDisplayOrder(2)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        OpticsAlignment =1,
        [Description("Led Status")]
        [ChecklistDisplayOrder(11)]
        [ReportDisplayOrder(11)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        LedStatus = 2,
        [Description("Optical Focus Uniformity")]
        [ChecklistDisplayOrder(4)]
        [ReportDisplayOrder(4)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        OpticalFocusUniformity = 3,
        /// <summary>
        /// First of three brightness uniformity tests, one each for brightfield, green and red
        /// fluorescence, and all three share order 1.
        /// </summary>
        [Description("Brightfield Optical Brightness Uniformity")]
        [ChecklistDisplayOrder(1)]
        [ReportDisplayOrder(1)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        BrightfieldOpticalBrightnessUniformity = 4,
        [Description("Green Fluorescence Optical Brightness Uniformity")]
        [ChecklistDisplayOrder(1)]
        [ReportDisplayOrder(1)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        GreenFluorescenceOpticalBrightnessUniformity = 5,
        [Description("Red Fluorescence Optical Brightness Uniformity")]
        [ChecklistDisplayOrder(1)]
        [ReportDisplayOrder(1)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        RedFluorescenceOpticalBrightnessUniformity = 6,
        [Description("Door Sensor")]
        [ChecklistDisplayOrder(8)]
        [ReportDisplayOrder(8)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        DoorSensor=7,
        /// <summary>
        /// First test reportable for cores as well as instruments. The core-reportable set is
        /// values 8, 9, 15, 16, 18, 22, 27 and 28.
        /// </summary>
        [Description("Cartridge Sensor")]
        [ChecklistDisplayOrder(12)]
        [ReportDisplayOrder(12)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        CartridgeSensor = 8,
        [Description("Clamp")]
        [ChecklistDisplayOrder(13)]
        [ReportDisplayOrder(13)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        Clamp = 9,
        [Description("LCD Backlight")]
        [ChecklistDisplayOrder(9)]
        [ReportDisplayOrder(9)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        LCDBacklight = 10,
        [Description("LCD Responsiveness")]
        [ChecklistDisplayOrder(10)]
        [ReportDisplayOrder(10)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        LCDResponsiveness = 11,
        [Description("Optical Calibration 1")]
        [ChecklistDisplayOrder(3)]
        [ReportDisplayOrder(3)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        OpticalCalibration1=12,
        [Description("Optical Calibration 2")]
        [ChecklistDisplayOrder(5)]
        [ReportDisplayOrder(5)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        OpticalCalibration2 = 13,
        [Description("Instrument Origin Calibration")]
        [ChecklistDisplayOrder(6)]
        [ReportDisplayOrder(6)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        InstrumentOriginCalibration=14,
        /// <summary>
        /// Value 15 is labelled as the fiducials calibration, while value 16, named
        /// CoreModuleCalibration, is labelled as the magnet calibration. Match these tests by value
        /// or label, not by member name.
        /// </summary>
        [Description("Core Module Fiducials Calibration")]
        [ChecklistDisplayOrder(14)]
        [ReportDisplayOrder(14)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        CoreModuleCalibrationFiducials = 15,
        [Description("Core Module Magnet Calibration")]
        [ChecklistDisplayOrder(15)]
        [ReportDisplayOrder(15)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        CoreModuleCalibration=16,
        /// <summary>
        /// Excluded from both core and instrument reports, like Unknown,
        /// PerformanceQualificationTest (20) and TCMIntegrationTest (26), though it still has
        /// checklist and report positions.
        /// </summary>
        [Description("Channel Scan lines")]
        [ChecklistDisplayOrder(15)]
        [ReportDisplayOrder(15)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(false)]
        ChannelScanlines = 17,
        [Description("Pressure Loss Test")]
        [ChecklistDisplayOrder(16)]
        [ReportDisplayOrder(16)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        PressureLossTest=18,
        [Description("Pump Connections Test")]
        [ChecklistDisplayOrder(17)]
        [ReportDisplayOrder(17)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        PumpConnectionsTest=19,
        [Description("Performance Qualification Test")]
        [ChecklistDisplayOrder(18)]
        [ReportDisplayOrder(18)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(false)]
        PerformanceQualificationTest=20,
        [Description("Chassis Fan")]
        [ChecklistDisplayOrder(8)]
        [ReportDisplayOrder(8)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        ChassisFan = 21,
        [Description("Core Magnet Cartridge Test")]
        [ChecklistDisplayOrder(15)]
        [ReportDisplayOrder(15)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        CoreMagnetCartridgeTest = 22,
        [Description("Brightfield Optical Background Uniformity Test")]
        [ChecklistDisplayOrder(1)]
        [ReportDisplayOrder(1)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        BrightfieldOpticalBackgroundUniformityTest = 23,
        [Description("Green Fluorescence Optical Background Uniformity Test")]
        [ChecklistDisplayOrder(1)]
        [ReportDisplayOrder(1)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        GreenFluorescenceOpticalBackgroundUniformityTest = 24,
        [Description("Red Fluorescence Optical Background Uniformity Test")]
        [ChecklistDisplayOrder(1)]
        [ReportDisplayOrder(1)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        RedFluorescenceOpticalBackgroundUniformityTest = 25,
        /// <summary>
        /// Its label marks it obsolete. It keeps value 26 and its positions, but neither report
        /// type includes it.
        /// </summary>
        [Description("Thermal Control Module Integration Commissioning Test (Obsolete)")]
        [ChecklistDisplayOrder(19)]
        [ReportDisplayOrder(19)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(false)]
        TCMIntegrationTest = 26,
        /// <summary>
        /// The thermal control and thermal performance tests take positions 20 and 21 and are
        /// reportable for both cores and instruments.
        /// </summary>
        [Description("Thermal Control Commissioning Test")]
        [ChecklistDisplayOrder(20)]
        [ReportDisplayOrder(20)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        TCMControlTest = 27,
        [Description("Thermal Performance Commissioning Test")]
        [ChecklistDisplayOrder(21)]
        [ReportDisplayOrder(21)]
        [ReportableCoreTest(true)]
        [ReportableInstrumentTest(true)]
        TCMPerformanceTest = 28,
        /// <summary>
        /// Last member, value 29, and the third test at order 8. A new test needs the next unused
        /// integer so that existing values stay fixed.
        /// </summary>
        [Description("Blower Fan Commissioning Test")]
        [ChecklistDisplayOrder(8)]
        [ReportDisplayOrder(8)]
        [ReportableCoreTest(false)]
        [ReportableInstrumentTest(true)]
        BlowerFanTest = 29
    }
}
