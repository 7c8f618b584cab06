using System.ComponentModel;

namespace SolmetoCal.DataModel.Results
{
    /// <summary>
    /// NotTested is the first member, so it is also the default value of an unset EvalResult.
    /// </summary>
    public enum EvalResult
    {
        /// <summary>
        /// The Description text is the display string, not the member name.
        /// </summary>
        [Description("Not Tested")]
        NotTested,
        [Description("NA")]
        NA,
        // Names other files use: Passed/OK/WithinTolerance = Pass, Inconclusive = NA, FAIL = Fail.
        // The runtime names a value by binary search over the members in declaration order, so
        // they are placed where ToString() still gives "NA", "Pass" and "Fail" (callers compare
        // Evaluate().ToString() with "Pass").
        [Description("Pass")]
        Passed = NA + 1,
        [Description("NA")]
        Inconclusive = NA,
        [Description("Pass")]
        Pass,
        [Description("Pass")]
        OK = Pass,
        [Description("Pass")]
        WithinTolerance = Pass,
        [Description("Fail")]
        Fail,
        [Description("Fail")]
        FAIL = Fail,
    }
}
