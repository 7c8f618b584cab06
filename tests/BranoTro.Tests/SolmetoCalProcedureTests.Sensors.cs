/*
 * Drives clamp commissioning on the simulated bench: ClampState asks whether the clamp is closed,
 * MoveClamp sends a clamp or unclamp request and waits for its reply, and the test uses them to
 * leave the starting state and return, reading the state after each move.
 */
using System;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using Xunit;

namespace BranoTro.Tests
{
    public partial class SolmetoCalProcedureTests
    {
        /// <summary>SensorsViewModel's clamp()/unclamp(): the move at the speed the screen sends, answered by its event.</summary>
        private bool MoveClamp(bool close)
        {
            // Both directions send the larger of the two configured speeds; for example, clamping
            // 300 and unclamping 500 send 500 either way.
            var speed = Math.Max(_bench.Session.InstrumentConfiguration.Clamp.ClampingSpeed, _bench.Session.InstrumentConfiguration.Clamp.UnclampingSpeed);
            var msg = ToInstrument(close ? CommandType.ClampRequest : CommandType.UnclampRequest);
            msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SetVal1], speed.ToString());
            // Each direction waits on its own return event, so only that direction's reply ends
            // the wait.
            return close
                ? SendAndAwait<ClampCloseClampReturnEvent, bool>(() => _bench.Central.SendToInstrument(msg))
                : SendAndAwait<ClampOpenClampReturnEvent, bool>(() => _bench.Central.SendToInstrument(msg));
        }

        private (bool success, bool state) ClampState()
        {
            return SendAndAwait<IsClampedReturnEvent, (bool success, bool state)>(
                () => _bench.Central.SendToInstrument(ToInstrument(CommandType.IsClamped)));
        }

        [Fact]
        public void Sensors_ClampCommissioning_MovesBothWaysAndReadsTheState()
        {
            StartBench();
            try
            {
                // SensorsViewModel's clamp commissioning: read the state, move the other way, then back; each move's
                // reply sends the next step.
                var start = ClampState();
                Assert.True(start.success, _bench.Session.SensorsText);
                Assert.True(MoveClamp(!start.state), _bench.Session.SensorsText);
                // Success and state are compared as one pair, so a failed inquiry fails here even
                // if the state matches.
                Assert.Equal((true, !start.state), ClampState());
                Assert.True(MoveClamp(start.state), _bench.Session.SensorsText);
                Assert.Equal((true, start.state), ClampState());
            }
            finally
            {
                _bench.Dispose();
            }
        }
    }
}
