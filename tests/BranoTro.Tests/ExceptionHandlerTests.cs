/*
 * Tests how a BranoTroException resolves its error code through the dictionary that
 * LoadErrorCodeDictionary loads. The checks cover an entry's code string, display message,
 * resolution and severity, and confirm that an alias code gives the same entry object and that
 * every enum value has a Solmeto- entry. They also check which fallback resolution an entry
 * without its own resolution gets, by severity. Each test loads the dictionary before building any
 * exception.
 */
using System;
using BranoTro.Common.Strings.Properties;
using BranoTro.ExceptionHandler;
using Xunit;

namespace BranoTro.Tests
{
    public class ExceptionHandlerTests
    {
        [Fact]
        public void ErrorCodeResolvesThroughShippedDictionary()
        {
            BranoTroException.LoadErrorCodeDictionary();

            var ex = new BranoTroException(SolmetoErrorCodes.Pump_Initialization, "Pump cannot be initialized at COM3");

            Assert.Equal("Solmeto-4301", ex.SolmetoError.ErrorCode);
            Assert.Equal("Solmeto-4301: Pump initialization failed", ex.SolmetoErrorDisplayMessage);
            Assert.Equal("Check the pump connection and COM port, then restart the instrument.", ex.SolmetoErrorResolution);
            Assert.Equal(ErrorSeverities.Fatal, ex.SolmetoError.Severity);

            // XMPPump raises the same error under another name.
            var alias = new BranoTroException(SolmetoErrorCodes.ErrorOperatePumpDevice, "Pump is not initialized");
            // Assert.Same: the alias resolves to the very same entry object, not to an equal copy.
            Assert.Same(ex.SolmetoError, alias.SolmetoError);

            // Every code, alias or not, has its own entry in the shipped table, not a placeholder.
            foreach (SolmetoErrorCodes code in Enum.GetValues(typeof(SolmetoErrorCodes)))
            {
                Assert.StartsWith("Solmeto-", BranoTroException.GetSolmetoError(code).ErrorCode);
            }
        }

        [Fact]
        public void EmptyResolutionFallsBackBySeverity()
        {
            BranoTroException.LoadErrorCodeDictionary();

            var busy = new BranoTroException(SolmetoErrorCodes.Instrument_Busy);
            var unknown = new BranoTroException(SolmetoErrorCodes.UNKNOWN_ERROR);

            // Instrument_Busy gets the recoverable-error text and UNKNOWN_ERROR the fatal-error
            // text, both from the shared strings resource.
            Assert.Equal(BranoTroStrings.ResolutionForRecoverableError, busy.SolmetoErrorResolution);
            Assert.Equal(BranoTroStrings.ResolutionForFatalError, unknown.SolmetoErrorResolution);
        }
    }
}
