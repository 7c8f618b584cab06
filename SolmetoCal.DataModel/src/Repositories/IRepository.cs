/*
 * Loads and saves whole lists keyed only by element type, and Persist returns a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmetoCal.DataModel.Repositories
{
    public interface IRepository
    {
        Task<List<T>> Get<T>();
        Task<bool> Persist<T>(List<T> data);
    }
}
