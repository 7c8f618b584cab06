using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
namespace BranoTro.Experiment
{
    /// <summary>
    /// 
    /// The Generic Provider for persisting Experiment data 
    /// 
    /// </summary>
    public interface IExperimentProvider
    {
        Task<IEnumerable<IExperimentDataListItem>> GetExperimentList(string query);

        /// <summary>
        /// Loads an experiment run log from disk 
        /// </summary>
        /// <param name="path">This path for the run log on disk</param>
        /// <returns></returns>
        Task<IExperimentRunLog> LoadExperimentRunLogAsync(string path);

        /// <summary>
        /// Loads an experiment run log from disk 
        /// </summary>
        /// <param name="path">This path for the run log on disk</param>
        /// <returns></returns>
        IExperimentRunLog LoadExperimentRunLog(string path);

        /// <summary>
        /// Saves an experiment run log to disk 
        /// </summary>
        /// <param name="path">This path for the run log on disk</param>
        /// <param name="runLog">The run log to save</param>
        /// <returns></returns>
        Task SaveExperimentRunLogAsync(IExperimentRunLog runLog, string path);

        /// <summary>
        /// Saves an experiment run log to disk 
        /// </summary>
        /// <param name="path">This path for the run log on disk</param>
        /// <param name="runLog">The run log to save</param>
        /// <returns></returns>
        void SaveExperimentRunLog(IExperimentRunLog runLog, string path);

        /// <summary>
        /// Builds run data and image sets for a listed experiment without reading image pixel data.
        /// </summary>
        Task<IExperimentRunData> LoadExperiment(IExperimentDataListItem expDataItem, Action<double> callbackProgress = null);


        /// <summary>
        /// Loads in experiment data and returns the experiment data model.
        /// 
        /// This method should be used to solely load the experiment data file from disk.
        /// </summary>
        /// <param name="experimentPath"> Path of the experiment data file</param>
        /// <returns></returns>
        ExperimentData LoadExperiment(string experimentPath);

        /// <summary>
        /// Loads in experiment data asynconously and returns the experiment data model.
        /// 
        /// This method should be used to solely load the experiment data file from disk.
        /// </summary>
        /// <param name="experimentPath"> Path of the experiment data file</param>
        /// <returns></returns>
        Task<ExperimentData> LoadExperimentDataAsync(string experimentPath);

        /// <summary>
        /// Reads image data from disk for the final set and the scan sets of run data already built
        /// by LoadExperiment.
        /// </summary>
        Task LoadExperimentImages(IExperimentDataListItem experimentDataItem, IExperimentRunData experimentData, Action<double> callbackProgress);

        Task LoadFinalSetExperimentImages(string experimentFolder, IExperimentRunData experimentData, Action<double> callbackProgress);


        /// <summary>
        /// 
        /// Provides the entry point for an application to save a new experiment to disk and returns
        /// the path of the saved experiment data file
        /// 
        /// </summary>
        /// <param name="ExperimentData">The experiment to save</param>
        /// <returns>Path to the saved experiment data file</returns>
        Task<string> SaveExperimentAsync(ExperimentData ExperimentData);

        /// <summary>
        /// Writes the experiment as JSON, creating its folder when needed, and returns the file
        /// path.
        /// </summary>
        string SaveExperiment(ExperimentData ExperimentData);
    }
}
