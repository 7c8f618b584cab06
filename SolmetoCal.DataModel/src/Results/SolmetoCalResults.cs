/*
 * Keeps calibration results in memory by instrument serial number, each paired with the repository
 * that persists that instrument's list, plus a second index by core serial number that is rebuilt
 * from the first. Nothing is read until the first query or write calls Load, which scans the
 * history location for per-instrument result files, reads each through a repository resolved from
 * the Unity container, then builds the core index. Writes merge results by Id, persist each
 * touched instrument's whole list, and rebuild the core index only when a core-reportable test was
 * written. The extract methods copy test folders and device files to a destination, and the static
 * helpers find result files and merge them into a tab-separated export.
 */
using BranoTro.Common;
using BranoTro.Common.Extensions;
using BranoTro.Common.OS;
using BranoTro.DataModel.Event;
using SolmetoCal.DataModel.Repositories;
using BrineTo.DataModel;
using Prism.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;
using Unity.Resolution;
using Formatting = Newtonsoft.Json.Formatting;

namespace SolmetoCal.DataModel.Results
{
    public class SolmetoCalResults : ISolmetoCalResults
    {
        #region Constants

        /// <summary>
        /// Base name of the per-instrument history file; every use appends ".json".
        /// </summary>
        private static readonly string _fileName = "SolmetoCalResults";

        #endregion

        #region Fields

        /// <summary>
        /// Null means nothing is loaded yet, and Load is the only place that creates it. The key is
        /// the instrument serial number, and the list in each entry is the one handed to Persist
        /// and returned by GetResults, so changes to a returned list change the cache.
        /// </summary>
        private ConcurrentDictionary<string, (IRepository repository, List<ISolmetoCalResult> results)> _data;

        /// <summary>
        /// Built only by ParseDataByCore and replaced whole on each rebuild; each list holds the
        /// same result objects as _data.
        /// </summary>
        private ConcurrentDictionary<string, List<ISolmetoCalResult>> _coredata;

        #endregion

        #region Private Properties

        /// <summary>
        /// Resolved from the container on every access rather than held in a field.
        /// </summary>
        private IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve<IEventAggregator>();

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing once _data is set, so a second call never reloads from disk.
        /// </summary>
        private async Task Load()
        {
            if (_data == null)
            {
                _data = new ConcurrentDictionary<string, (IRepository repository, List<ISolmetoCalResult> results)>();

                var path = RunningConfigManager.GetApplicationHistoryLocation();

                var fileName = _fileName + ".json";

                if (Directory.Exists(path))
                {
                    foreach (var historyFile in Directory.EnumerateFiles(path, fileName, SearchOption.AllDirectories))
                    {
                        var parentDir = Directory.GetParent(historyFile);
                        // Strips the history root and one separator to get the folder path
                        // relative to the root, which the filter below checks.
                        var relativeDir = parentDir.FullName.Replace(path + Path.DirectorySeparatorChar, string.Empty);

                        // Only history files exactly one level below the history root, in a folder
                        // starting with the instrument prefix, are loaded. For example
                        // "<prefix>123/SolmetoCalResults.json" loads, but
                        // "<prefix>123/sub/SolmetoCalResults.json" does not.
                        if (relativeDir.StartsWith(Constants.InstrumentFolderPrefix) && relativeDir.Split(Path.DirectorySeparatorChar).Count() <= 1)
                        {
                            // The serial number is the folder name with the prefix removed, so
                            // "<prefix>123" is stored under "123".
                            await Load(parentDir?.Name.Replace(Constants.InstrumentFolderPrefix, string.Empty) ?? string.Empty, historyFile);
                        }
                    }
                }

                // Runs after every instrument file is read, so the core index covers all
                // instruments.
                ParseDataByCore();
            }
        }

        /// <summary>
        /// The file path is passed as the string constructor argument of the resolved repository.
        /// TryAdd keeps the first entry for a serial number and ignores later ones.
        /// </summary>
        private async Task Load(string instrumentSerialNumber, string repositoryFilePathAndName)
        {
            IRepository repository = UnityIoC.AppContainer.Resolve<IRepository>(
                new ParameterOverride(typeof(string), repositoryFilePathAndName));

            List<ISolmetoCalResult> results = await repository.Get<ISolmetoCalResult>();

            _data.TryAdd(instrumentSerialNumber, (repository, results));
        }

