using log4net;

namespace SolmetoCal.UI.Helpers
{
    using DataModel.Results;

    public static class ProcessRoutes
    {
        private static ILog _log = LogManager.GetLogger("Service");
        /// <summary>
        /// Maps a test type to the name of the view that runs it. Several steps of one test share a
        /// view, and null means there is no screen to navigate to.
        /// </summary>
        public static string GetProcessRoute(SolmetoCalTestType testType)
        {
            switch (testType)
            {
                // virtual / Internal tests
                case SolmetoCalTestType.NotStartedYet: return null;

                // process tests
                case SolmetoCalTestType.OpticalAlignment: return "OpticalAlignmentView";
                case SolmetoCalTestType.FocusTest: return "FocusTestView";
                case SolmetoCalTestType.IlluminationTest:
                case SolmetoCalTestType.IlluminationTest1:
                case SolmetoCalTestType.IlluminationTest2: return "IlluminationBrightnessView";
                case SolmetoCalTestType.OpticalBackgroundTopSyringeStep:
                case SolmetoCalTestType.OpticalBackgroundBottomStep:
                case SolmetoCalTestType.OpticalBackgroundTest: return "OpticalBackgroundView";
                case SolmetoCalTestType.LaserIntensitySensor:
                case SolmetoCalTestType.SampleIntensitySensor:
                case SolmetoCalTestType.IlluminationIntensitySensor:
                case SolmetoCalTestType.BottomSensor:
                case SolmetoCalTestType.TopSensor:
                case SolmetoCalTestType.TemperatureSensor:
                case SolmetoCalTestType.ThermistorMicroHeater:
                case SolmetoCalTestType.CoreMagnetCartridgeSkippedTest: return "SensorsView";
                case SolmetoCalTestType.BottomOpticalCalibration: return "OpticalCalibrationView";
                case SolmetoCalTestType.BottomSensors: return "BottomOpticalCalibrationView";
                case SolmetoCalTestType.OriginCalibration: return "OriginCalibrationView";
                case SolmetoCalTestType.SyringeLoading:
                case SolmetoCalTestType.OpticalCalibration:
                case SolmetoCalTestType.OpticalCalibrationD: return "CoreCalibrationView";
                case SolmetoCalTestType.CoreMagnetCartridgeTest: return "CoreMagnetCartridgeTestView";
                case SolmetoCalTestType.PositivePressureTest:
                case SolmetoCalTestType.NegativePressureTest: return "PressureSensorsView";
                case SolmetoCalTestType.PressureSensorsPQTest: return "PQView";
                case SolmetoCalTestType.TCMIntegrationTopSyringeStep:
                case SolmetoCalTestType.TCMIntegrationBottomStep:
                case SolmetoCalTestType.TCMIntegrationTest: return "TCMIntegrationTestView";
                // Any new SolmetoCalTestType needs a case here; otherwise it logs a warning and
                // returns null.
                default:
                    _log.Warn($"Unable to retrieve route for process test: Unknown test type \"{testType}\"");
                    return null;
            }
        }
    }
}
