namespace BranoTro.Experiment.UI.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using BranoTro.Common;
    using BranoTro.Common.DataModel.Protocol;
    using BranoTro.Common.Interfaces;

    /// <summary>
    /// Experimental Run Step VM
    /// </summary>
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    /// <seealso cref="System.IDisposable" />
    public class ExperimentRunStepVM : INotifyPropertyChanged, IDisposable
    {
        #region Public Events

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the property changed.
        /// </summary>
        /// <param name="name">The name.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #endregion

        #region Private Fields

        /// <summary>
        /// Start Time private member to store the value.
        /// </summary>
        private DateTimeOffset? _startTime;

        /// <summary>
        /// Completed Time private member to store the value.
        /// </summary>
        private DateTimeOffset? _completedTime;

        /// <summary>
        /// Time point image sets,
        /// </summary>
        private ObservableCollection<IImageSet> _timepointImageSets = new ObservableCollection<IImageSet>();

        /// <summary>
        /// Describes the step order in the protocol and associated image sets
        /// </summary>
        private Guid _stepGUID;

        /// <summary>
        /// Describes the Image type associated with this step
        /// </summary>
        private ScanType _scanType;

        /// <summary>
        /// Step's identifier
        /// </summary>
        private string _stepID;

        /// <summary>
        /// Boolean to keep track of if the given step timepoints should show a split line on the image.
        /// </summary>
        private bool _showSplitLineOnImage;

        /// <summary>
        /// Boolean to keep track of if the given step timepoints should show elapsed time on the image.
        /// </summary>
        private bool _showElapsedTimeOnImage;

        /// <summary>
        /// The channel display (Could be a single or multiple channels.)
        /// </summary>
        private string _channelDisplay;

        /// <summary>
        /// The given step name
        /// </summary>
        private string _stepName;

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Empty constructor for Experimental Run Step ViewModel
        /// </summary>
        public ExperimentRunStepVM()
        {

        }

        /// <summary>
        /// Build out the ExperimentRunStepVM based upon the given ProtocolStep
        /// </summary>
        /// <param name="step"></param>
        public ExperimentRunStepVM(ProtocolStep step)
        {
            // step must not be null. Image sets are not loaded here, so ImageScanType stays at its
            // default until SetStepImageSets and UpdateImageScanType have run.
            this.StepID = step.StepID;
            this.StepName = step.Name;
            this.StepGUID = step.GUID;
            this.StartTime = step.StartedTime;
            this.CompletedTime = step.CompletedTime;
            this.ChannelDisplay = step.ChannelDisplay;
            this.ShowSplitLineOnImage = step.ShowSplitLine;
            this.ShowElapsedTimeOnImage = step.ShowElapsedTime;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load images into the step timepoint list
        /// </summary>
        /// <param name="montageImageSets"></param>
        public void SetStepImageSets(IEnumerable<IImageSet> montageImageSets)
        {
            // Appends to the existing sets, so calling this twice adds the same sets twice. A null
            // argument, or a call after Dispose, throws NullReferenceException. The scan type is
            // not recomputed here; call UpdateImageScanType afterwards.
            foreach (var imageSet in montageImageSets)
            {
                // Each Add raises CollectionChanged, so bound lists grow one set at a time.
                _timepointImageSets.Add(imageSet);
            }
        }

        #endregion

        #region Public IDisposable() Interface Overrides

        /// <summary>
        /// Releases the timepoint image sets.
        /// </summary>
        public void Dispose()
        {
            // Writes the field directly, so no PropertyChanged is raised for TimepointImageSets.
            // After this the getter returns null, and SetStepImageSets and UpdateImageScanType
            // throw.
            _timepointImageSets = null;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the step start time time.
        /// </summary>
        /// <value>
        /// The step start time.
        /// </value>
        public DateTimeOffset? StartTime
        {
            get => _startTime;
            set
            {
                _startTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the step completed time time.
        /// </summary>
        /// <value>
        /// The step completed time.
        /// </value>
        public DateTimeOffset? CompletedTime
        {
            get => _completedTime;
            set
            {
                _completedTime = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Unique identifier used to access step and timepoints in protocol and experiment file.
        /// </summary>
        public Guid StepGUID
        {
            get => _stepGUID;
            set
            {
                _stepGUID = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Channel scan type.
        /// </summary>
        /// <value>ET,FL,Etc.</value>
        public ScanType ImageScanType
        {
            get => _scanType;
            set
            {
                _scanType = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the step identifier.
        /// </summary>
        /// <value>
        /// The step identifier.
        /// </value>
        public string StepID
        {
            get => _stepID;
            set
            {
                _stepID = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Show split line on generated images.
        /// </summary>
        public bool ShowSplitLineOnImage
        {
            get => _showSplitLineOnImage;
            set
            {
                _showSplitLineOnImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Show elapsed time on generated images.
        /// </summary>
        public bool ShowElapsedTimeOnImage
        {
            get => _showElapsedTimeOnImage;
            set
            {
                _showElapsedTimeOnImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Channel display (Could be a single or multiple channels.)
        /// </summary>
        public string ChannelDisplay
        {
            get => _channelDisplay;
            set
            {
                _channelDisplay = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the name of the step.
        /// </summary>
        /// <value>
        /// The name of the step.
        /// </value>
        public string StepName
        {
            get => _stepName;
            set
            {
                _stepName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Update the image scan type in the model.
        /// </summary>
        public void UpdateImageScanType()
        {
            // Reset first, so a step with no images reports the default ScanType rather than an
            // earlier value. When images exist, PropertyChanged is raised twice.
            this.ImageScanType = default(ScanType);

            // Deferred query that flattens every image of every timepoint. It is walked once by
            // Any and again in the Select below.
            var imageSetImages = _timepointImageSets.SelectMany(x => x.Images);

            if (imageSetImages.Any())
            {
                // Only one type is kept: that of the first image, in set order and then image
                // order. A step whose images mix scan types reports the type of its first image.
                ImageScanType = imageSetImages.Select(y => y.ChannelInfo.ChannelScanType).Distinct().First();
            }
        }

        /// <summary>
        /// List of TimepointImageSets for the given step
        /// </summary>
        public ObservableCollection<IImageSet> TimepointImageSets
        {
            get => _timepointImageSets;
            // Private, so outside code changes the collection in place and never replaces it.
            private set
            {
                _timepointImageSets = value;
                OnPropertyChanged();
            }
        }
        #endregion
    }
}
