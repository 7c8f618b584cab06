/*
 * Shared messaging enums: result identifiers, and status codes where many alias names collapse
 * onto a few underlying numbers.
 */
using Newtonsoft.Json;

using System.ServiceModel;

namespace BranoTro.MessagingInterfaces
{
    public enum ResultsId
    {
        Result = 0,
        AppResult,
    }
    /// <summary>
    /// Aliases equal their target, so OK, SUCCESS and PR_OK compare equal and cannot be told apart
    /// once stored.
    /// </summary>
    public enum StatusCode
    {
        scOK = 0,
        OK = scOK,
        SUCCESS = scOK,
        Success = scOK,
        READY = scOK,
        Ready = scOK,
        STATUS_CODE_OK = scOK,
        NO_ERROR = scOK,
        COMPLETED_OK = scOK,
        StatusCompleted = scOK,
        PR_OK = scOK,
        scError,
        ERROR = scError,
        Error = scError,
        FAIL = scError,
        Fail = scError,
        Failure = scError,
        FAILED = scError,
        Failed = scError,
        StatusFail = scError,
        FailedProcessing = scError,
        CALLBACK_FAILED = scError,
        API_OTHER = scError,
        scBadArgument,
        BAD_REQUEST = scBadArgument,
        FailedNonexistRecord = scBadArgument,
        scNoInstrument,
        scNotInitialized,
        ProductError = scNotInitialized,
        /// <summary>
        /// Implicit values count on from the previous member, alias or not: ProductError is 4, so
        /// scInvalidVersion is 5.
        /// </summary>
        scInvalidVersion,
        scWrongPasscode,
        scInstrumentBusy,
        scUnknown,
        scNotCalibrated,
    }
}
