/*
 * Maps each SolmetoCal test type to the name of the view that runs it, so several test types can
 * share one view. Unknown maps to null silently. A type with no case logs a warning on the
 * "Service" logger and also returns null, so callers must handle a null route.
 */
using log4net;

namespace SolmetoCal.UI.Helpers
{
    using DataModel.Results;

    public static class ProcessRoutes
    {
        private static ILog _log = LogManager.GetLogger("Service");
        public static string GetProcessRoute(SolmetoCalTestType testType)
        {
            switch (testType)
            {
                // virtual / Internal tests
                case SolmetoCalTestType.Unknown: return null;

                // process tests
                case SolmetoCalTestType.OpticsAlignment: return "OpticalAlignmentView";
                case SolmetoCalTestType.OpticalFocusUniformity: return "FocusTestView";
                // The brightfield, green and red fluorescence brightness uniformity tests all open
                // the same view, as do the three background uniformity tests below.
                case SolmetoCalTestType.BrightfieldOpticalBrightnessUniformity:
                case SolmetoCalTestType.GreenFluorescenceOpticalBrightnessUniformity:
                case SolmetoCalTestType.RedFluorescenceOpticalBrightnessUniformity: return "IlluminationBrightnessView";
                case SolmetoCalTestType.BrightfieldOpticalBackgroundUniformityTest:
                case SolmetoCalTestType.GreenFluorescenceOpticalBackgroundUniformityTest:
                case SolmetoCalTestType.RedFluorescenceOpticalBackgroundUniformityTest: return "OpticalBackgroundView";
                // The LED, door, cartridge, clamp, LCD and fan checks all share the sensors view.
                case SolmetoCalTestType.LedStatus:
                case SolmetoCalTestType.DoorSensor:
                case SolmetoCalTestType.CartridgeSensor:
                case SolmetoCalTestType.Clamp:
                case SolmetoCalTestType.LCDBacklight:
                case SolmetoCalTestType.LCDResponsiveness:
                case SolmetoCalTestType.ChassisFan:
                case SolmetoCalTestType.BlowerFanTest: return "SensorsView";
                // Optical calibration part 1 runs in OpticalCalibrationView, part 2 (bottom) in
                // BottomOpticalCalibrationView.
                case SolmetoCalTestType.OpticalCalibration1: return "OpticalCalibrationView";
                case SolmetoCalTestType.OpticalCalibration2: return "BottomOpticalCalibrationView";
                case SolmetoCalTestType.InstrumentOriginCalibration: return "OriginCalibrationView";
                // The fiducial, module and scanline calibration steps all run in the same core
                // calibration view.
                case SolmetoCalTestType.CoreModuleCalibrationFiducials:
                case SolmetoCalTestType.CoreModuleCalibration:
                case SolmetoCalTestType.ChannelScanlines: return "CoreCalibrationView";
                case SolmetoCalTestType.CoreMagnetCartridgeTest: return "CoreMagnetCartridgeTestView";
                // Both pressure tests route to the view named for the pressure sensors.
                case SolmetoCalTestType.PressureLossTest:
                case SolmetoCalTestType.PumpConnectionsTest: return "PressureSensorsView";
                case SolmetoCalTestType.PerformanceQualificationTest: return "PQView";
                // All three TCM test types resolve to one integration test view.
                case SolmetoCalTestType.TCMControlTest:
                case SolmetoCalTestType.TCMPerformanceTest:
                case SolmetoCalTestType.TCMIntegrationTest: return "TCMIntegrationTestView";
                // Any new SolmetoCalTestType needs a case here; otherwise it logs a warning and
                // returns null.
                default:
                    // The warning includes the test type, so the missing case can be identified
                    // from the log.
                    _log.Warn($"Unable to retrieve route for process test: Unknown test type \"{testType}\"");
                    return null;
            }
        }
    }
}
