namespace BranoTro.Experiment
{
    /// <summary>
    /// The Analysis mode for experiments; states whether the analysis to run on the experiment images
    /// either continuous or during the last scan
    /// </summary>
    public enum AnalysisMode
    {
        /// <summary>
        /// No analysis is performed.
        /// </summary>
        None,
        /// <summary>
        /// Continuous mode. Analysis will be performed on the images as they are being captured
        /// </summary>
        ContinuousScan,

        /// <summary>
        /// Last scan mode. Analysis will be performed on the images after the experiment has been completed
        /// </summary>
        LastScan
    }
}
