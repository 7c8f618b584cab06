/*
 * Holds the region names as constants, so views and view models refer to each Prism region by one
 * shared string instead of repeating literals.
 */
namespace BranoTro.UI
{
    public static class RegionNames
    {
        /// <summary>
        /// Each value equals its own field name; a changed value must still match wherever that
        /// region name is declared.
        /// </summary>
        public const string AppRegion = "AppRegion";
        public const string ContentRegion = "ContentRegion";
        public const string SetupRegion = "SetupRegion";
        public const string MainRegion = "MainRegion";
        public const string BottomRegion = "BottomRegion";
        public const string InstrumentRegion = "InstrumentRegion";
        public const string SettingsRegion = "SettingsRegion";
        public const string RunsRegion = "RunsRegion";
        public const string ExperimentRunRegion = "ExperimentRunRegion";
        public const string ExperimentSetupRegion = "ExperimentSetupRegion";
        public const string HistoryRegion = "HistoryRegion";
        public const string ToastRegion = "ToastRegion";
    }
}
