/*
 * Holds the state shared by protocols and operations: identity, input parameters, duration and
 * timeout settings, run state, error details and run timestamps. The timestamps feed ElapsedTime,
 * which feeds the remaining-time estimate, and Reset and Resume clear that run state in two
 * different ways.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BranoTro.ExceptionHandler;

namespace BranoTro.Common.DataModel.Protocol
{
    public class ProtocolBase
    {
        /// <summary>
        /// A new GUID is made for each instance, but a value read from JSON replaces it.
        /// </summary>
        public Guid GUID { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string Description { get; set; }

        public string Comment { get; set; }

        public List<ProtocolParameter> InputParameters { get; set; } = new List<ProtocolParameter>();

        public string InterfaceID { get; set; }

        public string TimeoutKey { get; set; }

        public int? TimeoutSeconds { get; set; }

        public string DurationKey { get; set; }

        public int? DurationSeconds { get; set; }

        public bool? AllowDurationOverrun { get; set; }

        public ProtocolState State { get; set; } = ProtocolState.PENDING;

        public string Error { get; set; }

        public string ErrorDetail { get; set; }

        public ErrorSeverities? ErrorSeverity { get; set; }

        public string ErrorResolution { get; set; }

        public DateTimeOffset? StartedTime { get; set; }

        public DateTimeOffset? CompletedTime { get; set; }

        public DateTimeOffset? CancelledTime { get; set; }

        /// <summary>
        /// Fixed once CompletedTime is set. Otherwise it grows with the clock from StartedTime,
        /// also after a cancel, and it is zero before a start.
        /// </summary>
        public TimeSpan ElapsedTime
        {
            get
            {
                if (StartedTime.HasValue && CompletedTime.HasValue)
                    return CompletedTime.Value - StartedTime.Value;
                else if (StartedTime.HasValue)
                    return DateTimeOffset.Now - StartedTime.Value;
                else
                    return new TimeSpan(0);
            }
        }

        /// <summary>
        /// Clears all run state including StartedTime, so the item counts as never started.
        /// </summary>
        public virtual void Reset()
        {
            State = ProtocolState.PENDING;

            StartedTime = null;
            CompletedTime = null;
            CancelledTime = null;
            Error = null;
            ErrorDetail = null;
            ErrorSeverity = null;
            ErrorResolution = null;
        }

        /// <summary>
        /// Unlike Reset, it keeps StartedTime, so ElapsedTime and the remaining-time estimate
        /// continue from the original start.
        /// </summary>
        public virtual void Resume()
        {
            State = ProtocolState.PENDING;
            CompletedTime = null;
            CancelledTime = null;
            Error = null;
            ErrorDetail = null;
            ErrorSeverity = null;
            ErrorResolution = null;
        }

        /// <summary>
        /// Without DurationSeconds, a fixed 10 s estimate is used. Otherwise the full duration is
        /// returned before a start, and after a start the duration minus whole elapsed seconds,
        /// floored at zero: 600 s with 250.7 s elapsed gives 350 s.
        /// </summary>
        public virtual TimeSpan GetEstimatedRemainingTime()
        {
            if (!DurationSeconds.HasValue)
                return new TimeSpan(0, 0, 10);

            if (!StartedTime.HasValue)
                return new TimeSpan(0, 0, DurationSeconds.Value);
            else
            {
                return new TimeSpan(0, 0, Math.Max(0, DurationSeconds.Value - (int)ElapsedTime.TotalSeconds));
            }
        }

		/// <summary>
		/// Returns a dictionary containing "virtual" input params for an operation combining the default parameters and any additional parameters provided
		/// from external actions like a touchup
		/// </summary>
		/// <param name="input"> Additional params to apply which take priority over the default parameters</param>
		/// <returns></returns>
		public IDictionary<string, ProtocolParameter> MergeParameters(IDictionary<string, ProtocolParameter> input)
		{
			// Entries from input take priority. The input dictionary is copied, so the caller's
			// dictionary is not changed, and a null input yields only InputParameters. If
			// InputParameters holds a name twice, the first one is kept.
			var retVal = new Dictionary<string, ProtocolParameter>();
            if (input != null)
                retVal = new Dictionary<string, ProtocolParameter>(input);

			foreach (var param in InputParameters)
			{
				if (!retVal.ContainsKey(param.Name)) retVal[param.Name] = param;
			}

			return retVal;
		}
    }
}
