/*
 * Wraps one StainConfig for display and editing. DyeName and the wavelength properties write
 * straight through to the config, while an edit session buffers a dye name and an exposure factor.
 * StartEdit loads the buffers from the config, the bound slider drives
 * EditingExposureSliderFactor, and AcceptEdit copies the buffers back. CancelEdit ends the session
 * without touching the config. Exposure is edited on a logarithmic slider, converted by two
 * inverse formulas that share the three constants.
 */
using BranoTro.Common.DataModel;
using BranoTro.Common.Extensions;
using BranoTro.Common.Strings.Properties;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BranoTro.UI.ViewModels
{
    public class StainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// With these values, slider positions 0 and 1000 map to exposure factors 1 and 100.
        /// </summary>
        private const double _expSliderMinFactor = 1.0;
        private const double _expSliderMaxFactor = 100.0;
        private const double _expSliderResolution = 1000.0;

        private StainConfig _stainConfig;
        private bool _editing;
        private bool _deleted;

        private string _editingDyeName;
        private double _editingExposureFactor;
        private double _editingExposureSliderFactor;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public StainConfig StainConfig { get => _stainConfig; }

        public StainViewModel(StainConfig cfg)
        {
            _stainConfig = cfg;
        }

        /// <summary>
        /// Besides Editing, it also signals DyeName and BrightnessOpacity, so bindings that depend
        /// on the mode refresh when it switches.
        /// </summary>
        public bool Editing
        {
            get { return _editing; }
            set
            {
                _editing = value;
                OnPropertyChanged("Editing");
                OnPropertyChanged("DyeName");
                OnPropertyChanged("BrightnessOpacity");
            }
        }

        public bool Deleted
        {
            get { return _deleted; }
            set
            {
                _deleted = value;
                OnPropertyChanged("Deleted");
            }
        }

        public string DyeName
        {
            get { return _stainConfig.DyeName; }
            set
            {
                _stainConfig.DyeName = value;
                OnPropertyChanged("DyeName");
            }
        }

        public int ExcitationWavelength
        {
            get { return _stainConfig.ExcitationWavelength; }
            set
            {
                _stainConfig.ExcitationWavelength = value;
                OnPropertyChanged("ExcitationWavelength");
            }
        }

        public int EmissionWavelength
        {
            get { return _stainConfig.EmissionWavelength; }
            set
            {
                _stainConfig.EmissionWavelength = value;
                OnPropertyChanged("EmissionWavelength");
            }
        }

        /// <summary>
        /// A stain that is not modifiable only offers closing; a modifiable one offers cancelling
        /// its changes.
        /// </summary>
        public string CloseToolTip
        {
            get
            {
                if (!_stainConfig.IsModifiable)
                {
                    return BranoTroStrings.CloseLabel;
                }

                return BranoTroStrings.CancelChangeToolTip;
            }
        }

        public string EditingDyeName
        {
            get { return _editingDyeName; }
            set
            {
                _editingDyeName = value;
                OnPropertyChanged("EditingDyeName");
            }
        }

        public double EditingExposureFactor
        {
            get { return _editingExposureFactor; }
            set
            {
                _editingExposureFactor = value;
                OnPropertyChanged("EditingExposureFactor");
            }
        }

        /// <summary>
        /// Setting this value recomputes EditingExposureFactor as 10 to the power of value times 2
        /// over 1000, where 2 is log10 of 100 minus log10 of 1; 0 gives 1, 500 gives 10 and 1000
        /// gives 100.
        /// </summary>
        public double EditingExposureSliderFactor
        {
            get { return _editingExposureSliderFactor; }
            set
            {
                _editingExposureSliderFactor = value;

                //Exposure Time is exponetial based on the legue value but the slider works on a legue scale.
                EditingExposureFactor = Math.Pow(10.0, (EditingExposureSliderFactor * (Math.Log10(_expSliderMaxFactor) - Math.Log10(_expSliderMinFactor))) / _expSliderResolution + Math.Log10(_expSliderMinFactor));
                OnPropertyChanged("EditingExposureSliderFactor");
            }
        }

        public bool IsModifiable { get => _stainConfig.IsModifiable; }

        public bool IsGreenStain { get => _stainConfig.ImagingModeName == Common.ImagingModeName.GreenFluorescence; }

        public bool IsRedStain { get => _stainConfig.ImagingModeName == Common.ImagingModeName.RedFluorescence; }

        public void StartEdit()
        {
            // Inverse of the slider formula: an ExposureFactor of 10 gives 1000 times 1 over 2, a
            // slider value of 500. Because it goes through the setter, EditingExposureFactor is
            // set back to 10 as well.
            EditingExposureSliderFactor = (_expSliderResolution * (Math.Log10(_stainConfig.ExposureFactor) - Math.Log10(_expSliderMinFactor)) / (Math.Log10(_expSliderMaxFactor) - Math.Log10(_expSliderMinFactor)));
            EditingDyeName = string.Copy(_stainConfig.DyeName);
            Editing = true;
        }

        public void CancelEdit()
        {
            // The buffers are left as they are; the next StartEdit overwrites both of them.
            Editing = false;
        }

        public void AcceptEdit()
        {
            // A null buffered name skips both writes, so the exposure is not saved either; the
            // name is trimmed before it is stored.
            if (EditingDyeName != null)
            {
                _stainConfig.ExposureFactor = EditingExposureFactor;
                _stainConfig.DyeName = string.Copy(EditingDyeName.Trim());
            }
            Editing = false;
        }
    }
}
