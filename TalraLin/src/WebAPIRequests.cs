using System;
using System.Collections.Generic;

namespace TalraLin
{
    public class EOSUser
    {
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>
        /// Starts empty, not null, so contact methods can be added directly.
        /// </summary>
        public List<EOSUserContactMethod> ContactMethods { get; set; } = new List<EOSUserContactMethod>();
    }

    public class EOSUserContactMethod
    {
        public string Value { get; set; }
        /// <summary>
        /// Defaults to Email, the zero member of ContactMethod.
        /// </summary>
        public ContactMethod Method { get; set; }
        public bool Verified { get; set; }
    }

    /// <summary>
    /// Class for activating a license/product registration using a unique code
    /// </summary>
    public class WebApiLicenseActivationRequest
    {

        /// <summary>
        /// Unique Multi-part ID used to identify the computer system
        /// </summary>
        public string SystemID { get; set; }

        /// <summary>
        /// A system specific GUID private key
        /// </summary>
        public string PrivateKey { get; set; }

        /// <summary>
        /// Activation code for license seat activation
        /// </summary>
        public string ActivationCode { get; set; }

        /// <summary>
        /// Application type to allocate to
        /// </summary>
        public int ApplicationType { get; set; }
    }//end class

    /// <summary>
    /// Class used to request licenses allocation
    /// </summary>
    public class WebApiLicenseAllocationRequest
    {
        /// <summary>
        /// The licensed features that can be enabled
        /// </summary>
        public int LicenseFeatures { get; set; }

        /// <summary>
        /// The LicenseDuration option defines the expiration date of the license
        /// </summary>
        public int LicenseDurationDays { get; set; } = 365 * 110;

        /// <summary>
        /// The total number of licenses that can be created per AllocationKey
        /// </summary>
        public int LicenseCount { get; set; } = 1;

        /// <summary>
        /// Application type to allocate to
        /// </summary>
        public int ApplicationType { get; set; }

        /// <summary>
        /// The license creator password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The email address of the person creating the license
        /// </summary>
        public string RequestorEmail { get; set; }

        /// <summary>
        /// SolmetoLicenseActivation has properties with the same three names.
        /// </summary>
        public string Institution { get; set; }

        public string Contact { get; set; }

        public string PONumber { get; set; }

    }//end class

    /// <summary>
    /// Carries the same two credentials as the allocation and update requests.
    /// </summary>
    public class WebApiLicenseAuthenticationRequest
    {
        /// <summary>
        /// The license creator password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The email address of the person creating the license
        /// </summary>
        public string RequestorEmail { get; set; }
    }//end class

    /// <summary>
    /// Class that models a license update request
    /// </summary>
    public class WebApiLicenseUpdateRequest
    {
        /// <summary>
        /// Named LicensedFeatures here but LicenseFeatures in the allocation request and responses.
        /// JSON field names follow the property names.
        /// </summary>
        public int LicensedFeatures { get; set; }
        public string ActivationCode { get; set; }

        /// <summary>
        /// Defaults to 1, so an update that never sets it sends a count of one.
        /// </summary>
        public int LicenseCount { get; set; } = 1;

        public string Password { get; set; }
        public string RequestorEmail { get; set; }

        /// <summary>
        /// Whether the license has been deactivated
        /// </summary>
        public bool LicenseDeactivated { get; set; }
    }//end class

    /// <summary>
    /// The payload of a WebAPI request
    /// </summary>
    public class WebApiRequest
    {
        public string EncPayload { get; set; }

        /// <summary>
        /// Typed as object, so the serializer writes whatever runtime type is assigned.
        /// </summary>
        public object Payload { get; set; }
    }//end class

    /// <summary>
    /// Class that models a commission/decommission request
    /// </summary>
    public class WebApiSystemCommissionRequest
    {

        /// <summary>
        /// Unique Multi-part ID used to identify the computer system
        /// </summary>
        public string SystemID { get; set; }
        /// <summary>
        /// Reuses the commission state enum as the requested action, which defaults to
        /// Uncommissioned.
        /// </summary>
        public WebApiCommissionState Action { get; set; }
    }//end class

    /// <summary>
    /// Class for software registration requests
    /// </summary>
    public class WebApiSystemRegistrationRequest
    {
        /// <summary>
        /// Unique Multi-part ID used to identify the computer system
        /// </summary>
        public string SystemID { get; set; }
    

        public string EmailAddress { get; set; }

        public string RegistrationCode { get; set; }
}//end class

/// <summary>
/// Class for conveying a license allocation for activation response
/// </summary>
public class WebApiLicenseActivationResponse
{

        /// <summary>
        /// The system ID for the client
        /// </summary>
        public string SystemID { get; set; }

        /// <summary>
        /// An activation code that can be used to assist with license activation
        /// </summary>
        public string ActivationCode { get; set; }

        /// <summary>
        /// The newly allocated license key 
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// The application designation that was sent in the activation request
        /// </summary>
        public int ApplicationType { get; set; }

    }//end class


    /// <summary>
    /// Class for conveying a license allocation response
    /// </summary>
    public class WebApiLicenseAllocationResponse
    {
    /// <summary>
    /// An activation code that can be used to assist with license activation
    /// </summary>
    public string ActivationCode { get; set; }

    /// <summary>
    /// The number of activation licenses granted
    /// </summary>
    public int LicenseCount { get; set; }

    /// <summary>
    /// The allocated licensed features
    /// </summary>
    public int LicenseFeatures { get; set; }

        /// <summary>
        /// The application designation that was sent in the allocation request
        /// </summary>
        public int ApplicationType { get; set; }



    }//end class

    /// <summary>
    /// Class for conveying a license authentication response
    /// </summary>
    public class WebApiLicenseAuthenticationResponse
    {
        /// <summary>
        /// An authentication token that can be used to make license allocation requests.
        /// </summary>
        public string AuthenticationToken { get; set; }
    }//end class

    /// <summary>
    /// Class that models the Solmeto license activation
    /// </summary>
    public class WebApiLicensesResponse
    {
        /// <summary>
        /// Not initialized, so it is null when the JSON has no Licenses field.
        /// </summary>
        public List<SolmetoLicenseActivation> Licenses { get; set; }
    }

    /// <summary>
    /// Class that models the Web API license update response
    /// </summary>
    public class WebApiLicenseUpdateResponse
    {
        /// <summary>
        /// An activation code that can be used to assist with license activation
        /// </summary>
        public string ActivationCode { get; set; }

        /// <summary>
        /// The number of activation licenses granted
        /// </summary>
        public int LicenseCount { get; set; }

        /// <summary>
        /// The allocated licensed features
        /// </summary>
        public int LicenseFeatures { get; set; }
    }//end class

    /// <summary>
    /// Class for conveying responses
    /// </summary>
    public class WebApiResponse
    {
        public string Message { get; set; }
    }//end class
}