        /// <summary>
        /// UpdateCoreSN runs on every result before grouping, so CoreSerialNumber is current. Only
        /// core-reportable tests decide which cores exist, but each core's list then takes every
        /// result with that core serial number, reportable or not. Optical-calibration cores are
        /// dropped, and entries whose result list is null are skipped.
        /// </summary>
        private void ParseDataByCore()
        {
            var results = _data.Where(r => r.Value.results != null)
                .SelectMany(r => r.Value.results).ToList();

            foreach (var result in results)
            {
                result.UpdateCoreSN();
            }

            var cores = results.Where(x => x.TestType.GetIsCoreReportableTest()).Select(x => x.CoreSerialNumber).Distinct().ToList();
            cores.RemoveAll(x => CoreConfig.IsOpticalCalibrationCoreType(x));

            _coredata = new ConcurrentDictionary<string, List<ISolmetoCalResult>>();

            foreach (var sn in cores)
            {
                var list = results.Where(x => x.CoreSerialNumber == sn).ToList();
                _coredata.TryAdd(sn, list ?? new List<ISolmetoCalResult>());
            }
        }
        #endregion

        #region ISolmetoCalResults Methods

        /// <summary>
        /// The result is stored before its image is saved. The list overload catches its own
        /// exceptions, so SaveImage still runs when persisting fails.
        /// </summary>
        public async Task AddOrUpdate(ISolmetoCalResult solmetoCalResult, LxImage lximage)
        {
            await AddOrUpdate(new List<ISolmetoCalResult> { solmetoCalResult });
            await solmetoCalResult.SaveImage(lximage);
        }

        /// <summary>
        /// T converts to ISolmetoCalResult, so this routes to the image overload with a null image
        /// and SaveImage is called with null.
        /// </summary>
        public Task AddOrUpdate<T>(T solmetoCalResult) where T : ISolmetoCalResult
        {
            return AddOrUpdate(solmetoCalResult, null);
        }

        /// <summary>
        /// Loads on first use, merges each result into its instrument's list, then persists.
        /// </summary>
        public async Task AddOrUpdate(List<ISolmetoCalResult> solmetoCalResults)
        {
            try
            {
                if (_data == null)
                {
                    await Load();
                }

                var instrumentSerialNumbers = solmetoCalResults.Select(r => r.InstrumentSerialNumber).Distinct();
                var containCoreResults = false;

                foreach (var solmetoCalResult in solmetoCalResults)
                {
                    // An instrument not seen before gets a repository at its own history folder,
                    // and its existing file is read before the merge.
                    if (!_data.ContainsKey(solmetoCalResult.InstrumentSerialNumber))
                    {
                        var historyFile = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(solmetoCalResult.InstrumentSerialNumber), _fileName + ".json");
                        await Load(solmetoCalResult.InstrumentSerialNumber, historyFile);
                    }

                    // Matching is by Id: with ids [a, b] in the list, an incoming b replaces index
                    // 1 in place and an incoming c is appended.
                    var index = _data[solmetoCalResult.InstrumentSerialNumber].results.FindIndex(r => r.Id == solmetoCalResult.Id);

                    if (index < 0)
                    {
                        _data[solmetoCalResult.InstrumentSerialNumber].results.Add(solmetoCalResult);
                    }
                    else
                    {
                        _data[solmetoCalResult.InstrumentSerialNumber].results[index] = solmetoCalResult;
                    }

                    if (solmetoCalResult.TestType.GetIsCoreReportableTest())
                    {
                        containCoreResults = true;
                    }
                }

                // Each distinct instrument's full list is persisted once, after all results are
                // merged, not once per result.
                foreach (var instrumentSerialNumber in instrumentSerialNumbers)
                {
                    await _data[instrumentSerialNumber].repository.Persist<ISolmetoCalResult>(_data[instrumentSerialNumber].results);
                }

                // Without a core-reportable result the core index is not rebuilt, so other new
                // results stay out of _coredata until a later rebuild.
                if (containCoreResults)
                {
                    ParseDataByCore();
                }
            }
            catch (Exception ex)
            {
                // Failures become an error event carrying only the message, and the awaiting
                // caller sees a normal completion.
                EventAggregator.GetEvent<SolmetoCalResultsErrorEvent>().Publish(ex.Message);
            }
        }

