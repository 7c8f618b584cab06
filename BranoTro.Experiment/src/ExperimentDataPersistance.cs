using System;
using System.IO;
using System.Linq;

namespace BranoTro.Experiment
{
    /// <summary>
    /// Naming of experiment folders on disk.
    /// </summary>
    public static class ExperimentDataPersistance
    {
        /// <summary>
        /// A folder name unique to the second: "yyyyMMdd_HHmmss_" then the experiment name and
        /// barcode (calibration runs: the core serial number), with characters not allowed in
        /// file names replaced by '_'. Empty parts are left out.
        /// </summary>
        public static string GetExperimentFolderName(ExperimentType experimentType, string experimentName, string barcode, string coreSN)
        {
            string id = experimentType == ExperimentType.Calibration && !string.IsNullOrWhiteSpace(coreSN) ? coreSN : barcode;
            var parts = new[] { DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss"), experimentName, id }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => MakeSafe(x.Trim()));
            return string.Join("_", parts);
        }

        private static string MakeSafe(string name)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
