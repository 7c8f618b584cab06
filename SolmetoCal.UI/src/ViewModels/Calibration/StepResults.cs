namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// One row of the TCM integration test's results table: a tagged protocol step, why it
    /// passed or failed, and the verdict ("Pass" or "Fail").
    /// </summary>
    public class StepResults
    {
        public StepResults(string tag, string name, string reason, string result)
        {
            Tag = tag;
            Name = name;
            Reason = reason;
            Result = result;
        }

        public string Tag { get; }
        public string Name { get; }
        public string Reason { get; }
        public string Result { get; }
    }
}
