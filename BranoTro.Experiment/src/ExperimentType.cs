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
        Other = 9,

        /// <summary>
        /// No type given (e.g. a cartridge load without an experiment type).
        /// </summary>
        UNDEFINED = -1,

        // Names the parts use for the members above.
        Run = Experiment, RUN = Experiment, ExperimentRun = Experiment, Regular = Experiment, SampleRun = Experiment, CardrigeRun = Experiment,
        Prep2 = Experiment, Prep2SOP = Experiment, MultiSample = Experiment, Realtime = Experiment, RISA20 = Experiment, VitrocellExperiment = Experiment,
        Viability = Experiment, SeparationCartridge = Experiment, LxScan = Experiment,
        CoreCalibration = Calibration, Instrument = Calibration, CUSTOM = Calibration,
        Shipping = ShippingPreparation, OPERATION = ShippingPreparation,
    }
}
