/*
 * Mode values 0 to 5; RampInit and MaintainInit alias Ramping and Maintaining.
 */
namespace BrineTo.DataModel
{
    public enum TecEMCMode
    {
        None = 0,
        Maintaining,
        Ramping,
        ThermalCycle = 3,
        BeforeReachSetPoint = 4,
        AfterReachSetPoint = 5,
        // Names used by EMCViewModel.
        RampInit = Ramping,
        MaintainInit = Maintaining,
    }
}
