using Newtonsoft.Json;

using System.ServiceModel;

namespace BranoTro.MessagingInterfaces
{
    /// <summary>
    /// Keys for result values; Result is 0 and AppResult is 1.
    /// </summary>
    public enum ResultsId
    {
        Result = 0,
        AppResult,
    }
    /// <summary>
    /// scOK is 0 and every other code is nonzero, so a zero check alone tells success. The order is
    /// part of the contract, so new codes go at the end.
    /// </summary>
    public enum StatusCode
    {
        scOK = 0,
        scError,
        scBadArgument,
        scNoInstrument,
        scNotInitialized,
        scInvalidVersion,
        scWrongPasscode,
        scInstrumentBusy,
        scUnknown,
        scNotCalibrated,
    }
}
