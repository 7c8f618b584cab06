/*
 * Holds a listed experiment's data object, file path, folder and optional record ID.
 */
namespace BranoTro.Experiment
{
    public interface IExperimentDataListItem
    {
       
        ExperimentData ExperimentDataObject { get; set; }
        
        string ExperimentFilePath { get; }
        string ExperimentFolder { get; }

        int? RecordID { get; }
    }
}
