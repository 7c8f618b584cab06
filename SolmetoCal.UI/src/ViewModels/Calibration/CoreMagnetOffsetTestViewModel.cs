/*
 * Reuses the core calibration screen from CoreCalibrationViewModel as a magnet offset test. The
 * constructor passes both services to the base, sets the base's CalibrateMagnetOffsetOnly flag and
 * gives the screen its own title. Destroy adds nothing to the base teardown.
 */
using Prism.Regions;
using Prism.Services.Dialogs;
using SolmetoCal.UI.ViewModels;
using Prism.Commands;
using SolmetoCal.Controls;
using Prism.Events;
using BranoTro.Common;
using BrineTo.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.Common.UI;
using SolmetoCal.DataModel;
using SolmetoCal.UI.Extensions;
using BranoTro.MessagingInterfaces;
using System.Windows;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    public class CoreMagnetOffsetTestViewModel : CoreCalibrationViewModel
    {
        public CoreMagnetOffsetTestViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            CalibrateMagnetOffsetOnly = true;
            
            Title = "Core Magnet Offset Test";
        }

        public override void Destroy()
        {
            base.Destroy();
        }
    }
}
