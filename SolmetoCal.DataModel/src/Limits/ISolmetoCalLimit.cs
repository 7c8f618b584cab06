/*
 * A limit tied to a test type that formats itself for display, and a versioned limit set with a
 * checksum flag, queried by test type with or without a task.
 */
using SolmetoCal.DataModel.Results;

namespace SolmetoCal.DataModel.Limits
{
    public interface ISolmetoCalLimit
    {
        string Id { get; }
        SolmetoCalTestType TestType { get; }

        string FormatLimitForDisplay();
    }

    public interface ISolmetoCalLimits
    {
        string Version { get; }
        bool ChecksumMatches { get; }

        System.Threading.Tasks.Task<ISolmetoCalLimit> GetLimits(SolmetoCalTestType testType);
        ISolmetoCalLimit GetLimitsWithoutTask(SolmetoCalTestType testType);
    }
}
