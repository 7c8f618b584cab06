using System;
using System.Collections.Generic;

namespace TalraLin
{
    /// <summary>
    /// Class that models the result of the WebAPIEOSLicenseAllocation response
    /// </summary>
    public class SolmetoLicenseActivation
    {
        /// <summary>
        /// Throws NullReferenceException if RegisteredSystems has been set to null.
        /// </summary>
        public int RegisteredSystemCount 
            { get => RegisteredSystems.Count; }

        public string Institution { get; set; }

        public string Contact { get; set; }

        public string PONumber { get; set; }
        public int ApplicationType { get; set; }



        /// <summary>
        /// Product family activation code allocated
        /// </summary>
        public string ActivationCode { get; set; }

        /// <summary>
        /// Total number of licenses that can be allocated
        /// </summary>
        public int LicenseCount { get; set; }

        /// <summary>
        ///  date time when the license license expired 
        /// </summary>
        public DateTimeOffset LicenseExpiration { get; set; } = System.DateTimeOffset.MaxValue;

        public string LicenseExpirationStr
        {
            get
            {
                // More than 365 days ahead reads as Perpetual. Anything else, past dates included,
                // shows as Trial, e.g. 400 days out gives Perpetual and 30 days gives Trial.
                if ((LicenseExpiration - System.DateTimeOffset.Now).TotalDays > 365)
                    return "Perpetual";

                // The format has two spaces between date and time and a 12-hour clock, with the
                // AM/PM designator taken from the current culture.
                return "Trial (" + LicenseExpiration.ToString("yyyy-MM-dd  hh:mm tt") + ")";
            }
        }

        /// <summary>
        /// The date this license was cerated
        /// </summary>
        public DateTimeOffset DateCreated { get; set; } = System.DateTimeOffset.MaxValue;



        public string DateCreatedStr
        {
            // An unset DateCreated prints DateTimeOffset.MaxValue.
            get { return DateCreated.ToString("yyyy-MM-dd  hh:mm tt"); }
        }


        /// <summary>
        /// The licensed features that can be enabled
        /// </summary>
        public int LicensedFeatures { get; set; }

        /// <summary>
        /// Who is creating the license
        /// </summary>
        public string LicenseCreator { get; set; }

        /// <summary>
        /// Whether the license has been deactivated
        /// </summary>
        public bool LicenseDeactivated { get; set; }

        /// <summary>
        /// List of systems that have been registered to receive a license
        /// </summary>
        public List<SolmetoLicenseRegisteredSystem> RegisteredSystems { get; set; } = new List<SolmetoLicenseRegisteredSystem>();
    }//end class
}//end ns
