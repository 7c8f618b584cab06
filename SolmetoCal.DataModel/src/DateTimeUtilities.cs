/*
 * Maps a timestamp's UTC offset in hours to a short location code, using inclusive ranges and
 * falling back to "RST".
 */
using System;

namespace SolmetoCal.DataModel
{
	public static class DateTimeUtilities
	{
		public static string ToLocation(this DateTimeOffset datetime)
		{
			var offset = datetime.Offset.TotalHours;

			// Check offset values to assign location
			if (offset >= -8 && offset <= -7)
			{
				return "CA";
			}
			if (offset >= 10 && offset <= 11)
			{
				return "MEL";
			}
			return "RST";
		}
	}
}
