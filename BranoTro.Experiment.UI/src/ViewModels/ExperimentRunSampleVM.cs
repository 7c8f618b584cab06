namespace BranoTro.Experiment.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using BranoTro.Analysis;

    /// <summary>
    /// View model data for experiment run sample to help manage data reporting and visualization to/from UI.
    /// </summary>
    public class ExperimentRunSampleVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when [split line value changed].
        /// </summary>
        public event Action<ExperimentRunSampleVM, double> SplitLineValueChanged;

        /// <summary>
        /// The sample enabled flag
        /// </summary>
        private bool _sampleEnabled = true;

        /// <summary>
        /// The sample channel
        /// </summary>
        private int _sampleChannel;

        /// <summary>
        /// The sample name
        /// </summary>
        private string _sampleName = string.Empty;

        /// <summary>
        /// The split line value
        /// </summary>
        private double _splitLineValue;

        /// <summary>
        /// The sample concentration
        /// </summary>
        private double _sampleConc;

        /// <summary>
        /// The stain a name
        /// </summary>
        private string _stainAName = string.Empty;

        /// <summary>
        /// The stain b name
        /// </summary>
        private string _stainBName = string.Empty;
        /// <summary>
        /// Backs SplitLineValueHasError. That setter does no equality check, so every assignment
        /// raises PropertyChanged and SplitLineValueHasErrorChanged, even when the value stays the
        /// same.
        /// </summary>
        private bool _splitLineValueHasError;

        /// <summary>
        /// The fractionation analysis data
        /// </summary>
        private SplitlinePresentationData _fractionationAnalysisData;

        /// <summary>
        /// The fractionation result
        /// </summary>
        private FractionationSampleResult _fractionationResult;

        /// <summary>
        /// The levitation result
        /// </summary>
        private LevitationSampleResult _levitationResult;

        /// <summary>
        /// The fluorescence analysis data
        /// </summary>
        private SplitlinePresentationData _fluorescenceAnalysisData;

        /// <summary>
        /// The fluorescence profile result
        /// </summary>
        private FluorescenceProfileSampleResult _fluorescenceProfileResult;

        /// <summary>
        /// Occurs when [split line value has error changed].
        /// </summary>
        public event Action<ExperimentRunSampleVM, bool> SplitLineValueHasErrorChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExperimentRunSampleVM"/> class.
        /// </summary>
        /// <param name="sd">The sd.</param>
        public ExperimentRunSampleVM(ExperimentSampleData sd)
        {
            this.SampleName = sd.Name;
            this.Enabled = sd.Enabled;
            this.Channel = sd.Channel;
            // The setter rounds and clamps, so the stored value can differ from sd.SplitValue:
            // 17.4 becomes 15 and -3.6 becomes -4. No listener is attached yet, so
            // SplitLineValueChanged reaches no one here.
            this.SplitValue = sd.SplitValue;
            this.SampleConc = sd.AgentConcentration;
            // A missing stain, or a null or empty dye name, shows as "None".
            this.StainAName = string.IsNullOrEmpty(sd.StainA?.DyeName) ? @"None" : sd.StainA?.DyeName;
            this.StainBName = string.IsNullOrEmpty(sd.StainB?.DyeName) ? @"None" : sd.StainB?.DyeName;
            this.SplitLineValueHasError = false;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            // Release image data if we have it
            if (this.FractionationAnalysisData != null)
            {
                // Image data is cleared on the image objects themselves, so any other holder of
                // these same objects also sees it as null.
                foreach (var lxImage in this.FractionationAnalysisData.Images)
                {
                    lxImage.ImageData = null;
                }

                // Setting through the property raises PropertyChanged, so bound views let go of
                // the data too.
                this.FractionationAnalysisData = null;
            }

            if (this.LevitationResult != null)
            {
                foreach (var lxImage in this.LevitationResult.ResultImages)
                {
                    lxImage.ImageData = null;
                }

                // Each transformed flow entry carries its own images, which are cleared separately
                // from ResultImages.
                foreach (var lsvr in this.LevitationResult.TransformedSampleFlowData)
                {
                    foreach (var lxImage in lsvr.Images)
                    {
                        lxImage.ImageData = null;
                    }
                }

                this.LevitationResult = null;
            }

            if (this.FluorescenceProfileResult != null)
            {
                foreach (var lxImage in this.FluorescenceProfileResult.ResultImages)
                {
                    lxImage.ImageData = null;
                }

                // The setter also sets FluorescenceAnalysisData to null, since that value is taken
                // from this result.
                this.FluorescenceProfileResult = null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [split line value has error].
        /// </summary>
        /// <value><c>true</c> if [split line value has error]; otherwise, <c>false</c>.</value>
        public bool SplitLineValueHasError
        {
            get => this._splitLineValueHasError;
            set
            {
                this._splitLineValueHasError = value;
                this.OnPropertyChanged();
                this.SplitLineValueHasErrorChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Public API

        /// <summary>
        /// Metrics results for sample.
        /// </summary>
        /// <value>Metrics results.</value>
        public List<Tuple<string, string>> SampleDataDetails => this.FractionationResult?.GetResults();

        /// <summary>
        /// Sample name.
        /// </summary>
        /// <value>Sample name.</value>
        public string SampleName
        {
            get => this._sampleName;
            set
            {
                this._sampleName = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Split line value.
        /// </summary>
        /// <value>Split line value.</value>
        public double SplitValue
        {
            // A disabled sample reports 0, but the stored value is kept and is reported again once
            // the sample is enabled.
            get => this.Enabled ? this._splitLineValue : 0;
            set
            {
                // Validate that the split value is rounded to the nearest 1 percent
                var splitValue = Math.Max(-15, Math.Min(15, Math.Round(value)));

                // Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4, and anything past
                // the -15 to 15 range is pinned to the nearest end. The check is against the
                // field, not the getter, so it holds even for a disabled sample. Both sides are
                // whole numbers here, so exact equality is reliable.
                if (this._splitLineValue == splitValue)
                {
                    return;
                }

                this._splitLineValue = splitValue;
                this.OnPropertyChanged();
                // Listeners receive the rounded and clamped value, not the raw input.
                this.SplitLineValueChanged?.Invoke(this, splitValue);
            }
        }

        /// <summary>
        /// Channel we desire to arm the split line against.
        /// </summary>
        public int Channel
        {
            get => this._sampleChannel;
            set
            {
                this._sampleChannel = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Sample's concentration.
        /// </summary>
        /// <value>Sample's initial concentration.</value>
        public double SampleConc
        {
            get => this._sampleConc;
            set
            {
                this._sampleConc = value;
                this.OnPropertyChanged();
                // SampleConcStr is derived from the same field, so bindings to it need their own
                // notice.
                this.OnPropertyChanged(nameof(this.SampleConcStr));
            }
        }

        /// <summary>
        /// UI-friendly string representation of the sample's concentration.
        /// </summary>
        public string SampleConcStr
        {
            get
            {
                var sampleConcString = string.Empty;

                // Zero, any negative entry, and the -1 parse-failure marker all show as an empty
                // string.
                if (this._sampleConc <= 0)
                {
                    return sampleConcString;
                }

                // The "0" format drops the decimals with rounding: 12.6 shows as "13".
                sampleConcString = this._sampleConc.ToString(@"0");

                return sampleConcString;
            }

            set
            {
                // Check to see if the value is the same as what is already stored, if so, skip this step so there is no additional processing
                if (this.SampleConcStr == value)
                {
                    // The comparison is on the formatted text. With 0 stored, an empty entry stops
                    // here and 0 is kept. "12.0" against a stored 12 does not match "12", so it is
                    // parsed again.
                    return;
                }

                // Check to see if the sample conc value can be parsed into a double value; if we have issues, set the concentration to negative one.
                try
                {
                    // double.Parse uses the current culture and throws on null, empty or
                    // non-numeric text. Every one of these cases lands in the catch.
                    this._sampleConc = double.Parse(value);
                }
                catch
                {
                    // -1 marks text that could not be parsed. The getter shows it as empty, while
                    // SampleConc reads -1.
                    this._sampleConc = -1;
                }

                // The field is written directly, not through the SampleConc setter, so both names
                // are raised here.
                this.OnPropertyChanged(nameof(this.SampleConcStr));
                this.OnPropertyChanged(nameof(this.SampleConc));
            }
        }

        /// <summary>
        /// Stain A name.
        /// </summary>
        public string StainAName
        {
            get => this._stainAName;
            set
            {
                this._stainAName = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stain B name.
        /// </summary>
        public string StainBName
        {
            get => this._stainBName;
            set
            {
                this._stainBName = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Flag for whether to use for experiment run.
        /// </summary>
        /// <value><c>true</c> if [enabled]; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get => this._sampleEnabled;
            set
            {
                this._sampleEnabled = value;
                this.OnPropertyChanged();
            }
        }

        public SplitlinePresentationData FractionationAnalysisData
        {
            get => this._fractionationAnalysisData;
            set
            {
                this._fractionationAnalysisData = value;
                this.OnPropertyChanged();
            }
        }

        public FractionationSampleResult FractionationResult
        {
            get => this._fractionationResult;
            set
            {
                this._fractionationResult = value;
                this.OnPropertyChanged();
                this.OnPropertyChanged(nameof(this.SampleDataDetails));
                // Shows the result's first presentation entry. A null result, null
                // PresentationData or an empty list leaves this null.
                this.FractionationAnalysisData = this._fractionationResult?.PresentationData?.FirstOrDefault();
            }
        }

        public LevitationSampleResult LevitationResult
        {
            get => this._levitationResult;
            set
            {
                this._levitationResult = value;
                this.OnPropertyChanged();
            }
        }
        public SplitlinePresentationData FluorescenceAnalysisData
        {
            get => this._fluorescenceAnalysisData;
            set
            {
                this._fluorescenceAnalysisData = value;
                this.OnPropertyChanged();
            }
        }

        public FluorescenceProfileSampleResult FluorescenceProfileResult
        {
            get => this._fluorescenceProfileResult;
            set
            {
                this._fluorescenceProfileResult = value;
                this.OnPropertyChanged();
                // Same rule as for fractionation: the first presentation entry, or null.
                this.FluorescenceAnalysisData = this._fluorescenceProfileResult?.PresentationData?.FirstOrDefault();
            }
        }

        #endregion Public API

        #region Implementation

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="name">The name.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // CallerMemberName fills in the calling property's name when none is passed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion Implementation
    }
}
