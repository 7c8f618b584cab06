/*
 * Store of report definitions, with synchronous add and update and asynchronous listing, lookup by
 * id and delete.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Reporting
{
    public interface ISolmetoCalReports
    {
        void Add(ISolmetoCalReport solmetoCalReport);
        void Update(ISolmetoCalReport solmetoCalReport);
        Task<List<ISolmetoCalReport>> GetAll();
        /// <summary>
        /// This overload narrows the listing by the flag.
        /// </summary>
        Task<List<ISolmetoCalReport>> GetAll(bool onlyActive);
        Task<ISolmetoCalReport> Get(string id);
        Task Delete(string id);
    }
}
