/*
 * A WPF user control that shows the images of one selected image set as fused per-channel bitmaps,
 * with brightfield, green and red layer toggles, shared or individual contrast, three zoom levels
 * and export buttons. Bindings push the samples, image set, Z offset, lane view type and minimum
 * zoom level through dependency properties whose callbacks forward into ordinary properties that
 * raise PropertyChanged. Setting the set, the Z offset or any layer or contrast toggle calls
 * UpdateSelectedImageList, which rebuilds DisplayChannelImages in parallel and then recomputes
 * which channel lanes are shown. Zoom and scroll position are remembered per scan type in
 * _scanViewSettings: the outgoing state is saved before a new set is stored, and restored when the
 * incoming set's scan type differs. Clearing the set resets all view state and discards the saved
 * settings.
 */
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment.UI.ViewModels;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BranoTro.Experiment.UI.Controls
{
    /// <summary>
    /// Interaction logic for ChannelImagesViewer.xaml
    /// </summary>
    public partial class ChannelImagesViewer : UserControl, INotifyPropertyChanged
    {
        protected ILog LCLog = LogManager.GetLogger("UI");

        /// <summary>
        /// Sample view models. The enabled ones define ActiveChannels, and each fused image is
        /// paired with the sample on its channel.
        /// </summary>
        List<ExperimentRunSampleVM> _samples = new List<ExperimentRunSampleVM>();
        /// <summary>
        /// Channels of enabled samples, channels that have a rendered bitmap, and channels whose
        /// lanes are shown; the last two are recomputed by UpdateShowChannels.
        /// </summary>
        List<int> _activeChannels = new List<int>();
        List<int> _imageDataChannels = new List<int>();
        List<int> _showChannels = new List<int>();
        ChannelViewType _channelLaneViewType;
        IImageSet _selectedImageSet;
        /// <summary>
        /// Saved zoom and scroll offsets, at most one entry per scan type, created by
        /// SaveScanTypeViewSettings and replaced with an empty list by ResetViewState.
        /// </summary>
        List<ScanTypeViewSettings> _scanViewSettings = new List<ScanTypeViewSettings>();
        /// <summary>
        /// Fused images currently bound to the list, ordered by channel.
        /// </summary>
        List<ExperimentImage> _displayChannelImages = new List<ExperimentImage>();
        /// <summary>
        /// Z offset handed to GetSelectedModeImages on every rebuild; null is passed through
        /// unchanged.
        /// </summary>
        int? _selectedZOffset = null;
        string _completedScansLabel;

        public event RoutedEventHandler ClickExpandWindow;

        public event RoutedEventHandler ClickExport;

        public event RoutedEventHandler ClickMovieExport;

        /// <summary>
        /// Toolbar width in normal mode; CaptureMode sets it to 0 and back to 50.
        /// </summary>
        int _toolbarWidth = 50;
        bool _canAutoPlay = false;
        bool _showScrollMap = true;
        bool _isFullscreenModeActive;

        /// <summary>
        /// Layers the user wants fused. All start on, and ResetViewState turns them back on.
        /// </summary>
        bool _showBrightfield = true;
        bool _showGreenfield = true;
        bool _showRedfield = true;

        /// <summary>
        /// Whether each layer toggle and the contrast toggle are offered; derived from the capture
        /// modes present in the selected set.
        /// </summary>
        bool _allowToggleBrightfield = false;
        bool _allowToggleGreenfield = false;
        bool _allowToggleRedfield = false;
        bool _allowToggleContrast = false;

        /// <summary>
        /// When true, no shared contrast range is looked up and a null range is passed for every
        /// layer.
        /// </summary>
        bool _useIndividualContrast = true;

        Stretch _imageStretchType = Stretch.Fill;

        ZoomLevel _zoomMode;

        bool _canZoomIn = true;
        bool _canZoomOut = false;

        /// <summary>
        /// Lowest zoom level allowed; ZoomMode is raised to it whenever it changes.
        /// </summary>
        ZoomLevel _minimumZoomLevel = ZoomLevel.SMALL;

        /// <summary>
        /// How UpdateShowChannels picks lanes: All is the fixed channels 1 to 4, Active the enabled
        /// samples' channels, Auto the distinct channels present in the selected set.
        /// </summary>
        public enum ChannelViewType
        {
            All = 0,
            Active = 1,
            Auto = 2
        }

        /// <summary>
        /// The levels are compared with &lt; and &lt;=, so their declared order matters; their
        /// values 0 to 2 are the accepted range of MinimumZoomLevelProperty and are stored as ints
        /// in ScanTypeViewSettings.Zoom.
        /// </summary>
        public enum ZoomLevel
        {
            SMALL,
            DEFAULT,
            FULL
        }

        /// <summary>
        /// Index of the current scan type displayed in the UI
        /// </summary>
        int _activeScanType = -1;

        public static readonly RoutedEvent ClickExpandWindowEvent =
            EventManager.RegisterRoutedEvent("ClickExpandWindow", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ChannelImagesViewer));

        public static readonly RoutedEvent ClickExportEvent =
            EventManager.RegisterRoutedEvent("ClickExportEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ChannelImagesViewer));

        public static readonly RoutedEvent ClickMovieExportEvent =
           EventManager.RegisterRoutedEvent("ClickMovieExportEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ChannelImagesViewer));



        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty SamplesProperty =
            DependencyProperty.RegisterAttached("Samples", typeof(List<ExperimentRunSampleVM>), typeof(ChannelImagesViewer),
                new UIPropertyMetadata(null,
                    new PropertyChangedCallback(SamplesPropertyChanged)));

        /// <summary>
        /// A null value is ignored, so the control keeps its previous sample list instead of
        /// clearing it.
        /// </summary>
        public static void SamplesPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChannelImagesViewer s = o as ChannelImagesViewer;
            if (e.NewValue != null)
            {
                s.Samples = (List<ExperimentRunSampleVM>)e.NewValue;
            }
        }


        /// <summary>Dependency Property
        ///     TRUE to allow the user to change the line position
        /// </summary>
        public static readonly DependencyProperty IsSplitLineEditableProperty =
            DependencyProperty.Register("IsSplitLineEditable", typeof(bool), typeof(ChannelImagesViewer),
                new PropertyMetadata(false));

        /// <summary>Gets or sets a value indicating whether the user can change the line position.
        /// </summary>
        public bool IsSplitLineEditable
        {
            get { return (bool)GetValue(IsSplitLineEditableProperty); }
            set { SetValue(IsSplitLineEditableProperty, value); }
        }


        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty ShowSplitLineOnImageProperty =
            DependencyProperty.Register("ShowSplitLineOnImage", typeof(bool), typeof(ChannelImagesViewer),
                new PropertyMetadata(false));

        /// <summary>Gets or sets a value indicating whether the split line is shown on the image.
        /// </summary>
        public bool ShowSplitLineOnImage
        {
            get { return (bool)GetValue(ShowSplitLineOnImageProperty); }
            set { SetValue(ShowSplitLineOnImageProperty, value); }
        }

        /// <summary>Dependency Property indicating whether the user can use the fullscreen mode.
        /// </summary>
        public static readonly DependencyProperty AllowFullscreenModeProperty =
            DependencyProperty.Register("AllowFullscreenMode", typeof(bool), typeof(ChannelImagesViewer),
                new PropertyMetadata(true));

        public bool AllowFullscreenMode
        {
            get { return (bool)GetValue(AllowFullscreenModeProperty); }
            set { SetValue(AllowFullscreenModeProperty, value); }
        }

        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty ShowElapsedTimeOnImageProperty =
            DependencyProperty.Register("ShowElapsedTimeOnImage", typeof(bool), typeof(ChannelImagesViewer),
                new PropertyMetadata(false));

        public bool ShowElapsedTimeOnImage
        {
            get { return (bool)GetValue(ShowElapsedTimeOnImageProperty); }
            set { SetValue(ShowElapsedTimeOnImageProperty, value); }
        }

        /// <summary>Dependency Property
        ///     Register an event handler for ChannelLaneViewType Property.
        /// </summary>
        public static readonly DependencyProperty ChannelLanelViewTypeProperty =
            DependencyProperty.RegisterAttached("ChannelLaneViewType", typeof(ChannelViewType), typeof(ChannelImagesViewer),
                new UIPropertyMetadata(ChannelViewType.All,
                    new PropertyChangedCallback(ChannelLaneViewTypePropertyChanged)));

        /// <summary>Handler for ChannelLaneViewType property changes.
        /// </summary>
        public static void ChannelLaneViewTypePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChannelImagesViewer s = o as ChannelImagesViewer;
            if (e.NewValue != null)
            {
                s.ChannelLaneViewType = (ChannelViewType)e.NewValue;
            }

        }


        public List<ExperimentRunSampleVM> Samples
        {
            get { return _samples; }
            set
            {
                _samples = value;
                // A null list gives null ActiveChannels, which UpdateShowChannels treats as no
                // active channels.
                ActiveChannels = _samples?.Where(x => x.Enabled).Select(x => x.Channel).ToList();
                OnPropertyChanged("Samples");
            }
        }

        public List<int> ActiveChannels
        {
            get { return _activeChannels; }
            set
            {
                _activeChannels = value;
                OnPropertyChanged("ActiveChannels");
                // Lanes are recomputed after the notification, so in Active mode ShowChannels
                // follows each new list.
                this.UpdateShowChannels();
            }
        }

        public List<int> ImageDataChannels
        {
            get { return _imageDataChannels; }
            set
            {
                _imageDataChannels = value;
                OnPropertyChanged("ImageDataChannels");
            }
        }

        /// <summary>
        /// Picks the lanes from ChannelLaneViewType, then lists the channels that actually have a
        /// bitmap. Example: in Auto mode with images on channels 2, 2 and 4, ShowChannels becomes
        /// [2, 4]; if channel 4's fused bitmap could not be built, ImageDataChannels becomes [2].
        /// </summary>
        private void UpdateShowChannels()
        {
            if (ChannelLaneViewType == ChannelViewType.Active)
            {
                // A copy is taken, so later changes to the active list do not alter the shown
                // lanes.
                ShowChannels = (_activeChannels != null) ? _activeChannels.ToList() : new List<int>();
            }
            else if (ChannelLaneViewType == ChannelViewType.Auto)
            {
                ShowChannels = (SelectedImageSet?.Images != null) ? SelectedImageSet.Images.Select(x => x.ChannelInfo.Channel).Distinct().ToList() : new List<int>();
            }
            else
            {
                ShowChannels = new List<int>() { 1, 2, 3, 4 };
            }

            if (SelectedImageSet == null)
            {
                // With no set selected, all four channels are reported as having data.
                ImageDataChannels = new List<int>() { 1, 2, 3, 4 };
            }
            else
            {
                // Items whose bitmap was null or empty stay in DisplayChannelImages but are left
                // out here.
                ImageDataChannels = DisplayChannelImages.Where(x => x.Image != null && x.BitmapImage != null).Select(x => x.Image.ChannelInfo.Channel).Distinct().ToList();
            }
        }

        public List<int> ShowChannels
        {
            get { return _showChannels; }
            set
            {
                _showChannels = value;
                OnPropertyChanged("ShowChannels");
            }
        }

        public ChannelViewType ChannelLaneViewType
        {
            get { return _channelLaneViewType; }
            // No PropertyChanged is raised for the view type itself; listeners see only the
            // ShowChannels and ImageDataChannels notifications that follow.
            set
            {
                _channelLaneViewType = value;
                this.UpdateShowChannels();
            }
        }

        public List<ExperimentImage> DisplayChannelImages
        {
            get => _displayChannelImages;
            // Each replacement forces a full garbage collection and waits for pending finalizers
            // on the calling thread, so every rebuild of the list includes this blocking step.
            private set
            {
                _displayChannelImages = value;
                OnPropertyChanged("DisplayChannelImages");
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        public int ToolbarWidth
        {
            get { return _toolbarWidth; }
            set
            {
                _toolbarWidth = value;
                OnPropertyChanged("ToolbarWidth");
            }
        }
        /// <summary>Gets or sets the index of the type of scan currently displayed in this view.
        /// </summary>
        public int ActiveScanType
        {
            get { return _activeScanType; }
            // Sets only the index; unlike ChangeScanType it neither saves nor restores zoom and
            // scroll.
            set { _activeScanType = value; }
        }

        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty MinimumZoomLevelProperty =
           DependencyProperty.RegisterAttached("MinimumZoomLevel", typeof(int), typeof(ChannelImagesViewer),
               new UIPropertyMetadata(0,
                   new PropertyChangedCallback(MinimumZoomLevelPropertyChanged)));

        /// <summary>
        /// The property is registered as int; values 0 to 2 map to SMALL, DEFAULT and FULL by
        /// declared order, so 1 becomes DEFAULT, while negative values or values above 2 are
        /// ignored.
        /// </summary>
        public static void MinimumZoomLevelPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChannelImagesViewer s = o as ChannelImagesViewer;
            if (s == null)
            {
                return;
            }

            if (e.NewValue != null && (int)e.NewValue >= 0 && (int)e.NewValue <= 2)
            {
                s.MinimumZoomLevel = (ChannelImagesViewer.ZoomLevel)e.NewValue;
            }
        }

        public ZoomLevel MinimumZoomLevel
        {
            get => _minimumZoomLevel;
            // Example: with zoom at SMALL and a new minimum of DEFAULT, the zoom is raised to
            // DEFAULT and CanZoomOut turns false, since the minimum is above SMALL.
            set
            {
                _minimumZoomLevel = value;

                if (_zoomMode < _minimumZoomLevel)
                {
                    _zoomMode = _minimumZoomLevel;
                }

                // Reassigning ZoomMode even when it is unchanged recomputes CanZoomOut against the
                // new minimum.
                this.ZoomMode = _zoomMode;
            }
        }

        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty SelectedZOffsetProperty =
            DependencyProperty.RegisterAttached("SelectedZOffset", typeof(int?), typeof(ChannelImagesViewer),
                new UIPropertyMetadata(null,
                    new PropertyChangedCallback(SelectedZOffsetPropertyChanged)));

        public static void SelectedZOffsetPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChannelImagesViewer s = o as ChannelImagesViewer;
            if (s == null)
            {
                return;
            }

            // Skips the setter, and with it a full image rebuild, when the offset is already the
            // same.
            if (e.NewValue as int? != s.SelectedZOffset)
            {
                s.SelectedZOffset = (int?)e.NewValue;
            }

        }

        public int? SelectedZOffset
        {
            get => _selectedZOffset;
            // The setter does not compare values: every assignment rebuilds the images and raises
            // a SelectedImageSet notification so bindings on the set are refreshed.
            set
            {
                _selectedZOffset = value;

                this.UpdateSelectedImageList();

                OnPropertyChanged("SelectedImageSet");
            }
        }

        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty SelectedImageSetProperty =
            DependencyProperty.RegisterAttached("SelectedImageSet", typeof(object), typeof(ChannelImagesViewer),
                new UIPropertyMetadata(null,
                    new PropertyChangedCallback(SelectedImageSetPropertyChanged)));

        public static void SelectedImageSetPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ChannelImagesViewer s = o as ChannelImagesViewer;
            if (s == null)
            {
                return;
            }

            // A null set goes through ResetViewState, which also clears zoom, toggles and saved
            // per-scan settings, instead of only clearing the set.
            if (e.NewValue != null)
            {
                s.SelectedImageSet = (IImageSet)e.NewValue;
            }
            else
            {
                s.ResetViewState();
            }

        }

        /// <summary>Gets or set the ImageSet whose Images the view is binding to.
        /// </summary>
        public IImageSet SelectedImageSet
        {
            get => _selectedImageSet;
            set
            {
                // Runs before the equality check, so even assigning the same set records the
                // current zoom and scroll for the scan type still shown.
                this.SaveScanTypeViewSettings();

                if (_selectedImageSet != value)
                {
                    // Stored first because the mode checks and UpdateSelectedImageList read
                    // SelectedImageSet.
                    _selectedImageSet = value;
                    int? thisScanType = null;

                    if (SelectedImageSet != null && SelectedImageSet.Images != null && SelectedImageSet.Images.Any())
                    {
                        // The scan type is taken from the first image only; the set is treated as
                        // one scan type.
                        thisScanType = (int?)SelectedImageSet.Images.FirstOrDefault()?.ChannelInfo?.ChannelScanType;

                        if (thisScanType == null)
                        {
                            return;
                        }

                        // Each flag is true if any image in the set was captured in that mode.
                        bool bfInstalled = SelectedImageSet != null && SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield);
                        bool gfInstalled = SelectedImageSet != null && SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence);
                        bool rfInstalled = SelectedImageSet != null && SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence);

                        // Brightfield can be toggled only when a fluorescence layer is also
                        // present, so it can never be switched off on its own. Example: a set with
                        // brightfield and green gives brightfield and green toggles, no red
                        // toggle, and a contrast toggle only if some channel has a non-null green
                        // range.
                        this.AllowToggleBrightfield = bfInstalled && (gfInstalled || rfInstalled);
                        this.AllowToggleGreenfield = bfInstalled && gfInstalled;
                        this.AllowToggleRedfield = bfInstalled && rfInstalled;
                        this.AllowToggleContrast = (this.AllowToggleGreenfield && this.HasMaxContrastRange(_selectedImageSet, ImagingModeName.GreenFluorescence) || (this.AllowToggleRedfield && this.HasMaxContrastRange(_selectedImageSet, ImagingModeName.RedFluorescence)));
                    }
                    else
                    {
                        this.AllowToggleBrightfield = false;
                        this.AllowToggleGreenfield = false;
                        this.AllowToggleRedfield = false;
                        this.AllowToggleContrast = false;
                    }

                    // The list is rebuilt with the new toggles before the scan type's zoom and
                    // scroll are applied; for an empty set thisScanType stays null, so zoom and
                    // scan type are left as they are.
                    this.UpdateSelectedImageList();
                    this.ChangeScanType(thisScanType);

                    OnPropertyChanged("SelectedImageSet");
                }
            }
        }

        /// <summary>
        /// Records the current zoom and scroll offsets under the active scan type, creating the
        /// entry on first use.
        /// </summary>
        public void SaveScanTypeViewSettings()
        {
            // -1 is the initial value and the value after ResetViewState, meaning no scan type has
            // been shown yet.
            if (_activeScanType < 0)
            {
                return;
            }

            // Looked up by name in the list's visual tree; it is null if the template has not
            // produced it yet.
            ScrollViewer scrollViewer = GetChildScrollViewer(this.ChannelImagesListView, "ImagesScrollViewer");
            ScanTypeViewSettings settings = _scanViewSettings.FirstOrDefault(x => x.ScanType == _activeScanType);
            if (settings == null)
            {
                settings = new ScanTypeViewSettings() { ScanType = _activeScanType };
                _scanViewSettings.Add(settings);
            }

            // Stored as int and cast back to ZoomLevel in ChangeScanType.
            settings.Zoom = (int)this.ZoomMode;

            // Without a scroll viewer the offsets keep whatever the entry already held.
            if (scrollViewer != null)
            {
                settings.HorizontalOffset = scrollViewer.HorizontalOffset;
                settings.VerticalOffset = scrollViewer.VerticalOffset;
            }
        }

        /// <summary>
        /// Switches the remembered scan type and applies its saved zoom and scroll, or the minimum
        /// zoom on a first visit.
        /// </summary>
        public void ChangeScanType(int? thisScanType)
        {
            // Null or the same scan type changes nothing, so moving between sets of one scan type
            // keeps the current zoom and scroll.
            if (thisScanType == null || thisScanType == _activeScanType)
            {
                return;
            }

            ScrollViewer scrollViewer = GetChildScrollViewer(this.ChannelImagesListView, "ImagesScrollViewer");

            _activeScanType = (int)thisScanType;
            ScanTypeViewSettings settings = _scanViewSettings.FirstOrDefault(x => x.ScanType == _activeScanType);
            if (settings != null)
            {
                // Zoom is restored before scrolling so the offsets apply to the restored layout.
                this.ZoomMode = (ZoomLevel)settings.Zoom;

                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToHorizontalOffset(settings.HorizontalOffset);
                    scrollViewer.ScrollToVerticalOffset(settings.VerticalOffset);
                }
            }
            else
            {
                // A scan type without saved settings starts at the lowest allowed zoom.
                this.ZoomMode = this.MinimumZoomLevel;
            }
        }

        /// <summary>
        /// Each layer or contrast toggle rebuilds every fused bitmap of the current set before
        /// notifying.
        /// </summary>
        public bool ShowGreenfield
        {
            get { return _showGreenfield; }
            set
            {
                _showGreenfield = value;
                this.UpdateSelectedImageList();
                OnPropertyChanged("ShowGreenfield");
            }
        }

        public bool ShowRedfield
        {
            get { return _showRedfield; }
            set
            {
                _showRedfield = value;
                this.UpdateSelectedImageList();
                OnPropertyChanged("ShowRedfield");
            }
        }

        public bool UseIndividualContrast
        {
            get { return _useIndividualContrast; }
            set
            {
                _useIndividualContrast = value;
                this.UpdateSelectedImageList();
                OnPropertyChanged("UseIndividualContrast");
            }
        }

        public bool ShowBrightfield
        {
            get { return _showBrightfield; }
            set
            {
                _showBrightfield = value;
                this.UpdateSelectedImageList();
                OnPropertyChanged("ShowBrightfield");
            }
        }

        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty ShowExportProperty =
         DependencyProperty.RegisterAttached("ShowExportButton", typeof(bool), typeof(ChannelImagesViewer),
             new PropertyMetadata(false));
        /// <summary>Gets or sets a value indicating whether the export button is shown.
        /// </summary>
        public bool ShowExportButton
        {
            //show the Export button 
            get { return (bool)GetValue(ShowExportProperty); }
            set { SetValue(ShowExportProperty, value); }
        }

        /// <summary>Dependency Property
        /// </summary>
        public static readonly DependencyProperty ShowMovieExportProperty =
         DependencyProperty.RegisterAttached("ShowMovieExport", typeof(bool), typeof(ChannelImagesViewer),
             new PropertyMetadata(false));
        /// <summary>Gets or sets a value indicating whether the movie export button is shown.
        /// </summary>
        public bool ShowMovieExport
        {
            get { return (bool)GetValue(ShowMovieExportProperty); }
            set { SetValue(ShowMovieExportProperty, value); }
        }

        public bool AllowToggleGreenfield
        {
            get { return _allowToggleGreenfield; }
            set
            {
                _allowToggleGreenfield = value;
                OnPropertyChanged("AllowToggleGreenfield");
            }
        }

        public bool AllowToggleRedfield
        {
            get { return _allowToggleRedfield; }
            set
            {
                _allowToggleRedfield = value;
                OnPropertyChanged("AllowToggleRedfield");
            }
        }

        public bool AllowToggleBrightfield
        {
            get { return _allowToggleBrightfield; }
            set
            {
                _allowToggleBrightfield = value;
                OnPropertyChanged("AllowToggleBrightfield");
            }
        }

        /// <summary>
        /// Read by GetMaxContrastRange on worker threads during a rebuild; while false every shared
        /// range is null.
        /// </summary>
        public bool AllowToggleContrast
        {
            get { return _allowToggleContrast; }
            set
            {
                _allowToggleContrast = value;
                OnPropertyChanged("AllowToggleContrast");
            }
        }

        /// <summary>
        /// Only stored and notified here; ResetViewState turns it off.
        /// </summary>
        public bool IsFullscreenModeActive
        {
            get => _isFullscreenModeActive;
            set
            {
                _isFullscreenModeActive = value;
                OnPropertyChanged("IsFullscreenModeActive");
            }
        }

        public Stretch ImageStretchType
        {
            get => _imageStretchType;
            set
            {
                _imageStretchType = value;
                OnPropertyChanged("ImageStretchType");
            }
        }

        /// <summary>
        /// Sets the stretch and the zoom button states for the level: SMALL fills the lane, DEFAULT
        /// and FULL keep the aspect ratio. Zooming out is allowed only while the next lower level
        /// is not below MinimumZoomLevel; for example with a minimum of DEFAULT, zoom DEFAULT
        /// disables zoom out and FULL enables it.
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
                        this.ImageStretchType = Stretch.Fill;
                        this.CanZoomOut = false;
                        this.CanZoomIn = true;
                        break;
                    case ZoomLevel.DEFAULT:
                        this.ImageStretchType = Stretch.Uniform;
                        this.CanZoomOut = (MinimumZoomLevel <= ZoomLevel.SMALL);
                        this.CanZoomIn = true;
                        break;
                    case ZoomLevel.FULL:
                        this.ImageStretchType = Stretch.Uniform;
                        this.CanZoomOut = CanZoomOut = (MinimumZoomLevel <= ZoomLevel.DEFAULT);
                        this.CanZoomIn = false;
                        break;
                }

                OnPropertyChanged("ZoomMode");
                OnPropertyChanged("ImageStretchType");
                OnPropertyChanged("CanZoomIn");
                OnPropertyChanged("CanZoomOut");
            }
        }

        public bool CanZoomIn
        {
            get => _canZoomIn;
            set
            {
                _canZoomIn = value;
                OnPropertyChanged("CanZoomIn");
            }
        }

        public bool CanAutoPlay
        {
            get => _canAutoPlay;
            set
            {
                _canAutoPlay = value;
                OnPropertyChanged("CanAutoPlay");
            }
        }

        public bool CanZoomOut
        {
            get => _canZoomOut;
            set
            {
                _canZoomOut = value;
                OnPropertyChanged("CanZoomOut");
            }
        }

        public bool ShowScrollMap
        {
            get => _showScrollMap;
            set
            {
                _showScrollMap = value;
                OnPropertyChanged("ShowScrollMap");
            }
        }

        public string CompletedScansLabel
        {
            get => _completedScansLabel;
            set
            {
                _completedScansLabel = value;
                OnPropertyChanged(nameof(CompletedScansLabel));
            }
        }

        /// <summary>
        /// The completed-scans label is read from the string resources on each Loaded event, after
        /// the XAML is initialized.
        /// </summary>
        public ChannelImagesViewer()
        {
            this.InitializeComponent();
            this.Loaded += (s, e) => { this.CompletedScansLabel = BranoTroStrings.CompletedScansLabel; };
        }

        /// <summary>
        /// Rebuilds DisplayChannelImages from the selected set: picks the wanted layers, fuses each
        /// returned image group into one bitmap in parallel, then sorts by channel and recomputes
        /// the shown lanes.
        /// </summary>
        private void UpdateSelectedImageList()
        {
            ConcurrentBag<ExperimentImage> experimentImages = new ConcurrentBag<ExperimentImage>();

            if (SelectedImageSet?.Images != null)
            {
                bool hasBrightfield = SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.Brightfield);
                bool hasGreenfield = SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.GreenFluorescence);
                bool hasRedfield = SelectedImageSet.Images.Any(x => x.CaptureMode.Name == ImagingModeName.RedFluorescence);

                // Brightfield is requested when present and either shown or not toggleable, so a
                // brightfield-only set shows it even when ShowBrightfield is false; green and red
                // need both their Show flag and their mode present. An unwanted layer is passed as
                // null.
                var imageSet = SelectedImageSet.GetSelectedModeImages(SelectedZOffset, ((ShowBrightfield || !AllowToggleBrightfield) && hasBrightfield) ? ImagingModeName.Brightfield : (ImagingModeName?)null, (ShowGreenfield && hasGreenfield) ? ImagingModeName.GreenFluorescence : (ImagingModeName?)null, (ShowRedfield && hasRedfield) ? ImagingModeName.RedFluorescence : (ImagingModeName?)null);

                // Items are built on worker threads into a concurrent bag, whose order is
                // arbitrary; the order is restored by the sort below.
                Parallel.ForEach(imageSet, (images) =>
                {
                    try
                    {
                        ExperimentImage experimentImage = new ExperimentImage();
                        experimentImage.Image = images.ImageMax;
                        // The sample is matched on the channel of ImageMax; it is null when no
                        // sample has that channel or the list is null.
                        experimentImage.SampleData = this._samples?.FirstOrDefault(x => x.Channel == images.ImageMax?.ChannelInfo.Channel);

                        // Shared ranges are looked up only when individual contrast is off;
                        // otherwise null is passed for each layer.
                        Range bfContrast = this.UseIndividualContrast ? null : this.GetMaxContrastRange(images.bfImage, this.SelectedImageSet);
                        Range gfpContrast = this.UseIndividualContrast ? null : this.GetMaxContrastRange(images.gfImage, this.SelectedImageSet);
                        Range redContrast = this.UseIndividualContrast ? null : this.GetMaxContrastRange(images.rfImage, this.SelectedImageSet);

                        var bitmap = LxImage.GetFusedImageBitmap(images.bfImage, bfContrast, images.gfImage, gfpContrast, images.rfImage, redContrast);
                        // A null or zero-width result still adds the item, only without
                        // BitmapImage, so the lane stays but is left out of ImageDataChannels.
                        if (bitmap != null && bitmap.Width > 0)
                        {
                            experimentImage.BitmapImage = Utility.Bitmap2BitmapImage(bitmap);
                        }

                        experimentImages.Add(experimentImage);
                    }
                    catch(Exception ex)
                    {
                        // A failing group is dropped with its message written to the console; the
                        // other groups still complete.
                        Console.WriteLine(ex.Message);
                    }
                });
            }
            else
            {
                // With no set or no image list, every layer toggle is disabled and the displayed
                // list becomes empty.
                AllowToggleBrightfield = false;
                AllowToggleGreenfield = false;
                AllowToggleRedfield = false;
            }

            // Set after every rebuild, so a rebuild also undoes the hiding done by
            // CaptureMode(true).
            ShowScrollMap = true;

            // Items whose Image is null have a null channel and sort first.
            DisplayChannelImages = experimentImages.OrderBy(x => x.Image?.ChannelInfo.Channel).ToList();
            UpdateShowChannels();
        }

        /// <summary>
        /// Returns the shared contrast range stored for this image's channel and mode, or null when
        /// contrast toggling is off, the image or set is missing, the image is not fluorescence,
        /// the set has no range table or no entry matches.
        /// </summary>
        Range GetMaxContrastRange(LxImage image, IImageSet imageSet)
        {
            if (AllowToggleContrast == false)
            {
                return null;
            }

            if (image == null)
            {
                return null;
            }

            // An image with no capture mode is not rejected here; only images explicitly marked as
            // non-fluorescence are.
            if (image.CaptureMode?.IsFluorescence == false)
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

            // The key is channel and mode name joined by a colon, for example "2:GreenFluorescence". It
            // must match the keys of MaxStepChannelRanges.
            string keyName = string.Format("{0}:{1}", image.ChannelInfo?.Channel, image.CaptureMode?.Name);

            if (imageSet.MaxStepChannelRanges.ContainsKey(keyName))
            {
                return imageSet.MaxStepChannelRanges[keyName];
            }

            return null;
        }

        /// <summary>
        /// True if any channel in the set has a non-null range for the given mode. Example: images
        /// on channels 1 and 3 with green fluorescence check "1:GreenFluorescence" and
        /// "3:GreenFluorescence" and stop at the first non-null entry.
        /// </summary>
        bool HasMaxContrastRange(IImageSet imageSet, ImagingModeName imagingModeName)
        {
            if (imageSet == null)
            {
                return false;
            }

            if (imageSet.MaxStepChannelRanges == null)
            {
                return false;
            }

            foreach (var channel in imageSet.Images.Select(x => x.ChannelInfo.Channel).Distinct().ToList())
            {
                string keyName = string.Format("{0}:{1}", channel, imagingModeName);

                if (imageSet.MaxStepChannelRanges.ContainsKey(keyName) && imageSet.MaxStepChannelRanges[keyName] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the control to its initial state when the bound set is cleared.
        /// </summary>
        private void ResetViewState()
        {
            // Clearing the set first saves the outgoing scan type's zoom and scroll and empties
            // the image list; that saved entry is discarded below.
            this.SelectedImageSet = null;

            this.IsFullscreenModeActive = false;

            this.AllowToggleBrightfield = false;
            this.AllowToggleGreenfield = false;
            this.AllowToggleRedfield = false;
            this.AllowToggleContrast = false;

            // Each assignment triggers a rebuild, which stays empty because no set is selected.
            this.ShowBrightfield = true;
            this.ShowRedfield = true;
            this.ShowGreenfield = true;

            this.ZoomMode = ZoomLevel.SMALL;
            this.CanZoomOut = false;
            this.CanZoomIn = true;

            // Set after the zoom, which is already SMALL, so the zoom does not move.
            this.MinimumZoomLevel = ZoomLevel.SMALL;

            this._activeScanType = -1;
            // Forgets all per-scan-type zoom and scroll so the next set starts fresh.
            this._scanViewSettings = new List<ScanTypeViewSettings>();
        }

        /// <summary>
        /// Steps the zoom up one level. With no lanes only the button states are reset; with a
        /// single lane it jumps straight to FULL; FULL itself stays as is.
        /// </summary>
        private void OnZoomInCommand(object sender, RoutedEventArgs e)
        {
            if (ShowChannels.Count == 0)
            {
                this.CanZoomOut = false;
                this.CanZoomIn = true;
                return;
            }

            if (ShowChannels.Count == 1)
            {
                this.ZoomMode = ZoomLevel.FULL;
                return;
            }

            switch (ZoomMode)
            {
                case ZoomLevel.SMALL:
                    this.ZoomMode = ZoomLevel.DEFAULT;
                    break;
                case ZoomLevel.DEFAULT:
                    this.ZoomMode = ZoomLevel.FULL;
                    break;
            }
        }

        /// <summary>
        /// Steps the zoom down one level. With no lanes only the button states are reset; with a
        /// single lane it jumps straight to SMALL; SMALL itself stays as is.
        /// </summary>
        private void OnZoomOutCommand(object sender, RoutedEventArgs e)
        {
            if (ShowChannels.Count == 0)
            {
                this.CanZoomOut = false;
                this.CanZoomIn = true;
                return;
            }

            if (ShowChannels.Count == 1)
            {
                this.ZoomMode = ZoomLevel.SMALL;
                return;
            }

            switch (ZoomMode)
            {
                case ZoomLevel.DEFAULT:
                    this.ZoomMode = ZoomLevel.SMALL;
                    break;
                case ZoomLevel.FULL:
                    this.ZoomMode = ZoomLevel.DEFAULT;
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised synchronously on the calling thread, with no check that the value actually
        /// changed.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Forwards the expand click to ClickExpandWindow subscribers, with this viewer as sender.
        /// </summary>
        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            if (ClickExpandWindow != null)
            {
                this.ClickExpandWindow(this, e);
            }
        }

        private void AutoPlayStartButton_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// true hides the toolbar and scroll map, false restores width 50 and the scroll map.
        /// </summary>
        public void CaptureMode(bool set)
        {
            if (set == true)
            {
                //hide the toolbar and the scroll map while capturing
                this.ToolbarWidth = 0;
                this.ShowScrollMap = false;
            }
            else
            {
                //default settings
                this.ToolbarWidth = 50;
                this.ShowScrollMap = true;
            }

        }

        /// <summary>
        /// The export handlers run synchronously between hiding and restoring the toolbar and
        /// scroll map, so they see the viewer without them; with no subscriber nothing changes.
        /// </summary>
        private void GeneratePDFButton_Click(object sender, RoutedEventArgs e)
        {
            if (ClickExport != null)
            {
                this.CaptureMode(true);
                this.ClickExport(this, e);
                this.CaptureMode(false);
            }
        }

        /// <summary>
        /// Unlike the PDF export, the movie export leaves the toolbar and scroll map as they are.
        /// </summary>
        private void GenerateMovieButton_Click(object sender, RoutedEventArgs e)
        {
            if (ClickMovieExport != null)
            {
                this.ClickMovieExport(this, e);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree returning the first ScrollViewer with the given
        /// name, or null if none exists yet.
        /// </summary>
        private ScrollViewer GetChildScrollViewer(DependencyObject el, string name)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(el); i++)
            {
                var child = VisualTreeHelper.GetChild(el, i);
                var result = child as ScrollViewer;
                if (result != null
                    && result.Name == name)
                    return result;
                result = GetChildScrollViewer(child, name);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Left and Right scroll the image area sideways; Up and Down move the list selection one
        /// item, clamped at both ends.
        /// </summary>
        private void ChannelImagesListView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Every key is marked handled, including keys not acted on here, so none reaches the
            // ListView's default handling.
            e.Handled = true;
            if (e.Key == System.Windows.Input.Key.Left)
            {
                ScrollViewer scrollViewer = GetChildScrollViewer(sender as ListView, "ImagesScrollViewer");
                if (scrollViewer == null)
                {
                    return;
                }
                // Steps are 5% of the visible width; for example an 800-pixel-wide viewer moves 40
                // pixels per key press.
                double d = scrollViewer.ActualWidth * .05;
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - d);
            }
            if (e.Key == System.Windows.Input.Key.Right)
            {
                ScrollViewer scrollViewer = GetChildScrollViewer(sender as ListView, "ImagesScrollViewer");
                if (scrollViewer == null)
                {
                    return;
                }
                double d = scrollViewer.ActualWidth * .05;
                scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + d);
            }

            if (e.Key == System.Windows.Input.Key.Up)
            {
                ListView listView = sender as ListView;
                if (listView == null || listView.Items.Count == 0)
                {
                    return;
                }
                // With no selection SelectedIndex is -1, so Up selects the first item rather than
                // failing.
                if (listView.SelectedIndex - 1 < 0)
                {
                    object item = listView.Items[0];
                    listView.SelectedItem = item;
                    listView.ScrollIntoView(item);
                    return;
                }
                object item2 = listView.Items[listView.SelectedIndex - 1];
                listView.SelectedItem = item2;
                listView.ScrollIntoView(item2);
            }

            if (e.Key == System.Windows.Input.Key.Down)
            {
                ListView listView = sender as ListView;
                if (listView == null || listView.Items.Count == 0)
                {
                    return;
                }
                // With no selection Down gives index 0, the first item; at the last item it stays
                // on the last.
                if (listView.SelectedIndex + 1 >= listView.Items.Count)
                {
                    object item = listView.Items[listView.Items.Count - 1];
                    listView.SelectedItem = item;
                    listView.ScrollIntoView(item);
                    return;
                }
                object item2 = listView.Items[listView.SelectedIndex + 1];
                listView.SelectedItem = item2;
                listView.ScrollIntoView(item2);
            }
        }
    }

}
