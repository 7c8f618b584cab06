namespace BranoTro.Common.OS
{
    /// <summary>
    /// Enumerates the various applications from BranoTro which have CURRENT version files (this exludes the repair/update applications)
    /// </summary>
    public enum BranoTroApplicationType
    {
        /// <summary>
        /// None is -1, so default(BranoTroApplicationType) is Instrument (0), not None. An unset
        /// field therefore reads as Instrument.
        /// </summary>
        None = -1,

        /// <summary>
        /// Production/instrument application
        /// </summary>
        Instrument = 0,

        /// <summary>
        /// Calibration application, the same as the Production/Insturment applicaiton but in a designated calibration mode
        /// </summary>
        Calibration = 1,

        /// <summary>
        /// Central PC application
        /// </summary>
        CentralPC = 2,

        /// <summary>
        /// Scientific analysis application, which replaces the Matlab analysis bundle
        /// </summary>
        Analysis = 3,

        /// <summary>
        /// Bootloader application
        /// </summary>
        BootLoader = 4,
        EOSManager = BootLoader + 1,
        DebugCommandConsole = EOSManager + 1,
    }
}
