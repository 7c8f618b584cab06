/*
 * Stores one named criterion's measured values and evaluation result, with an optional state
 * label, for Newtonsoft.Json serialization. ToString formats them as one aligned text line.
 */
using SolmetoCal.DataModel.Results;
using Newtonsoft.Json;
using System.Linq;

namespace SolmetoCal.DataModel.ResultData
{
    public class CriteriaResult
    {
        #region Json Properties

        [JsonProperty]
        public string State { get; set; }

        [JsonProperty]
        public string CriteriaName { get; set; }

        [JsonProperty]
        public double[] Values { get; set; }

        [JsonProperty]
        public EvalResult Result { get; set; }

        #endregion

        /// <summary>
        /// Values stays null here, so ToString gives an empty string until values are set.
        /// </summary>
        public CriteriaResult()
        {
            State = string.Empty;
            CriteriaName = string.Empty;
            Result = EvalResult.NA;
        }

        public CriteriaResult(string state)
            : this()
        {
            State = state;
        }

        public CriteriaResult(string state, string criteriaName, double[] values, EvalResult result)
        {
            State = state;
            CriteriaName = criteriaName;
            Values = values;
            Result = result;
        }

        public CriteriaResult(string criteriaName, double[] values, EvalResult result)
            : this(string.Empty, criteriaName, values, result)
        {
        }

        public override string ToString()
        {
            // Without values nothing is printed, not even the name.
            if (Values == null)
            {
                return string.Empty;
            }

            // Each value shows two decimals with culture group separators: under en-US, {1.5,
            // 1234} gives "[ 1.50, 1,234.00 ]".
            var valueText = $"[ {string.Join(", ", Values.Select(v => v.ToString("N2")))} ]";

            // The name is left-aligned in 40 characters, the bracket text right-aligned in 10 and
            // the result in 5.
            return $"{CriteriaName,-40}: {valueText,10} - {Result,5}";
        }
    }
}
