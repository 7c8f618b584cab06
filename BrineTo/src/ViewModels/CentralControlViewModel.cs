/*
 * Gives bindings access to the shared InstrumentData and InstrumentControl, resolving them from
 * the static container, and logs its own creation on the "UI" logger.
 */
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.Common.Win32;
using BranoTro.Experiment;
using BranoTro.InsControl;
using BranoTro.RmConnector;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using System.Windows;
using Unity;
using log4net;

namespace BrineTo.ViewModels
{
    public class CentralControlViewModel : BaseViewModel
    {
        private readonly IRegionManager _regionManager;

        public static readonly ILog LCLog = LogManager.GetLogger("UI");

        /// <summary>
        /// Resolved on every get, and because App registers both types as singletons, each call
        /// returns the same instance.
        /// </summary>
        public InstrumentData InstrumentData { get { return UnityIoC.AppContainer.Resolve<InstrumentData>(); } }
        public IInstrumentControl InstrumentControl { get { return UnityIoC.AppContainer.Resolve<InstrumentControl>(); } }

        public CentralControlViewModel(IRegionManager regionManager) : base(regionManager)
        {
            _regionManager = regionManager;
            LCLog.Debug("CentralControlViewModel created");
        }
    }

}
