namespace TalraLin
{
    /// <summary>
    /// A new instance starts Uncommissioned and Unregistered, the zero members of both enums. Its
    /// string properties start as null.
    /// </summary>
    public class SolmetoRegistration
    {
        /// <summary>
        /// Unique Multi-part ID used to identify the computer system
        /// </summary>
        public string SystemID { get; set; }

        /// <summary>
        /// The Web API commission state of the product family
        /// 
        /// Uncommissioned, Commissioned, Locked, etc.
        /// </summary>
        public WebApiCommissionState CommissionState { get; set; }

        /// <summary>
        /// The current registration state: 
        /// 
        /// Unregistered, RequestSent, Registered, etc.
        /// </summary>
        public WebApiRegistrationState RegistrationState { get; set; }

        /// <summary>
        /// The registration code that is entered by the user that grants them access to the product family
        /// </summary>
        public string RegistrationCode { get; set; }

        /// <summary>
        /// The email address of the user associated with the registration code entered
        /// </summary>
        public string RegistrationUser { get; set; }

    }//end class


}//end ns
