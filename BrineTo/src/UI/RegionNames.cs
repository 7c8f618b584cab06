/*
 * Holds the region-name strings that views use when navigating.
 */
namespace BrineTo.UI
{
    public static class RegionNames
    {

        public const string ContentRegion = "ContentRegion";
        public const string ToastRegion = nameof(ToastRegion);

    }
}
