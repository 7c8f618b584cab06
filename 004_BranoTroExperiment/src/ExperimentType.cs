namespace BranoTro.Experiment
{
    /// <summary>
    /// The various types of experiments that the system can perform
    /// </summary>
    public enum ExperimentType
    {
        /// <summary>
        /// The standard experiment that is run by a user
        /// </summary>
        Experiment,
        /// <summary>
        /// An experiment to calibrate one or more pieces [i.e. reference beads] of the system hardware
        /// </summary>
        Calibration,

        /// <summary>
        /// Prepares the instrument for shipping 
        /// </summary>
        ShippingPreparation,
        /// <summary>
        /// Other Experiment type, but still stores an experiment.
        /// </summary>
        Other = 9
    }
}
