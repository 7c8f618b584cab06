namespace TalraLin
{
    /// <summary>
    /// The registration state
    /// </summary>
    public enum WebApiRegistrationState
    {
        /// <summary>
        /// Members are numbered in order from 0. Reordering or inserting members changes the
        /// numbers that are stored and sent.
        /// </summary>
        Unregistered = 0,
        RequestSent,
        Registered,
        Disabled,
        EmailInvalid
    }//end class

    /// <summary>
    /// The commission state
    /// </summary>
    public enum WebApiCommissionState
    {
        Uncommissioned = 0,
        Commissioned,
        Decommissioned,
        Locked
    }//end class

    public enum ContactMethod
    {
        /// <summary>
        /// Email is 0 and Phone is 1 by declaration order.
        /// </summary>
        Email,
        Phone
    }
}
