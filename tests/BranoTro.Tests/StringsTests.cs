using System.Linq;
using System.Text.RegularExpressions;
using BranoTro.Analysis;
using BranoTro.Experiment;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// BranoTroStrings values as their callers format them.
    /// </summary>
    public class StringsTests
    {
        [Fact]
        public void FractionationPrecheck_AgentConcentrationWarningNamesBothBoundsOfTheValidRange()
        {
            // No folder, so no compression can be in progress; RunReview.apf's range for every cartridge is 0 to 100.
            ExperimentData ed = new ExperimentData { ExperimentName = "Run 1" };
            ed.Samples.Add(new ExperimentSampleData { Channel = 1, Enabled = true, Name = "Sample A", AgentConcentration = 150 });

            string prompt = new FractionationAnalysis().PrecheckAnalysisPrompt(ed, out bool canProceed);

            Assert.True(canProceed);
            Assert.NotNull(prompt);
            var numbers = Regex.Matches(prompt, @"\d+").Cast<Match>().Select(m => m.Value).ToList();
            Assert.Contains("0", numbers);
            Assert.Contains("100", numbers);
        }
    }
}
