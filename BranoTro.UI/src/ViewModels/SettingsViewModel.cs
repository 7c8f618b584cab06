/*
 * Edits the stain lists for the two stain imaging modes, A and B. The constructor splits the
 * configured stains into two collections by matching each stain's imaging mode name to the A or B
 * mode. The add and remove commands change both the in-memory StainConfiguration and these
 * collections, then save through SystemData.SaveImageConfiguration. Renaming goes through
 * StainViewModel's StartEdit, AcceptEdit and CancelEdit. The save command's can-execute check
 * validates the pending name against both collections. Closing clears SettingsRegion only when no
 * modifiable stain is still being edited.
 */
using BranoTro.Common;
using BranoTro.UI.ViewModels.Setup;
using BranoTro.DataModel;
using System;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Commands;
using BranoTro.Common.UI;
using BranoTro.Common.Strings.Properties;
using Prism.Ioc;
using BranoTro.UI.Views;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using static BranoTro.Common.UI.BranoTroMessageBoxes;
using BranoTro.Common.DataModel;
using System.Linq;

namespace BranoTro.UI.ViewModels
{
    class SettingsViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Holds stains whose ImagingModeName equals the A mode's name; a configured stain matching
        /// neither mode appears in neither list but stays in the configuration.
        /// </summary>
        private ObservableCollection<StainViewModel> _stainADyes = new ObservableCollection<StainViewModel>();
        private ObservableCollection<StainViewModel> _stainBDyes = new ObservableCollection<StainViewModel>();

        #endregion

        #region ICommand Objects

        public DelegateCommand AddStainA { get; set; }

        public DelegateCommand AddStainB { get; set; }

        public DelegateCommand<StainViewModel> EditStain { get; set; }

        public DelegateCommand<StainViewModel> CancelEditStain { get; set; }

        public DelegateCommand<StainViewModel> SaveStain { get; set; }

        public DelegateCommand<StainViewModel> RemoveStain { get; set; }

        public DelegateCommand CloseCommand { get; set; }

        #endregion

        #region UI Labels and Menu Items

        public string SystemSettingsTitle { get; }

        public string StainsExcitedByStainALabel { get; }

        public string StainsExcitedByStainBLabel { get; }

        #endregion

        #region Properties

        public ObservableCollection<StainViewModel> StainADyes
        {
            get { return _stainADyes; }
            set
            {
                this._stainADyes = value;
                OnPropertyChanged(nameof(StainADyes));
            }
        }

        public ObservableCollection<StainViewModel> StainBDyes
        {
            get { return _stainBDyes; }
            set
            {
                this._stainBDyes = value;
                OnPropertyChanged(nameof(StainBDyes));
            }
        }
        #endregion
        public SettingsViewModel(IRegionManager regionManager, IDialogService dialogService) 
            : base(regionManager, dialogService)
        {
            // The label is the A mode's display name from ImagingMode.GetNameLabel, a space, then
            // the shared stain postfix text.
            StainsExcitedByStainALabel = ImagingMode.GetNameLabel(SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.Name, true)
                + " " + BranoTroStrings.StainTitlePostfixLabel;

            StainsExcitedByStainBLabel = ImagingMode.GetNameLabel(SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.Name, true)
                + " " + BranoTroStrings.StainTitlePostfixLabel;

            // The view models wrap the StainConfig objects themselves, so saved edits and
            // deletions act on the configuration's own entries.
            foreach (StainConfig sc in SystemData.CentralPCConfig.StainConfiguration.Stains.Where(x => x.ImagingModeName == SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.Name))
            {
                _stainADyes.Add(new StainViewModel(sc));
            }
            foreach (StainConfig sc in SystemData.CentralPCConfig.StainConfiguration.Stains.Where(x => x.ImagingModeName == SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.Name))
            {
                _stainBDyes.Add(new StainViewModel(sc));
            }

            Title = BranoTroStrings.SystemSettingsMenuText;

            // The add, edit and remove can-execute checks always return true; only SaveStain is
            // gated.
            AddStainA = new DelegateCommand(OnAddStainA, CanAddStainA);
            AddStainB = new DelegateCommand(OnAddStainB, CanAddStainB);
            EditStain = new DelegateCommand<StainViewModel>(OnEditStain, CanEditStain);
            SaveStain = new DelegateCommand<StainViewModel>(OnSaveStain, CanSaveStain);
            CancelEditStain = new DelegateCommand<StainViewModel>(OnCancelEditStain);
            RemoveStain = new DelegateCommand<StainViewModel>(OnRemoveStain, CanRemoveStain);
            CloseCommand = new DelegateCommand(OnClose);

            LCLog.Debug("SettingsViewModel created");

        }

        #region Command Functions

        private bool CanAddStainA()
        {
            return true;
        }

        private bool CanAddStainB()
        {
            return true;
        }

        private bool CanEditStain(StainViewModel stain)
        {
            return true;
        }

