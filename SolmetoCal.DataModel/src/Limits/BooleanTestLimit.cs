using System;
using System.Linq;
using System.Text;
using SolmetoCal.DataModel.Results;
using Newtonsoft.Json;

namespace SolmetoCal.DataModel.Limits
{
    /// <summary>
    /// Limit for tests whose result is a single true/false value.
    /// </summary>
    public class BooleanTestLimit : TestLimitBase, ISolmetoCalLimit
    {
        /// <summary>
        /// Gets the test type
        /// </summary>
        [JsonProperty]
        public SolmetoCalTestType TestType { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public BooleanTestLimit(SolmetoCalTestType testType)
        {
            TestType = testType;
        }

        /// <summary>
        /// Formats the limits for display
        /// </summary>
        public string FormatLimitForDisplay()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("True/False");

            return string.Join(Environment.NewLine, stringBuilder);
        }

        /// <summary>
        /// Evaluate the test result  (True Pass, False Fail)
        /// </summary>
        public EvalResult Evaluate(bool value)
        {
            // A bool can never equal null, so this always returns Pass for true and Fail for
            // false; NA is never reached.
            EvalResult result = EvalResult.NA;

            if(!object.Equals(value, null))
            {
                result = EvalResult.Fail;
                if(value)
                {
                    result = EvalResult.Pass;
                }
            }

            return result;
        }
    }
}
