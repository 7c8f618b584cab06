/*
 * A WPF user control that shows one fused bitmap per channel for a selected image set, with view
 * options for imaging modes, contrast, zoom and which channel lanes to show. Attached dependency
 * properties pass bound values through change callbacks into ordinary properties that raise
 * PropertyChanged for the XAML. Setting the image set or a mode flag starts an async rebuild. The
 * rebuild fuses the images on a background task, then publishes DisplayChannelImages and
 * recomputes the channel lists and scroll-map visibility. Zoom buttons move through three zoom
 * levels, and the Left and Right keys scroll the image strip.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.Controls;
using BranoTro.Experiment.UI.ViewModels;
using log4net;

namespace IxraNo.Controls
{
    /// <summary>
    ///     Interaction logic for FractionationChannelImageViewer.xaml
    /// </summary>
    public partial class FractionationChannelImageViewer : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Sets the completed-scans label from the localized resource string on every Loaded event,
        /// not once at construction.
        /// </summary>
        public FractionationChannelImageViewer()
        {
            InitializeComponent();

            Loaded += (s, e) => { CompletedScansLabel = BranoTroStrings.CompletedScansLabel; };
        }

        /// <summary>
        /// log4net logger under the "UI" logger name.
        /// </summary>
        protected ILog LCLog = LogManager.GetLogger("UI");

        #region Dependency Properties

        /// <summary>
        /// The attached properties below have change callbacks. Each callback copies the new value
        /// into the same-named CLR property on this control, so bindings reach the fields that the
        /// XAML reads.
        /// </summary>
        public static readonly DependencyProperty SamplesProperty = DependencyProperty.RegisterAttached("Samples",
            typeof(List<ExperimentRunSampleVM>), typeof(FractionationChannelImageViewer),
            new UIPropertyMetadata(null, SamplesPropertyChanged));

        public static readonly DependencyProperty ActiveChannelsProperty = DependencyProperty.RegisterAttached(
            "ActiveChannels", typeof(List<int>),
            typeof(FractionationChannelImageViewer), new UIPropertyMetadata(null, ActiveChannelsPropertyChanged));

        public static readonly DependencyProperty EstimatedSplitlineMetricsProperty =
            DependencyProperty.RegisterAttached("EstimatedSplitlineMetrics"
                , typeof(SplitlineMetrics), typeof(FractionationChannelImageViewer),
                new UIPropertyMetadata(null, EstimatedSplitlineMetricsPropertyChanged));

        /// <summary>
        /// Defaults to All, which shows the fixed lanes 1 to 4 until a binding changes it.
        /// </summary>
        public static readonly DependencyProperty ChannelLanelViewTypeProperty =
            DependencyProperty.RegisterAttached("ChannelLaneViewType", typeof(ChannelViewType),
                typeof(FractionationChannelImageViewer),
                new UIPropertyMetadata(ChannelViewType.All, ChannelLaneViewTypePropertyChanged));

        /// <summary>
        /// Defaults to SMALL, which matches the stretch and zoom-button state the ZoomMode setter
        /// gives that level.
        /// </summary>
        public static readonly DependencyProperty ZoomModeProperty = DependencyProperty.RegisterAttached("ZoomMode",
            typeof(ZoomLevel), typeof(FractionationChannelImageViewer),
            new UIPropertyMetadata(ZoomLevel.SMALL, ZoomModePropertyChanged));

        /// <summary>
        /// The metadata default is false, but the backing fields start true. The callback only runs
        /// when a bound value changes, so all modes are shown until one is actually set.
        /// </summary>
        public static readonly DependencyProperty ShowRedfieldProperty = DependencyProperty.RegisterAttached(
            "ShowRedfield", typeof(bool),
            typeof(FractionationChannelImageViewer), new UIPropertyMetadata(false, ShowRedfieldPropertyChanged));

        public static readonly DependencyProperty ShowBrightfielddProperty = DependencyProperty.RegisterAttached(
            "ShowBrightfield"
            , typeof(bool), typeof(FractionationChannelImageViewer)
            , new UIPropertyMetadata(false, ShowBrightfieldPropertyChanged));

        public static readonly DependencyProperty ShowGreenfieldProperty = DependencyProperty.RegisterAttached(
            "ShowGreenfield", typeof(bool),
            typeof(FractionationChannelImageViewer), new UIPropertyMetadata(false, ShowGreenfieldPropertyChanged));

        /// <summary>
        /// Typed as object, but the callback casts any non-null value to IImageSet. Any other type
        /// throws there.
        /// </summary>
        public static readonly DependencyProperty SelectedImageSetProperty =
            DependencyProperty.RegisterAttached("SelectedImageSet", typeof(object),
                typeof(FractionationChannelImageViewer),
                new UIPropertyMetadata(null, SelectedImageSetPropertyChanged));

        /// <summary>
        /// A null new value is ignored, so the CLR property keeps its last list. Only the selected
        /// image set treats null as a reset.
        /// </summary>
        public static void SamplesPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.Samples = (List<ExperimentRunSampleVM>) e.NewValue;
            }
        }

        public static void ActiveChannelsPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.ActiveChannels = (List<int>) e.NewValue;
            }
        }

        public static void EstimatedSplitlineMetricsPropertyChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.EstimatedSplitlineMetrics = (SplitlineMetrics) e.NewValue;
            }
        }

        public static void ChannelLaneViewTypePropertyChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            // The property holds an enum, so the boxed value is never null and this branch runs on
            // every change.
            if (e.NewValue != null)
            {
                s.ChannelLaneViewType = (ChannelViewType) e.NewValue;
            }
        }

        public static void ZoomModePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.ZoomMode = (ZoomLevel) e.NewValue;
            }
        }

        public static void ShowRedfieldPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.ShowRedfield = (bool) e.NewValue;
            }
        }

        public static void ShowBrightfieldPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.ShowBrightfield = (bool) e.NewValue;
            }
        }

        public static void ShowGreenfieldPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (e.NewValue != null)
            {
                s.ShowGreenfield = (bool) e.NewValue;
            }
        }

        /// <summary>
        /// Unlike the other callbacks, this one checks the target type and treats null as a reset.
        /// </summary>
        public static void SelectedImageSetPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var s = o as FractionationChannelImageViewer;

            if (s == null)
            {
                return;
            }

            if (e.NewValue != null)
            {
                s.SelectedImageSet = (IImageSet) e.NewValue;
            }
            else
            {
                // Clearing the bound image set returns every toggle, flag and zoom setting to its
                // starting state, not just the image list.
                s.ResetViewState();
            }
        }

        #endregion
        /// <summary>
        /// These plain dependency properties have no change callback. Their values live only in the
        /// property store and are not mirrored into fields or rebuilds.
        /// </summary>
        public static readonly DependencyProperty IsSplitLineEditableProperty =
            DependencyProperty.Register("IsSplitLineEditable", typeof(bool), typeof(FractionationChannelImageViewer),
                new PropertyMetadata(false));
        public bool IsSplitLineEditable
        {
            get => (bool)GetValue(IsSplitLineEditableProperty);
            set => SetValue(IsSplitLineEditableProperty, value);
        }

        public static readonly DependencyProperty ShowSplitLineOnImageProperty =
            DependencyProperty.Register("ShowSplitLineOnImage", typeof(bool), typeof(FractionationChannelImageViewer),
                new PropertyMetadata(false));
        public bool ShowSplitLineOnImage
        {
            get => (bool)GetValue(ShowSplitLineOnImageProperty);
            set => SetValue(ShowSplitLineOnImageProperty, value);
        }

        public static readonly DependencyProperty ShowEstimatedSplitLineOnImageProperty =
            DependencyProperty.Register("ShowEstimatedSplitLineOnImage", typeof(bool), typeof(FractionationChannelImageViewer),
                new PropertyMetadata(false));
        public bool ShowEstimatedSplitLineOnImage
        {
            get => (bool)GetValue(ShowEstimatedSplitLineOnImageProperty);
            set => SetValue(ShowEstimatedSplitLineOnImageProperty, value);
        }

        public static readonly DependencyProperty ShowElapsedTimeOnImageProperty =
            DependencyProperty.Register("ShowElapsedTimeOnImage", typeof(bool), typeof(FractionationChannelImageViewer),
                new PropertyMetadata(false));
        public bool ShowElapsedTimeOnImage
        {
            get => (bool)GetValue(ShowElapsedTimeOnImageProperty);
            set => SetValue(ShowElapsedTimeOnImageProperty, value);
        }

        // Using a DependencyProperty as the backing store for ShowSampleDetails. This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ShowSampleDetailsProperty =
            DependencyProperty.Register("ShowSampleDetails", typeof(bool), typeof(FractionationChannelImageViewer),
                new PropertyMetadata(false));
        public bool ShowSampleDetails
        {
            get => (bool)GetValue(ShowSampleDetailsProperty);
            set => SetValue(ShowSampleDetailsProperty, value);
        }

        /// <summary>
        /// Display text for completed scans, filled from resources when the control loads.
        /// </summary>
        private string _completedScansLabel;

        public string CompletedScansLabel
        {
            get => _completedScansLabel;
            set
            {
                _completedScansLabel = value;
                OnPropertyChanged(nameof(CompletedScansLabel));
            }
        }

        private List<ExperimentRunSampleVM> _samples = new List<ExperimentRunSampleVM>();

        public List<ExperimentRunSampleVM> Samples
        {
            get => _samples;
            set
            {
                _samples = value;
                OnPropertyChanged(nameof(Samples));
            }
        }

        private SplitlineMetrics _estimatedSplitlineMetrics;

        public SplitlineMetrics EstimatedSplitlineMetrics
        {
            get => _estimatedSplitlineMetrics;
            set
            {
                _estimatedSplitlineMetrics = value;
                OnPropertyChanged(nameof(EstimatedSplitlineMetrics));
            }
        }

        private List<int> _activeChannels = new List<int>();

        /// <summary>
        /// Replacing the active list immediately recomputes ShowChannels and ImageDataChannels.
        /// Changing the contents of the same list instance does not.
        /// </summary>
        public List<int> ActiveChannels
        {
            get => _activeChannels;
            set
            {
                _activeChannels = value;
                OnPropertyChanged(nameof(ActiveChannels));

                UpdateShowChannels();
            }
        }

        private List<int> _imageDataChannels = new List<int>();

        /// <summary>
        /// Channels that actually have a rendered bitmap, recomputed by UpdateShowChannels.
        /// </summary>
        public List<int> ImageDataChannels
        {
            get => _imageDataChannels;
            set
            {
                _imageDataChannels = value;
                OnPropertyChanged(nameof(ImageDataChannels));
            }
        }

        /// <summary>
        /// Recomputes both lane lists from the view type, the active channels, the selected set and
        /// the current DisplayChannelImages. Run it after DisplayChannelImages changes, or
        /// ImageDataChannels describes the previous rebuild.
        /// </summary>
        private void UpdateShowChannels()
        {
            if (ChannelLaneViewType == ChannelViewType.Active)
            {
                // Copies the list, so later changes to the bound active list do not change the
                // lanes shown.
                ShowChannels = _activeChannels != null ? _activeChannels.ToList() : new List<int>();
            }
            else if (ChannelLaneViewType == ChannelViewType.Auto)
            {
                // In Auto mode the lanes are the distinct channels that appear in the set's
                // images. For example, images on channels 2, 2 and 4 give lanes {2, 4}.
                ShowChannels = SelectedImageSet != null
                    ? SelectedImageSet.Images.Select(x => x.ChannelInfo.Channel).Distinct().ToList()
                    : new List<int>();
            }
            else
            {
                // All mode always lists the four lanes 1 to 4, whatever the set contains.
                ShowChannels = new List<int> {1, 2, 3, 4};
            }

            // With no set, all four lanes count as having data, so empty lanes are not hidden.
            if (SelectedImageSet == null)
            {
                ImageDataChannels = new List<int> {1, 2, 3, 4};
            }
            else
            {
                // A channel counts only if its entry has both a source image and a converted
                // bitmap. Entries whose fusing returned nothing are left out.
                ImageDataChannels = DisplayChannelImages.Where(x => x.Image != null && x.BitmapImage != null)
                    .Select(x => x.Image.ChannelInfo.Channel).Distinct().ToList();
            }
        }

        private List<int> _showChannels = new List<int>();

        public List<int> ShowChannels
        {
            get => _showChannels;
            set
            {
                _showChannels = value;
                OnPropertyChanged(nameof(ShowChannels));
            }
        }

        private ChannelViewType _channelLaneViewType;

        /// <summary>
        /// The setter raises no PropertyChanged for itself, but it updates the derived lane lists,
        /// which do raise it.
        /// </summary>
        public ChannelViewType ChannelLaneViewType
        {
            get => _channelLaneViewType;
            set
            {
                _channelLaneViewType = value;
                UpdateShowChannels();
            }
        }

        private List<ExperimentImage> _displayChannelImages = new List<ExperimentImage>();

        /// <summary>
        /// The setter is private, so only a rebuild replaces this list.
        /// </summary>
        public List<ExperimentImage> DisplayChannelImages
        {
            get => _displayChannelImages;
            private set
            {
                _displayChannelImages = value; // These objects can be pretty heavy, so GC them explicitly
                OnPropertyChanged(nameof(DisplayChannelImages));
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// The Description text labels each lane mode. Auto derives lanes from the images present
        /// in the set.
        /// </summary>
        public enum ChannelViewType
        {
            [Description("All Channels")] All,
            [Description("Active Channels")] Active,
            [Description("Active Images")] Auto
        }

        /// <summary>
        /// Zoom levels ordered from smallest to full. The zoom commands step one level at a time.
        /// </summary>
        public enum ZoomLevel
        {
            SMALL,
            DEFAULT,
            FULL
        }

        private int _toolbarWidth = 50;

        public int ToolbarWidth
        {
            get => _toolbarWidth;
            set
            {
                _toolbarWidth = value;
                OnPropertyChanged(nameof(ToolbarWidth));
            }
        }

        private IImageSet _selectedImageSet;

        /// <summary>
        /// Selecting a set decides which mode toggles make sense, then starts an image rebuild.
        /// </summary>
        public IImageSet SelectedImageSet
        {
            get => _selectedImageSet;
            set
            {
                // Compares by reference, so assigning the same instance again does not trigger a
                // rebuild.
                if (_selectedImageSet != value)
                {
                    _selectedImageSet = value;

                    if (SelectedImageSet != null && SelectedImageSet.Images != null)
                    {
                        // A mode is present if any image in the set was captured in it.
                        // CaptureMode is cast to ImagingMode, and a null mode counts as absent.
                        var brightField =
                            SelectedImageSet.Images.Any(x => ((ImagingMode)x.CaptureMode)?.Name == ImagingModeName.Brightfield);
                        var green = SelectedImageSet.Images.Any(x => ((ImagingMode)x.CaptureMode)?.Name == ImagingModeName.GreenFluorescence);
                        var red = SelectedImageSet.Images.Any(x => ((ImagingMode)x.CaptureMode)?.Name == ImagingModeName.RedFluorescence);

                        // A mode can be toggled only if some other mode remains when it is hidden.
                        // For example, brightfield plus green allows toggling both, red stays off,
                        // and a set with green only allows no toggles.
                        AllowToggleBrightfield = brightField && (green || red);
                        AllowToggleGreenfield = (brightField || red) && green;
                        AllowToggleRedfield = (brightField || green) && red;
                        // Contrast can be toggled only for a togglable fluorescence mode that has
                        // a stored max range for at least one channel.
                        AllowToggleContrast = AllowToggleGreenfield && HasMaxContrastRange(_selectedImageSet, ImagingModeName.GreenFluorescence) ||
                                              AllowToggleRedfield && HasMaxContrastRange(_selectedImageSet, ImagingModeName.RedFluorescence);
                    }
                    else
                    {
                        AllowToggleBrightfield = false;
                        AllowToggleGreenfield = false;
                        AllowToggleRedfield = false;
                        AllowToggleContrast = false;
                    }

                    // Toggles are set before the rebuild because the rebuild reads them to choose
                    // modes and contrast ranges.
                    UpdateSelectedImageList();
                    OnPropertyChanged(nameof(SelectedImageSet));
                }
            }
        }

        /// <summary>
        /// Each mode flag and the contrast choice start a new rebuild whenever they are set, even
        /// if the value is unchanged.
        /// </summary>
        private bool _showGreenfield = true;

        public bool ShowGreenfield
        {
            get => _showGreenfield;
            set
            {
                _showGreenfield = value;
                UpdateSelectedImageList();
                OnPropertyChanged(nameof(ShowGreenfield));
            }
        }

        private bool _showRedfield = true;

        public bool ShowRedfield
        {
            get => _showRedfield;
            set
            {
                _showRedfield = value;
                UpdateSelectedImageList();
                OnPropertyChanged(nameof(ShowRedfield));
            }
        }

        private bool _useIndividualContrast = true;

        /// <summary>
        /// When true, each image is fused with null ranges. When false, the set's stored max range
        /// is used where GetMaxContrastRange finds one.
        /// </summary>
        public bool UseIndividualContrast
        {
            get => _useIndividualContrast;
            set
            {
                _useIndividualContrast = value;
                UpdateSelectedImageList();
                OnPropertyChanged(nameof(UseIndividualContrast));
            }
        }

        private bool _showBrightfield = true;

        public bool ShowBrightfield
        {
            get => _showBrightfield;
            set
            {
                _showBrightfield = value;
                UpdateSelectedImageList();
                OnPropertyChanged(nameof(ShowBrightfield));
            }
        }

        /// <summary>
        /// The toggle permissions are computed from the selected set's modes in the
        /// SelectedImageSet setter. The rebuild clears the three mode toggles when no set is
        /// selected.
        /// </summary>
        private bool _allowToggleGreenfield = false;

        public bool AllowToggleGreenfield
        {
            get => _allowToggleGreenfield;
            set
            {
                _allowToggleGreenfield = value;
                OnPropertyChanged(nameof(AllowToggleGreenfield));
            }
        }

        private bool _allowToggleRedfield = false;

        public bool AllowToggleRedfield
        {
            get => _allowToggleRedfield;
            set
            {
                _allowToggleRedfield = value;
                OnPropertyChanged(nameof(AllowToggleRedfield));
            }
        }

        private bool _allowToggleBrightfield = false;

        public bool AllowToggleBrightfield
        {
            get => _allowToggleBrightfield;
            set
            {
                _allowToggleBrightfield = value;
                OnPropertyChanged(nameof(AllowToggleBrightfield));
            }
        }

        private bool _allowToggleContrast = false;

        public bool AllowToggleContrast
        {
            get => _allowToggleContrast;
            set
            {
                _allowToggleContrast = value;
                OnPropertyChanged(nameof(AllowToggleContrast));
            }
        }


        private bool _isFullscreenModeActive;

        public bool IsFullscreenModeActive
        {
            get => _isFullscreenModeActive;
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged(nameof(IsFullscreenModeActive));
            }
        }

        /// <summary>
        /// The image stretch follows ZoomMode: Fill at SMALL, Uniform at DEFAULT and FULL.
        /// </summary>
        private Stretch _imageStretchType = Stretch.Fill;

        public Stretch ImageStretchType
        {
            get => _imageStretchType;
            set
            {
                _imageStretchType = value;
                OnPropertyChanged(nameof(ImageStretchType));
            }
        }

        private ZoomLevel _zoomMode;

        /// <summary>
        /// Each level fixes the stretch and which zoom buttons are enabled. SMALL disables zoom
        /// out, and FULL disables zoom in.
        /// </summary>
        public ZoomLevel ZoomMode
        {
            get => _zoomMode;
            set
            {
                _zoomMode = value;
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

                // These extra notifications make sure bindings refresh together after the level
                // changes.
                OnPropertyChanged(nameof(ZoomMode));
                OnPropertyChanged(nameof(ImageStretchType));
                OnPropertyChanged(nameof(CanZoomIn));
                OnPropertyChanged(nameof(CanZoomOut));
            }
        }

        private bool _canZoomIn = true;

        public bool CanZoomIn
        {
            get => _canZoomIn;
            set
            {
                _canZoomIn = value;
                OnPropertyChanged(nameof(CanZoomIn));
            }
        }

        private bool _canAutoPlay;

        public bool CanAutoPlay
        {
            get => _canAutoPlay;
            set
            {
                _canAutoPlay = value;
                OnPropertyChanged(nameof(CanAutoPlay));
            }
        }

        private bool _canZoomOut;

        public bool CanZoomOut
        {
            get => _canZoomOut;
            set
            {
                _canZoomOut = value;
                OnPropertyChanged(nameof(CanZoomOut));
            }
        }

        /// <summary>
        /// Recomputed on each rebuild from the lane count and the narrowest image ratio.
        /// </summary>
        private bool _showScrollMap = true;

        public bool ShowScrollMap
        {
            get => _showScrollMap;
            set
            {
                _showScrollMap = value;
                OnPropertyChanged(nameof(ShowScrollMap));
            }
        }

        /// <summary>
        /// The smallest height-to-width ratio found in the last published rebuild, or 1.0 when
        /// nothing was fused.
        /// </summary>
        private double _displayImageRatio = 1.0;

        /// <summary>
        /// Sequence number of the latest rebuild request. It is compared after the background work
        /// to drop outdated results.
        /// </summary>
        private int _imageListRebuild;

        /// <summary>
        /// Rebuilds the fused per-channel images from the selected set, the mode flags and the
        /// contrast choice, then refreshes the derived channel lists and the scroll map. A rebuild
        /// that a later call overtakes while it runs is dropped.
        /// </summary>
        private async void UpdateSelectedImageList()
        {
            // Taking the number before any await lets a later call, such as a quick change of
            // several flags, mark this run as outdated.
            var rebuild = ++_imageListRebuild;
            var imageRatio = 1.0;
            // A concurrent bag because the Parallel.ForEach workers below add to it from several
            // threads.
            var experimentImages = new ConcurrentBag<ExperimentImage>();
            
            if (SelectedImageSet != null)
            {
                // Mode presence is checked on the calling thread. The background task reads the
                // Show and AllowToggle properties when it runs.
                var haveBrightfield = SelectedImageSet.Images.Any(x => ((ImagingMode)x.CaptureMode)?.Name == ImagingModeName.Brightfield);
                var haveGreenfield = SelectedImageSet.Images.Any(x => ((ImagingMode)x.CaptureMode)?.Name == ImagingModeName.GreenFluorescence);
                var haveRedfield = SelectedImageSet.Images.Any(x => ((ImagingMode)x.CaptureMode)?.Name == ImagingModeName.RedFluorescence);

                // Fusing and bitmap conversion run off the UI thread. The method resumes on the
                // caller's context after the await to publish the results.
                await Task.Run(() =>
                {
                    // A mode is requested if the set has it and it is either shown or not
                    // togglable. For example, a set with brightfield only always includes
                    // brightfield, because AllowToggleBrightfield is false even when
                    // ShowBrightfield is off.
                    var channelImages = SelectedImageSet.GetSelectedModeImages(
                        (ShowBrightfield || !AllowToggleBrightfield) && haveBrightfield
                            ? ImagingModeName.Brightfield
                            : (ImagingModeName?) null,
                        (ShowGreenfield || !AllowToggleGreenfield) && haveGreenfield ? ImagingModeName.GreenFluorescence : (ImagingModeName?) null,
                        (ShowRedfield || !AllowToggleRedfield) && haveRedfield ? ImagingModeName.RedFluorescence : (ImagingModeName?) null);

                    // Each tuple is one channel. Item1 to Item3 are fused as the red, green and
                    // blue layers, and Item4 supplies the channel and source image for the entry.
                    Parallel.ForEach(channelImages, (images) =>
                    {
                        try
                        {
                            var experimentImage = new ExperimentImage
                            {
                                Image = images.Item4
                            };

                            // Attaches the first sample with the same channel number. It is null
                            // when no sample matches or the sample list is null.
                            experimentImage.SampleData = _samples?.FirstOrDefault(x =>
                                x.Channel == images.Item4?.ChannelInfo.Channel);

                            // With individual contrast, each layer gets a null range. Otherwise
                            // the layer looks up its stored max range, which can still be null.
                            var redContrastRange = UseIndividualContrast
                                ? null
                                : GetMaxContrastRange(images.Item1, SelectedImageSet);
                            var greenContrastRange = UseIndividualContrast
                                ? null
                                : GetMaxContrastRange(images.Item2, SelectedImageSet);
                            var blueContrastRange = UseIndividualContrast
                                ? null
                                : GetMaxContrastRange(images.Item3, SelectedImageSet);

                            var image = LxImage.GetFusedImageBitmap(
                                images.Item1,
                                redContrastRange,
                                images.Item2,
                                greenContrastRange,
                                images.Item3,
                                blueContrastRange);

                            // A null or zero-width result leaves the entry without a bitmap. The
                            // entry is still added, and UpdateShowChannels then leaves it out of
                            // ImageDataChannels.
                            if (image != null && image.Width > 0)
                            {
                                // Keeps the smallest height-to-width ratio. For example, a
                                // 1000-wide, 200-high image lowers it from 1.0 to 0.2.
                                imageRatio =  Math.Min(imageRatio, (double) image.Height / image.Width);
                                experimentImage.BitmapImage = Utility.Bitmap2BitmapImage(image);
                            }

                            experimentImages.Add(experimentImage);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    });
                });

                // A newer rebuild started during the await, so this run publishes nothing and
                // leaves the newer run to update the view.
                if (rebuild != _imageListRebuild)
                {
                    return;
                }
            }
            else
            {
                // With no set, nothing is fused, and the empty bag below clears the displayed
                // images.
                AllowToggleBrightfield = false;
                AllowToggleGreenfield = false;
                AllowToggleRedfield = false;
            }

            _displayImageRatio = imageRatio;
            // The scroll map shows for more than one lane, or for a strip narrower than 0.3. For
            // example, a ratio of 0.2 with one lane still shows it.
            ShowScrollMap = ShowChannels.Count > 1 || imageRatio < .3;
            // Parallel.ForEach and the bag do not keep the order, so entries are sorted by
            // channel. An entry with a null image sorts first.
            DisplayChannelImages = experimentImages.OrderBy(x => x.Image?.ChannelInfo.Channel).ToList();

            // Runs after DisplayChannelImages is replaced, so ImageDataChannels reflects the new
            // bitmaps.
            UpdateShowChannels();
        }

        /// <summary>
        /// Returns the set's stored max range for this image's channel and mode. It returns null
        /// when contrast toggling is off, the image is missing or non-fluorescent, the set or its
        /// range table is missing, or there is no entry for the key.
        /// </summary>
        private Range GetMaxContrastRange(LxImage image, IImageSet imageSet)
        {
            if (!AllowToggleContrast)
            {
                return null;
            }

            if (image == null)
            {
                return null;
            }

            // Only an explicit IsFluorescence of false returns here. A null capture mode continues
            // to the lookup.
            if (((ImagingMode) image.CaptureMode)?.IsFluorescence == false)
            {
                return null;
            }

            if (imageSet == null)
            {
                return null;
            }

            if (imageSet.MaxStepChannelRanges == null)
            {
                return null;
            }

            // The key has the form "channel:mode", for example "2:GreenFluorescence". It must produce the
            // same text as the key built in HasMaxContrastRange, or lookups will miss and fall
            // back to individual contrast.
            var key = $"{image.ChannelInfo?.Channel}:{((ImagingMode) image.CaptureMode)?.Name}";

            if (imageSet.MaxStepChannelRanges.ContainsKey(key))
            {
                return imageSet.MaxStepChannelRanges[key];
            }

            return null;
        }

        /// <summary>
        /// Reports whether any channel in the set has a non-null stored range for the given mode.
        /// AllowToggleContrast uses this to decide whether shared contrast is offered.
        /// </summary>
        private bool HasMaxContrastRange(IImageSet imageSet, ImagingModeName imagingModeName)
        {
            if (imageSet == null)
            {
                return false;
            }

            if (imageSet.MaxStepChannelRanges == null)
            {
                return false;
            }

            // Checks each distinct channel in the set. The first channel with a non-null entry
            // returns true.
            foreach (var i in imageSet.Images.Select(x => x.ChannelInfo.Channel).Distinct().ToList())
            {
                var key = $"{i}:{imagingModeName}";

                if (imageSet.MaxStepChannelRanges.ContainsKey(key) && imageSet.MaxStepChannelRanges[key] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Clears the set and samples, then restores the toggles, flags and zoom to their starting
        /// values. Clearing the set runs a rebuild that empties the images.
        /// </summary>
        private void ResetViewState()
        {
            Samples = null;
            SelectedImageSet = null;
            IsFullscreenModeActive = false;
            AllowToggleBrightfield = false;
            AllowToggleGreenfield = false;
            AllowToggleRedfield = false;
            AllowToggleContrast = false;
            // Each of these setters starts a rebuild of its own. With no set selected, each one
            // finishes synchronously and leaves the list empty.
            ShowBrightfield = true;
            ShowRedfield = true;
            ShowGreenfield = true;
            ZoomMode = ZoomLevel.SMALL;
            CanZoomOut = false;
            CanZoomIn = true;
        }

        /// <summary>
        /// Steps zoom up one level. FULL has no case, so zooming in there changes nothing.
        /// </summary>
        private void OnZoomInCommand(object sender, RoutedEventArgs e)
        {
            // With no lanes, only the buttons are reset and the zoom level stays as it was.
            if (ShowChannels.Count == 0)
            {
                CanZoomOut = false;
                CanZoomIn = true;
                return;
            }

            // A single lane jumps straight to FULL and skips DEFAULT.
            if (ShowChannels.Count == 1)
            {
                ZoomMode = ZoomLevel.FULL;
                return;
            }

            switch (ZoomMode)
            {
                case ZoomLevel.SMALL:
                    ZoomMode = ZoomLevel.DEFAULT;
                    break;
                case ZoomLevel.DEFAULT:
                    ZoomMode = ZoomLevel.FULL;
                    break;
            }
        }

        /// <summary>
        /// Steps zoom down one level. At SMALL nothing changes, and a single lane returns straight
        /// to SMALL.
        /// </summary>
        private void OnZoomOutCommand(object sender, RoutedEventArgs e)
        {
            if (ShowChannels.Count == 0)
            {
                CanZoomOut = false;
                CanZoomIn = true;
                return;
            }

            if (ShowChannels.Count == 1)
            {
                ZoomMode = ZoomLevel.SMALL;
                return;
            }

            switch (ZoomMode)
            {
                case ZoomLevel.DEFAULT:
                    ZoomMode = ZoomLevel.SMALL;
                    break;
                case ZoomLevel.FULL:
                    ZoomMode = ZoomLevel.DEFAULT;
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on the calling thread. The rebuild only publishes after resuming
        /// from its await.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer with the given
        /// name, or null if none is found.
        /// </summary>
        private System.Windows.Controls.ScrollViewer GetChildScrollViewer(System.Windows.DependencyObject el,
            String name)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(el); i++)
            {
                var childObject = System.Windows.Media.VisualTreeHelper.GetChild(el, i);
                if (childObject is System.Windows.Controls.ScrollViewer && ((System.Windows.Controls.ScrollViewer) childObject).Name == name)
                    return (System.Windows.Controls.ScrollViewer) childObject;

                var childChild = GetChildScrollViewer(childObject, name);

                if (childChild != null)
                    return childChild;
            }

            return null;
        }

        /// <summary>
        /// Left and Right scroll the named image scroll viewer inside the list view. Other keys are
        /// not handled.
        /// </summary>
        private void FractionationSampleListView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Left)
            {
                var scrollView = GetChildScrollViewer(sender as ListView, "ImagesScrollViewer");

                if (scrollView == null)
                {
                    return;
                }

                // Moves by 5 percent of the visible width. For example, an 800-pixel-wide viewer
                // moves 40 pixels per key press.
                scrollView.ScrollToHorizontalOffset(scrollView.HorizontalOffset - (scrollView.ActualWidth * .05));
            }
            else if (e.Key == System.Windows.Input.Key.Right)
            {
                var scrollView = GetChildScrollViewer(sender as ListView, "ImagesScrollViewer");

                if (scrollView == null)
                {
                    return;
                }

                scrollView.ScrollToHorizontalOffset(scrollView.HorizontalOffset + (scrollView.ActualWidth * .05));
            }
        }
    }
}
