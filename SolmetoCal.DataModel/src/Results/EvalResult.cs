/*
 * Outcome of evaluating a result, each value carrying a display label.
 */
using System.ComponentModel;

namespace SolmetoCal.DataModel.Results
{
    public enum EvalResult
    {
        [Description("Not Tested")]
        NotTested,
        [Description("NA")]
        NA,
        [Description("Pass")]
        Pass,
        [Description("Fail")]
        Fail,
    }
}
