/*
 * Persists experiments as JSON files in per-experiment folders and turns them back into run data
 * with image sets. Loading works in two passes. LoadExperiment(item) reads the data file and
 * builds the final image set and one empty scan set per step and cartridge scan index, with shared
 * intensity ranges. LoadExperimentImages then fills those sets from the experiment folder, so it
 * needs run data from that first pass. The async methods wrap the synchronous ones in Task.Run,
 * and run-log methods hand off to ExperimentRunLogFile.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using System.IO;
using Newtonsoft.Json;
using static BranoTro.Experiment.ExperimentDataPersistance;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Strings;
using BranoTro.Common.OS;

namespace BranoTro.Experiment
{
    /// <summary>
    /// 
    /// Default Experiment Provider to store experiments on disk.
    /// This Data Provider will store all data files relative to the _baseExperimentFolder folder.
    /// 
    /// </summary>
    /// 
    /// 
    public class ExperimentDiskProvider : IExperimentProvider
    {
        /// <summary>
        /// Root under which new experiment folders are created when the data has no full folder
        /// path yet.
        /// </summary>
        public string _baseExperimentFolder;
        protected ILog LCLog = LogManager.GetLogger("General");

        public ExperimentDiskProvider()
        {
            _baseExperimentFolder = BranoTroEnvironment.GetApplicationPath(BranoTroPath.CurrentExperimentPath);
        }

        /// <summary>
        /// Every failure, including the empty-path check and a null deserialization result, is
        /// rethrown as ExperimentDataProviderException carrying the original message.
        /// </summary>
        public ExperimentData LoadExperiment(string experimentPath)
        {
            try
            {

                if (string.IsNullOrWhiteSpace(experimentPath))
                    throw new ArgumentException("Experiment folder path is empty");

                ExperimentData ret = Serialization.FromJsonFile<ExperimentData>(experimentPath);
                // For a path such as D:\X\Exp1\Run.Exp this sets the file name to "Run.Exp", the
                // folder name to "Exp1" and the full folder to "D:\X\Exp1".
                ret.ExperimentDataFileName = Path.GetFileName(experimentPath);
                ret.ExperimentFolderName = Path.GetFileName(Path.GetDirectoryName(experimentPath));
                ret.ExperimentFullPathFolderName = Path.GetDirectoryName(experimentPath);
                ret.UpdateExperimentInfo();

                return ret;
            } catch (Exception e)
            {
                throw new ExperimentDataProviderException(e.Message, e);
            }
        }

        /// <summary>
        /// Loads an experiment run log from disk 
        /// </summary>
        /// <param name="logPath">The path for the run log</param>
        /// <returns></returns>
        public async Task<IExperimentRunLog> LoadExperimentRunLogAsync(string logPath)
        {
            DataModel.ExperimentRunLogFile runLog = new DataModel.ExperimentRunLogFile();

            // The read runs on the thread pool; because the run log swallows read errors, a
            // missing or unreadable file yields an empty log rather than an exception.
            await Task.Run(() => runLog.ReadExperimentRunLog(logPath));
            return runLog;
        }

        /// <summary>
        /// Loads an experiment run log from disk 
        /// </summary>
        /// <param name="logPath">The path for the run log</param>
        /// <returns></returns>
        public IExperimentRunLog LoadExperimentRunLog(string logPath)
        {
            DataModel.ExperimentRunLogFile runLog = new DataModel.ExperimentRunLogFile();
            runLog.ReadExperimentRunLog(logPath);
            return runLog;
        }

        /// <summary>
        /// Saves an experiment run log to disk 
        /// </summary>
        /// <param name="runLog">The run log to save</param>
        /// <param name="logPath">The path for the run log</param>
        /// <returns></returns>
        public async Task SaveExperimentRunLogAsync(IExperimentRunLog runLog, string logPath)
        {
            await Task.Run(() =>
            {
                // A null run log is silently skipped.
                if (runLog != null)
                    runLog.SaveExperimentRunLog(logPath);
            });
        }

        /// <summary>
        /// Saves an experiment run log to disk 
        /// </summary>
        /// <param name="runLog">The run log to save</param>
        /// <param name="logPath">The path for the run log</param>
        /// <returns></returns>
        public void SaveExperimentRunLog(IExperimentRunLog runLog, string logPath)
        {
             if (runLog != null)
                runLog.SaveExperimentRunLog(logPath);
        }

        /// <summary>
        /// The query is tried first as a file, then as a folder; if it is neither, the result is an
        /// empty list.
        /// </summary>
        public async Task<IEnumerable<IExperimentDataListItem>> GetExperimentList(string query)
        {
            List<IExperimentDataListItem> ret = new List<IExperimentDataListItem>();
            //if its an experiment
            if (File.Exists(query))
            {
                await Task.Run(() =>
                {
                    // A single file is loaded whatever its extension.
                    ExperimentData expData = LoadExperiment(query);
                    ret.Add(new ExperimentDiskDataListItem { ExperimentDataObject = expData, ExperimentFolder = Path.GetDirectoryName(query), ExperimentFilePath = query });
                });
            }
            else if (Directory.Exists(query))
            {
                // The recursive folder scan runs on the calling thread before Task.Run. The match
                // is case-insensitive, so "Run.Exp" is found.
                string[] ExpFiles = Directory.GetFiles(query, "*", SearchOption.AllDirectories).Where(x => x.EndsWith(".exp", StringComparison.OrdinalIgnoreCase)).ToArray();

                await Task.Run(() =>
                {
                    foreach (string file in ExpFiles)
                    {
                        // Files are loaded one after another, and the first one that fails ends
                        // the whole listing with ExperimentDataProviderException.
                        ExperimentData expData = LoadExperiment(file);
                            ret.Add(new ExperimentDiskDataListItem { ExperimentDataObject = expData, ExperimentFolder = Path.GetDirectoryName(file), ExperimentFilePath = file});
                    }
                });
            }

            return ret;
        }

        public string SaveExperiment(ExperimentData ed )
        {
            DateTimeOffset startTime = DateTimeOffset.Now;
            string root = ed.ExperimentFullPathFolderName;

            // Only when no full folder is known does this build one under _baseExperimentFolder
            // and default the file name to "Run.Exp". Both defaults are written back onto ed. When
            // the full folder is already set, ExperimentDataFileName is used as it stands and must
            // not be null.
            if (string.IsNullOrWhiteSpace(root))
            {
                if (string.IsNullOrWhiteSpace(ed.ExperimentFolderName))
                    ed.ExperimentFolderName = GetExperimentFolderName(ed.ExperimentType, ed.ExperimentName, ed.Barcode, ed.CoreSN);

                if (string.IsNullOrWhiteSpace(ed.ExperimentDataFileName))
                    ed.ExperimentDataFileName = "Run.Exp";

                root = Path.Combine(this._baseExperimentFolder, ed.ExperimentFolderName);
            }

            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(root))
                Directory.CreateDirectory(root);

            string path = Path.Combine(root, ed.ExperimentDataFileName);

            // WriteAllText overwrites an existing data file.
            File.WriteAllText(path, Serialization.ToJson(ed));

            DateTimeOffset endTime = DateTimeOffset.Now;
            this.LCLog.Debug(string.Format("Experiment Json Saving Time (ms): {0}", (endTime - startTime).TotalMilliseconds));

            return path;
        }

        public async Task<string> SaveExperimentAsync(ExperimentData ed)
        {

            string experimentFile = null;
            await Task.Run(() =>
            {
                // Exceptions thrown inside Task.Run surface to the caller at the await.
                experimentFile = SaveExperiment(ed);    
            });

            return experimentFile;
        }

        public async Task<ExperimentData> LoadExperimentDataAsync(string filePath)
        {
            ExperimentData ret = null;
            await Task.Run(() =>
            {
                ret = LoadExperiment(filePath);
            });

            return ret;
        }

        public async Task<IExperimentRunData> LoadExperiment(IExperimentDataListItem expDataItem, Action<double> callbackProgress = null)
        {
            // The data object is loaded only if the list item does not carry one yet.
            if (expDataItem.ExperimentDataObject == null)
                expDataItem.ExperimentDataObject = LoadExperiment(expDataItem.ExperimentFilePath);

            ExperimentRunData runData = new ExperimentRunData(expDataItem.ExperimentDataObject, this);

            //Populate the necessary fields
            runData.ExperimentData.ExperimentFullPathFolderName = Path.GetDirectoryName(expDataItem.ExperimentFilePath);

            runData.FinalImageSet = await CreateFinalImageSetFromDisk(expDataItem);
            // The scan sets built here hold no images yet; LoadExperimentImages adds them later,
            // matching on StepID and scan index.
            runData.ImageScanSets = await CreateImageScanSets(runData, expDataItem.ExperimentDataObject.ProcessedChannelImages);
            return runData;
        }
  
        public async Task LoadExperimentImages(IExperimentDataListItem experimentDataItem, IExperimentRunData expData, Action<double> callbackProgress)
        {
            // The final set is loaded first, then the scan sets. Only the scan-set phase calls the
            // progress callback.
            await LoadFinalSetExperimentImages(experimentDataItem.ExperimentFolder, expData, callbackProgress);
            await LoadProcessedImageScanSets(experimentDataItem, expData, callbackProgress);
        }
        
        public async Task LoadFinalSetExperimentImages(string experimentFolder, IExperimentRunData expData, Action<double> callbackProgress)
        {
            await LoadFinalImageSetFromDisk(experimentFolder, expData, callbackProgress);
        }
        private void ClearImagesFromMemory(IEnumerable<LxImage> images)
        {
            foreach(LxImage img in images)
            {
                img.ImageData = null;
            }
        }

        public void LoadImagesFromDisk(string rootfolder, IEnumerable<LxImage> images)
        {
            foreach (LxImage img in images)
            {
                // Images whose file is absent are skipped and keep their current ImageData.
                if(File.Exists(Path.Combine(rootfolder, img.ImageFilename)))
                    img.RetrieveImageData(rootfolder, img.ImageFilename);
            }
        }
        private async Task<ExperimentImageSet> LoadFinalImageSetFromDisk(string experimentFolder, IExperimentRunData expData, Action<double> callbackProgress)
        {
            ExperimentImageSet finalSet = new ExperimentImageSet();
            await Task.Run(() =>
            {



                // Image data is loaded in place into the existing FinalImageSet's images. Nothing
                // happens when there is no final set.
                if (expData.FinalImageSet != null)
                {
                    LoadImagesFromDisk(experimentFolder, expData.FinalImageSet.Images);
                }

                
            });

            return finalSet;
        }

        private async Task<ExperimentImageSet> CreateFinalImageSetFromDisk(IExperimentDataListItem expDataItem)
        {
            ExperimentImageSet finalSet = new ExperimentImageSet();
            await Task.Run(() =>
            {
                finalSet = expDataItem.ExperimentDataObject.CreateFinalImageSet();

            });

            return finalSet;
        }
        private void ReportProgress(Action<double> callbackProgress, int total, int processed)
        {
            if (callbackProgress != null)
            {
                // With total 0 the callback gets 100. Otherwise it gets processed / total, for
                // example 3 of 12 gives 0.25.
                if (total == 0)
                    callbackProgress.Invoke(100);
                else
                    callbackProgress.Invoke(((double)processed / (double)total));
            }
        }
        private async Task<List<ExperimentImageSet>> CreateImageScanSets(ExperimentRunData runData, IEnumerable<LxImage> channelImages)
        {
            List<ExperimentImageSet> imageScanSets = new List<ExperimentImageSet>();
           
            await Task.Run(() =>
            {

                // Groups images by step. Images with no ChannelInfo or StepID are left out, and
                // each distinct StepID is handled once.
                foreach (var stepID in channelImages.Select(x => x.ChannelInfo?.StepID).Where(x => x != null).Distinct())
                {
                    var images = channelImages.Where(x => x.ChannelInfo?.StepID == stepID);

                    if (!images.Any())
                        continue;

                    // The step may be absent from the protocol; a null step then just makes
                    // IsLevitationStep false.
                    ProtocolStep protocolStep = runData.ExperimentData.Protocol.Steps.FirstOrDefault(x => x.StepID == stepID);

                    Dictionary<string, Common.Range> maxStepChannelRanges = new Dictionary<string, Common.Range>();
                    List<int> allChannels = images.OrderBy(x => x.ChannelInfo.Channel).Select(x => x.ChannelInfo.Channel).Distinct().ToList();

                    var allCaptureModes = images.OrderBy(x => x.ChannelInfo.Channel).Select(x => x.CaptureMode.Name).Distinct().ToList();

                    foreach (var channel in allChannels)
                    {
                        foreach (ImagingModeName captureMode in allCaptureModes)
                        {
                            var allChannelIntensityRanges = images.Where(x => x.ChannelInfo.Channel == channel && x.CaptureMode.Name == captureMode).Select(x => x.ContrastFromSource).ToList();

                            // A shared range is stored only for a channel and capture mode
                            // combination that has more than one image; single-image combinations
                            // get no entry.
                            if (allChannelIntensityRanges.Count > 1)
                            {

                                Range adjRange = new Range();
                                // Ordering descending and taking the last item gives the smallest
                                // Start, and the End is the largest. For example, ranges [10,200]
                                // and [5,150] give [5,200].
                                adjRange.Start = allChannelIntensityRanges.OrderByDescending(x => x.Start).LastOrDefault().Start;
                                adjRange.End = allChannelIntensityRanges.OrderByDescending(x => x.End).FirstOrDefault().End;

                                // The key is "channel:mode", so channel 2 in a mode named X is
                                // stored as "2:X".
                                maxStepChannelRanges[$"{channel}:{captureMode}"] = adjRange;
                            }
                        }
                    }

                    // Creates one set per distinct cartridge scan index, in ascending order. All
                    // sets of a step share the same range dictionary instance.
                    var allCartridgeScans = images.Select(x => x.ChannelInfo.CartridgeScanIndex).Distinct().OrderBy(x => x);
                    foreach (var scanIndex in allCartridgeScans)
                    {
                        var imagesInScanSet = images.Where(x => x.ChannelInfo.CartridgeScanIndex == scanIndex);
                        ExperimentImageSet imageSet = new ExperimentImageSet();
                        imageSet.MaxStepChannelRanges = maxStepChannelRanges;
                        imageSet.StepID = stepID;
                        imageSet.ImageSetIndex = scanIndex;
                        // The time label comes from the earliest captured image in that scan.
                        imageSet.TimeFromStepStart = imagesInScanSet.OrderBy(x => x.CaptureTime).Select(x => x.ChannelInfo.TimeSinceStepStartInMinLabel).FirstOrDefault();
                        // The comparison ignores case: any step ID that uppercases to "LEVITATION"
                        // marks the set.
                        imageSet.IsLevitationStep = protocolStep?.StepID.ToUpper() == "LEVITATION";

                        imageScanSets.Add(imageSet);
                    }

                }
            });

            return imageScanSets;
        }
        private async Task LoadProcessedImageScanSets(IExperimentDataListItem experimentDataItem, IExperimentRunData expData, Action<double> callbackProgress)
        {
            int totalScanSetsToLoad = expData.ImageScanSets.Count;
            int totalScanSetsLoaded = 0;

            await Task.Run(() =>
            {

                //This parallel for run in Parallel across 4 threads.
                Parallel.ForEach(expData.ImageScanSets, new ParallelOptions { MaxDegreeOfParallelism = 4 }, imageSet =>
                {

                    var allImages = expData.ExperimentData.ProcessedChannelImages.Where(x => x.ChannelInfo?.StepID == imageSet.StepID);

                    // A set whose step has no processed images returns here without reporting
                    // progress.
                    if (!allImages.Any())
                        return;

                    var imagesInScanSet = allImages.Where(x => x.ChannelInfo.CartridgeScanIndex == imageSet.ImageSetIndex);

                    LoadImagesFromDisk(experimentDataItem.ExperimentFolder, imagesInScanSet);
                    foreach (LxImage img in imagesInScanSet)
                    {
                        imageSet.AddImage(img);

                        // Start and end are recomputed after each add, so they always cover every
                        // image the set holds.
                        imageSet.CaptureStartTime = imageSet.Images.Min(x => x.CaptureTime);
                        imageSet.CaptureEndTime = imageSet.Images.Max(x => x.CaptureTime);

                        // Set progress only moves up, to the highest CartridgeScanProgress among
                        // its images.
                        imageSet.ImageSetProgress = Math.Max(imageSet.ImageSetProgress, img.ChannelInfo.CartridgeScanProgress);
                    }

                    // Interlocked keeps the shared counter correct while several sets finish at
                    // the same time.
                    ReportProgress(callbackProgress, totalScanSetsToLoad, Interlocked.Increment(ref totalScanSetsLoaded));
                });
            });
        }
        private async Task<List<ExperimentImageSet>> LoadImageScanSetsFromDisk(IExperimentDataListItem expDataItem)
        {
            List<ExperimentImageSet> imageSets = new List<ExperimentImageSet>();

            await Task.Run(() =>
           {
               foreach (var image in expDataItem.ExperimentDataObject.RawChannelImages)
               {

               }
           }
            );

            return imageSets;
        }
    }
}
