/*
 * Holds an inclusive lower and upper bound of any type and checks single values or arrays against
 * them with the default comparer for T.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SolmetoCal.DataModel.Limits
{
    /// <summary>
    /// Represents an bound limit with both upper and lower bound.
    /// </summary>
    public class BoundLimitDoubleSided<T>
    {
        /// <summary>
        /// The value of the bound
        /// </summary>
        [JsonProperty]
        public T UpperLimit { get; private set; }

        [JsonProperty]
        public T LowerLimit { get; private set; }

        /// <summary>
        /// Both bounds start at default(T), for example 0 and 0 for double, until deserialization
        /// sets them.
        /// </summary>
        public BoundLimitDoubleSided()
            : this(default(T), default(T))
        {

        }

        public BoundLimitDoubleSided(T lowerLimit, T upperLimit)
        {
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
        }

        public bool Evaluate(T value)
        {
            // Both bounds are inclusive: with bounds 2 and 5, the values 2 and 5 pass and 5.1
            // fails; a null value fails.
            return (!object.Equals(value, null) && Comparer<T>.Default.Compare(value, LowerLimit) >= 0 && Comparer<T>.Default.Compare(value, UpperLimit) <= 0);
        }

        public bool Evaluate(T[] values)
        {
            bool returnValue = true;

            // Every element must pass for the result to be true, and an empty array returns true.
            foreach (T value in values)
            {
                returnValue &= (!object.Equals(value, null) && Comparer<T>.Default.Compare(value, LowerLimit) >= 0 && Comparer<T>.Default.Compare(value, UpperLimit) <= 0);
            }

            return returnValue;
        }
    }
}
