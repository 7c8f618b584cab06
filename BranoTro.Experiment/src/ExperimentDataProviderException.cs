using System;

namespace BranoTro.Experiment
{
    /// <summary>
    /// Raised by an experiment provider when an experiment cannot be read or written.
    /// </summary>
    [Serializable]
    public class ExperimentDataProviderException : Exception
    {
        public ExperimentDataProviderException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
