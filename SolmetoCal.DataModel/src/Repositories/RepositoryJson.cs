/*
 * Reads and writes a list of items as a single JSON file at a path given at construction. Get
 * returns an empty list when the file is absent. When the file exists but deserializes to null,
 * Get publishes an error event. Persist creates the folder if needed and writes the whole list on
 * a thread-pool task.
 */
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel.Event;
using Newtonsoft.Json;
using Prism.Events;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Unity;

namespace SolmetoCal.DataModel.Repositories
{
    public class RepositoryJson : IRepository
    {
        #region Properties

        public IEventAggregator EventAggregator
        {
            // Resolved from the container on each access rather than kept in a field.
            get { return UnityIoC.AppContainer.Resolve<IEventAggregator>(); }
        }

        #endregion

        #region Local Properties

        private readonly string _jsonPathAndFile = string.Empty;

        #endregion

        public RepositoryJson(string jsonPathAndFile)
        {
            _jsonPathAndFile = jsonPathAndFile;
        }

        public async Task<List<T>> Get<T>()
        {
            List<T> items;

            if (File.Exists(_jsonPathAndFile))
            {
                items = await Task.FromResult(Serialization.FromJsonFile<List<T>>(_jsonPathAndFile));
                // The null list is still returned to the caller after the event is published.
                if (items == null)
                {
                    EventAggregator.GetEvent<SolmetoCalResultsErrorEvent>().Publish($"Error reading result file: {_jsonPathAndFile}");
                }
            }
            else
            {
                items = new List<T>();
            }

            return items;
        }

        public async Task<bool> Persist<T>(List<T> data)
        {
            string path = Path.GetDirectoryName(_jsonPathAndFile);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Overwrites the file with the full list each time, and reports true once the write
            // returns.
            return await Task.Run(() =>
            {
                Serialization.ToJsonFile(_jsonPathAndFile, data);
                return true;
            });
        }
    }
}