        /// <summary>
        /// A serial number with no entry yields a fresh empty list that is not stored, so adding to
        /// it changes nothing.
        /// </summary>
        private async Task<List<ISolmetoCalResult>> GetList(string instrumentSerialNumber)
        {
            if (_data == null)
            {
                await Load();
            }

            if (_data.ContainsKey(instrumentSerialNumber))
            {
                return _data[instrumentSerialNumber].results;
            }
            else
            {
                return new List<ISolmetoCalResult>();
            }
        }

        /// <summary>
        /// Unknown cores, including filtered optical-calibration cores, yield a fresh empty list.
        /// </summary>
        private async Task<List<ISolmetoCalResult>> GetCoreList(string coreSerialNumber)
        {
            if (_coredata == null)
            {
                await Load();
            }

            if (_coredata.ContainsKey(coreSerialNumber))
            {
                return _coredata[coreSerialNumber];
            }
            else
            {
                return new List<ISolmetoCalResult>();
            }
        }

        public async Task<List<ISolmetoCalResult>> GetResults(string instrumentSerialNumber)
        {
            return await GetList(instrumentSerialNumber);
        }

        public async Task<List<ISolmetoCalResult>> GetResults(string instrumentSerialNumber, SolmetoCalTestType testType)
        {
            var results = await GetList(instrumentSerialNumber);
            return results.Where(r => r.TestType == testType).ToList();
        }

        public async Task<List<ISolmetoCalResult>> GetCoreResults(string coreSerialNumber)
        {
            return await GetCoreList(coreSerialNumber);
        }

        public async Task<List<ISolmetoCalResult>> GetCoreResults(string coreSerialNumber, SolmetoCalTestType testType)
        {
            var results = await GetCoreList(coreSerialNumber);
            return results.Where(r => r.TestType == testType).ToList();
        }

        /// <summary>
        /// Newest by TimeStamp; null when no result has this test type. OrderByDescending is
        /// stable, so among equal timestamps the earliest in list order wins.
        /// </summary>
        public async Task<ISolmetoCalResult> GetResultsMostRecent(string instrumentSerialNumber, SolmetoCalTestType testType)
        {
            var results = await GetList(instrumentSerialNumber);
            results = results.Where(r => r.TestType == testType).ToList();
            return results.OrderByDescending(r => r.TimeStamp).FirstOrDefault();
        }

        public async Task<ISolmetoCalResult> GetCoreResultsMostRecent(string coreSerialNumber, SolmetoCalTestType testType)
        {
            var results = await GetCoreList(coreSerialNumber);
            results = results.Where(r => r.TestType == testType).ToList();
            return results.OrderByDescending(r => r.TimeStamp).FirstOrDefault();
        }

        public async Task<List<InstrumentDto>> GetInstruments()
        {
            if (_data == null)
            {
                await Load();
            }

            return _data.Where(r => r.Value.results != null)
                .SelectMany(r => r.Value.results)
                .OrderByDescending(x => x.TimeStamp)
                .Select(x => new InstrumentDto(x.InstrumentName, x.InstrumentSerialNumber))
                .GroupBy(x => x.SerialNumber, (key, instruments) => instruments.First())
                .ToList();
        }

        /// <summary>
        /// Same newest-first grouping as GetInstruments, applied to the core index and grouped on
        /// the CoreDto serial number.
        /// </summary>
        public async Task<List<CoreDto>> GetCores()
        {
            if (_data == null)
            {
                await Load();
            }

            return _coredata.Where(r => r.Value != null)
                .SelectMany(r => r.Value)
                .OrderByDescending(x => x.TimeStamp)
                .Select(x => new CoreDto(x.InstrumentSerialNumber, x.CoreSerialNumber))
                .GroupBy(x => x.SerialNumber, (key, instruments) => instruments.First())
                .ToList();
        }

        /// <summary>
        /// Takes the first match in dictionary enumeration order, not the newest result.
        /// </summary>
        public async Task<CoreDto> GetCore(string serialNumber)
        {
            if (_coredata == null)
            {
                await Load();
            }

            var results = _coredata.SelectMany(r => r.Value).FirstOrDefault(r => r.CoreSerialNumber == serialNumber);

            return results == null ? null : new CoreDto(results.InstrumentSerialNumber, results.CoreSerialNumber);
        }

