/*
 * Checks a typed cartridge barcode during experiment setup and records the outcome on the shared
 * SystemData.SetupExperimentData. Setting Barcode first resolves the cartridge configuration, or
 * clears it, and sets BarcodeError. Only after that is the raw text stored. The step's State
 * follows any property change on the setup data. It is Complete whenever a cartridge definition is
 * present.
 */
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Commands;
using System;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.DataModel;
using Unity;
using BranoTro.CntControl;
using System.Linq;

namespace BranoTro.UI.ViewModels.Setup
{
    /// <summary>
    /// View model for the cartridge barcode step of the Experiment Setup Workflow.
    /// </summary>
    class BarcodeViewModel : BaseViewModel
    {
        #region Properties

        private string _barcodeError;

        #endregion

        #region UI Labels

        public string ExperimentSetup_BarcodeStepTitle { get; }
        public string ExperimentSetup_CartridgeBarcodeLabel { get; }

        #endregion

        #region Properties

        public string Barcode
        {
            get => SystemData.SetupExperimentData.Barcode;
            set
            {
                // The configuration is resolved before the raw barcode is stored, so the text is
                // kept even when it is rejected.
                SetExperimentCartridge(value);
                SystemData.SetupExperimentData.Barcode = value;
                OnPropertyChanged(nameof(Barcode));
            }
        }

        public string BarcodeError
        {
            get => _barcodeError;
            set
            {
                _barcodeError = value;
                OnPropertyChanged(nameof(BarcodeError));
            }
        }


        #endregion

        public BarcodeViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            Title = BranoTroStrings.ExperimentSetup_CartridgeStepTabLabel;
            State = ViewStepStates.Incomplete;
            ExperimentSetup_BarcodeStepTitle = BranoTroStrings.ExperimentSetup_BarcodeStepTitle;
            ExperimentSetup_CartridgeBarcodeLabel = BranoTroStrings.ExperimentSetup_CartridgeBarcodeLabel;

            // State is recomputed on any setup-data property change, including changes made
            // outside this view model.
            SystemData.SetupExperimentData.PropertyChanged += SetupExperimentData_PropertyChanged;

            LCLog.Debug("Step Barcode created");
        }

        /// <summary>
        /// The step is Complete exactly when CartridgeDefinition is non-null, which only a
        /// successful match leaves set.
        /// </summary>
        private void SetupExperimentData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            State = SystemData.SetupExperimentData.CartridgeDefinition != null ? ViewStepStates.Complete : ViewStepStates.Incomplete;
        }

        /// <summary>
        /// An empty or null barcode clears the cartridge with no error. Otherwise a non-reusable
        /// cartridge already in the experiment log is rejected first. A found configuration
        /// supported by both the barcode and a connected idle instrument is then accepted. The
        /// remaining cases get "not supported" or "unrecognized".
        /// </summary>
        private void SetExperimentCartridge(string barcode)
        {

            if (string.IsNullOrEmpty(barcode))
            {
                BarcodeError = null;
                SystemData.SetupExperimentData.SetCartridgeConfiguration(null);
                return;
            }
            bool isSupportedBarcode = false;
            CartridgeConfig tmp_cartridgeConf = null;
            bool isValidBarcode = SystemData.IsCartridgeBarcodeMatch(barcode, out isSupportedBarcode, out tmp_cartridgeConf);
            // False whenever no configuration matched, so an unknown barcode falls through to the
            // validity check.
            bool isInstrumentSupported = tmp_cartridgeConf != null && SystemData.ConnectedAndIdleCatridgeSupport().Contains(tmp_cartridgeConf.CartridgeType);
            //Find the duplication of cartridge barcode from database, be sure for installed version of BranoTro, the cartridge barcode should be unique for each old cartridge.
            if (tmp_cartridgeConf != null && !tmp_cartridgeConf.CartridgeReuse &&  CartridgeIsUsed(barcode))
            {
                BarcodeError = BranoTroStrings.CartridgeIsAlreadyUsed;
                SystemData.SetupExperimentData.SetCartridgeConfiguration(null);
                return;
            }

            if (tmp_cartridgeConf != null && isInstrumentSupported && isSupportedBarcode)
            {
                BarcodeError = null;
                // The bright-field mode name is passed along, or null when no bright-field mode is
                // configured.
                SystemData.SetupExperimentData.SetCartridgeConfiguration(tmp_cartridgeConf, SystemData.CentralPCConfig.ImagingConfiguration.BrightFieldImageMode?.Name);
            }
            else if (tmp_cartridgeConf != null && !isInstrumentSupported)
            {
                BarcodeError = BranoTroStrings.CartrigeNotSupportedIdleInstrument;
                SystemData.SetupExperimentData.SetCartridgeConfiguration(null);
            }
            else if (!isValidBarcode)
            { 
                BarcodeError = BranoTroStrings.UnrecognizedCartridgeBarcode;
                SystemData.SetupExperimentData.SetCartridgeConfiguration(null);
            }
            else
            {
                // Reached when the barcode matches but is not flagged supported, or matches
                // without a configuration; the cartridge is cleared without showing an error.
                BarcodeError = null;
                SystemData.SetupExperimentData.SetCartridgeConfiguration(null);
            }
        }
        private bool CartridgeIsUsed(string barcode) {
            // The log controller is resolved from the Unity container on every call and asked
            // whether this barcode has been recorded before.
            ExperimentLogController cntlr = (ExperimentLogController)UnityIoC.AppContainer.Resolve(typeof(ExperimentLogController));
            return cntlr.IsCartridgeBarcodeExisted(barcode);
        }
    }

}
