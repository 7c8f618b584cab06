/*
 * Runs the magnetic core calibration screen: user commands send CommandMessage requests to the
 * instrument through _centralController, and the answers come back as event-aggregator events that
 * are subscribed in the constructor and unsubscribed in Destroy. The shared state is
 * SessionInsData.InstrumentConfiguration.MgCore, whose DetectedFiducials and
 * DetectedMagnetNotchPairs lists decide which commands may run and feed UpdateDataTable. Most
 * return handlers queue their work on the application dispatcher, move the image overlay marker,
 * ask for a username, write the changed config back with WriteSysConfig and record a result
 * through SolmetoCalResults. The expected order is: OnInitSystem, then OnSystemInitReturn enables
 * the commands; clamp the core; detect fiducials; detect magnets; enter a cartridge barcode; then
 * OnCalcCommand or OnGoCommand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reflection;

using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

using BranoTro.DataModel.Event;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using BranoTro.Common.UI;
using BranoTro.Common.Extensions;
using SolmetoCal.DataModel;
using SolmetoCal.DataModel.Results;
using SolmetoCal.UI.Extensions;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    /// <summary>
    /// CalibrateMagnetOffsetOnly switches this class between the regular core view and the magnet
    /// offset test view. OnInitSystem checks it against the installed core type, and the drive and
    /// align methods use it to relax their notch checks.
    /// </summary>
    public class CoreCalibrationViewModel : BaseCalibrationViewModel
    {
        /// <summary>
        /// Used for the yes/no confirmations in OnClearCommand and OnGoCommand.
        /// </summary>
        private readonly IDialogService _dialogService;

        /// <summary>
        /// The constructor gives each of these commands ObservesCanExecute on IsSystemInitOK, so
        /// they stay disabled until OnSystemInitReturn reports a successful init for MagneticCore.
        /// </summary>
        public DelegateCommand DriveFCommand { get; set; }
        public DelegateCommand DriveMCommand { get; set; }
        public DelegateCommand AutoMCommand { get; set; }
        public DelegateCommand AlignMCommand { get; set; }
        public DelegateCommand ClearCommand { get; set; }

        public DelegateCommand CalcCommand { get; set; }
        public DelegateCommand GoCommand { get; set; }

        /// <summary>
        /// These two commands observe their own composite flags (IsClampButtonOK and
        /// IsHomingButtonOK) rather than IsSystemInitOK directly. Each flag is ANDed with
        /// IsSystemInitOK in its getter and is also cleared while an action is in progress.
        /// </summary>
        public DelegateCommand ClampCoreActionCommand { get; set; }
        public DelegateCommand HomeXYZCommand { get; set; }

        /// <summary>
        /// The four MarkerDrawingActual values place the overlay marker in image pixels, as a
        /// top-left corner plus a size. DriveToFiducial, OnDetectedFiducialReturn,
        /// MagnetOffsetMarker and OnAutoMagentReturn all derive the corner by subtracting half the
        /// size from a centre, or from a detected edge.
        /// </summary>
        private double _markerDrawingActualX;
        public double MarkerDrawingActualX
        {
            get => _markerDrawingActualX;
            set => SetProperty(ref _markerDrawingActualX, value);
        }
        private double _markerDrawingActualY;
        public double MarkerDrawingActualY
        {
            get => _markerDrawingActualY;
            set => SetProperty(ref _markerDrawingActualY, value);
        }
        private double _markerDrawingActualWidth;
        public double MarkerDrawingActualWidth
        {
            get => _markerDrawingActualWidth;
            set => SetProperty(ref _markerDrawingActualWidth, value);
        }
        private double _markerDrawingActualHeight;
        public double MarkerDrawingActualHeight
        {
            get => _markerDrawingActualHeight;
            set => SetProperty(ref _markerDrawingActualHeight, value);
        }

        /// <summary>
        /// UpdateDataTable clears this table and rebuilds it on every call. The binding keeps the
        /// same collection instance, and only its rows are replaced.
        /// </summary>
        private ObservableCollection<ParameterModel> _datatable = new ObservableCollection<ParameterModel>();
        public ObservableCollection<ParameterModel> Datatable
        {
            get => _datatable;
            set => SetProperty(ref _datatable, value);
        }

        private double _centerX;
        public double CenterX
        {
            get => _centerX;
            set => SetProperty(ref _centerX, value);
        }
        private double _centerY;
        public double CenterY
        {
            get => _centerY;
            set => SetProperty(ref _centerY, value);
        }
        /// <summary>
        /// ActualCenterX and ActualCenterY hold the pixel centre of the current fiducial or notch.
        /// They are set next to the marker values so that an overlay can use either the centre or
        /// the corner.
        /// </summary>
        private double _actualCenterX;
        public double ActualCenterX
        {
            get => _actualCenterX;
            set => SetProperty(ref _actualCenterX, value);
        }
        private double _actualCenterY;
        public double ActualCenterY
        {
            get => _actualCenterY;
            set => SetProperty(ref _actualCenterY, value);
        }

        /// <summary>
        /// MagnetGapRangeStart and MagnetGapRangeEnd come from the page parameters
        /// TopBottomMagnetGapRangeStart and TopBottomMagnetGapRangeEnd. GapRangePositions divides
        /// them by the periscope pixel resolution to get pixel limits.
        /// </summary>
        private double _magnetGapRangeStart;
        public double MagnetGapRangeStart
        {
            get => _magnetGapRangeStart;
            set => SetProperty(ref _magnetGapRangeStart, value);
        }
        private double _magnetGapRangeEnd;
        public double MagnetGapRangeEnd
        {
            get => _magnetGapRangeEnd;
            set => SetProperty(ref _magnetGapRangeEnd, value);
        }
        /// <summary>
        /// Fixed gap value, in the same units as the gap range. GapRangePositions subtracts it from
        /// MagnetGapRangeEnd to place MagnetOptimalPos.
        /// </summary>
        private double _magnetGapOptimal = 3.5;

        /// <summary>
        /// This is false unless the optional SaveFocusStackImages page parameter says otherwise.
        /// OnAutoMCommand sends it as a string parameter with AutoCoreMagnetDetection.
        /// </summary>
        private bool _saveFocusStackImages;

        /// <summary>
        /// CartridgeBarcodeState sets this each time Barcode changes. OnCalcCommand and OnGoCommand
        /// refuse to run while it is null, because both feed it to CalculateCartridgeScanLines.
        /// </summary>
        private CartridgeConfig _cartridgeConfig;

        private string _barcode;
        public string Barcode
        {
            get { return _barcode; }
            // CartridgeBarcodeState runs after SetProperty even when the value has not changed, so
            // assigning the same barcode again still re-evaluates _cartridgeConfig and
            // BarcodeState.
            set
            {
                SetProperty(ref _barcode, value);
                CartridgeBarcodeState();
            }
        }

        /// <summary>
        /// OnGoCommand accepts only values 1 to 4 and reads scanLines[TestChannel - 1], so channel
        /// 1 maps to the first scan line.
        /// </summary>
        public int TestChannel { get; set; } = 1;
        /// <summary>
        /// Either a fraction from 0 to 1 along the chosen channel's scan line, or one of -1, -2 and
        /// -3, which select the three fixed positions in OnGoCommand.
        /// </summary>
        public double TestPosition { get; set; } = 0;
        
        /// <summary>
        /// Holds the matched cartridge name, "Unknown" for an unmatched or unsupported barcode, or
        /// null for an empty barcode or an inexact match.
        /// </summary>
        private string _barcodeState = "";
        public string BarcodeState
        {
            get => _barcodeState;
            set => SetProperty(ref _barcodeState, value);
        }
        /// <summary>
        /// A non-empty title marks an automatic detection as running. OnAutoCommand and
        /// OnAutoMCommand set it, the list and magnet return handlers clear it, and CanClose
        /// refuses to close the view while it is set.
        /// </summary>
        private string _autoProgressTitle = "";
        public string AutoProgressTitle
        {
            get => _autoProgressTitle;
            set => SetProperty(ref _autoProgressTitle, value);
        }
        private string _autoProgress = "";
        public string AutoProgress
        {
            get => _autoProgress;
            set => SetProperty(ref _autoProgress, value);
        }
        /// <summary>
        /// The label moves through "Clamping" or "Unclamping" while a request is pending, then
        /// settles on "Clamp" or "Unclamp" in the clamp return handlers.
        /// </summary>
        private string _clampActionLabel = "Clamp";
        public string ClampActionLabel
        {
            get => _clampActionLabel;
            set => SetProperty(ref _clampActionLabel, value);
        }
        private string _HomingXYZLabel = "Home XYZ";
        public string HomingXYZLabel
        {
            get => _HomingXYZLabel;
            set => SetProperty(ref _HomingXYZLabel, value);
        }

        /// <summary>
        /// Backing flag that the clamp return handlers and OnIsClampedReturn set from the
        /// instrument's replies.
        /// </summary>
        private bool _isClamped = false;
        public bool IsClamped
        {
            get
            {
                if (_isClamped) return true;
                // A magnet offset test core type reports clamped whatever the flag holds, so every
                // "Please clamp the core." check passes for that core type.
                if (_sessionInsData?.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.IsMagnetOffsetTestCoreType() == true)
                    return true;
                else
                    return false;
            }
            // The setter raises no change notification. Callers update ClampActionLabel themselves
            // so the view reflects the new state.
            set => _isClamped = value;
        }
        /// <summary>
        /// OnClampCoreActionCommand clears the flag before it sends a request. The open, close and
        /// is-clamped return handlers set it again, and the getter keeps the button disabled until
        /// the system is initialised.
        /// </summary>
        private bool _clampButtonOK = false;
        public bool IsClampButtonOK
        {
            get => _clampButtonOK && IsSystemInitOK;
            set => SetProperty(ref _clampButtonOK, value);
        }

        /// <summary>
        /// True once fiducials have been stored in MgCore and the system is initialised.
        /// OnClearCommand and OnDetectedFiducialListReturn change this value by resetting or
        /// setting DetectedFiducials.
        /// </summary>
        public bool IsCheckFidButtonOK
        {
            get => SessionInsData.InstrumentConfiguration.MgCore.DetectedFiducials != null && IsSystemInitOK;
        }
        /// <summary>
        /// The flag is cleared when homing starts in OnHomeXYZCommand. OnSystemInitReturn and
        /// OnXYZHomeAllReturn set it again.
        /// </summary>
        private bool _homingButtonOK = false;
        public bool IsHomingButtonOK
        {
            get => _homingButtonOK && IsSystemInitOK;
            set
            {
                SetProperty(ref _homingButtonOK, value);
                RaisePropertyChanged("IsHomingButtonOK");
            }
        }

        /// <summary>
        /// Pair IDs for the magnet dropdowns. GetDetectedNotchPairs and GetNotchPairs only add IDs
        /// that are not already present, and nothing in this class removes them.
        /// </summary>
        private ObservableCollection<int> _detectedNotchPairs = new ObservableCollection<int>();
        public ObservableCollection<int> DetectedNotchPairs
        {
            get => _detectedNotchPairs;
            set => SetProperty(ref _detectedNotchPairs, value);
        }
        /// <summary>
        /// Zero means no selection. OnAlignMCommand returns without a message when the value is
        /// still zero.
        /// </summary>
        private int _selectedMagnetNotchPair = 0;
        public int SelectedMagnetNotchPair
        {
            get => _selectedMagnetNotchPair;
            set => SetProperty(ref _selectedMagnetNotchPair, value);
        }

        /// <summary>
        /// Fiducial indexes for the drive dropdown, filled by GetDetectedFiducials from
        /// DetectedFiducial.Index cast to int.
        /// </summary>
        private ObservableCollection<int> _detectedFiducialIndexes = new ObservableCollection<int>();
        public ObservableCollection<int> DetectedFiducialIndexes
        {
            get => _detectedFiducialIndexes;
            set => SetProperty(ref _detectedFiducialIndexes, value);
        }
        /// <summary>
        /// Zero means no selection. OnDriveFCommand casts any other value to
        /// Fiducial.FiducialIndex.
        /// </summary>
        private int _selectedDriveFiducial = 0;
        public int SelectedDriveFiducial
        {
            get => _selectedDriveFiducial;
            set => SetProperty(ref _selectedDriveFiducial, value);
        }
        /// <summary>
        /// Zero means no selection. OnDriveMCommand sends any other value as the CoreNotchPairID
        /// parameter.
        /// </summary>
        private int _selectedDriveMagnetNotchPair = 0;
        public int SelectedDriveMagnetNotchPair
        {
            get => _selectedDriveMagnetNotchPair;
            set => SetProperty(ref _selectedDriveMagnetNotchPair, value);
        }

        private double _magnetUpperLimit;
        /// <summary>
        /// This is the MarkerDrawingActualY limits from the top of the image
        /// for the user to align the magnet, in pixel unit
        /// </summary>
        public double MagnetUpperLimit
        {
            get { return _magnetUpperLimit; }
            set => SetProperty(ref _magnetUpperLimit, value);
        }
        private double _magnetLowerLimit;
        /// <summary>
        /// This is the MarkerDrawingActualY limits from the bottom of the image
        /// for the user to align the magnet, in pixel unit
        /// </summary>
        public double MagnetLowerLimit
        {
            get { return _magnetLowerLimit; }
            set => SetProperty(ref _magnetLowerLimit, value);
        }
        /// <summary>
        /// Pixel distance from MagnetGapRangeEnd to the optimal gap, computed in GapRangePositions
        /// and then subtracted from the reference row to give MagnetUpperLimit.
        /// </summary>
        private double _magnetOptimalPos;
        public double MagnetOptimalPos
        {
            get { return _magnetOptimalPos; }
            set => SetProperty(ref _magnetOptimalPos, value);
        }

        /// <summary>
        /// The value is an overlay name used in this class: "EllipseOverlay" for fiducials,
        /// "RectangleOverlay" for a single notch, "MagnetAlignmentOverlay" for gap alignment, or
        /// null for no overlay.
        /// </summary>
        private string _currentOverlay;
        public string CurrentOverlay
        {
            get => _currentOverlay;
            set
            {
                if (_currentOverlay != value) // <-- avoid unnecessary updates
                {
                    SetProperty(ref _currentOverlay, value);
                }
            }
        }

        /// <summary>
        /// This must be set before OnInitSystem. Init rejects a core type that does not match this
        /// view's mode.
        /// </summary>
        public bool CalibrateMagnetOffsetOnly { get; set; }

        /// <summary>
        /// Creates the commands, the default light and the event subscriptions. Every subscription
        /// here must have a matching Unsubscribe in Destroy, or handlers keep firing after the view
        /// is gone.
        /// </summary>
        public CoreCalibrationViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Core Calibration";
            LCLog.Debug("CoreCalibrationViewModel created");

            _regionManager = regionManager;
            // Default light for the parameterless OnLiveImage and for OnAutoFocus. The magnet
            // notch and Go paths pass their own light sources instead.
            _light = new Light() { Name = "Blue", Index = 1, Wavelength = 479 };

            DriveFCommand = new DelegateCommand(
                OnDriveFCommand).ObservesCanExecute(() => IsSystemInitOK);
            AutoMCommand = new DelegateCommand(
                OnAutoMCommand).ObservesCanExecute(() => IsSystemInitOK);
            DriveMCommand = new DelegateCommand(
                OnDriveMCommand).ObservesCanExecute(() => IsSystemInitOK);
            AlignMCommand = new DelegateCommand(
                OnAlignMCommand).ObservesCanExecute(() => IsSystemInitOK);
            ClearCommand = new DelegateCommand(
                OnClearCommand).ObservesCanExecute(() => IsSystemInitOK);


            CalcCommand = new DelegateCommand(
                OnCalcCommand).ObservesCanExecute(() => IsSystemInitOK);
            GoCommand = new DelegateCommand(
                OnGoCommand).ObservesCanExecute(() => IsSystemInitOK);
            ClampCoreActionCommand = new DelegateCommand(
                OnClampCoreActionCommand).ObservesCanExecute(() => IsClampButtonOK);
            HomeXYZCommand = new DelegateCommand(
                OnHomeXYZCommand).ObservesCanExecute(() => IsHomingButtonOK);

            // Instrument replies reach this class only through these events. Most handlers queue
            // their UI work on the dispatcher rather than running it directly.
            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Subscribe(OnInstrumentConfigurationChanged);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Subscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Subscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Subscribe(OnDetectedFiducialReturn);
            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Subscribe(OnDetectedFiducialListReturn);
            EventAggregator.GetEvent<CalibrationMagnetReturnEvent>().Subscribe(OnAutoMagentReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Subscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Subscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Subscribe(OnIsClampedReturn);
            EventAggregator.GetEvent<XYZStageHomeAllReturnEvent>().Subscribe(OnXYZHomeAllReturn);
            EventAggregator.GetEvent<ViewMagnetReturnEvent>().Subscribe(OnViewMagentReturn);
        }

        /// <summary>
        /// Calls base.Destroy first, then removes the same twelve handlers that the constructor
        /// subscribed.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            EventAggregator.GetEvent<InstrumentConfigurationReturnEvent>().Unsubscribe(OnInstrumentConfigurationChanged);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
            EventAggregator.GetEvent<CalSystemInitReturnEvent>().Unsubscribe(OnSystemInitReturn);
            EventAggregator.GetEvent<AutoFocusReturnEvent>().Unsubscribe(OnAutoFocusReturn);
            EventAggregator.GetEvent<DetectedFiducialReturnEvent>().Unsubscribe(OnDetectedFiducialReturn);
            EventAggregator.GetEvent<DetectedFiducialListReturnEvent>().Unsubscribe(OnDetectedFiducialListReturn);
            EventAggregator.GetEvent<CalibrationMagnetReturnEvent>().Unsubscribe(OnAutoMagentReturn);
            EventAggregator.GetEvent<ClampOpenClampReturnEvent>().Unsubscribe(OnOpenClampReturn);
            EventAggregator.GetEvent<ClampCloseClampReturnEvent>().Unsubscribe(OnCloseClampReturn);
            EventAggregator.GetEvent<IsClampedReturnEvent>().Unsubscribe(OnIsClampedReturn);
            EventAggregator.GetEvent<XYZStageHomeAllReturnEvent>().Unsubscribe(OnXYZHomeAllReturn);
            EventAggregator.GetEvent<ViewMagnetReturnEvent>().Unsubscribe(OnViewMagentReturn);
        }

        /// <summary>
        /// Rebuilds the table from config. The rows are a fiducial summary, one row per design
        /// fiducial, a magnet header with one row per detected notch pair, and the calibration
        /// time. Each CoreCalibration results object is built and evaluated only to get a status
        /// text. When the system is not initialised or no core is installed, the table stays empty
        /// because it is cleared first.
        /// </summary>
        protected override void UpdateDataTable(SystemConfig config)
        {
            Datatable.Clear();

            // don't update when nothing is connected
            if (!IsSystemInitOK || config.MgCore.InstalledCoreConfig == null)
                return;

            // shown in order of fiducial index from 1 to 3
            if (config.MgCore.DetectedFiducials != null)
            {
                // Adds each detected fiducial index to the drive dropdown before the rows are
                // built.
                GetDetectedFiducials(config);

                double dError = 0, dTilt = 0, dZErr = 0;
                // Passes null for the fiducial list; OnDetectedFiducialListReturn passes the newly
                // detected list instead. Only the error, tilt and Z deviation out values are used
                // here.
                config.CalculateCoreTransformationInInstrumentCoordinate(null, out dError, out dTilt, out dZErr);

                List<DetectedFiducial> df = config.MgCore.DetectedFiducials;
                // Indexes 0, 1 and 2 are read directly, so this block expects at least three
                // detected fiducials. The points are taken in the X-Z plane so that AngleBetween
                // measures the corner angle at the second fiducial.
                Point2D p1 = new Point2D(df[0].DetectedPosition.XYZ.X, df[0].DetectedPosition.XYZ.Z);
                Point2D p2 = new Point2D(df[1].DetectedPosition.XYZ.X, df[1].DetectedPosition.XYZ.Z);
                Point2D p3 = new Point2D(df[2].DetectedPosition.XYZ.X, df[2].DetectedPosition.XYZ.Z);
                double angle = AngleBetween(p1, p2, p3);

                // save core fiducial results to database
                string status = new CoreCalibrationFiducialsResults(
                    SessionInsData.InstrumentProductInfo.InstrumentSN,
                    SessionInsData.InstrumentProductInfo.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                    null, null, 
                    new CoreCalibrationFiducialsResultsData(config.MgCore.DetectedFiducials, angle, dError, dTilt, dZErr)).Evaluate().GetEnumDesc();

                // The summary row carries the evaluated status. The values are formatted with the
                // current culture, unlike the per-fiducial rows below, which use InvariantCulture.
                Datatable.Add(new ParameterModel("Fiducials", "TextBox",
                    "XformErr=" + dError.ToString("0.000") + "  Tilt=" + dTilt.ToString("0.000") + "  Z-Dev=" + dZErr.ToString("0.000") + "\n" +
                    "X-Orth=" + angle.ToString("0.000"), "Fiducials", true, status));

                // Iterates the design fiducials ordered by Index, so the rows follow index order
                // whatever the order of detection. A design fiducial with no detected match shows
                // "To be detected".
                foreach (var fid in config.MgCore.InstalledCoreConfig.AlignmentFiducials.OrderBy(n => n.Index))
                {
                    string val = "To be detected";

                    var dfid = config.MgCore.DetectedFiducials?.Find(x => x.Index == fid.Index);
                    if (dfid != null)
                    {
                        var p = dfid.DetectedPosition.XYZ;
                        var z = dfid.DetectedPosition.Focus;
                        var i = dfid.DetectedImagingOffset;
                        // The row shows stage X, Y, Z and focus to three decimals, then the
                        // imaging offset rounded to whole pixels. For example: "(1.000, 2.000,
                        // 3.000, 0.500) : (640, 480)".
                        val = "(" + p.X.ToString("0.000", CultureInfo.InvariantCulture) + ", "
                                + p.Y.ToString("0.000", CultureInfo.InvariantCulture) + ", "
                                + p.Z.ToString("0.000", CultureInfo.InvariantCulture) + ", "
                                + z.ToString("0.000", CultureInfo.InvariantCulture) + ") : ("
                                + i.X.ToString("0", CultureInfo.InvariantCulture) + ", "
                                + i.Y.ToString("0", CultureInfo.InvariantCulture) + ")";
                    }

                    Datatable.Add(new ParameterModel(fid.Index.ToString(), "TextBox", val, fid.Index.ToString()));
                }
            }

            // When notch pairs have been detected, this fills the dropdown from them. Otherwise,
            // in the magnet offset only view with fiducials detected, the following branch fills
            // it from the design notch pairs, so DriveM and AlignM can be used before any magnet
            // detection.
            if (config.MgCore.DetectedMagnetNotchPairs != null)
            {
                // shown in order of magnet notch index
                GetDetectedNotchPairs(config);
                // Header row with an empty value, placed ahead of the per-notch rows.
                Datatable.Add(new ParameterModel("Core Magnets", "TextBox", "", "Magnets"));

                // save core magnet results to database
                Dictionary<string, EvalResult> res = new CoreCalibrationResults(
                        SessionInsData.InstrumentProductInfo.InstrumentSN,
                        SessionInsData.InstrumentProductInfo.InstrumentName,
                        SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                        SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        null, null, 
                        new CoreCalibrationResultsData(
                            config.PeriscopeReticleConfig.PixelResolution, 
                            config.MgCore.CalibrationTime,
                            config.MgCore.DetectedFiducials, 
                            config.MgCore.DetectedMagnetNotchPairs)).EvaluateAll();
                // i counts rows from 1 in list order, not by PairID. Each row looks up the result
                // key "Notch" plus i and shows an empty status when EvaluateAll returned no such
                // key.
                int i = 1;
                foreach (var magnet in config.MgCore.DetectedMagnetNotchPairs)
                {
                    var periConfig = config.PeriscopeReticleConfig;
                    // The offset is the lower notch pixel height times the pixel resolution, minus
                    // the bottom imaging offset. Example: bottom Y 420, top Y 400 and resolution
                    // 0.005 give 0.1, and an offset of 0.02 leaves "0.080".
                    var offsetString = ((magnet.DetectedLowerNotchBottomInY - magnet.DetectedLowerNotchTopInY) * periConfig.PixelResolution - magnet.DetectedLowerNotchBottomImagingPositionOffset).ToString("0.000");
                    var desc = "Gap: " + magnet.DetectedUpperTopAndLowerBottomSpacing.ToString("0.00") + "  Offset: " + offsetString + "  UF: " + magnet.DetectedUpperNotchTopInF.ToString("0.000") + "  LF: " + magnet.DetectedLowerNotchBottomInF.ToString("0.000");
                    var desc2 = "Notch #" + i;

                    Datatable.Add(new ParameterModel(desc2, "TextBox", desc, desc2, true,
                        res.ContainsKey($"Notch{i}") ? res[$"Notch{i}"].GetEnumDesc() : ""));
                    // The first notch's detected exposure replaces the exposure that
                    // UpdateParameters set, so the live image starts at an exposure that has
                    // worked for notches.
                    if (i == 1) ExpValue = magnet.DetectedExposureTime;

                    i++;
                }
            }
            else if (CalibrateMagnetOffsetOnly && config.MgCore.DetectedFiducials != null)
            {
                // get design notch pair IDs from installed core configuration
                GetNotchPairs(config);
            }

            // Added last, and only when a calibration time is stored. OnClearCommand and a new
            // fiducial save both null the time, which removes this row.
            if (config.MgCore.CalibrationTime != null)
            {
                var calTime = config.MgCore.CalibrationTime.Value;
                // Formats the time with the application's date format, then appends the ToLocation
                // result in parentheses.
                string timeString = calTime.ToString(Constants.SolmetoCalDateTimeFormat)
                    + " (" + calTime.ToLocation() + ")";
                Datatable.Add(new ParameterModel("Calibration Time", "TextBox", timeString, "Cal Time"));
            }
        }

        /// <summary>
        /// The view can always close before init. After init, it blocks closing only while
        /// AutoProgressTitle shows that an automatic detection is running.
        /// </summary>
        public override bool CanClose()
        {
            if (!IsSystemInitOK)
                return true;

            if (!string.IsNullOrEmpty(AutoProgressTitle))
            {
                ToastNotifications.ShowWarningToast("Calibration is in progress.  Please wait for completion before closing.", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the "CoreCalibration" page parameters and applies the exposure, focus and magnet
        /// gap settings. Double.Parse with InvariantCulture expects a dot as the decimal separator.
        /// A missing key or bad number throws inside the try, so values assigned before that point
        /// stay applied and the rest keep their previous values.
        /// </summary>
        private void UpdateParameters()
        {
            // Read the preference settings
            try
            {
                var pageParams = _calibrationManager.LoadPageParameters("CoreCalibration");
                // When no page parameters are found, nothing is changed and the current exposure,
                // focus and gap values stay.
                if (pageParams.Any())
                {
                    MinExpValue = Double.Parse(pageParams["exposureMin"], CultureInfo.InvariantCulture);
                    MaxExpValue = Double.Parse(pageParams["exposureMax"], CultureInfo.InvariantCulture);
                    _defaultExpValue = Double.Parse(pageParams["defaultExposure"], CultureInfo.InvariantCulture);
                    ExpValue = _defaultExpValue;

                    // from instrument configuration
                    SystemConfig config = SessionInsData.InstrumentConfiguration;
                    // The focus limits come from the instrument configuration, not the page file.
                    // The defaultFocus value is stored but not assigned to FocusValue here.
                    MinFocusValue = config.Focus.LowerLimit;
                    MaxFocusValue = config.Focus.UpperLimit;
                    _defaultFocusValue = Double.Parse(pageParams["defaultFocus"], CultureInfo.InvariantCulture);

                    MagnetGapRangeStart = Double.Parse(pageParams["TopBottomMagnetGapRangeStart"], CultureInfo.InvariantCulture);
                    MagnetGapRangeEnd = Double.Parse(pageParams["TopBottomMagnetGapRangeEnd"], CultureInfo.InvariantCulture);

                    _saveFocusStackImages = false;
                    // Optional key that falls back to false. Boolean.Parse accepts "True" or
                    // "false" in any letter case and throws on anything else, which the catch
                    // below logs.
                    if (pageParams.ContainsKey("SaveFocusStackImages"))
                    {
                        _saveFocusStackImages = Boolean.Parse(pageParams["SaveFocusStackImages"]);
                    }
                }
            }
            catch (Exception ex)
            {
                LCLog.Error($"UpdateParameters : error occured while reading configure file: {ex}");
            }
        }

        /// <summary>
        /// Shown in order of Magnet notch index
        /// </summary>
        /// <param name="config"></param>
        private void GetDetectedNotchPairs(SystemConfig config)
        {
            foreach (var notchPair in config.MgCore.DetectedMagnetNotchPairs)
            {
                int index = notchPair.PairID;
                if (!DetectedNotchPairs.Contains(index))
                    DetectedNotchPairs.Add(index);
            }
        }
        /// <summary>
        /// Fills the notch dropdown from the installed core's design notch pairs instead of
        /// detected ones. UpdateDataTable uses this only in the magnet offset only view.
        /// </summary>
        private void GetNotchPairs(SystemConfig config)
        {
            foreach (var notchPair in config.MgCore.InstalledCoreConfig.MagnetNotchPairs)
            {
                int index = notchPair.PairID;
                if (!DetectedNotchPairs.Contains(index))
                    DetectedNotchPairs.Add(index);
            }
        }

        /// <summary>
        /// Adds each detected fiducial index once, so repeated table refreshes do not duplicate
        /// entries.
        /// </summary>
        private void GetDetectedFiducials(SystemConfig config)
        {
            foreach (var fid in config.MgCore.DetectedFiducials)
            {
                int index = (int)fid.Index;
                if (!DetectedFiducialIndexes.Contains(index))
                    DetectedFiducialIndexes.Add(index);
            }
        }

        /// <summary>
        /// Checks, in order: instrument connected, optical calibration complete, core can be
        /// calibrated, and core type matches this view's mode. The first failing check shows a
        /// toast and returns without sending init, so IsSystemInitOK keeps its previous value. On
        /// success, the reply arrives later through CalSystemInitReturnEvent in OnSystemInitReturn.
        /// </summary>
        protected override void OnInitSystem()
        {
            try
            {
                if (SessionInsData == null || SessionInsData.IsConnected == false)
                {
                    ToastNotifications.ShowWarningToast("Please Connect instrument first.", true);
                    return;
                }

                // check if is system calibrated
                var systemConfig = SessionInsData.InstrumentConfiguration;
                // Compared with != true, so a null IsSystemCalibrated counts as not calibrated.
                if (systemConfig.IsSystemCalibrated != true) // not calibrated
                {
                    ToastNotifications.ShowWarningToast("Optical calibration is not completed yet.", true);
                    return;
                }
                // check core is installed and can be calibrated.
                if (systemConfig.MgCore?.InstalledCoreConfig?.CanBeCalibrated != true)
                {
                    // Reached also when MgCore or InstalledCoreConfig is null, because
                    // CanBeCalibrated != true covers null.
                    ToastNotifications.ShowWarningToast("The installed core type " + systemConfig.MgCore?.InstalledCoreConfig.CoreType + " can't be calibrated.", true);
                    return;
                }
                // check if this view has been used for the calibration of installed core type
                // ie, Magnet offset test view can't use regular core type 
                // Regular core type can't user Magnet offset or 2-magnet core view
                if (CalibrateMagnetOffsetOnly && systemConfig.MgCore?.InstalledCoreConfig?.IsMagnetOffsetTestCoreType() == false)
                {
                    // Together, this check and the one below make the two view modes exclusive:
                    // the offset-only view needs a magnet offset test core, and the regular view
                    // rejects one.
                    ToastNotifications.ShowWarningToast(Title + " only support Magnet Offset Test core type.", true);
                    return;
                }
                if (!CalibrateMagnetOffsetOnly && systemConfig.MgCore?.InstalledCoreConfig?.IsMagnetOffsetTestCoreType() == true)
                {
                    ToastNotifications.ShowWarningToast(Title + " only support regular core type.", true);
                    return;
                }

                LCLog.Debug("OnInitSystem");
                SessionInsData.CalibrationText += "Init System.\n";

                // Set before the request, because OnDetectedFiducialReturn and
                // OnDetectedFiducialListReturn compare incoming types against CalibrateType.
                CalibrateType = CalibrateType.MagneticCore;
                // Clearing the overlay right after the request means no marker from an earlier run
                // is shown over the new session's images.
                _calibrationManager.OnInitCalSystem(CalibrateType);
                // always turn off the overlay at beginning
                CurrentOverlay = null;
            }
            catch (Exception ex)
            {
                LCLog.Error("OnInit CoreCalibration error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Ignores replies for other calibration types. On any MagneticCore reply, it copies bOK
        /// into the init, focus slider and homing flags. The follow-up setup runs only on success.
        /// </summary>
        protected void OnSystemInitReturn(
            (bool bOK, CalibrateType calType, ScanPoint4D devicePosition) data)
        {
            // Other calibration views receive the same event, so this filter keeps their init
            // replies from enabling this view's commands.
            if (data.calType == CalibrateType.MagneticCore)
            {
                IsSystemInitOK = data.bOK;
                IsLiveImage = false;
                IsFocusSliderEnabled = IsSystemInitOK;
                IsHomingButtonOK = IsSystemInitOK;
                SessionInsData.CalibrationText += $"OnSystemInitReturn: IsSystemInitOK=> {IsSystemInitOK}\n";

                if (IsSystemInitOK)
                {
                    // Queued at Render priority. The order matters: UpdateParameters sets the
                    // default exposure, and the later UpdateDataTable can replace it with the
                    // first notch's exposure.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        CommandMessage cmdMsg0 = new CommandMessage(CommandType.GetPeriCalReticleProfileData);
                        cmdMsg0.TargetIPAddress = SessionInsData.IPAddress;
                        _centralController.SendToInstrument(cmdMsg0);

                        // Setting Barcode runs CartridgeBarcodeState, so _cartridgeConfig is
                        // evaluated for this fixed value as soon as init succeeds.
                        Barcode = "012-0000-0000";
                        GetDeviceList();
                        UpdateInstrumentData();
                        UpdateParameters();

                        // move stage to detected best focus position from Live Image
                        FocusValue = data.devicePosition.Focus;

                        // The table is built only after parameters and focus are in place, so the
                        // rows reflect the instrument configuration of this session.
                        UpdateDataTable(SessionInsData.InstrumentConfiguration);
                    }));
                }
            }
        }
        /// <summary>
        /// Sends unclamp when IsClamped is true, otherwise clamp. The button stays disabled until
        /// OnOpenClampReturn or OnCloseClampReturn re-enables it, whether the request succeeded or
        /// failed.
        /// </summary>
        private void OnClampCoreActionCommand()
        {
            try
            {
                LCLog.Debug("OnClampCoreActionCommand");
                // Cleared before the request so a second click cannot send a second clamp or
                // unclamp while one is pending.
                IsClampButtonOK = false;

                // For a magnet offset test core IsClamped is always true, so this command always
                // sends unclamp for that core type.
                if (IsClamped)
                {
                    _calibrationManager.OnUnclamp();
                    ClampActionLabel = "Unclamping";
                }
                else
                {
                    _calibrationManager.OnClamp();
                    ClampActionLabel = "Clamping";
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("OnClampCoreActionCommand error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sends an ExecActuatorCommand with no parameters, then marks homing as running.
        /// OnXYZHomeAllReturn restores the label and re-enables the button.
        /// </summary>
        private void OnHomeXYZCommand()
        {
            try
            {
                LCLog.Debug("OnHomeXYZCommand");

                CommandMessage cmdMessage = new CommandMessage(CommandType.ExecActuatorCommand);
                cmdMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cmdMessage);

                HomingXYZLabel = "Homing...";
                // Set after the send, so if sending throws, the catch logs the error and the
                // button stays enabled.
                IsHomingButtonOK = false;
                SessionInsData.CalibrationText += "HomeXYZ.\n";
            }
            catch (Exception ex)
            {
                LCLog.Error("OnHomeCommand error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Moves the stage to one fiducial and draws an ellipse of the design fiducial's size
        /// around the expected image position. A detected fiducial supplies its stored position,
        /// focus and imaging offset. An undetected one is placed from design data. Exceptions are
        /// logged, not rethrown, so a missing design fiducial or offset ends the drive without a
        /// toast.
        /// </summary>
        private void DriveToFiducial(Fiducial.FiducialIndex fidIndex)
        {
            try
            {
                var config = SessionInsData.InstrumentConfiguration;

                LCLog.Debug("DriveToFiducial " + fidIndex.ToString());

                MagneticCoreModuleData mg = config.MgCore;
                Point3D p = null;   // position to drive to
                double focus = 0;
                Point2D imageOffset = null;

                // always overlay the design fiducial position
                // regular core and magnet offset test both use this test position
                var detectedFid = mg.DetectedFiducials?.Find(s => s.Index.Equals(fidIndex));
                // The design fiducial is always looked up, because its ImageSize sizes the marker
                // even when a detected position exists.
                var designFid = mg.InstalledCoreConfig.AlignmentFiducials.Find(s => s.Index.Equals(fidIndex));

                // A detected exposure of zero or less leaves the current ExpValue unchanged.
                if (detectedFid != null)
                {
                    p = detectedFid.DetectedPosition.XYZ;
                    focus = detectedFid.DetectedPosition.Focus;
                    imageOffset = detectedFid.DetectedImagingOffset;
                    if (detectedFid.DetectedExposureTime > 0)
                        ExpValue = detectedFid.DetectedExposureTime;
                }
                else // fiducial not detected
                {
                    // Converts the design position from core to instrument coordinates, then to
                    // device position. The calibrated optical-centre-to-focus distance is then
                    // subtracted from Y, and focus is set to 0.
                    XYZStageModuleData x = config.XYZStage;
                    FocusModuleData f = config.Focus;
                    CalibrationReticleBottomOpticalModuleData bottomConfig = config.BottomReticleConfig;
                    // for Core only test or Magnet offset test stage core design test point
                    Point3D m = mg.InstalledCoreConfig.CorePositionToInstrumentPosition(designFid.Position);
                    p = x.AxisPositionToDevicePosition(m);
                    p.Y -= bottomConfig.GetCalibratedOpticalCenterToFocusDistance(f.IsPositiveIncrementCloserToObject, 0);

                    focus = 0;
                    // With no detected image position available, the marker is centred on the
                    // bottom reticle's detected optical centre.
                    imageOffset = bottomConfig.DetectedOpticalCenterFiducial.DetectedImagingOffset;
                }

                // Focus and stage position are set before the overlay, so the marker is drawn on
                // the image taken at the new position.
                FocusValue = focus;
                // --- update the stage position before overlay
                UpdateXYZInDeviceCoordinate(p, true);
                // --- update the overlay of ellipse
                CurrentOverlay = "EllipseOverlay";
                ActualCenterX = imageOffset.X;
                ActualCenterY = imageOffset.Y;
                // Only the X pixel resolution is used, for both width and height. Example: width
                // 0.5 at resolution 0.005 gives 100 pixels, and an offset X of 640 puts
                // MarkerDrawingActualX at 590.
                double pixelResolution = config.Imaging.BrightField.PixelResolution.X;
                MarkerDrawingActualWidth = designFid.ImageSize.Width / pixelResolution;
                MarkerDrawingActualHeight = designFid.ImageSize.Height / pixelResolution;
                MarkerDrawingActualX = imageOffset.X - MarkerDrawingActualWidth / 2;
                MarkerDrawingActualY = imageOffset.Y - MarkerDrawingActualHeight / 2;

                ToastNotifications.ShowInfoToast(string.Format("Drive to Core Fiducial: Fiducial {0} Displayed", fidIndex), true);
            }
            catch (Exception ex)
            {
                LCLog.Error("DriveToFiducial error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks in order that fiducials are detected, a fiducial is selected, and the core is
        /// clamped, then starts live image if needed and drives. Each failed check shows a toast
        /// and returns.
        /// </summary>
        private void OnDriveFCommand()
        {
            if (SessionInsData.InstrumentConfiguration.MgCore.DetectedFiducials == null)
            {
                ToastNotifications.ShowWarningToast("Core Fiducials are not detected yet.", true);
                return;
            }
            if (SelectedDriveFiducial == 0)
            {
                ToastNotifications.ShowWarningToast("Please select a fiducial from pulldown", true);
                return;
            }

            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return;
            }
            // turn on live image so slider works
            if (!IsLiveImage)
            {
                OnLiveImage();
                // Blocks the calling thread for 100 ms after live image is switched on, before the
                // stage drive starts.
                Thread.Sleep(100);
            }

            DriveToFiducial((Fiducial.FiducialIndex)SelectedDriveFiducial);
        }

        /// <summary>
        /// Requires a clamped core, stops live image, shows progress, then sends AutoFidDetect
        /// tagged with CalibrateType. Progress for each fiducial arrives in
        /// OnDetectedFiducialReturn, and the final list arrives in OnDetectedFiducialListReturn.
        /// </summary>
        protected override void OnAutoCommand()
        {
            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return;
            }
            TurnOffLiveImage();

            // always use default fiducial detect parameters
            AutoProgressTitle = "Find Core Fiducials";
            AutoProgress = "...";

            CommandMessage cMessage = new CommandMessage(CommandType.AutoFidDetect);
            // The type string travels with the request, so the replies can be checked against
            // CalibrateType on return.
            cMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CalibrateType], CalibrateType.ToString());
            cMessage.TargetIPAddress = SessionInsData.IPAddress;

            _centralController.SendToInstrument(cMessage);
        }

        /// <summary>
        /// Starts magnet notch detection only when every design fiducial has been detected and the
        /// core is clamped. Progress and the final list arrive in OnAutoMagentReturn.
        /// </summary>
        private void OnAutoMCommand()
        {
            var config = SessionInsData.InstrumentConfiguration;
            // With no fiducials, Count?. yields null, which is not equal to any design count, so
            // this also rejects the null case. Two detected fiducials out of three are rejected as
            // well.
            if (config.MgCore.DetectedFiducials?.Count != config.MgCore.InstalledCoreConfig.AlignmentFiducials.Count)
            {
                ToastNotifications.ShowErrorToast("Not all fiducials are detected.", false);
                return;
            }

            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return;
            }
            TurnOffLiveImage();

            try
            {
                LCLog.Debug("Auto Core Magnet Detection");
                SessionInsData.CalibrationText += "Core Module Magnet Position Detection.\n";

                CommandMessage cmdMessage = new CommandMessage(CommandType.AutoCoreMagnetDetection);
                cmdMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SaveFocusStackImages], _saveFocusStackImages.ToString());
                cmdMessage.TargetIPAddress = SessionInsData.IPAddress;

                _centralController.SendToInstrument(cmdMessage);

                // turn on progress bar
                AutoProgressTitle = "Find Core Magnets";
                AutoProgress = "...";
            }
            catch (Exception ex)
            {
                LCLog.Error("Auto Magnet Detection error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Drives to the selected notch pair without aligning. The detected-notch check is skipped
        /// in the magnet offset only view, where the dropdown holds design pair IDs.
        /// </summary>
        private void OnDriveMCommand()
        {
            var config = SessionInsData.InstrumentConfiguration;
            if (!CalibrateMagnetOffsetOnly && config.MgCore.DetectedMagnetNotchPairs == null)
            {
                ToastNotifications.ShowWarningToast("Magnet Notches are not detected yet.", true);
                return;
            }
            if (config.MgCore.DetectedFiducials == null)
            {
                ToastNotifications.ShowWarningToast("Core fiducials are not detected yet.", true);
                return;
            }

            if (SelectedDriveMagnetNotchPair == 0)
            {
                ToastNotifications.ShowWarningToast("Please select a magnet notch from pulldown", true);
                return;
            }

            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return;
            }
            ToastNotifications.ShowInfoToast($"Moving stage to Magnet {SelectedDriveMagnetNotchPair}...", true);
            TurnOffLiveImage();

            // The bool result is not used here, because the checks above already cover the cases
            // where DriveToMagnetNotch returns false.
            DriveToMagnetNotch(SelectedDriveMagnetNotchPair);
        }

        /// <summary>
        /// Sends GoToCoreMagnetOffset with only the pair ID. AlignMagnetNotch sends the same
        /// command type with extra SelectActive and view-mode parameters.
        /// </summary>
        private bool DriveToMagnetNotch(int which)
        {
            // Returns false silently when no notches are detected, except in the magnet offset
            // only view; OnDriveMCommand performs its own checks first.
            if (!CalibrateMagnetOffsetOnly && SessionInsData.InstrumentConfiguration?.MgCore?.DetectedMagnetNotchPairs == null)
            {
                return false;
            }
            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return false;
            }
            TurnOffLiveImage();

            CommandMessage cmdMessage = new CommandMessage(CommandType.GoToCoreMagnetOffset);
            cmdMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CoreNotchPairID], which.ToString());
            cmdMessage.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdMessage);

            return true;
        }

        /// <summary>
        /// Aligns to the selected pair. It returns with no message when nothing is selected, and
        /// shows a toast when the core is not clamped.
        /// </summary>
        private void OnAlignMCommand()
        {
            if (SelectedMagnetNotchPair == 0)
            {
                return;
            }
            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return;
            }
            ToastNotifications.ShowInfoToast($"Moving stage to Magnet {SelectedMagnetNotchPair}...", true);
            TurnOffLiveImage();

            AlignMagnetNotch(SelectedMagnetNotchPair);
        }

        /// <summary>
        /// Converts the gap range into pixel limits around a reference image row. Example: start
        /// 2.0, end 5.0 and resolution 0.01 give a lower limit of 300 and an optimal position of
        /// (5.0 - 3.5) / 0.01 = 150. With optimalPosY 600, the upper limit is 450.
        /// </summary>
        private void GapRangePositions(SystemConfig config, double optimalPosY)
        {
            var _periscopeReticleConfig = config.PeriscopeReticleConfig;

            MagnetLowerLimit = (MagnetGapRangeEnd - MagnetGapRangeStart) / _periscopeReticleConfig.PixelResolution;
            MagnetOptimalPos = (MagnetGapRangeEnd - _magnetGapOptimal) / _periscopeReticleConfig.PixelResolution;
            MagnetUpperLimit = optimalPosY - MagnetOptimalPos;
        }

        /// <summary>
        /// Sizes and places the rectangle marker on the lower notch. The width is fixed at 1000
        /// pixels, and the height is either the design notch height converted to pixels or the
        /// detected pixel span less the bottom offset. With no detected pair, the first design
        /// notch pair sets the height and the marker is placed around the image centre.
        /// </summary>
        private void MagnetOffsetMarker(SystemConfig config, DetectedMagnetNotchPair dmnp, bool displayDesignHeight)
        {
            var pixelResolution = config.Imaging.BrightField.PixelResolution.X;
            if (dmnp != null)
            {
                MarkerDrawingActualWidth = 1000d;
                // use the lower notch for maximum exact offset measurement
                if (displayDesignHeight)
                {
                    // The design height is in physical units, so dividing by the X pixel
                    // resolution converts it to pixels. Example: 0.2 at 0.005 gives 40.
                    MarkerDrawingActualHeight = dmnp.GetLowerNotchHeight() / pixelResolution;
                }
                else
                {
                    // The +1 makes the span inclusive. Example: top 400, bottom 449, offset 0.05
                    // and resolution 0.005 give 50 - 10 = 40 pixels.
                    MarkerDrawingActualHeight = dmnp.DetectedLowerNotchBottomInY - dmnp.DetectedLowerNotchTopInY + 1 - dmnp.DetectedLowerNotchBottomImagingPositionOffset / pixelResolution;
                }
                // Subtracting half of the fixed width centres the 1000 pixel marker on the notch's
                // left edge X.
                MarkerDrawingActualX = dmnp.DetectedLowerNotchLeftInX - MarkerDrawingActualWidth / 2;
                MarkerDrawingActualY = dmnp.DetectedLowerNotchTopInY;
            }
            else
            {
                // still use same MarkerDrawingActual for all calculations below, just move to center instead
                var designNotch = config.MgCore.InstalledCoreConfig.MagnetNotchPairs[0];
                // Indexes MagnetNotchPairs[0] directly, so this fallback expects the installed
                // core to define at least one notch pair.
                MarkerDrawingActualWidth = 1000;
                MarkerDrawingActualHeight = designNotch.GetLowerNotchHeight() / pixelResolution;
                MarkerDrawingActualX = config.Camera.GetImageWidth() / 2 - MarkerDrawingActualWidth;
                MarkerDrawingActualY = config.Camera.GetImageHeight() / 2;
            }
        }

        /// <summary>
        /// Sends the align request for one notch pair and returns false only when a regular view
        /// has no detected notch pairs. The SelectActive flag and the view mode travel with the
        /// request.
        /// </summary>
        private bool AlignMagnetNotch(int notch)
        {
            var config = SessionInsData.InstrumentConfiguration;
            // skip this check if magnet offset test is done with the Magnet offset view
            if (!CalibrateMagnetOffsetOnly && config?.MgCore?.DetectedMagnetNotchPairs == null)
            {
                return false;
            }

            CommandMessage cmdMessage = new CommandMessage(CommandType.GoToCoreMagnetOffset);
            cmdMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CoreNotchPairID], notch.ToString());
            cmdMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SelectActive], true.ToString());
            cmdMessage.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IsMagnetOffsetViewOnly], CalibrateMagnetOffsetOnly.ToString());
            cmdMessage.TargetIPAddress = SessionInsData.IPAddress;
            _centralController.SendToInstrument(cmdMessage);
            return true;
        }

        /// <summary>
        /// Handles the reply for one notch. With displayDesignHeight, it shows the design-height
        /// rectangle even when no pair was detected. Without it, a detected pair switches to the
        /// gap alignment overlay, and a missing pair shows an error toast.
        /// </summary>
        private void OnViewMagentReturn((DetectedMagnetNotchPair dmnp, bool displayDesignHeight) obj)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                var config = SessionInsData.InstrumentConfiguration;
                // The live image uses the pair's detected exposure time, or 100 when no pair was
                // returned.
                if (obj.displayDesignHeight)
                {
                    // use detected exposure time for live image
                    if (obj.dmnp != null)
                        OnLiveImageForMagnetNotch(obj.dmnp.DetectedExposureTime);
                    else
                        OnLiveImageForMagnetNotch(100);

                    // use MarkerDrawingActualHeight as the design _magnetGapOptimal
                    // position the marker at the center bottom
                    // switch to MagnetOffsetOverlay
                    CurrentOverlay = "RectangleOverlay";
                    MagnetOffsetMarker(config, obj.dmnp, true);
                }
                else
                {
                    if (obj.dmnp != null)
                    {
                        // use detected exposure time for live image
                        OnLiveImageForMagnetNotch(obj.dmnp.DetectedExposureTime);

                        // switch to MagnetAlignmentOverlay and update MagnetUpperLimit and MagnetLowerLimit
                        CurrentOverlay = "MagnetAlignmentOverlay";
                        // Takes the lower notch bottom row, then subtracts the imaging offset
                        // converted to pixels. Example: bottom 449, offset 0.05, resolution 0.005
                        // gives 439, which becomes the reference row for GapRangePositions.
                        var imageSpaceYComponentOffset = obj.dmnp.DetectedLowerNotchBottomInY - obj.dmnp.DetectedLowerNotchBottomImagingPositionOffset / config.Imaging.BrightField.PixelResolution.X;
                        GapRangePositions(config, imageSpaceYComponentOffset);
                    }
                    else
                    {
                        ToastNotifications.ShowErrorToast("View magnet failed or terminated by user.", false);
                    }
                }
            }));
        }

        /// <summary>
        /// Asks for confirmation, then clears detected fiducials, magnet pairs, calibrated core SN
        /// and calibration time. The config is written to the instrument with To_database false and
        /// the table is rebuilt. The dropdown index lists are not emptied here.
        /// </summary>
        private void OnClearCommand()
        {
            try
            {
                var config = SessionInsData.InstrumentConfiguration;
                var msgTxt = "Are you sure to clear all fiducial and magnet notch location results?";
                // The dialog names magnets only when some were detected, so an empty list and a
                // null list get the same fiducials-only wording.
                if (config.MgCore.DetectedMagnetNotchPairs == null || config.MgCore.DetectedMagnetNotchPairs.Count == 0)
                {
                    msgTxt = "Are you sure to clear all fiducial results?";
                }
                if (!_dialogService.ShowYesNoDialog(msgTxt, "Core Calibration"))
                {
                    return;
                }

                LCLog.Debug("ClearFiducial");
                SessionInsData.CalibrationText += "Clear Core Module Fiducial Config Parameters.\n";

                // All four fields are cleared together. A partial clear would leave notch data
                // behind that no longer matches any fiducial set.
                config.MgCore.DetectedFiducials = null;
                config.MgCore.DetectedMagnetNotchPairs = null;
                config.MgCore.CalibratedCoreSN = null;
                config.MgCore.CalibrationTime = null;

                CommandMessage cmdMsg = new CommandMessage(CommandType.WriteSysConfig);
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SystemConfig], config.ToJson());
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.To_database], false.ToString());
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);

                // With DetectedFiducials null and no calibration time, the rebuilt table has no
                // fiducial, magnet or time rows.
                UpdateDataTable(config);
            }
            catch (Exception ex)
            {
                LCLog.Error("ClearFiducial error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Requires complete fiducial and notch detection and a cartridge. It computes the detected
        /// fiducial positions, averages their Y, and compares them with transformed design
        /// positions. The comparison goes to transform.txt and the scan lines to
        /// channel_scanlines.json. The scan lines are saved as a result only after the username
        /// popup is confirmed.
        /// </summary>
        private void OnCalcCommand()
        {
            var config = SessionInsData.InstrumentConfiguration;
            if (config.MgCore.DetectedFiducials?.Count != config.MgCore.InstalledCoreConfig.AlignmentFiducials.Count)
            {
                ToastNotifications.ShowWarningToast("Core fiducial detection is not completed yet.", true);
                return;
            }
            if (config.MgCore.DetectedMagnetNotchPairs?.Count != config.MgCore.InstalledCoreConfig.MagnetNotchPairs.Count)
            {
                ToastNotifications.ShowWarningToast("Magnet notch detection is not completed yet.", true);
                return;
            }
            // Checked last, so the detection messages take priority when several preconditions
            // fail.
            if (_cartridgeConfig == null)
            {
                ToastNotifications.ShowWarningToast("The cartridge barcode is not entered", true);
                return;
            }

            var periConfig = config.PeriscopeReticleConfig;
            var bottomConfig = config.BottomReticleConfig;
            var _systemOriginReticleConfig = config.SystemOriginReticleConfig;

            bool positiveIncrementCloserToObject = config.Focus.IsPositiveIncrementCloserToObject;

            var _xyzStage = config.XYZStage;
            var core = config.MgCore.InstalledCoreConfig;
            // n equals the design fiducial count, because of the first check above.
            int n = config.MgCore.DetectedFiducials.Count;
            Point3D[] designPosInInstrumentCoordinate = new Point3D[n];
            Point3D[] detectedPosInDeviceCoordinate = new Point3D[n];
            Point3D[] detectedPosInDeviceCoordAvgY = new Point3D[n];
            double sumOfDetectedPointsY = 0;
            for (int i = 0; i < n; i++)
            {
                DetectedFiducial fid = config.MgCore.DetectedFiducials[i];
                designPosInInstrumentCoordinate[i] = core.CorePositionToInstrumentPosition(fid.Position);
                Point3D p3s = bottomConfig.CalculateFiducialPhysicalLocation(fid, periConfig.PixelResolution, positiveIncrementCloserToObject);
                detectedPosInDeviceCoordinate[i] = _xyzStage.DevicePositionToAxisPosition(p3s);
                // This array is the one whose Y values are overwritten below.
                // detectedPosInDeviceCoordinate is written to the output with each fiducial's own
                // Y.
                detectedPosInDeviceCoordAvgY[i] = _xyzStage.DevicePositionToAxisPosition(p3s).Copy();
                sumOfDetectedPointsY += detectedPosInDeviceCoordinate[i].Y;
            }
            // Example: Y values 10.1, 10.3 and 10.2 average to 10.2, which every averaged point
            // then takes.
            sumOfDetectedPointsY = sumOfDetectedPointsY / n; // n = 3
            for (int i = 0; i < n; i++)
            {
                detectedPosInDeviceCoordAvgY[i].Y = sumOfDetectedPointsY;
            }

            double error = 0;
            double tilt = 0, zerr = 0;
            // The transformation from the stored config is applied to the design positions. The
            // resulting points are compared with the averaged-Y detections, not the raw ones.
            Point3D[] x = config.CalculateCoreTransformationInInstrumentCoordinate(null, out error, out tilt, out zerr).TransformPoints(designPosInInstrumentCoordinate);
            Point3D[] err = new Point3D[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                // Each error is transformed minus detected, per axis, so a positive X means the
                // transformed design point lies at larger X.
                err[i] = new Point3D(x[i].X - detectedPosInDeviceCoordAvgY[i].X,
                    x[i].Y - detectedPosInDeviceCoordAvgY[i].Y,
                    x[i].Z - detectedPosInDeviceCoordAvgY[i].Z);
            }

            string output = "Detected Positions:\n" + detectedPosInDeviceCoordinate.ToJson()
                + "\nDetected Positions with Average Y (used for xform calculation):\n" + detectedPosInDeviceCoordAvgY.ToJson()
                + "\nTransformed Design Positions:\n" + x.ToJson()
                + "\n" + $"Max Transformation Error: {error}mm\n"
                + $"Tilt: {tilt}mm\n"
                + "Errors (mm):\n" + err.ToJson();
            // Overwrites transform.txt in the default application path on every run.
            File.WriteAllText(BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Default, "transform.txt"), output);

            // Calc scan line
            List<ScanLine4D> scanLines = config.CalculateCartridgeScanLines(_cartridgeConfig);
            // The scan lines are written before the popup, so both files exist even when the user
            // declines to save.
            scanLines.ToJsonFile(BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.Default, "channel_scanlines.json"));

            // Cancelling the popup returns without a database entry. The files written above
            // remain.
            if (!TryGetUsernameFromPopup(out string username, out string notes,
                "Transform and Scanline are saved in " + BranoTroEnvironment.GetApplicationPath(BranoTroPath.Default) + " for your verification.\n" +
                "Save the scanline as a test result?", "Scanline Calculation"))
            {
                return;
            }

            // save to database
            SolmetoCalResults.AddOrUpdate(new ChannelScanlinesResults(
                SessionInsData?.InstrumentProductInfo?.InstrumentSN,
                SessionInsData?.InstrumentProductInfo?.InstrumentName,
                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                username, notes, scanLines));
        }

        /// <summary>
        /// Checks detection, cartridge, channel, position and clamp, then moves Y to 0 before the
        /// confirmation dialog. It computes the target and asks for confirmation, and only on Yes
        /// drives XYZ and focus and starts live image with the periscope's fiducial detection
        /// settings.
        /// </summary>
        private void OnGoCommand()
        {
            var config = SessionInsData.InstrumentConfiguration;
            if (config.MgCore.DetectedFiducials?.Count != config.MgCore.InstalledCoreConfig.AlignmentFiducials.Count)
            {
                ToastNotifications.ShowWarningToast("Core fiducial detection is not completed yet.", true);
                return;
            }
            if (config.MgCore.DetectedMagnetNotchPairs?.Count != config.MgCore.InstalledCoreConfig.MagnetNotchPairs.Count)
            {
                ToastNotifications.ShowWarningToast("Magnet notch detection is not completed yet.", true);
                return;
            }
            if (_cartridgeConfig == null)
            {
                ToastNotifications.ShowWarningToast("The cartridge barcode is not entered", true);
                return;
            }
            // Four channels are accepted because GetTestPosition indexes scanLines by TestChannel
            // - 1.
            if (TestChannel < 1 || TestChannel > 4)
            {
                ToastNotifications.ShowWarningToast("Test Channel must be 1, 2, 3 or 4.", true);
                return;
            }
            // The three negative codes skip the range check. Any other value must lie from 0 to 1,
            // so -0.5 or 1.2 is rejected.
            if (TestPosition != -1 && TestPosition != -2 && TestPosition != -3)
            {
                if (TestPosition < 0 || TestPosition > 1)
                {
                    ToastNotifications.ShowWarningToast("Test Position must be [0, 1] from channel start to channel end or -1, -2 and -3 for focus positions.", true);
                    return;
                }
            }

            if (!IsClamped)
            {
                ToastNotifications.ShowWarningToast("Please clamp the core.", true);
                return;
            }
            // Y is moved to 0 before the dialog, so this move happens even when the user answers
            // No.
            OnMoveStageInDeviceCoordinate(InstrumentAxis.Y, 0);

            var periConfig = config.PeriscopeReticleConfig;
            var bottomConfig = config.BottomReticleConfig;
            var _systemOriginReticleConfig = config.SystemOriginReticleConfig;

            var _xyzStage = config.XYZStage;
            var core = config.MgCore.InstalledCoreConfig;

            bool positiveIncrementCloserToObject = config.Focus.IsPositiveIncrementCloserToObject;

            _ = config.CalculateCoreTransformationInInstrumentCoordinate(null, out double error, out double tilt, out double zerr);

            // Get scan line
            List<ScanLine4D> scanLines = config.CalculateCartridgeScanLines(_cartridgeConfig);
            Point3D testPoint = null;
            double focus = 0;
            string desc = "";

            // Each negative code starts from one detected fiducial's physical location, shifts X
            // and Z by fixed amounts, and sets a fixed focus. Example: if the calibrated distance
            // is 2.53, focus is 10.0, negated to -10.0 when positive increments do not move closer
            // to the object.
            if (TestPosition == -1)
            {
                testPoint = bottomConfig.CalculateFiducialPhysicalLocation(config.MgCore.DetectedFiducials[0], periConfig.PixelResolution, positiveIncrementCloserToObject);
                testPoint.X += 8.2;
                testPoint.Z += 13;
                focus = 12.53 - periConfig.GetCalibratedOpticalCenterToFocusDistance(positiveIncrementCloserToObject, 0);
                if (!positiveIncrementCloserToObject) focus = -focus;
                desc = "core focus #1";
            }
            else if (TestPosition == -2)
            {
                testPoint = bottomConfig.CalculateFiducialPhysicalLocation(config.MgCore.DetectedFiducials[1], periConfig.PixelResolution, positiveIncrementCloserToObject);
                testPoint.X -= 8.2;
                testPoint.Z += 13;
                focus = 12.53 - periConfig.GetCalibratedOpticalCenterToFocusDistance(positiveIncrementCloserToObject, 0);
                if (!positiveIncrementCloserToObject) focus = -focus;
                desc = "core focus #2";
            }
            else if (TestPosition == -3)
            {
                testPoint = bottomConfig.CalculateFiducialPhysicalLocation(config.MgCore.DetectedFiducials[2], periConfig.PixelResolution, positiveIncrementCloserToObject);
                testPoint.X -= 8.2;
                testPoint.Z -= 13;
                focus = 12.53 - periConfig.GetCalibratedOpticalCenterToFocusDistance(positiveIncrementCloserToObject, 0);
                if (!positiveIncrementCloserToObject) focus = -focus;
                desc = "core focus #3";
            }
            else
            {
                // Positions from 0 to 1 are interpolated along the chosen channel's scan line.
                GetTestPosition(scanLines, out testPoint, out double foc);
                focus = foc;
                // The percentage is truncated, not rounded: 0.5 shows 50%, and 0.999 shows 99%.
                desc = $"channel {TestChannel} at {(int)(TestPosition * 100)}%";
            }

            if (!_dialogService.ShowYesNoDialog(
                $"Go to {desc}: {testPoint.ToString()} / F: {focus}\n\n" +
                " This need cartridge clamped.  Proceed?", "Test Position"))
            {
                return;
            }

            // The stage and focus move only after the user confirms. Exposure comes from the
            // periscope reticle's fiducial detection setting.
            UpdateXYZInDeviceCoordinate(testPoint, false);
            FocusValue = focus;
            ExpValue = periConfig.FiducialDetectionExposureTime;
            // Live image is started only if it is off. A running live image keeps its current
            // light.
            if (!IsLiveImage)
            {
                var light = new Light();
                light.Name = periConfig.FiducialDetectionLightSource;
                OnLiveImage(light);
            }
        }
        /// <summary>
        /// Sets the exposure first, then starts live image with the core's notch detection light
        /// instead of the default _light.
        /// </summary>
        private void OnLiveImageForMagnetNotch(double detectedExp)
        {
            var config = SessionInsData.InstrumentConfiguration;
            ExpValue = detectedExp;
            var light = new Light();
            light.Name = config.MgCore.InstalledCoreConfig.NotchDetectionLightSource;
            OnLiveImage(light);
        }

        protected void OnInstrumentConfigurationChanged(object obj)
        {
        }

        /// <summary>
        /// Passes this view's _calibrateType to the base home-all call.
        /// </summary>
        protected override void OnHomeAll()
        {
            base.OnHomeAll(_calibrateType);
        }

        protected override void OnLiveImage()
        {
            OnLiveImage(_light);
        }
        /// <summary>
        /// Searches 1 unit either side of the current focus, clipped to the focus limits. Example:
        /// focus 5 with limits 0 and 5.5 gives a search from 4 to 5.5, with no ROI and the default
        /// light.
        /// </summary>
        protected override void OnAutoFocus()
        {
            AutoFocusParameters focusSettings = new AutoFocusParameters();
            focusSettings.FocusMotorType = FocusMotorType.ObjectiveFocusMotor;
            focusSettings.CalibrateType = _calibrateType;
            focusSettings.StepSize = _autoFocusStepSize;
            focusSettings.StartPosition = FocusValue;
            focusSettings.MaxPosition = Math.Min(MaxFocusValue, FocusValue + 1);
            focusSettings.MinPosition = Math.Max(MinFocusValue, FocusValue - 1);
            focusSettings.ROI = null;
            focusSettings.LightName = _light.Name;

            OnAutoFocus(focusSettings);
        }

        /// <summary>
        /// Linear interpolation A + t(B - A) on XYZ and focus for the chosen channel. Example: A.X
        /// 10, B.X 30 and TestPosition 0.25 give 15. TestChannel must already be in range.
        /// </summary>
        private void GetTestPosition(List<ScanLine4D> scan_lines, out Point3D test_pos, out double focus_offset)
        {
            test_pos = new Point3D();
            test_pos.X = scan_lines[TestChannel - 1].A.XYZ.X + TestPosition * (scan_lines[TestChannel - 1].B.XYZ.X - scan_lines[TestChannel - 1].A.XYZ.X);
            test_pos.Y = scan_lines[TestChannel - 1].A.XYZ.Y + TestPosition * (scan_lines[TestChannel - 1].B.XYZ.Y - scan_lines[TestChannel - 1].A.XYZ.Y);
            test_pos.Z = scan_lines[TestChannel - 1].A.XYZ.Z + TestPosition * (scan_lines[TestChannel - 1].B.XYZ.Z - scan_lines[TestChannel - 1].A.XYZ.Z);
            focus_offset = scan_lines[TestChannel - 1].A.Focus + TestPosition * (scan_lines[TestChannel - 1].B.Focus - scan_lines[TestChannel - 1].A.Focus);
        }

        /// <summary>
        /// Updates the progress text and ellipse for one fiducial during auto detection. The type
        /// check runs before dispatching, so a mismatched reply only raises a warning toast.
        /// </summary>
        private void OnDetectedFiducialReturn((DetectedFiducial detectedFiducial, CalibrateType calType) data)
        {
            if (CalibrateType != data.calType)
            {
                ToastNotifications.ShowWarningToast(string.Format("Expected to received calibration type {0} return message.  Not return message from type {1}.",
                    CalibrateType.ToString(), data.calType), true);
                return;
            }
            LCLog.Debug("DetectedFiducial " + data.detectedFiducial.Index.ToString());

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // A null DetectedPosition marks that fiducial as failed. Only the progress text
                // changes, and the overlay keeps its last marker.
                if (data.detectedFiducial.DetectedPosition == null) // failed
                {
                    AutoProgress = data.detectedFiducial.Index.ToString() + " not detected";
                    return;
                }

                // show detected fiducial result
                var config = SessionInsData.InstrumentConfiguration;
                var p = data.detectedFiducial.DetectedPosition.XYZ;
                var z = data.detectedFiducial.DetectedPosition.Focus;
                var i = data.detectedFiducial.DetectedImagingOffset;

                // update core image with found fiducial location and size
                CurrentOverlay = "EllipseOverlay";
                // The imaging offset is the centre. Width and height are the fiducial ImageSize
                // converted with the X pixel resolution, and the corner is the centre minus half
                // of each.
                ActualCenterX = i.X;
                ActualCenterY = i.Y;
                double pixelResolution = config.Imaging.BrightField.PixelResolution.X;
                MarkerDrawingActualWidth = data.detectedFiducial.ImageSize.Width / pixelResolution;
                MarkerDrawingActualHeight = data.detectedFiducial.ImageSize.Height / pixelResolution;
                MarkerDrawingActualX = i.X - MarkerDrawingActualWidth / 2;
                MarkerDrawingActualY = i.Y - MarkerDrawingActualHeight / 2;

                AutoProgress = data.detectedFiducial.Index.ToString() + " is found";
            }));
        }
        /// <summary>
        /// Finishes auto fiducial detection. A null list, or any entry without a position, records
        /// a failed result after the popup. Otherwise it evaluates the list, asks the user to save,
        /// then stores the fiducials in the config, writes it to the instrument with To_database
        /// false and records the result.
        /// </summary>
        private void OnDetectedFiducialListReturn((bool bOK, List<DetectedFiducial> ldf, CalibrateType calType) data)
        {
            if (CalibrateType != data.calType)
            {
                ToastNotifications.ShowWarningToast(string.Format("Core Fiducial Calibration received wrong calibration type {0} return message.", data.calType), true);
                return;
            }

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // Progress is cleared first, so CanClose allows closing whichever branch follows.
                AutoProgressTitle = "";
                AutoProgress = "";
                // search null or failed detected fiducials
                if (data.ldf == null ||
                    data.ldf.Find(x => x.DetectedPosition == null) != null)
                {
                    // Cancelling the popup stores nothing. Confirming stores a result with
                    // username and notes but no fiducial data.
                    if (!TryGetUsernameFromPopup(out string un, out string failNotes, "Automated core fiducials are not successfully detected"))
                    {
                        return;
                    }
                    // save to database
                    SolmetoCalResults.AddOrUpdate(new CoreCalibrationFiducialsResults(
                            SessionInsData.InstrumentProductInfo.InstrumentSN,
                            SessionInsData.InstrumentProductInfo.InstrumentName,
                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                            un, failNotes), SessionInsData.CurrentLxImage);

                    return;
                }

                // save data to database only after cal evaluation is confirmed by the user
                var config = SessionInsData.InstrumentConfiguration;
                // Reads indexes 0 to 2 of the new list, the same three-point angle as in
                // UpdateDataTable. The transformation is computed from this list, not from the
                // stored config.
                List<DetectedFiducial> df = data.ldf;
                Point2D p1 = new Point2D(df[0].DetectedPosition.XYZ.X, df[0].DetectedPosition.XYZ.Z);
                Point2D p2 = new Point2D(df[1].DetectedPosition.XYZ.X, df[1].DetectedPosition.XYZ.Z);
                Point2D p3 = new Point2D(df[2].DetectedPosition.XYZ.X, df[2].DetectedPosition.XYZ.Z);
                double angle = AngleBetween(p1, p2, p3);
                config.CalculateCoreTransformationInInstrumentCoordinate(data.ldf, out double error, out double tilt, out double zerr);

                CoreCalibrationFiducialsResults r = new CoreCalibrationFiducialsResults(
                SessionInsData.InstrumentProductInfo.InstrumentSN,
                SessionInsData.InstrumentProductInfo.InstrumentName,
                SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                "", "", new CoreCalibrationFiducialsResultsData(data.ldf, angle, error, tilt, zerr));
                // Evaluate is called twice, once for the message text and once for the final
                // argument.
                if (!TryGetUsernameFromPopup(out string username, out string notes, $"Automated core fiducials are successfully detected. \nValues are within tolerance = {r.Evaluate()}\n" +
                    $"Do you want to save the results?", "Auto Core Fiducial Detection",
                    false,
                    false,
                    r.Evaluate() == EvalResult.Pass))
                {
                    return;
                }

                // save config to session, need to select instrument before GetInstrumentParameters()
                GetDeviceList();    // instead of GetInstrumentParameters
                // Runs after GetDeviceList, so exposure and gap settings are reloaded before the
                // new fiducials are stored.
                UpdateParameters();
                config.MgCore.DetectedFiducials = data.ldf;
                // Any earlier magnet results and calibration time are dropped. OnCalcCommand and
                // OnGoCommand then fail their notch count check until magnets are detected again
                // for these fiducials.
                config.MgCore.DetectedMagnetNotchPairs = null;
                config.MgCore.CalibrationTime = null;
                config.MgCore.CalibratedCoreSN = config.MgCore.InstalledSerialNumber;
                UpdateDataTable(config);

                // save to instrument
                CommandMessage cmdMsg = new CommandMessage(CommandType.WriteSysConfig);
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SystemConfig], config.ToJson());
                // Written with To_database false. The magnet save in OnAutoMagentReturn writes
                // with To_database true.
                cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.To_database], false.ToString());
                cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(cmdMsg);

                // save to database
                r.Username = username;
                // The username and notes are applied to the object that was evaluated above, so
                // the saved status matches the one shown in the popup.
                r.Notes = notes;
                SolmetoCalResults.AddOrUpdate(r, SessionInsData.CurrentLxImage);

                ToastNotifications.ShowInfoToast("Automated Core Fiducials results are saved to history and instrument " + SessionInsData.InstrumentProductInfo.InstrumentName + ".", true);
            }));
        }

        /// <summary>
        /// Returns the angle in degrees between the direction from p2 to p1 and the direction from
        /// p3 to p2. Example: p1 (0,0), p2 (1,0) and p3 (1,1) give 180 and -90, a difference of
        /// 270, which is reduced to 90.
        /// </summary>
        private static double AngleBetween(Point2D p1, Point2D p2, Point2D p3)
        {
            double dy = p1.Y - p2.Y;
            double dx = p1.X - p2.X;
            double dy2 = p2.Y - p3.Y;
            double dx2 = p2.X - p3.X;
            double angle1 = Math.Atan2(dy, dx);
            double angle2 = Math.Atan2(dy2, dx2);
            double angleInDegrees1 = (angle1 * 180 / Math.PI);
            double angleInDegrees2 = (angle2 * 180 / Math.PI);
            // The absolute difference of two Atan2 results lies from 0 to 360 degrees. Subtracting
            // 180 above 180 maps it into that range, so 270 becomes 90.
            double diffAngle = Math.Abs(angle1 - angle2) * 180 / Math.PI;
            if (diffAngle > 180) diffAngle -= 180;

            return diffAngle;
        }

        /// <summary>
        /// One handler covers three replies. A single pair means progress, a list means completion,
        /// and both null means failure or termination. When a reply carries both a pair and a list,
        /// the progress block and the completion block both run.
        /// </summary>
        private void OnAutoMagentReturn((DetectedMagnetNotchPair one, List<DetectedMagnetNotchPair> ldmnp) data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                var config = SessionInsData.InstrumentConfiguration;
                double pixelResolution = config.Imaging.BrightField.PixelResolution.X;
                // find one magnet notch
                if (data.one != null)
                {
                    // update core image with found magnet notch location and size
                    CurrentOverlay = "RectangleOverlay";
                    // The marker's X corner is the notch's left edge and its width is 1000, so
                    // left + 500 is the marker's horizontal centre.
                    ActualCenterX = data.one.DetectedLowerNotchLeftInX + 500.0;
                    // Midpoint of the notch's top and bottom rows. Example: 400 and 449 give
                    // 424.5.
                    ActualCenterY = (data.one.DetectedLowerNotchBottomInY + data.one.DetectedLowerNotchTopInY) / 2.0;
                    MarkerDrawingActualWidth = 1000d;
                    // Same height formula as MagnetOffsetMarker: an inclusive pixel span less the
                    // bottom offset converted from mm to pixels.
                    MarkerDrawingActualHeight = data.one.DetectedLowerNotchBottomInY - data.one.DetectedLowerNotchTopInY + 1 - data.one.DetectedLowerNotchBottomImagingPositionOffset / pixelResolution;
                    MarkerDrawingActualX = data.one.DetectedLowerNotchLeftInX;
                    MarkerDrawingActualY = data.one.DetectedLowerNotchTopInY;

                    // Shows the pair ID against the design pair count, for example "Found 2 of 4".
                    AutoProgress = $"Found {data.one.PairID} of " + $"{config.MgCore.InstalledCoreConfig.MagnetNotchPairs.Count}";
                }

                // complete
                if (data.ldmnp != null)
                {
                    // save data to database only after cal evaluation is confirmed by the user
                    AutoProgressTitle = "";
                    AutoProgress = "";
                    // The overlay is cleared before the popup, so no single-notch marker stays on
                    // screen after detection finishes.
                    CurrentOverlay = null;
                    // The same timestamp is evaluated in the results and stored as
                    // CalibrationTime, so the history entry and the config agree.
                    DateTimeOffset curTime = DateTimeOffset.Now;
                    var coreRes = new CoreCalibrationResults(SessionInsData.InstrumentProductInfo.InstrumentSN,
                    SessionInsData.InstrumentProductInfo.InstrumentName,
                    SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                    SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                    "", "", new CoreCalibrationResultsData(config.PeriscopeReticleConfig.PixelResolution, curTime, config.MgCore.DetectedFiducials, data.ldmnp));

                    // Declining the popup leaves the config and database unchanged. The detected
                    // list is then discarded.
                    if (!TryGetUsernameFromPopup(out string un, out string notes, $"Automated core magnets are successfully detected.\n" +
                        $"Values are within tolerance = {coreRes.Evaluate()}\nDo you want to save the results?", "Auto Core Magnet Detection",
                        false,
                        false,
                        coreRes.Evaluate() == EvalResult.Pass))
                    {
                        return;
                    }

                    LCLog.Debug($"OnAutoMagentReturn: Mangnet data received {data.ldmnp.Count}");

                    // The fiducials that existed when detection ran stay in place, and only notch
                    // pairs and the time are replaced.
                    config.MgCore.DetectedMagnetNotchPairs = data.ldmnp;
                    config.MgCore.CalibrationTime = curTime;
                    // save config to instrument
                    CommandMessage cmdMsg = new CommandMessage(CommandType.WriteSysConfig);
                    cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SystemConfig], config.ToJson());
                    // Unlike the fiducial and clear saves, this write asks the instrument to store
                    // the config in its database under a fixed username.
                    cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.To_database], true.ToString());
                    cmdMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SolmetoCalUsername], "SolmetoCal_Core_Calibration");
                    cmdMsg.TargetIPAddress = SessionInsData.IPAddress;
                    _centralController.SendToInstrument(cmdMsg);

                    // The table is rebuilt before the history save, so the notch rows and time
                    // show even if the history save then throws.
                    UpdateDataTable(config);

                    // save core magnet results to database
                    coreRes.Username = un;
                    coreRes.Notes = notes;
                    SolmetoCalResults.AddOrUpdate(coreRes, SessionInsData.CurrentLxImage);
                    ToastNotifications.ShowInfoToast("Automated Core Magnet results are saved to history and instrument " + SessionInsData.InstrumentProductInfo.InstrumentName + ".", true);
                }

                // to handle termination by user.  when the view is closed by user or previous dialog popup.
                if (data.one == null && data.ldmnp == null)
                {
                    // Progress is cleared before the popup, so CanClose stops blocking even when
                    // the user declines to save.
                    AutoProgressTitle = "";
                    AutoProgress = "";
                    // Confirming stores a result with username and notes but no magnet data.
                    if (!TryGetUsernameFromPopup(out string un, out string notes, $"Auto Magnet Detection failed or terminated by user.", "Auto Magnetic Detection",
                        false,
                        false,
                        false))
                    {
                        return;
                    }
                    // save to database
                    SolmetoCalResults.AddOrUpdate(new CoreCalibrationResults(
                            SessionInsData.InstrumentProductInfo.InstrumentSN,
                            SessionInsData.InstrumentProductInfo.InstrumentName,
                            SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber,
                            SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                            un, notes), SessionInsData.CurrentLxImage);
                }
            }));
        }

        /// <summary>
        /// Derives BarcodeState and _cartridgeConfig from Barcode. An empty barcode gives a null
        /// state. An exact match to a supported type shows the cartridge name. A cartridge of an
        /// unsupported type shows "Unknown" and keeps _cartridgeConfig. No match shows "Unknown"
        /// and clears it. A supported but inexact match gives a null state and clears it.
        /// </summary>
        private void CartridgeBarcodeState()
        {
            // An empty barcode only resets BarcodeState. _cartridgeConfig keeps whatever value the
            // previous barcode left.
            if (string.IsNullOrEmpty(Barcode))
            {
                BarcodeState = null;
                return;
            }
            bool exactMatch = false;
            // IsCartridgeBarcodeMatch may set _cartridgeConfig; the branches below clear it again
            // unless the type is supported and exactMatch holds.
            bool barcodeMatched = SystemData.IsCartridgeBarcodeMatch(Barcode, out exactMatch, out _cartridgeConfig);

            // The first branch needs all three conditions. A supported type with exactMatch false
            // falls through to the last else, because barcodeMatched is then true.
            if (_cartridgeConfig != null && SystemData.ConnectedCatridgeSupport().Contains(_cartridgeConfig.CartridgeType) && exactMatch == true)
                BarcodeState = _cartridgeConfig.Name;
            else if (_cartridgeConfig != null && !SystemData.ConnectedCatridgeSupport().Contains(_cartridgeConfig.CartridgeType))
            {
                // In this branch _cartridgeConfig stays set, so Calc and Go still pass their
                // cartridge check.
                BarcodeState = "Unknown";   // should colored as warning
            }
            else if (barcodeMatched == false)
            {
                BarcodeState = "Unknown"; // should colored as warning
                _cartridgeConfig = null;
            }
            else
            {
                BarcodeState = null;
                _cartridgeConfig = null;
            }
        }

        /// <summary>
        /// On failure the core is taken as still clamped, so the label returns to "Unclamp". On
        /// success IsClamped is cleared. The button is re-enabled in both cases.
        /// </summary>
        protected void OnOpenClampReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Unclamp Core failed! Make sure that the instrument door is closed or a cartridge is present.", false);
                    ClampActionLabel = "Unclamp";
                }
                else
                {
                    IsClamped = false;
                    ClampActionLabel = "Clamp";
                }
                IsClampButtonOK = true;
            }));
        }

        /// <summary>
        /// Mirrors OnOpenClampReturn. On failure the label returns to "Clamp", on success IsClamped
        /// is set and the label becomes "Unclamp", and the button is re-enabled in both cases.
        /// </summary>
        protected void OnCloseClampReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("Clamp Core failed! Make sure that the instrument door is closed or a cartridge is inserted.", false);
                    ClampActionLabel = "Clamp";
                } 
                else
                {
                    IsClamped = true;
                    ClampActionLabel = "Unclamp";
                }
                IsClampButtonOK = true;
            }));
        }

        /// <summary>
        /// Only a successful query changes state. If bOK is false, the label, IsClamped and the
        /// button stay as they were, including a disabled button.
        /// </summary>
        protected void OnIsClampedReturn((bool bOK,bool isClamped) data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (data.bOK)
                {
                    IsClamped = data.isClamped;
                    // Reads the IsClamped getter, not the raw value, so a magnet offset test core
                    // shows "Unclamp" even when the instrument reports unclamped.
                    ClampActionLabel = IsClamped ? "Unclamp" : "Clamp";
                    IsClampButtonOK = true;
                }
            }));
        }

        /// <summary>
        /// Restores the homing label and button whether homing succeeded or failed. Failure also
        /// shows an error toast.
        /// </summary>
        protected void OnXYZHomeAllReturn(bool bOK)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                if (!bOK)
                {
                    ToastNotifications.ShowErrorToast("XYZ Homing Failed!", false);
                }
                HomingXYZLabel = "Home XYZ";
                IsHomingButtonOK = true;
            }));
        }

        /// <summary>
        /// Relies on the parameterless OnLiveImage acting as a toggle, the same call
        /// OnDriveFCommand uses to switch live image on. Calling it only when IsLiveImage is true
        /// means the call can only switch live image off.
        /// </summary>
        private void TurnOffLiveImage()
        {
            // turn off live image, otherwise it will affect other services by exceptions
            if (IsLiveImage)
            {
                OnLiveImage();
            }
        }
    }
}
