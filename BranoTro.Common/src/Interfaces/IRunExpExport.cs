using System.Collections.Generic;

namespace BranoTro.Common.Interfaces
{
    /// <summary>
    /// Interface to imply that the module is capable of exporting its run experiment relevant data 
    /// </summary>
    public interface IRunExpExport
    {
        /// <summary>
        /// Exports the run experiment data
        /// </summary>
        /// <returns>List of all the item groups to export</returns>
        List<List<System.Tuple<string, string>>> Export();
    }
}