        /// <summary>
        /// Copies each of the core's test folders and one device file per instrument into
        /// folderPath, then writes the rewritten results there. Returns false on any exception and
        /// leaves files that were already copied in place.
        /// </summary>
        public async Task<bool> ExtractCore(string serialNumber, string folderPath)
        {
            if (_coredata == null)
            {
                await Load();
            }

            var result = true;

            try
            {
                var results = _coredata.SelectMany(r => r.Value).Where(r => r.CoreSerialNumber == serialNumber).ToList();
                // The list is round-tripped through JSON, and the path rewrites below act on the
                // objects that come back.
                results = results.ToJson().FromJson<List<ISolmetoCalResult>>();

                foreach (var res in results)
                {
                    if (!string.IsNullOrEmpty(res.TestRelativePath))
                    {

                        var testFolder = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), res.TestRelativePath);
                        var folderName = Path.GetFileName(res.TestRelativePath);
                        var extractedTestFolder = Path.Combine(folderPath, folderName);
                        if (Directory.Exists(testFolder))
                        {
                            // The test folder lands under its last path segment, so same-named
                            // test folders from different instruments land in the same destination
                            // folder.
                            SysUtils.CopyDirectory(testFolder, extractedTestFolder);
                        }

                        // Devices.json is read from the test folder's parent folder. If it is
                        // missing, File.Copy throws, which ends the whole extract with false.
                        var deviceFilePath = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), Path.GetDirectoryName(res.TestRelativePath));
                        deviceFilePath = Path.Combine(deviceFilePath, "Devices.json");
                        var newDeviceFilePath = Path.Combine(folderPath, $"Instrument_{res.InstrumentSerialNumber}_Devices.json");
                        if (!File.Exists(newDeviceFilePath))
                        {
                            // The file name carries the instrument serial number, so each
                            // instrument's device file is copied only once per extract.
                            File.Copy(deviceFilePath, newDeviceFilePath);
                        }

