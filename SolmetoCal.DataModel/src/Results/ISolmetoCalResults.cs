/*
 * Result store for instruments and cores. It saves single or batched results, with or without an
 * image, and queries histories by serial number, optionally narrowed to one test type. It also
 * picks the most recent result, lists known instruments and cores, and extracts one unit's data
 * into a folder. Every member is asynchronous except the instrument serial lookup.
 */
using BranoTro.Common;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Results
{
    public interface ISolmetoCalResults
    {
        Task AddOrUpdate(ISolmetoCalResult solmetoCalResult, LxImage lximage);
        Task AddOrUpdate(List<ISolmetoCalResult> solmetoCalResults);
        /// <summary>
        /// Saves a result that has no image.
        /// </summary>
        Task AddOrUpdate<T>(T solmetoCalResult) where T : ISolmetoCalResult;
        Task<List<ISolmetoCalResult>> GetResults(string instrumentSerialNumber);
        Task<List<ISolmetoCalResult>> GetResults(string instrumentSerialNumber, SolmetoCalTestType testType);
        Task<List<ISolmetoCalResult>> GetCoreResults(string coreSerialNumber);
        Task<List<ISolmetoCalResult>> GetCoreResults(string coreSerialNumber, SolmetoCalTestType testType);
        /// <summary>
        /// The most-recent queries return one result rather than a list.
        /// </summary>
        Task<ISolmetoCalResult> GetResultsMostRecent(string instrumentSerialNumber, SolmetoCalTestType testType);
        Task<ISolmetoCalResult> GetCoreResultsMostRecent(string coreSerialNumber, SolmetoCalTestType testType);
        Task<List<InstrumentDto>> GetInstruments();
        Task<InstrumentDto> GetInstrument(string serialNumber);
        Task<List<CoreDto>> GetCores();
        Task<CoreDto> GetCore(string serialNumber);

        /// <summary>
        /// Extraction reports its outcome as a bool, and the caller chooses the target folder.
        /// </summary>
        Task<bool> ExtractCore(string serialNumber, string folderPath);

        Task<bool> ExtractInstrument(string serialNumber, string folderPath);

        /// <summary>
        /// Synchronous, and deviceVersion may be null.
        /// </summary>
        string GetInstrumentSN(int? deviceVersion, string coreSerialNumber);
    }
}
