/*
 * Applies a one-sided comparison against Limit using the default comparer for T. Equal passes only
 * on an exact match, Upper passes only below Limit, and every other type passes only above it, all
 * strictly; a null value fails every type.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;

namespace SolmetoCal.DataModel.Limits
{
    public class BoundLimitSingleSided<T>
    {

        [JsonProperty]
        public BoundLimitSingleSidedType Type { get; private set; }

        [JsonProperty]
        public T Limit { get; private set; }

        public BoundLimitSingleSided(BoundLimitSingleSidedType type, T limit)
        {
            Type = type;
            Limit = limit;
        }

        public bool Evaluate(T value)
        {

            switch (Type)
            {
                case BoundLimitSingleSidedType.Equal:
                    return !Equals(value, null) && Comparer<T>.Default.Compare(value, Limit) == 0;
                case BoundLimitSingleSidedType.Upper:
                    // Strict comparison: with Limit 5, a value of 5 fails an Upper limit and 4.9
                    // passes.
                    return !Equals(value, null) && Comparer<T>.Default.Compare(value, Limit) < 0;
                // Catches every type other than Equal and Upper as a strict lower bound.
                default:
                    return !Equals(value, null) && Comparer<T>.Default.Compare(value, Limit) > 0;
            }
        }
    }

}
