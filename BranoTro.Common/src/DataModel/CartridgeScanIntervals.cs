using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Common.DataModel
{
    /// <summary>
    /// Each tuple is (scan type, cutoff in seconds since cycle start, minimum seconds between
    /// scans); entries are matched in list order, so cutoffs must ascend per scan type.
    /// </summary>
    public class CartridgeScanIntervals
    {
        public double MaxCartridgeScanDurationInSeconds { get; set; }
        public List<Tuple<ScanType, double,double>> RelativeTimeAndScanIntervals { get; set; }

        public CartridgeScanIntervals() { }

        /// <summary>
        /// Constructor for a simple set of cartridge scan intervals.
        /// </summary>
        /// <param name="scan_type"></param>
        /// <param name="scan_duration">Maximum duration of cartridge scanning in seconds</param>
        /// <param name="scan_interval">Interval to minimum interval for scanning, in seconds.</param>
        public CartridgeScanIntervals(ScanType scan_type, double scan_duration, double scan_interval)
        {
            MaxCartridgeScanDurationInSeconds = scan_duration;
            RelativeTimeAndScanIntervals = new List<Tuple<ScanType, double, double>>();
            RelativeTimeAndScanIntervals.Add(new Tuple<ScanType, double, double>(scan_type, scan_duration, scan_interval));
        }

        /// <summary>
        /// Calculate the time until the next scan can be started
        /// </summary>
        /// <param name="scan_type">The type of the next scan to perform</param>
        /// <param name="t0">The start time of the reading cycle to which this scan belongs</param>
        /// <param name="t_prev_scan">The start time of the last scan</param>
        /// <returns></returns>
        public double GetWaitTimeForNextScan(ScanType scan_type, DateTimeOffset t0, DateTimeOffset t_prev_scan)
        {
            DateTimeOffset t_now = DateTimeOffset.Now;
            double result = double.MaxValue;

            // All three spans use one captured "now", so they stay consistent with each other
            // during this call.
            var t_since_start = (t_now - t0).TotalSeconds;
            var t_since_prev = (t_now - t_prev_scan).TotalSeconds;
            var t_prev_since_start = (t_prev_scan - t0).TotalSeconds;

            // see if this cartridge has passed the end of the reading cycle:
            if (t_prev_since_start > MaxCartridgeScanDurationInSeconds) return result;   // can't read the cartridge anymore

            // The first entry of the matching type whose cutoff lies beyond the previous scan's
            // offset wins; a type with no entry leaves the result at double.MaxValue.
            foreach (var item in RelativeTimeAndScanIntervals)
            {
                if (item.Item1 == scan_type)
                {
                    if (t_prev_since_start < item.Item2)
                    {
                        // Example: 60 s interval, previous scan 45 s ago gives a wait of 15 s; an
                        // overdue scan is clamped to 0 rather than going negative.
                        result = Math.Max(0, item.Item3 - t_since_prev);
                        break;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// This configurations applies only to the white-light scan, where cartridges are scanned at most once per minute within the first hour,
        ///    and at most once every two minutes from 1 hour to 1.5 hours.
        /// </summary>
        /// <returns></returns>
        public static CartridgeScanIntervals GetDefault()
        {
            // use the standard setting (60 s interval for the first hour, then 120 s interval for 30 minutes)
            CartridgeScanIntervals c = new CartridgeScanIntervals();

            c.MaxCartridgeScanDurationInSeconds = 90 * 60;   // 1.5 hours

            c.RelativeTimeAndScanIntervals = new List<Tuple<ScanType, double, double>>();

            // Up to 60 min after the cycle starts, scans are spaced at least 60 s apart.
            Tuple<ScanType, double, double> t1 = new Tuple<ScanType, double, double>(ScanType.FullChannelScan, 60 * 60, 60);
            c.RelativeTimeAndScanIntervals.Add(t1);

            // From 60 to 90 min the spacing is 120 s; past 90 min no further scans are allowed.
            Tuple<ScanType, double, double> t2 = new Tuple<ScanType, double, double>(ScanType.FullChannelScan, 90 * 60, 120);
            c.RelativeTimeAndScanIntervals.Add(t2);

            return c;
        }



    }
}