                        (res as SolmetoCalResultsBase).UpdateTestRelativePath(Path.Combine(Path.GetFileName(folderPath), Path.GetFileName(res.TestRelativePath)));
                    }
                }

                // Each result with a test path is written with a path relative to the
                // destination's parent: folderPath "C:\out\Core7" and TestRelativePath
                // "<prefix>123\Test5" give "Core7\Test5".
                var json = Path.Combine(folderPath, $"SolmetoCalResults.json");
                Serialization.ToJsonFile(json, results);
            }
            catch
            {
                result = false;
            }


            return result;
        }

        /// <summary>
        /// Unlike ExtractCore, this takes the instrument's whole list, and an unknown serial number
        /// throws from the indexer, so the method returns false.
        /// </summary>
        public async Task<bool> ExtractInstrument(string serialNumber, string folderPath)
        {
            if (_coredata == null)
            {
                await Load();
            }

            var result = true;

            try
            {
                var results = _data[serialNumber].results;
                results = results.ToJson().FromJson<List<ISolmetoCalResult>>();

                foreach (var res in results)
                {
                    if (!string.IsNullOrEmpty(res.TestRelativePath))
                    {

                        var testFolder = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), res.TestRelativePath);
                        var folderName = Path.GetFileName(res.TestRelativePath);
                        var extractedTestFolder = Path.Combine(folderPath, folderName);
                        if (Directory.Exists(testFolder))
                        {
                            SysUtils.CopyDirectory(testFolder, extractedTestFolder);
                        }

                        var deviceFilePath = Path.Combine(RunningConfigManager.GetApplicationHistoryLocation(), Path.GetDirectoryName(res.TestRelativePath));
                        deviceFilePath = Path.Combine(deviceFilePath, "Devices.json");
                        // Only one Devices.json is written, taken from the first result with a
                        // test path.
                        var newDeviceFilePath = Path.Combine(folderPath, "Devices.json");
                        if (!File.Exists(newDeviceFilePath))
                        {
                            File.Copy(deviceFilePath, newDeviceFilePath);
                        }

                        (res as SolmetoCalResultsBase).UpdateTestRelativePath(Path.Combine(Path.GetFileName(folderPath), Path.GetFileName(res.TestRelativePath)));
                    }
                }

                var json = Path.Combine(folderPath, $"SolmetoCalResults.json");
                Serialization.ToJsonFile(json, results);
            }
            catch
            {
                result = false;
            }


            return result;
        }

        /// <summary>
        /// Returns the first match in dictionary order, so the name may not come from the newest
        /// result.
        /// </summary>
        public async Task<InstrumentDto> GetInstrument(string serialNumber)
        {
            if (_data == null)
            {
                await Load();
            }

            var results = _data.SelectMany(r => r.Value.results).FirstOrDefault(r => r.InstrumentSerialNumber == serialNumber);

            return results == null ? null : new InstrumentDto(results.InstrumentName, results.InstrumentSerialNumber);
        }
        /// <summary>
        /// Synchronous and never loads, so it returns an empty string until another call has loaded
        /// _data. A null deviceVersion matches only results whose DevicesVersion is also null.
        /// </summary>
        public string GetInstrumentSN(int? deviceVersion, string coreSerialNumber)
        {
            string result = string.Empty;
            if (_data == null)
            {
                return result;
            }
               
            var results = _data.SelectMany(r => r.Value.results).FirstOrDefault(r => r.CoreSerialNumber == coreSerialNumber && r.DevicesVersion == deviceVersion);

            if (results != null)
            {
                result = results.InstrumentSerialNumber;
            }

            return result;

        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A result file directly in folder is the only one returned. Otherwise the same one-level,
        /// prefix-named folder rule as Load applies.
        /// </summary>
        public static List<string> FindSolmetoCalResultFileNames (string folder)
        {
            List<string> output = new List<string>();

            string fileName = _fileName + ".json";

            if (File.Exists(Path.Combine(folder, fileName)))
            {
                output.Add(Path.Combine(folder, fileName));
            }
            else
            {
                foreach (var resultFile in Directory.EnumerateFiles(folder, fileName, SearchOption.AllDirectories))
                {
                    var parentDir = Directory.GetParent(resultFile).FullName;
                    var relativeDir = parentDir.Replace(folder + Path.DirectorySeparatorChar, string.Empty);
                    if (relativeDir.StartsWith(Constants.InstrumentFolderPrefix) && relativeDir.Split(Path.DirectorySeparatorChar).Count() <= 1)
                    {
                        output.Add(resultFile);
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// The output is a version label line, then sections, each made of a blank row, a header
        /// row and value rows, with tabs between cells. An existing file is extended only if it has
        /// more than one line and its first line equals the label; otherwise it is rebuilt from
        /// scratch. append_to_existing tells the caller which happened.
        /// </summary>
        public static bool ExportSolmetoCalResults(List<string> resultFileNames, string outputFilename, out bool append_to_existing)
        {
            //   columns are separated by \t, rows by \n
            string label = "SolmetoCalResults Export Format Version 1";
            append_to_existing = false;

            // Returns false before the output file is read or written.
            if (resultFileNames == null || resultFileNames.Count < 1)
            {
                return false;
            }

            List<List<string>> existingData = new List<List<string>> { };

            if (File.Exists(outputFilename))
            {
                string[] allLines = File.ReadAllLines(outputFilename);
                if (allLines != null && allLines.Length > 1)
                {
                    if (allLines[0] == label)
                    {
                        //   read existing data
                        foreach (string line in allLines)
                        {
                            // Every existing line, the label included, is kept as a row of cells
                            // so it is written back unchanged.
                            List<string> resultSet = line.Split('\t').ToList();
                            existingData.Add(resultSet);
                        }
                        append_to_existing = true;
                    }
                }
            }

            if (!append_to_existing)
            {
                existingData.Add(new List<string> { label });
            }

            foreach(var file in resultFileNames)
            {
                var results = Serialization.FromJsonFile<List<SolmetoCalResultsBase>>(file);
                foreach(var result in results)
                {
                    var flatResult = result.Export();
                    if (flatResult != null)
                    {
                        // The section is looked up by the value of the first exported field. For
                        // -1, a new section is appended and the insertion point becomes its header
                        // row, so the value row goes directly under the header.
                        var insertionPoint = Utility.FindFlatResultIndex(flatResult[0].Item2, existingData);
                        if (insertionPoint == -1)
                        {
                            existingData.Add(new List<string>());
                            existingData.Add(Utility.GetHeaders(flatResult));
                            insertionPoint = existingData.Count - 1;
                        }
                        existingData.Insert(insertionPoint + 1, Utility.GetValues(flatResult));
                    }
                }
            }
            // Every row, the last included, ends with "\n", and the whole file is rewritten at
            // once.
            string fileText = "";
            foreach (var fileLine in existingData)
            {
                string lineText = "";
                for (int i = 0; i < fileLine.Count; i++)
                {
                    lineText += fileLine[i];
                    if (i != fileLine.Count - 1)
                    {
                        lineText += "\t";
                    }
                }
                lineText += "\n";
                fileText += lineText;
            }
            File.WriteAllText(outputFilename, fileText);

            return true;
        }
        #endregion
    }
}