        private bool CanSaveStain(StainViewModel stain)
        {
            // A stain not in edit mode passes at once. Otherwise the pending name is checked in
            // order for blank, then "none", then duplicate. Each failure shows a toast, so a toast
            // appears every time this check runs and fails.
            if (!stain.Editing)
                return true;

            // The ?. guard makes a null pending name count as empty rather than throw.
            if (string.IsNullOrEmpty(stain.EditingDyeName?.Trim()))
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.StainNameCannotBeEmpty, true);
                return false;
            }

            // Compared after ToLower, so "None" and "NONE" are rejected too.
            if (stain.EditingDyeName.ToLower() == "none")
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.StainNameCannotBeNone, true);
                return false;
            }

            if(!CheckForUniqueness(stain))
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.StainNameMustBeUnique, true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A name must be unique across both lists together; the stain's own slot in each list is
        /// excluded by index so keeping the same name passes.
        /// </summary>
        private bool CheckForUniqueness(StainViewModel stain) {
            int indx_in_editing = GetStainIndex(stain, _stainADyes);
            if (!IsNameUnique(stain.EditingDyeName, indx_in_editing, _stainADyes))
                return false;

            indx_in_editing = GetStainIndex(stain, _stainBDyes);
            if (!IsNameUnique(stain.EditingDyeName, indx_in_editing, _stainBDyes))
                return false;

            return true;
        }
        /// <summary>
        /// Finds the stain by its committed DyeName, not by reference, and returns the first match.
        /// It returns -1 when the stain is not in this list, so nothing there is excluded.
        /// </summary>
        private int GetStainIndex(StainViewModel stain_in_editing, ObservableCollection<StainViewModel> stains) {
            for (int i = 0; i < stains.Count; i++) 
                if (stains[i].DyeName == stain_in_editing.DyeName)
                    return i;
            
            return -1;
        }
        /// <summary>
        /// Case-insensitive, with only the edited name trimmed. For example, in list [FITC, DAPI],
        /// renaming entry 0 to " dapi " matches index 1, and 1 differs from 0, so the result is
        /// false.
        /// </summary>
        private bool IsNameUnique(string name_in_editing, int indx,ObservableCollection<StainViewModel> stains) {
            for (int i = 0; i < stains.Count; i++)
                if (stains[i].DyeName.ToLower() == name_in_editing.Trim().ToLower() && i != indx)
                    return false;
            return true;
        }

        private bool CanRemoveStain(StainViewModel stain)
        {
            return true;
        }

        private string GetUniqueName(string init_name)
        {
            // Tries the base name first, then appends " #1", " #2" and so on until no stain in
            // either list has exactly that name, with case counted. For example, if "Untitled X
            // Stain" and "Untitled X Stain #1" exist, the result is "Untitled X Stain #2".
            string unique_name = init_name;
            int z = 1;
            while (_stainADyes.FirstOrDefault(x => x.DyeName == unique_name) != null
                || _stainBDyes.FirstOrDefault(x => x.DyeName == unique_name) != null)
                unique_name = $"{init_name} #{z++}";

            return unique_name;
        }
        #endregion

        #region Command Call-Backs

        protected void OnAddStainA()
        {
            // The new stain copies the A mode's wavelengths, mode name and crosstalk flag, and is
            // marked modifiable. It is added to the configuration and the list, put into edit, and
            // saved with its placeholder name before the user types anything. An exception is only
            // logged, and steps already done before it stay applied.
            try
            {
                LCLog.Debug("OnAddStainA");

                StainConfig sc = new StainConfig();

                // The unique name must be chosen before the new stain is added to either list, or
                // it would collide with itself.
                sc.DyeName = GetUniqueName("Untitled " + SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.GetShortName() + " Stain");

                sc.EmissionWavelength = SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.DetectionWavelength;
                sc.ExcitationWavelength = SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.LightWavelength;
                sc.ImagingModeName = SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.Name;
                sc.IsModifiable = true;
                sc.MayHaveCrossTalk = SystemData.CentralPCConfig.ImagingConfiguration.StainAImageMode.StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes;
                SystemData.CentralPCConfig.StainConfiguration.Stains.Add(sc);

                StainViewModel svm = new StainViewModel(sc);
                StainADyes.Add(svm);
                svm.StartEdit();

                SystemData.SaveImageConfiguration();
            }
            catch (Exception e)
            {
                LCLog.Error("Fail to go to OnAddStainA: " + e.Message, e);
            }

        }

        protected void OnAddStainB()
        {
            // Same sequence as OnAddStainA, using the B imaging mode and StainBDyes.
            try
            {
                LCLog.Debug("OnAddStainB");

                StainConfig sc = new StainConfig();
                sc.DyeName = GetUniqueName("Untitled " + SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.GetShortName() + " Stain");
                sc.EmissionWavelength = SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.DetectionWavelength;
                sc.ExcitationWavelength = SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.LightWavelength;
                sc.ImagingModeName = SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.Name;
                sc.IsModifiable = true;
                sc.MayHaveCrossTalk = SystemData.CentralPCConfig.ImagingConfiguration.StainBImageMode.StainUsingThisImagingModeMayIntroduceCrosstalkToOtherImagingModes;
                SystemData.CentralPCConfig.StainConfiguration.Stains.Add(sc);

                StainViewModel svm = new StainViewModel(sc);
                StainBDyes.Add(svm);

                svm.StartEdit();

                SystemData.SaveImageConfiguration();
            }
            catch (Exception e)
            {
                LCLog.Error("Fail to go to OnAddStainB: " + e.Message, e);
            }
        }

        protected void OnCancelEditStain(StainViewModel stain)
        {
            try
            {
                // Any exception from CancelEdit is logged and the stain is left as it is.
                stain.CancelEdit();
            }
            catch (Exception e)
            {
                LCLog.Error("Fail to go to OnEditStain: " + e.Message, e);
            }
        }

        protected void OnEditStain(StainViewModel stain)
        {
            try
            {
                stain.StartEdit();
                LCLog.Debug("OnEditStain");
            }
            catch (Exception e)
            {
                LCLog.Error("Fail to go to OnEditStain: " + e.Message, e);
            }
        }

        protected void OnSaveStain(StainViewModel stain)
        {
            try
            {   
                // No validation here; it relies on CanSaveStain having allowed the command. The
                // whole configuration is then written out.
                stain.AcceptEdit();
                SystemData.SaveImageConfiguration();
            }
            catch (Exception e)
            {
                LCLog.Error("Fail to go to OnSaveStain: " + e.Message, e);
            }
        }

        protected void OnRemoveStain(StainViewModel stain)
        {
            try
            {
                // When the stain is mid-edit with a changed name, the prompt names both the stored
                // and the pending name.
                string msg = string.Format(BranoTroStrings.DeleteStainMessage, stain.DyeName);
                if (stain.Editing && stain.DyeName != stain.EditingDyeName)
                {
                    msg = string.Format(BranoTroStrings.DeleteStainInEditingMessage, stain.DyeName, stain.EditingDyeName);
                }
                if (BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, msg, BranoTroStrings.DeleteStainTitle,
                    BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel, NotificationDialogViewModel.NotificationSeverities.Information)
                    == ButtonResult.Cancel)
                    return;

                LCLog.Debug("OnRemoveStain");

               
                // Each list keeps at least one stain. This check comes after the confirmation, so
                // the user confirms first and is then told the last stain cannot go.
                if (StainADyes.Contains(stain) && StainADyes.Count == 1)
                {
                    ToastNotifications.ShowInfoToast(BranoTroStrings.CannotRemoveTheLastStain, true);
                    return;
                }
                if (StainBDyes.Contains(stain) && StainBDyes.Count == 1)
                {
                    ToastNotifications.ShowInfoToast(BranoTroStrings.CannotRemoveTheLastStain, true);
                    return;
                }

                // The stain is flagged Deleted before its config entry is removed, then dropped
                // from whichever list holds it, and only then is the configuration saved.
                stain.Deleted = true;
                SystemData.CentralPCConfig.StainConfiguration.Stains.Remove(stain.StainConfig);

                if (StainADyes.Contains(stain))
                {
                    StainADyes.Remove(stain);
                }
                if (StainBDyes.Contains(stain))
                {
                    StainBDyes.Remove(stain);
                }

                SystemData.SaveImageConfiguration();
            }
            catch (Exception e)
            {
                LCLog.Error("Fail to go to OnRemoveStain: " + e.Message, e);
            }

        }

        protected void OnOpenSystemDateTime()
        {
            // Process.Start on this ms-settings URI opens the Windows date and time settings page.
            Process.Start("ms-settings:dateandtime");
        }

        protected void OnClose()
        {
            // determin if any dyes are in editing mode, and that are also IsModifiable
            int editing_count = 0;
            foreach(StainViewModel svm in _stainADyes)
            {
                if (svm.Editing && svm.IsModifiable)
                {
                    ++editing_count;
                }
            }
            foreach (StainViewModel svm in _stainBDyes)
            {
                if (svm.Editing && svm.IsModifiable)
                {
                    ++editing_count;
                }
            }

            // If there are any dyes in editing mode (only IsModifiable), then give a notification to tell the user to
            // complete the edits(s)
            if(editing_count > 1)
            {
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.NOTIFICATION_CompleteStainsEditing, editing_count), true);
            }
            else if(editing_count == 1)
            {
                ToastNotifications.ShowInfoToast(string.Format(BranoTroStrings.NOTIFICATION_CompleteOneStainEditing), true);
            }
            else
            {
                // Navigate to Runs
                RegionManager.Regions["SettingsRegion"].RemoveAll();
            }
            return;
        }

        #endregion
    }
}
