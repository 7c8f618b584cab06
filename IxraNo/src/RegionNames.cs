/*
 * String keys for the Prism UI regions, kept as constants so views and navigation code name the
 * same regions.
 */
namespace IxraNo
{
    public static class RegionNames
	{
		public const string AppRegion = "AppRegion";
		public const string ContentRegion = "ContentRegion";
		public const string ExperimentRegion = "ExperimentRegion";
		public const string SettingsRegion = "SettingsRegion";
		public const string MainRegion = "MainRegion";
		public const string BottomRegion = "BottomRegion"; 
		public const string ToastRegion = "ToastRegion"; 

    }
}
