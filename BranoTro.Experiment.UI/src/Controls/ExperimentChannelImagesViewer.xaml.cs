/*
 * A WPF user control that shows one selected image set as a list of per-channel fused bitmaps,
 * with brightfield, green and red filters, three zoom levels and keyboard scrolling. Bound
 * dependency properties forward non-null values into CLR properties, and their setters raise
 * PropertyChanged and rebuild the derived lists. Changes to the selected set, the samples or a
 * filter flag, and scan-return events for the selected set, all funnel into
 * UpdateSelectedImageList. That method fuses each image tuple in parallel, records channels left
 * without a bitmap, sorts the results by channel into DisplayChannelImages and then recomputes
 * ShowChannels. The toggle availability it computes first still reads the ShowChannels from the
 * previous pass.
 */
namespace BranoTro.Experiment.UI.Controls
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using ViewModels;
    using Prism.Events;
    using Unity;
    using BranoTro.Common;
    using BranoTro.Common.Event;
    using BranoTro.Common.Interfaces;
    using BranoTro.Common.Strings.Properties;

    /// <summary>Interaction logic for ExperimentChannelImagesViewer.xaml</summary>
    public partial class ExperimentChannelImagesViewer : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Registers a bubbling routed event named "ClickExportEvent" with this control type as
        /// owner.
        /// </summary>
        public static readonly RoutedEvent ClickExportEvent = EventManager.RegisterRoutedEvent("ClickExportEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ExperimentChannelImagesViewer));

        /// <summary>
        /// Shared by every instance; each constructor takes the current value and increments it, so
        /// the first viewer gets index 0.
        /// </summary>
        protected static int _instanceCounter = 0;
        /// <summary>
        /// Written into the debug log line of UpdateSelectedImageList so output from several
        /// viewers can be told apart.
        /// </summary>
        protected int _thisInstanceIndex;

        /// <summary>
        /// Raised by GeneratePDFButton_Click, which collapses the toolbar and scroll map while the
        /// handlers run.
        /// </summary>
        public event RoutedEventHandler ClickExport;

        /// <summary>
        /// Selects the rule in UpdateShowChannels: All gives channels 1 to 4, Active gives the
        /// enabled sample channels, and Auto gives the channels that have images in the selected
        /// set.
        /// </summary>
        public enum ChannelViewType
        {
            All,
            Active,
            Auto
        }

        /// <summary>
        /// Mapped in the ZoomMode setter: SMALL uses Stretch.Fill and can only zoom in, DEFAULT
        /// uses Uniform and can go either way, and FULL uses Uniform and can only zoom out.
        /// </summary>
        public enum ZoomLevel
        {
            SMALL,
            DEFAULT,
            FULL
        }

        /* Event agregator */
        public IEventAggregator EventAggregator => UnityIoC.AppContainer.Resolve<IEventAggregator>();
        /// <summary>
        /// Writes to the log4net logger named "UI".
        /// </summary>
        protected log4net.ILog LCLog = log4net.LogManager.GetLogger("UI"); // Log source specific logging
        private ChannelViewType _channelLaneViewType = ChannelViewType.All; // Defines what channels get displayed
        private System.Collections.ObjectModel.ObservableCollection<IImageSet> _imageSets = new System.Collections.ObjectModel.ObservableCollection<IImageSet>(); // Displayed ImageSets
        private List<ExperimentRunSampleVM> _samples = new List<ExperimentRunSampleVM>(); // Current Sample Definitions
        private List<int> _activeChannels = new List<int>(); // Channels considered active in channel definitions
        /// <summary>
        /// Channels that have a matching sample and images in the selected set but produced no
        /// fused bitmap, so they have nothing to draw.
        /// </summary>
        private List<int> _hiddenImageDataChannels = new List<int>();
        /// <summary>
        /// Recomputed by UpdateShowChannels and read by updateAllowToggles to decide which images
        /// count toward the filter toggles.
        /// </summary>
        private List<int> _showChannels = new List<int>();
        private List<ExperimentImage> _displayChannelImages = new List<ExperimentImage>();
        /// <summary>
        /// 50 is the width that ShowToolbar restores; 0 hides the toolbar.
        /// </summary>
        private int _toolbarWidth = 50; // Width of capture image tool bar
        private bool _showScrollMap = true; // Collapse capture map when doing quick reviw
        private IImageSet _selectedImageSet; // Current selected imageset to display 
        private string _completedScansLabel; // Displaying completed scans
        private bool _showBrightfield = true;
        private bool _showGreenfield = true;
        private bool _showRedfield = true;
        private bool _isFullscreenModeActive = false;
        private bool _isAdvancedControlsOpen = false;
        private bool _allowToggleBrightfield = false;
        private bool _allowToggleGreenfield = false;
        private bool _allowToggleRedfield = false;
        /// <summary>
        /// The default matches ZoomLevel.SMALL, which is the starting zoom mode.
        /// </summary>
        private System.Windows.Media.Stretch _imageStretchType = Stretch.Fill;
        private ZoomLevel _zoomMode = ZoomLevel.SMALL;
        /// <summary>
        /// These two defaults match what the ZoomMode setter assigns for SMALL.
        /// </summary>
        private bool _canZoomIn = true;
        private bool _canZoomOut = false;
        /// <summary>
        /// Localized text read once when the control is created.
        /// </summary>
        public string AdvanceButtonLabel { get; } = BranoTroStrings.AdvanceButtonLabel;

        public ExperimentChannelImagesViewer()
        {
            // Post-increment, so this instance keeps the old counter value and the next instance
            // gets one more.
            _thisInstanceIndex = _instanceCounter++;

            this.InitializeComponent();

            // The aggregator is resolved from the container on every access, so the subscription
            // is only attempted when a container exists.
            if (UnityIoC.AppContainer != null)
            {
                // Each StepImageScanReturnEvent reaches OnImageScanReturned, which rebuilds the
                // images only when the event names the selected set.
                EventAggregator.GetEvent<StepImageScanReturnEvent>()?.Subscribe(OnImageScanReturned);
            }

            // Runs on every Loaded, so the completed-scans label is reassigned each time the
            // control enters the tree.
            this.Loaded += (s, e) =>
            {
                if (ImageSets == null)
                    ImageSets = new ObservableCollection<IImageSet>();

                CompletedScansLabel = BranoTroStrings.CompletedScansLabel;
            };
        }


        /// <summary>
        /// A null new value is ignored, so the previous samples and the images built from them stay
        /// in place; a non-null value must be a List of ExperimentRunSampleVM, or the cast throws.
        /// </summary>
        public static void SamplesPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var control = o as ExperimentChannelImagesViewer;

            if (e.NewValue != null)
            {
                control.Samples = (List<ExperimentRunSampleVM>)e.NewValue;
            }
        }

        /// <summary>
        /// Forwards the new enum value to the CLR property, which recomputes ShowChannels.
        /// </summary>
        public static void ChannelLaneViewTypePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var control = o as ExperimentChannelImagesViewer;

            if (e.NewValue != null)
            {
                control.ChannelLaneViewType = (ChannelViewType)e.NewValue;
            }
        }

        /// <summary>
        /// A non-null collection replaces ImageSets and clears the displayed images, while null
        /// resets the whole view to its defaults.
        /// </summary>
        public static void ImageSetsPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var control = o as ExperimentChannelImagesViewer;

            if (control == null)
            {
                return;
            }

            if (e.NewValue != null)
            {
                control.ImageSets = (ObservableCollection<IImageSet>)e.NewValue;
            }
            else
            {
                control.ResetViewState();
            }
        }

        /// <summary>
        /// The bound value must implement IImageSet or the cast throws; clearing the binding to
        /// null resets the whole view, including ImageSets and the filter flags.
        /// </summary>
        public static void SelectedImageSetPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var control = o as ExperimentChannelImagesViewer;

            if (control == null)
            {
                return;
            }

            if (e.NewValue != null)
            {
                control.SelectedImageSet = (IImageSet)e.NewValue;
            }
            else
            {
                control.ResetViewState();
            }
        }

        /// <summary>
        /// Samples defaults to null and ChannelLaneViewType defaults to All; each property notifies
        /// this control through the static callbacks above.
        /// </summary>
        public static readonly DependencyProperty SamplesProperty = DependencyProperty.RegisterAttached("Samples", typeof(List<ExperimentRunSampleVM>), typeof(ExperimentChannelImagesViewer), new UIPropertyMetadata(null, SamplesPropertyChanged));
        public static readonly DependencyProperty ChannelLanelViewTypeProperty = DependencyProperty.RegisterAttached("ChannelLaneViewType", typeof(ChannelViewType), typeof(ExperimentChannelImagesViewer), new UIPropertyMetadata(ChannelViewType.All, ChannelLaneViewTypePropertyChanged));
        public static readonly DependencyProperty ImageSetsProperty = DependencyProperty.RegisterAttached("ImageSets", typeof(ObservableCollection<IImageSet>), typeof(ExperimentChannelImagesViewer), new UIPropertyMetadata(ImageSetsPropertyChanged));
        /// <summary>
        /// Typed as object, so the dependency property accepts any value, but the callback casts it
        /// to IImageSet.
        /// </summary>
        public static readonly DependencyProperty SelectedImageSetProperty = DependencyProperty.RegisterAttached("SelectedImageSet", typeof(object), typeof(ExperimentChannelImagesViewer), new UIPropertyMetadata(null, SelectedImageSetPropertyChanged));
        /// <summary>
        /// Stored only in the dependency property; no code in this class reads it.
        /// </summary>
        public static readonly DependencyProperty ShowImagesListProperty = DependencyProperty.RegisterAttached("ShowImagesList", typeof(bool), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(false));

        public bool ShowImagesList
        {
            get
            {
                return (bool)GetValue(ShowImagesListProperty);
            }

            set
            {
                SetValue(ShowImagesListProperty, value);
            }
        }

        // IsSplitLineEditable
        public bool IsSplitLineEditable
        {
            get
            {
                return (bool)GetValue(IsSplitLineEditableProperty);
            }

            set
            {
                SetValue(IsSplitLineEditableProperty, value);
            }
        }

        /// <summary>
        /// Plain dependency property, default false, with no change callback.
        /// </summary>
        public static readonly DependencyProperty IsSplitLineEditableProperty = DependencyProperty.Register("IsSplitLineEditable", typeof(bool), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(false));

        // ShowSplitLineOnImage
        public bool ShowSplitLineOnImage
        {
            get
            {
                return (bool)GetValue(ShowSplitLineOnImageProperty);
            }

            set
            {
                SetValue(ShowSplitLineOnImageProperty, value);
            }
        }

        public static readonly DependencyProperty ShowSplitLineOnImageProperty = DependencyProperty.Register("ShowSplitLineOnImage", typeof(bool), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(false));

        // ShowElapsedTimeOnImage
        public bool ShowElapsedTimeOnImage
        {
            get
            {
                return (bool)GetValue(ShowElapsedTimeOnImageProperty);
            }

            set
            {
                SetValue(ShowElapsedTimeOnImageProperty, value);
            }
        }

        public static readonly DependencyProperty ShowElapsedTimeOnImageProperty = DependencyProperty.Register("ShowElapsedTimeOnImage", typeof(bool), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(false));

        public bool IsAdvanceButtonEnabled
        {
            get
            {
                return (bool)GetValue(IsAdvanceButtonEnabledProperty);
            }

            set
            {
                SetValue(IsAdvanceButtonEnabledProperty, value);
            }
        }
        /// <summary>
        /// Default false; nothing in this class changes it.
        /// </summary>
        public static readonly DependencyProperty IsAdvanceButtonEnabledProperty =
            DependencyProperty.Register("IsAdvanceButtonEnabled", typeof(bool), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(false));

        public string NextScanTimeText
        {
            get { return (string)GetValue(NextScanTimeTextProperty); }
            set { SetValue(NextScanTimeTextProperty, value); }
        }

        /// <summary>
        /// Default null; the text is only stored and exposed for binding.
        /// </summary>
        public static readonly DependencyProperty NextScanTimeTextProperty =
            DependencyProperty.Register("NextScanTimeText", typeof(string), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(null));

        // ShowExportProperty
        public bool ShowExportButton
        {
            get
            {
                return (bool)GetValue(ShowExportProperty);
            }

            set
            {
                SetValue(ShowExportProperty, value);
            }
        }

        /// <summary>
        /// Default false; only stored in the dependency property.
        /// </summary>
        public static readonly DependencyProperty ShowExportProperty = DependencyProperty.RegisterAttached("ShowExportButton", typeof(bool), typeof(ExperimentChannelImagesViewer), new PropertyMetadata(false));

        /* Labels for localization */
        public string IlluminationSourceLabel { get; }
        public string IlluminationLevelsLabel { get; }

        // Used to inform user how many scans of checked/enabled scans have been collected
        // like 2 of 6 scans done
        public string CompletedScansLabel
        {
            get => _completedScansLabel;
            set
            {
                this._completedScansLabel = value;
                OnPropertyChanged("CompletedScansLabel");
            }
        }

        /// <summary>The ImageSets.</summary>
        public ObservableCollection<IImageSet> ImageSets
        {
            get
            {
                return this._imageSets;
            }
            set
            {
                // Only the CLR collection changes here; the dependency property value is
                // untouched.
                this._imageSets = value;
                OnPropertyChanged("ImageSets");
                // Replacing the set list empties the displayed images, which also forces a garbage
                // collection. The list stays empty until the next UpdateSelectedImageList call.
                this.DisplayChannelImages = new List<ExperimentImage>();
            }
        }

        public List<ExperimentRunSampleVM> Samples
        {
            get
            {
                return this._samples;
            }
            set
            {
                this._samples = value;
                // Keeps only enabled samples, in sample order, and can repeat a channel that
                // several samples share; null samples give null active channels. The
                // ActiveChannels setter recomputes ShowChannels, which happens before the rebuild
                // below uses it.
                this.ActiveChannels = _samples?.Where(x => x.Enabled == true).Select(x => x.Channel).ToList();
                this.OnPropertyChanged("Samples");
                // The rebuild runs after the samples are stored so each ExperimentImage can look
                // up its SampleData in the new list.
                this.UpdateSelectedImageList();
            }
        }

        public List<int> ActiveChannels
        {
            get
            {
                return _activeChannels;
            }
            set
            {
                _activeChannels = value;
                this.OnPropertyChanged("ActiveChannels");
                // Recomputing here keeps ShowChannels in step with the active list when the Active
                // view is selected.
                this.UpdateShowChannels();
            }
        }

        private void UpdateShowChannels()
        {
            /*
             * Update list of channels to show based on channels active by sample definition
             * or based on channels with images
             */

            if (ChannelLaneViewType == ChannelViewType.Active)
            {
                // Copies the list so later edits to the active list don't change what is shown;
                // null gives an empty list.
                ShowChannels = _activeChannels != null ? _activeChannels.ToList<int>() : new List<int>();
            }
            else if (ChannelLaneViewType == ChannelViewType.Auto)
            {
                // Distinct keeps first-seen order: images on channels 3, 1, 3 give [3, 1]. With no
                // selected set the list is empty.
                ShowChannels = (SelectedImageSet != null) ? SelectedImageSet.Images.Select(x => x.ChannelInfo.Channel).Distinct().ToList() : new List<int>();
            }
            else
            {
                // The All view always lists the same four channels, whatever images or samples
                // exist.
                ShowChannels = new List<int> { 1, 2, 3, 4 };
            }
        }

        // Channels displayed in the channel capture column
        public List<int> ShowChannels
        {
            get
            {
                return _showChannels;
            }
            set
            {
                _showChannels = value;
                // Only replaces the list and notifies; it doesn't rebuild images or toggles.
                this.OnPropertyChanged("ShowChannels");
            }
        }

        // Channels with images not displayed because of filtering
        public List<int> HiddenImageDataChannels
        {
            get
            {
                return _hiddenImageDataChannels;
            }
            set
            {
                _hiddenImageDataChannels = value;
                // Replaced once per rebuild with the list gathered under lock during the parallel
                // pass.
                this.OnPropertyChanged("HiddenImageDataChannels");
            }
        }

        public ChannelViewType ChannelLaneViewType
        {
            get
            {
                return _channelLaneViewType;
            }
            set
            {
                // Only ShowChannels is recomputed and no PropertyChanged is raised for the view
                // type; images and toggles stay as they are until the next rebuild.
                _channelLaneViewType = value;

                UpdateShowChannels();
            }
        }

        public List<ExperimentImage> DisplayChannelImages
        {
            get
            {
                return this._displayChannelImages;
            }
            private set
            {
                // Private, so only UpdateSelectedImageList and the ImageSets setter replace the
                // list.
                this._displayChannelImages = value;
                this.OnPropertyChanged("DisplayChannelImages");

                /* Workaround force memory release due to Bitmap leaks */
                GC.Collect();
                // Waiting for finalizers lets the bitmaps from the previous list be finalized
                // before this setter returns.
                GC.WaitForPendingFinalizers();
            }
        }

        public IImageSet SelectedImageSet
        {
            get
            {
                return this._selectedImageSet;
            }
            set
            {
                // Reference comparison, so assigning the same set instance again does not rebuild;
                // OnImageScanReturned calls UpdateSelectedImageList directly for that reason.
                if (this._selectedImageSet != value)
                {
                    this._selectedImageSet = value;
                    // The image list is rebuilt before listeners hear about the new selection.
                    this.UpdateSelectedImageList();
                    this.OnPropertyChanged("SelectedImageSet");
                }
            }
        }

        /* EVENT HANDLER
         * Event to reload if image scan return returns an image with the same Image Set ID.
         * Allow image to update while scans are running within an Image Set.
         * Trigger a re-project of the images.
         */
        protected void OnImageScanReturned((Guid, Guid) data) 
        {
            // Only the second Guid is compared, against the selected set's GUID; the first is
            // ignored. With nothing selected, the event does nothing.
            if (this._selectedImageSet != null && this._selectedImageSet.GUID == data.Item2)
            {
                this.UpdateSelectedImageList();
            }
        }

        public bool ShowGreenfield
        {
            get
            {
                return _showGreenfield;
            }
            set
            {
                // There is no equality check, so writing the same value still rebuilds the whole
                // image list.
                _showGreenfield = value;
                UpdateSelectedImageList();
                OnPropertyChanged("ShowGreenfield");
            }
        }

        public bool ShowRedfield
        {
            get
            {
                return this._showRedfield;
            }
            set
            {
                _showRedfield = value;
                UpdateSelectedImageList();
                OnPropertyChanged("ShowRedfield");
            }
        }

        public bool ShowBrightfield
        {
            get
            {
                return this._showBrightfield;
            }
            set
            {
                _showBrightfield = value;
                UpdateSelectedImageList();
                OnPropertyChanged("ShowBrightfield");
            }
        }

        public int ToolbarWidth
        {
            get
            {
                return this._toolbarWidth;
            }
            set
            {
                // ShowToolbar and HideToolbar switch this between 50 and 0.
                this._toolbarWidth = value;
                OnPropertyChanged("ToolbarWidth");
            }
        }

        public bool AllowToggleGreenfield
        {
            get
            {
                return _allowToggleGreenfield;
            }
            set
            {
                // Computed by updateAllowToggles; for brightfield, a false value also forces
                // brightfield images to be included whatever ShowBrightfield says.
                _allowToggleGreenfield = value;
                OnPropertyChanged("AllowToggleGreenfield");
            }
        }

        public bool AllowToggleRedfield
        {
            get
            {
                return _allowToggleRedfield;
            }
            set
            {
                _allowToggleRedfield = value;
                OnPropertyChanged("AllowToggleRedfield");
            }
        }

        public bool AllowToggleBrightfield
        {
            get
            {
                return this._allowToggleBrightfield;
            }
            set
            {
                _allowToggleBrightfield = value;
                OnPropertyChanged("AllowToggleBrightfield");
            }
        }

        public bool IsFullscreenModeActive
        {
            get
            {
                return this._isFullscreenModeActive;
            }
            set
            {
                // Only stored and notified here; ResetViewState sets it back to false.
                this._isFullscreenModeActive = value;
                this.OnPropertyChanged("IsFullscreenModeActive");
            }
        }

        public bool IsAdvancedControlsOpen
        {
            get
            {
                return this._isAdvancedControlsOpen;
            }
            set
            {
                this._isAdvancedControlsOpen = value;
                this.OnPropertyChanged("IsAdvancedControlsOpen");
            }
        }

        public System.Windows.Media.Stretch ImageStretchType
        {
            get
            {
                return this._imageStretchType;
            }
            set
            {
                this._imageStretchType = value;
                this.OnPropertyChanged("ImageStretchType");
            }
        }

        public ZoomLevel ZoomMode
        {
            get
            {
                return this._zoomMode;
            }
            set
            {
                this._zoomMode = value;

                // An enum value outside the three cases stores the mode but leaves stretch and
                // zoom flags unchanged.
                switch (value)
                {
                    case ZoomLevel.SMALL:
                        ImageStretchType = Stretch.Fill;
                        CanZoomOut = false;
                        CanZoomIn = true;
                        break;
                    case ZoomLevel.DEFAULT:
                        ImageStretchType = Stretch.Uniform;
                        CanZoomOut = true;
                        CanZoomIn = true;
                        break;
                    case ZoomLevel.FULL:
                        ImageStretchType = Stretch.Uniform;
                        CanZoomOut = true;
                        CanZoomIn = false;
                        break;
                }

                // The ImageStretchType and CanZoom setters already raise their own notifications,
                // so these calls raise them once more together with ZoomMode.
                OnPropertyChanged("ZoomMode");
                OnPropertyChanged("ImageStretchType");
                OnPropertyChanged("CanZoomIn");
                OnPropertyChanged("CanZoomOut");
            }
        }

        public bool CanZoomIn
        {
            get
            {
                return _canZoomIn;
            }
            set
            {
                _canZoomIn = value;
                OnPropertyChanged("CanZoomIn");
            }
        }

        public bool CanZoomOut
        {
            get
            {
                return _canZoomOut;
            }
            set
            {
                _canZoomOut = value;
                OnPropertyChanged("CanZoomOut");
            }
        }

        public bool ShowScrollMap
        {
            get
            {
                return _showScrollMap;
            }
            set
            {
                // UpdateSelectedImageList sets this back to true on every rebuild; the export
                // click clears it only for the duration of the handlers.
                _showScrollMap = value;
                OnPropertyChanged("ShowScrollMap");
            }
        }

        private void ScrollIntoView(Object sender, SelectionChangedEventArgs e)
        {
            // Brings the timeline list's newly selected item into view on each selection change.
            TimelineListBox.ScrollIntoView(TimelineListBox.SelectedItem);
        }

        /// <summary>
        /// Read selected imageset images and create a new list
        /// containing processed bitmaps and the respective images
        /// </summary>
        private void UpdateSelectedImageList()
        {
            // A bag because workers add to it concurrently; its order is lost and restored by the
            // channel sort at the end.
            ConcurrentBag<ExperimentImage> experimentImages = new ConcurrentBag<ExperimentImage>();
            // A plain list, so every add from the parallel workers goes through the lock below.
            List<int> hiddenImageDataChannels = new List<int>();

            // Lowered to the smallest height-to-width ratio among the bitmaps: an 800 by 600
            // bitmap gives 600 / 800 = 0.75, and it never rises above 1.0.
            double imageRatio = 1.0;

            if (this.SelectedImageSet != null)
            {
                hiddenImageDataChannels.Clear();
                // Runs before ShowChannels is recomputed at the end of this method, so the toggles
                // are based on the channels shown by the previous pass.
                updateAllowToggles();

                /* Get if selected imageset has a brightfield,greenfield of redfield image */
                bool hasBrightField = this.SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield);
                bool hasGreenField = this.SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence);
                bool hasRedField = this.SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence);

                /* Update displayed image using image selection user options */
                var allImageList = this.SelectedImageSet.GetSelectedModeImages(
                        (this.ShowBrightfield || this.AllowToggleBrightfield == false) && (hasBrightField == true) ? ImagingModeName.Brightfield : (ImagingModeName?)null,
                        (this.ShowGreenfield) && (hasGreenField == true) ? ImagingModeName.GreenFluorescence : (ImagingModeName?)null,
                        (this.ShowRedfield) && (hasRedField == true) ? ImagingModeName.RedFluorescence : (ImagingModeName?)null);

                // Blocks until every tuple has been handled; Item1 to Item3 feed the fusion, and
                // Item4 is the image kept on the ExperimentImage and used for the sample lookup.
                Parallel.ForEach(
                    allImageList,
                    images =>
                    {
                        // SampleData is the first sample on Item4's channel, or null when there
                        // are no samples, no match or no Item4.
                        try
                        {
                            /* Create ExperimentImage with fused image  */
                            ExperimentImage ei = new ExperimentImage()
                            {
                                Image = images.Item4,
                                SampleData = _samples?.FirstOrDefault(x => x.Channel == images.Item4?.ChannelInfo.Channel)
                            };

                            // A null or zero-width result means this tuple has nothing to draw
                            // after filtering.
                            var bitmap = LxImage.GetFusedImageBitmap(images.Item1, null, images.Item2, null, images.Item3, null);

                            // The width check also keeps the ratio division below from dividing by
                            // zero.
                            if (bitmap != null && bitmap.Width > 0)
                            {
                                imageRatio = Math.Min(imageRatio, (double)bitmap.Height / (double)bitmap.Width);
                                // Converts the GDI bitmap into a WPF image that the list can bind
                                // to.
                                ei.BitmapImage = Utility.Bitmap2BitmapImage(bitmap);
                            }
                            else
                            {
                                /* Add fluor image with no bitmap to not display list if it has no bitmap due to filtering */
                                if (ei.SampleData != null && this.SelectedImageSet.Images.Any(x => x.ChannelInfo.Channel == ei.SampleData.Channel))
                                {
                                    // A channel is recorded only when it has a sample and the
                                    // selected set holds images on it. The same channel can be
                                    // added more than once if several of its tuples fail.
                                    lock (hiddenImageDataChannels)
                                    {
                                        hiddenImageDataChannels.Add(ei.SampleData.Channel);
                                    }
                                }
                            }

                            /* Add experiment image to displayed list  */
                            experimentImages.Add(ei);

                        }
                        catch (Exception ex)
                        {
                            // A failing tuple is logged and dropped, so it never reaches the bag,
                            // and the other tuples carry on.
                            LCLog.Warn("Create fused image exception: " + ex.Message, ex);
                            Console.WriteLine(ex.Message);
                        }
                    }
                );
            }
            else
            {
                // With nothing selected, all toggles are turned off, and the lists assigned below
                // end up empty.
                AllowToggleBrightfield = false;
                AllowToggleGreenfield = false;
                AllowToggleRedfield = false;
            }

            ShowScrollMap = true;

            LCLog.Debug(string.Format("#{0} Updating displayed image list: {1} images", this._thisInstanceIndex, experimentImages.Count()));

            // Ascending by channel; entries with no Image have a null key and sort first.
            DisplayChannelImages = (from x in experimentImages orderby x.Image?.ChannelInfo.Channel select x).ToList();

            HiddenImageDataChannels = hiddenImageDataChannels;
            // Done last so the Auto view picks up the channels of the selected set that was just
            // processed.
            UpdateShowChannels();
        }

        private void ResetViewState()
        {
            // Assigns CLR properties only, so the dependency property callbacks that called this
            // method are not triggered again.
            ImageSets = new ObservableCollection<IImageSet>();
            // Clearing the selection rebuilds with no set, which turns the toggles off and empties
            // the displayed list. Each Show setter below rebuilds once more.
            SelectedImageSet = null;
            IsFullscreenModeActive = false;
            AllowToggleBrightfield = false;
            AllowToggleGreenfield = false;
            AllowToggleRedfield = false;
            ShowBrightfield = true;
            ShowRedfield = true;
            ShowGreenfield = true;
            // SMALL already sets both zoom flags; the two assignments after it set the same values
            // again.
            ZoomMode = ZoomLevel.SMALL;
            CanZoomOut  = false;
            CanZoomIn = true;
        }

        private void OnZoomInCommand(object sender, RoutedEventArgs e)
        {
            // With no channels shown, zoom only resets its availability flags and the mode is left
            // alone.
            if (this.ShowChannels.Count() == 0) 
            {
                CanZoomOut = false;
                CanZoomIn = true;
                return; 
            }

            // A single channel jumps straight to FULL instead of stepping through DEFAULT.
            if (this.ShowChannels.Count() == 1)
            {
                ZoomMode = ZoomLevel.FULL;
                return;
            }

            // Steps SMALL to DEFAULT to FULL; at FULL nothing changes.
            switch (this.ZoomMode)
            {
                case ZoomLevel.SMALL:
                    ZoomMode = ZoomLevel.DEFAULT;
                    break;
                case ZoomLevel.DEFAULT:
                    ZoomMode = ZoomLevel.FULL;
                    break;
            }
        }

        private void OnZoomOutCommand(object sender, RoutedEventArgs e)
        {
            if (this.ShowChannels.Count() == 0)
            {
                CanZoomOut = false;
                CanZoomIn = true;
                return;
            }

            // A single channel drops straight back to SMALL.
            if (this.ShowChannels.Count() == 1)
            {
                ZoomMode = ZoomLevel.SMALL;
                return;
            }

            // Steps FULL to DEFAULT to SMALL; at SMALL nothing changes.
            switch (this.ZoomMode)
            {
                case ZoomLevel.DEFAULT:
                    ZoomMode = ZoomLevel.SMALL;
                    break;
                case ZoomLevel.FULL:
                    ZoomMode = ZoomLevel.DEFAULT;
                    break;
            }
        }

        public void ShowToolbar()
        {
            ToolbarWidth = 50;
        }

        public void HideToolbar()
        {
            ToolbarWidth = 0;
        }

        #region Event Handlers
        private void GeneratePDFButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a subscriber.
            if (ClickExport != null)
            {
                this.HideToolbar();
                // The scroll map's earlier value is restored after the handlers, but the toolbar
                // always comes back at width 50.
                bool showScrollMapTmp = this.ShowScrollMap;

                this.ShowScrollMap = false;
                // Handlers run synchronously, so the toolbar and scroll map stay collapsed until
                // every handler returns.
                ClickExport(this, e);
                this.ShowScrollMap = showScrollMapTmp;

                this.ShowToolbar();
            }
        }
        #endregion Event Handlers

        #region Utility Functions

        private void updateAllowToggles()
        {
            // With any image sets loaded, each toggle is on if any set qualifies, even one that
            // isn't selected; the selected set alone is used only when the list is null or empty.
            if (ImageSets != null && ImageSets.Count > 0)
            {
                // These are cleared first because the loop only ORs into them.
                AllowToggleBrightfield = false;
                AllowToggleGreenfield = false;
                AllowToggleRedfield = false;

                foreach (var imageSet in ImageSets)
                {
                    // A set qualifies for the brightfield toggle when it has a brightfield image
                    // on a shown channel and a green or red image on a shown channel. For example,
                    // brightfield on channel 1 and green on channel 2 with ShowChannels [1, 2]
                    // enables brightfield and green but not red; with ShowChannels [1] none
                    // qualify.
                    AllowToggleBrightfield |= imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield && _showChannels.Any(y => y == x.ChannelInfo.Channel)) && (imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel)) || imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel)));
                    AllowToggleGreenfield |= imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield && _showChannels.Any(y => y == x.ChannelInfo.Channel)) && imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel));
                    AllowToggleRedfield |= imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield && _showChannels.Any(y => y == x.ChannelInfo.Channel)) && imageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel));
                }
            }
            else
            {
                if (_selectedImageSet != null)
                {
                    // Same rules as above, applied to the selected set only.
                    AllowToggleBrightfield = _selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield && _showChannels.Any(y => y == x.ChannelInfo.Channel)) && (_selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel)) || _selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel)));
                    AllowToggleGreenfield = _selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield && _showChannels.Any(y => y == x.ChannelInfo.Channel)) && _selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel));
                    AllowToggleRedfield = _selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield && _showChannels.Any(y => y == x.ChannelInfo.Channel)) && _selectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence && _showChannels.Any(y => y == x.ChannelInfo.Channel));
                }
                else
                {
                    AllowToggleBrightfield = false;
                    AllowToggleGreenfield = false;
                    AllowToggleRedfield = false;
                }
            }
        }

        #endregion Utility Functions

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // Listeners get the name exactly as passed, so it has to match the property name for
            // bindings to refresh.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private ScrollViewer GetChildScrollViewer(DependencyObject el, string name)
        {
            // Depth-first search: each child is checked before its own descendants, and the first
            // ScrollViewer with the given name wins.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(el); i++)
            {
                var child = VisualTreeHelper.GetChild(el, i);
                if (child is ScrollViewer scrollviewer && scrollviewer.Name == name)
                {
                    return scrollviewer;
                }

                var result = GetChildScrollViewer(child, name);
                if (result != null)
                {
                    return result;
                }
            }
            // No matching ScrollViewer anywhere below the element gives null.
            return null;
        }

        #region ListView

        private void ChannelImagesListView_KeyDown(object sender, KeyEventArgs e)
        {
            // Left and right scroll by 5% of the viewport width; a 1000-wide viewer moves 50
            // units.
            if (e.Key == Key.Left)
            {
                var scrollViewer = GetChildScrollViewer(sender as ListView, "ImagesScrollViewer");
                // Nothing scrolls when no ScrollViewer named ImagesScrollViewer is found.
                scrollViewer?.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - (scrollViewer.ActualWidth * 0.05));
            }
            else if (e.Key == Key.Right)
            {
                var scrollViewer = GetChildScrollViewer(sender as ListView, "ImagesScrollViewer");
                scrollViewer?.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + (scrollViewer.ActualWidth * 0.05));
            }
            else if (e.Key == Key.Up)
            {
                var listView = sender as ListView;

                if (listView == null || listView.Items.Count == 0)
                    return;

                // No selection has index -1, which also lands here, so Up then selects the first
                // item.
                if (listView.SelectedIndex - 1 < 0)
                {
                    var im = listView.Items[0];
                    listView.SelectedItem = im;
                    listView.ScrollIntoView(im);
                }
                else
                {
                    var im = listView.Items[listView.SelectedIndex - 1];
                    listView.SelectedItem = im;
                    listView.ScrollIntoView(im);
                }
            }
            else if (e.Key == Key.Down)
            {
                var listView = sender as ListView;

                if (listView == null || listView.Items.Count == 0)
                    return;

                // At the last item Down keeps it selected; with no selection, -1 + 1 = 0 selects
                // the first item.
                if (listView.SelectedIndex + 1 >= listView.Items.Count)
                {
                    var im = listView.Items[listView.Items.Count - 1];
                    listView.SelectedItem = im;
                    listView.ScrollIntoView(im);
                }
                else
                {
                    var im = listView.Items[listView.SelectedIndex + 1];
                    listView.SelectedItem = im;
                    listView.ScrollIntoView(im);
                }
            }
        }

        #endregion


    }
}
