/*
 * Groups five cancellation tokens used while a protocol runs and answers questions across them:
 * whether any has fired, which one fired, a combined token, and a blocking wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BranoTro.InsProtocol
{
    public class ProtocolEngineCancelTokens : IDisposable
    {
        private CancellationTokenSource _cancellationTokenSource;
        public CancellationToken ResetCT { get; set; }
        public CancellationToken CancelCT { get; set; }
        public CancellationToken AbortCT { get; set; }
        public CancellationToken StepDurationCT { get; set; }
        public CancellationToken TimeoutTokenCT { get; set; }

        /// <summary>
        /// Built anew on every read, so queries see the current property values; unassigned
        /// properties hold default tokens, which never report cancellation.
        /// </summary>
        private List<CancellationToken> CancellationTokens
        {
            get
            {
                return new List<CancellationToken>
                {
                    ResetCT,
                    CancelCT,
                    StepDurationCT,
                    TimeoutTokenCT,
                    AbortCT,
                };
            }
        }

        /// <summary>
        /// The linked source is created on first read from the tokens set at that moment, so tokens
        /// assigned later are not part of it.
        /// </summary>
        public CancellationToken AllCT 
        { 
            get
            {
                if (_cancellationTokenSource == null)
                {
                    _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokens.ToArray());
                }
                return _cancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// Disposes only the linked source made by AllCT; the sources behind the five tokens belong
        /// to whoever created them.
        /// </summary>
        public void Dispose()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
            }
        }

        public WaitHandle[] WaitHandles
        {
            get
            {
                return CancellationTokens.Select(x => x.WaitHandle).ToArray();
            }
        }

        public bool IsCancellationRequested
        {
            get
            {
                return CancellationTokens.Any(x => x.IsCancellationRequested);
            }
        }

        /// <summary>
        /// Blocks with no timeout until any token is cancelled; which one fired is found afterward
        /// through the flags below.
        /// </summary>
        public void WaitAny()
        {
            WaitHandle.WaitAny(WaitHandles);
        }

        public bool IsStepDurationCompleted()
        {
            if (!IsCancellationRequested)
            {
                return false;
            }
            return StepDurationCT.IsCancellationRequested;
        }

        /// <summary>
        /// True when the cancel token is cancelled, even if other tokens fired too.
        /// </summary>
        public bool IsFromCancellationToken()
        {
            if (!IsCancellationRequested)
            {
                return false;
            }
            return CancelCT.IsCancellationRequested;
        }
    }
}
