namespace BranoTro.ExceptionHandler
{
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// All the self define exception class SHOULD derive from instrument control runtime exception class(BranoTro.ExceptionHandler.BranoTroException)
    /// When exception raises, it will be caught by exception handler.
    /// 
    /// Each exception has fixed error code, which related to a error message, and how to resolve advice.
    /// </summary>
    public class BranoTroException : Exception
    {
        #region instrument control exception framework

        // error code dictionary static object
        static Dictionary<SolmetoErrorCodes, SolmetoError> _errorCodeLookup = new Dictionary<SolmetoErrorCodes, SolmetoError>();

        /// <summary>
        /// Load error code dictionary when starting
        /// </summary>
        public static void LoadErrorCodeDictionary()
        {
            LoadErrorCodeDictionary(Properties.Resources.ErrorCodeDictionary);
        }

        public static void LoadErrorCodeDictionary(string json) 
        { 
            try
            {
                JsonSerializerSettings setting = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
                foreach (SolmetoError solmetoError in JsonConvert.DeserializeObject<SolmetoError[]>(json, setting))
                {
                    // For duplicate codes the last entry wins. The dictionary is never cleared, so
                    // a second load merges over earlier entries.
                    _errorCodeLookup[solmetoError.SolmetoErrorCode] = solmetoError;
                }
                // make sure each enum code has an entry
                foreach (SolmetoErrorCodes solmetoEnumCode in Enum.GetValues(typeof(SolmetoErrorCodes)))
                {
                    // A code absent from the JSON gets an Undefined placeholder, so later lookups
                    // return that placeholder rather than the Fatal fallback below.
                    if (!_errorCodeLookup.ContainsKey(solmetoEnumCode))
                    {
                        _errorCodeLookup[solmetoEnumCode] = new SolmetoError { SolmetoErrorCode = solmetoEnumCode, DisplayMessage = "Undefined" };
                        Console.WriteLine($"Error code {solmetoEnumCode} note defined in dictionary");
                    }
                }
            }
            catch(Exception exp)
            {
                // Any failure, including malformed JSON, surfaces as an Unknown error. Entries
                // added before the failure stay in the dictionary.
                throw new BranoTroException(SolmetoErrorCodes.Unknown
                    , exp.Message
                    , exp);
            }
        }

        /// <summary>
        /// Get solmeto error from the dictionary. 
        /// This is static method. Called by derived classes to get the solmeto error from dictionary
        /// </summary>
        public static SolmetoError GetSolmetoError(SolmetoErrorCodes type)
        {
            // This applies before any load or after a failed one. It builds a new Fatal entry on
            // each call and does not cache it.
            if(!_errorCodeLookup.ContainsKey(type))
            {
                return new SolmetoError
                {
                    SolmetoErrorCode = type,
                    Severity = ErrorSeverities.Fatal,
                    DisplayMessage = "Undefined error",
                };
            }
            else
            {
                return _errorCodeLookup[type];
            }
        }
        public SolmetoError SolmetoError
        {
            get; private set;
        }
        public SolmetoErrorCodes SolmetoErrorCode { get; private set; }


        #endregion



        private readonly ILog LCLog = LogManager.GetLogger("LCException");

        /// <summary>
        /// Constructor
        /// </summary>
        public BranoTroException(SolmetoErrorCodes errorCode, string message=null, Exception ex=null) 
            : base(message, ex)
        {
            SolmetoErrorCode = errorCode;
            SolmetoError = GetSolmetoError(errorCode);
            // Logging happens at construction, whether or not the exception is thrown. Calling
            // LogError again logs a second time.
            LogError(LCLog);
        }

        public string SolmetoErrorDisplayMessage
        {
            get
            {
                // Placeholder entries have no ErrorCode, so they give text such as ": Undefined".
                return SolmetoError.ErrorCode + ": " + SolmetoError.DisplayMessage;
            }
        }
        public string SolmetoErrorMessage
        {
            get
            {
                return String.Format(BranoTro.Common.Strings.Properties.BranoTroStrings.ErrorDetailsWIthCode, SolmetoError.ErrorCode, Message);
            }
        }
        public string SolmetoErrorResolution
        {
            get
            {
                return SolmetoError.Resolution;
            }
        }

        /// <summary>
        /// Log instrument control exception, when raising
        /// </summary>
        public void LogError(ILog logger = null)
        {
            logger = logger ?? LCLog;
            if (SolmetoError.Severity == ErrorSeverities.Fatal)
            {
                logger.Fatal(SolmetoErrorMessage);
            }
            else
            {
                logger.Error(SolmetoErrorMessage);
            }
        }
    }
}
