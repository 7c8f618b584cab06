/*
 * Keeps the report definitions in one JSON file under the application history folder and caches
 * them in memory after the first read. Each public method fills the cache through Load when it is
 * empty, then reads or changes the cached list. Changes are written back by persisting the whole
 * list. Add and Update run their change-and-write steps under a single-slot semaphore.
 * GetAll(false) hands back the cached list instance itself.
 */
using BranoTro.Common;
using SolmetoCal.DataModel.Repositories;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unity;

namespace SolmetoCal.DataModel.Reporting
{
    public class SolmetoCalReports : ISolmetoCalReports
    {
        #region Local Properties

        private IRepository _repository;
        private List<ISolmetoCalReport> _reports;
        private readonly string _fileName = "SolmetoCalReports.json";
        private readonly SemaphoreSlim _changeLock = new SemaphoreSlim(1, 1);

        #endregion

        public SolmetoCalReports()
        {
            string dir = RunningConfigManager.GetApplicationHistoryLocation();
            // The combined folder and file name is passed as the repository's string constructor
            // argument.
            _repository = UnityIoC.AppContainer.Resolve<IRepository>(
                new Unity.Resolution.ParameterOverride(typeof(string), Path.Combine(dir, _fileName))
            );
        }

        private async Task Load()
        {
            // Only the first call reads the file; later calls reuse the cached list even if the
            // file changes on disk.
            if (_reports == null)
            {
                _reports = await _repository.Get<ISolmetoCalReport>();
            }
        }

        public async void Add(ISolmetoCalReport solmetoCalReport)
        {
            await _changeLock.WaitAsync();
            try
            {
                if (_reports == null)
                {
                    await Load();
                }

                _reports.Add(solmetoCalReport);
                await _repository.Persist(_reports);
            }
            finally
            {
                // Releasing in finally frees the semaphore even when loading or writing throws.
                _changeLock.Release();
            }
        }

        public async void Update(ISolmetoCalReport solmetoCalReport)
        {
            await _changeLock.WaitAsync();
            try
            {
                if (_reports == null)
                {
                    await Load();
                }

                // Ids are matched here exactly and case-sensitively, while Get and Delete compare
                // them upper-cased.
                int index = _reports.FindIndex(r => r.Id == solmetoCalReport.Id);
                _reports[index] = solmetoCalReport;
                await _repository.Persist(_reports);
            }
            finally
            {
                _changeLock.Release();
            }
        }

        public async Task<List<ISolmetoCalReport>> GetAll()
        {
            return await GetAll(false);
        }

        public async Task<List<ISolmetoCalReport>> GetAll(bool onlyActive)
        {
            if (_reports == null)
            {
                await Load();
            }

            // Filtering builds a new list, so only the unfiltered call shares the cache.
            return onlyActive ? _reports.Where(r => r.IsActive).ToList() : _reports;
        }

        public async Task<ISolmetoCalReport> Get(string id)
        {
            if (_reports == null)
            {
                await Load();
            }

            // Ids match ignoring case, so "ab" finds "AB"; with no match the result is null.
            return _reports.Where(r => r.Id.ToUpperInvariant() == id.ToUpperInvariant()).FirstOrDefault();
        }

        public async Task Delete(string id)
        {
            if (_reports == null)
            {
                await Load();
            }

            // Removes every report whose id matches, then rewrites the file even if nothing was
            // removed.
            _reports.RemoveAll(r => r.Id.ToUpperInvariant() == id.ToUpperInvariant());
            await _repository.Persist(_reports);
        }
    }
}
