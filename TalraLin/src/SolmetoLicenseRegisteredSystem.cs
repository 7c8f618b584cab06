/*
 * Records one registered system's ID, its license key and its registration time, which defaults to
 * DateTimeOffset.MaxValue.
 */
using System;

namespace TalraLin
{
    public class SolmetoLicenseRegisteredSystem
    {
        public string SystemID { get; set; }
        public string LicenseKey { get; set; }
        public DateTimeOffset RegisteredDate { get; set; } = System.DateTimeOffset.MaxValue;

    }
}
