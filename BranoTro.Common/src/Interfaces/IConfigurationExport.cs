using System.Collections.Generic;

namespace BranoTro.Common.Interfaces
{
    /// <summary>
    /// Interface to imply that the module is capable of exporting configuration data
    /// </summary>
    public interface IConfigurationExport
    {
        /// <summary>
        /// Exports the configuration (mostly DomainSettings)
        /// </summary>
        /// <param name="commonItems">A list to hold the output</param>
        /// <param name="type">may specify to output angle configuration</param>
        /// <param name="param">Can be used to set angle configuration for the CH/TE channel</param>
        /// <returns>List of all the config items to export</returns>
        List<System.Tuple<string, string>> Export(List<System.Tuple<string, string>> commonItems, int type = 0, object param = null);
    }
}
