/*
 * Functional test kinds numbered 0 to 4 from ClampLimitSwitches; every later name is an alias of
 * one of them, so several names parse to the same value.
 */
namespace BrineTo.DataModel
{
    public enum FunctionalTestType
    {
        ClampLimitSwitches,
        Focus,
        PressureLoss,
        DoorMonitor,
        XYZStage,
        Clamp = ClampLimitSwitches,
        Pressure = PressureLoss,
        Stages = XYZStage,
        // Names used by TestViewModel and PressureSensorsViewModel.
        ClampLimitSwitch = ClampLimitSwitches,
        FocusReliability = Focus,
        XYZStagesReliability = XYZStage,
        PressureLossTest = PressureLoss,
    }
}
