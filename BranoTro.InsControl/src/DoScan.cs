/*
 * Runs a stage-and-camera scan over an ordered list of ScanParameters steps on two background
 * threads. StartScan builds the step list from the stored scan lines and channel imaging modes. It
 * then starts an imaging thread that moves focus and the XYZ stage one step at a time, takes
 * one-shot camera images with each exposure's light, and collects them per channel; when a step is
 * the last channel scan, the collected list moves into an image-set queue. A second thread drains
 * that queue, applies flat-field correction per imaging mode and hands each set to the imaging
 * module's OnReturnImageList callback. _scanInfoLock guards the capture flags shared by both
 * threads and by pause/resume, while _scanStepLock guards the current step index that StartScan
 * polls during a montage. UpdateChannelScanLinesFromConfig and SetChannelImagingModes supply what
 * StartScan reads, so they are called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace BranoTro.InsControl
{
    using Montage = BranoTro.ImageProcessing.Montage;

    public class DoScan
    {
        #region Class Object and Method Definitions
        private readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("FunctModule");
        /// <summary>
        /// Device and configuration handles resolved once in the constructor; the device fields are
        /// read through a cast to the concrete InstrumentControl, so the control passed in must be
        /// of that type or the constructor throws.
        /// </summary>
        ImagingModule _imagingModule;
        BrineTo.DataModel.IInstrumentControl _insControl;
        BrineTo.DataModel.SystemConfig _config;
        BranoTro.Focus.IFocus _focusMotor;
        BranoTro.XYZStage.IXYZStage _xyzStage;
        BranoTro.SolmetoCamera.ISolmetoCamera _solmetoCamera;
        BranoTro.DerivedDevices.IMagneticCore _magneticCore;
        BranoTro.DerivedDevices.ICartridgeLx _cartridgeLx;
        BranoTro.DerivedDevices.ILightSourceLx _lightsourceLx;
        BrineTo.DataModel.ImagingModuleData _imagingData;
        ImagingLx _imagingLx;
        /// <summary>
        /// One thread moves and captures, the other corrects and returns image sets; StartScan
        /// refuses to start while either is alive.
        /// </summary>
        Thread _threadImage;
        Thread _threadImageHandling;
        /// <summary>
        /// Steps of the current scan in execution order; a step with null ImgExps is a move only,
        /// with nothing captured there.
        /// </summary>
        List<ScanParameters> _scanList;

        BranoTro.Common.DataModel.CartridgeConfig _cartridgeConfig;
        /// <summary>
        /// Scan lines already converted to instrument coordinates; the X extent of the first line
        /// sets the full image count per channel.
        /// </summary>
        List<BranoTro.Common.ScanLine4D> _channelScanLines;
        List<BrineTo.DataModel.ChannelImagingModes> _scanCannelImagingModes;
        /// <summary>
        /// Replaced in the constructor: false in simulation, which makes FindFlatField return null
        /// so no correction is applied.
        /// </summary>
        bool _performImageCorrection = true;

        /// <summary>
        /// Set by the imaging thread when its loop ends; the handling thread then keeps running
        /// only until the image-set queue is empty.
        /// </summary>
        bool _scanCompleted;
        /// <summary>
        /// True while the current step has exposures to take; cleared by CaptureImage once the
        /// step's last Z image is done.
        /// </summary>
        bool _captureEnabled;
        /// <summary>
        /// Set by ResetAndPauseScan and cleared by the next StartScan or when the imaging thread
        /// ends; while set, CaptureImage takes nothing.
        /// </summary>
        bool _capturePaused;
        /// <summary>
        /// MoveToNextPosition leaves a step with exposures only after this becomes true, so it is
        /// what holds the stage in place until capture finishes.
        /// </summary>
        bool _captureCompleted;

        object _scanInfoLock = new object();
        object _scanStepLock = new object();
        /// <summary>
        /// Index into _scanList of the step the stage last moved to; -1 means no step yet, so the
        /// next move goes to step 0.
        /// </summary>
        int _currMoveCompletedScanStep = -1;

        #region Cartridge Scan
        /// <summary>
        /// Stamped on every captured image's ChannelInfo; it increases after each step flagged
        /// LastCartridgeScan and when a pause interrupts a scan past channel 1.
        /// </summary>
        int _currCartridgeScanIndex;
        BranoTro.Common.DataModel.CartridgeScanIntervals _cartridgeScanIntervals;
        /// <summary>
        /// Interval timing: _t0 is the time of the first timed capture and _tPreviousScan the time
        /// of the latest one; both feed GetWaitTimeForNextScan.
        /// </summary>
        bool _timerStarted;
        DateTimeOffset _t0;
        DateTimeOffset _tPreviousScan;
        #endregion

        #region Captured Images
        /// <summary>
        /// Returns a copy of the list taken under the lock, so callers can count and enumerate it
        /// while the imaging thread keeps adding; the copy holds the same image objects.
        /// </summary>
        IReadOnlyList<BranoTro.Common.LxImage> ScannedChannelImages
        {
            get
            {
                lock (_channelImageListLock)
                {
                    return _lockedScannedChannelImages.ToList();
                }
            }
        }
        object _channelImageListLock = new object();
        List<BranoTro.Common.LxImage> _lockedScannedChannelImages = new List<BranoTro.Common.LxImage>();
        /// <summary>
        /// Expected scans per channel for the current scan, compared against in
        /// CompletingScanIfNeeded; -1 until the first StartScan.
        /// </summary>
        int _numScanPerChannel = -1;

        /// <summary>
        /// Snapshot copy of the queue of completed image sets, taken under the queue lock.
        /// </summary>
        IReadOnlyList<List<BranoTro.Common.LxImage>> ImageSetQueue
        {
            get
            {
                lock (_imageSetQueueLock)
                {
                    return _lockedImageSetQueue.ToList();
                }
            }
        }
        object _imageSetQueueLock = new object();
        /// <summary>
        /// FIFO of completed channel image sets: appended by the imaging thread, removed from the
        /// front by the handling thread.
        /// </summary>
        List<List<BranoTro.Common.LxImage>> _lockedImageSetQueue = new List<List<BranoTro.Common.LxImage>>();

        #endregion
        #endregion

        #region Constructor
        public DoScan(
            BrineTo.DataModel.IInstrumentControl control,
            ImagingModule imagingModule,
            ImagingLx imagingLx,
            BrineTo.DataModel.ImagingModuleData imagingData)
        {
            _imagingModule = imagingModule;

            _insControl = control;
            _config = _insControl.SystemConfig;
            _focusMotor = ((InstrumentControl)_insControl).FocusControl.FocusMotor;
            _solmetoCamera = ((InstrumentControl)_insControl).CameraControl.SolmetoCamera;
            _xyzStage = ((InstrumentControl)_insControl).XYZStageControl.XYZStage;
            _magneticCore = ((InstrumentControl)_insControl).MagneticCoreControl.MagneticCoreLx;
            _cartridgeLx = ((InstrumentControl)_insControl).CartridgeControl.CartridgeLx;
            _lightsourceLx = ((InstrumentControl)_insControl).LightSourceControl.LightSourceLx;

            _imagingLx = imagingLx;
            _imagingData = imagingData;

            // Flat-field correction runs only on real hardware, never in simulation.
            _performImageCorrection = !control.SystemConfig.IsSimulated;
        }
        #endregion

        #region Threads
        /// <summary>
        /// Starts a new scan, or resumes one paused by ResetAndPauseScan; returns true in both
        /// cases and throws if a thread from the previous scan is still alive.
        /// </summary>
        public bool StartScan(
            string step_id, 
            BranoTro.Common.ScanType scan_type, 
            BranoTro.Common.DataModel.CartridgeScanIntervals scan_intervals,
            int last_scan_index,
            bool brightfield_only,
            int channel = -1,
            double max_expfactor = double.MaxValue,
            int num_z_images = 1,
            double z_interval = 0,
            List<Tuple<string, double>> zPositions = null
        )
        {
            lock (_scanInfoLock)
            {
                // Resume only clears the flag: the imaging thread is still looping from the step
                // index that ResetAndPauseScan rewound to -1, and CaptureImage starts taking
                // images again, so none of the setup below runs.
                if (_capturePaused)
                {
                    _capturePaused = false;
                    return true;
                }
            }

            // Otherwise both threads must have exited before a new scan starts.
            if (!IsScanCompleted())
            {
                throw new Exception("Can't start another scan unless the previous scan is completed.");
            }

            if (_threadImage != null && _threadImage.IsAlive)
            {
                LCLog.Error("The imaging thread can't be alive at the start of new scan.");
                throw new Exception("Imaging thread is still alive");
            }
            if (_threadImageHandling != null && _threadImageHandling.IsAlive)
            {
                LCLog.Error("The imaging handling thread can't be alive at the start of new scan.");
                throw new Exception("Imaging handling thread is still alive");
            }

            // Interval timing restarts with every new scan; the first timed capture sets _t0.
            _cartridgeScanIntervals = scan_intervals;
            _timerStarted = false;

            // Determine scan_images = no. of scans per channel
            int scan_images = getFullScanImageNumber(); // no. of scans for complete scan
            int num_images_per_scan = 1; 
            List<BrineTo.DataModel.ChannelImagingModes> channel_imaging_modes = _scanCannelImagingModes;
            _numScanPerChannel = scan_images;

            // A montage captures one channel at one scan position with several images per scan, so
            // the mode list is narrowed to the requested channel and the montage channel offset is
            // reset.
            if (scan_type == BranoTro.Common.ScanType.SingleChannelMontage)
            {
                scan_images = 1;  // pre-scan single channel only
                num_images_per_scan = 400;
                var imageChannelImagingModes = _scanCannelImagingModes.Find(item => item.Channel == channel);

                channel_imaging_modes = new List<BrineTo.DataModel.ChannelImagingModes>();
                channel_imaging_modes.Add(imageChannelImagingModes);
                Montage.ResetChannelOffsetForChannelExtraction();
                _numScanPerChannel = 1;
            }

            // if 9 or more scans, pick 6 scans only
            List<int> scan_spots = null;
            // Picks the first two, one near the start and three near the end; e.g. 12 scans give
            // spots 0, 1, 3, 8, 10, 11, and 9 scans give 0, 1, 3, 5, 7, 8.
            if (scan_type == BranoTro.Common.ScanType.NonTipPreScan && scan_images >= 9)
            {
                scan_spots = new List<int>();
                scan_spots.Add(0);
                scan_spots.Add(1);
                scan_spots.Add(3);
                scan_spots.Add(scan_images - 4);
                scan_spots.Add(scan_images - 2);
                scan_spots.Add(scan_images - 1);
                _numScanPerChannel = 6;
            }

            // Determine safe y position
            double safeYPosition = _magneticCore.SafeYPosition;

            // Create _scanList
            _scanList = ScanParameters.GenerateScanList(
                step_id,
                scan_type, 
                channel_imaging_modes,
                scan_images, 
                scan_spots,
                num_images_per_scan,
                safeYPosition, 
                _channelScanLines,
                _imagingData,
                max_expfactor,
                brightfield_only,
                num_z_images,
                z_interval,
                zPositions);

            // Fresh-scan state: index -1 makes the first MoveToNextPosition go to step 0, which
            // then sets the capture flags for that step.
            _captureEnabled = false;
            _scanCompleted = false;
            _captureCompleted = true;
            _currMoveCompletedScanStep = -1;
            // The cartridge scan index continues after the caller's last one; e.g. last_scan_index
            // 3 starts this scan at 4, and 0 or less starts at 1.
            if (last_scan_index > 0)
            { 
                _currCartridgeScanIndex = last_scan_index + 1; 
            }
            else
            {
                _currCartridgeScanIndex = 1;
            }
            // Replaces the list of collected images with an empty one; a list already moved to the
            // queue is left as it is.
            ResetScannedChannelImages();

            // The camera stream opened here is closed by the imaging thread on both its normal and
            // its error path.
            _solmetoCamera.StartOneShotCaptureStream(BrineTo.DataModel.CameraPixelType.Bgra32);

            LCLog.Info("ImagingLx Initialize Threads for Imaging and Motion...");
            // Both threads are background threads, so they do not keep the process alive on exit.
            _threadImage = new Thread(ImagingThreadProc);
            _threadImage.Name = "Scan Lanes";
            _threadImage.IsBackground = true;
            _threadImage.Start();
            _threadImageHandling = new Thread(ImageHandlingThreadProc);
            _threadImageHandling.Name = "Process Image";
            _threadImageHandling.IsBackground = true;
            _threadImageHandling.Start();

            // For a montage, the call blocks until the first step with exposures has been reached,
            // so the caller sees the stage in place. It polls every 100 ms and also returns once
            // the imaging thread has exited.
            if (scan_type == BranoTro.Common.ScanType.SingleChannelMontage)
            {
                bool ready = false;
                while (!ready && _threadImage.IsAlive)
                {
                    lock (_scanStepLock)
                    {
                        // Ready once the imaging thread has reached a step that has exposures; the
                        // loop also ends if that thread exits first.
                        if (_currMoveCompletedScanStep >= 0 && _scanList[_currMoveCompletedScanStep].ImgExps != null)
                        {
                            ready = true;
                        }
                    }
                    Thread.Sleep(100);
                }
            }

            LCLog.Info("ImagingLx Initialize Threads for Imaging and Motion End");
            return true;
        }

        /// <summary>
        /// Judged by thread liveness alone, not by _scanCompleted, so a paused scan whose imaging
        /// thread still runs counts as not completed.
        /// </summary>
        public bool IsScanCompleted()
        {
            return (_threadImageHandling == null || !_threadImageHandling.IsAlive) &&
                (_threadImage == null || !_threadImage.IsAlive);
        }

        /// <summary>
        /// The whole body holds _scanInfoLock, so the imaging thread cannot move or capture in
        /// between; it drops the unfinished channel set, sends the stage to SafeYPosition keeping
        /// current X and Z, and rewinds the step index so the scan restarts from step 0 on resume.
        /// </summary>
        public bool ResetAndPauseScan()
        {
            lock (_scanInfoLock)
            {
                _capturePaused = true;

                // True when nothing had been collected yet for the current set.
                bool no_images_captured = ClearScanChannelImageList();

                // move to safe position but don't change imaging configuration
                BranoTro.Common.Point3D safePosition = _xyzStage.CurrentPosition;
                safePosition.Y = _magneticCore.SafeYPosition;
                _xyzStage.Move(safePosition, BrineTo.DataModel.XYZStageWaitType.Wait);

                // Set scan for start of new step if we have an incomplete scan
                int last_channel = GetLastScannedChannel();
                // Moves to the next cartridge scan index when the scan had reached a channel above
                // 1, or stood at channel 1 with no images; e.g. channel 3 increments, channel 1
                // with images collected does not, and -1 (no step yet) never does.
                if ((last_channel > 1) || (no_images_captured && last_channel == 1))
                {
                    _currCartridgeScanIndex++;
                }

                lock (_scanStepLock)
                {
                    _currMoveCompletedScanStep = -1;
                }
            }

            return true;
        }
        #endregion

        #region Loading channel scan line and image modes
        /// <summary>
        /// Stores the modes StartScan will use; null or empty input becomes one brightfield-only
        /// entry per separation channel, e.g. channels 1, 2 and 3 for three channels, which reads
        /// _cartridgeConfig set by UpdateChannelScanLinesFromConfig.
        /// </summary>
        public bool SetChannelImagingModes(List<BrineTo.DataModel.ChannelImagingModes> channelImagingModes)
        {
            // if nothing is assigned, initilize all channels to the default brightfield
            if (channelImagingModes == null || channelImagingModes.Count == 0)
            {
                channelImagingModes = new List<BrineTo.DataModel.ChannelImagingModes>();
                for (int ch = 1; ch <= _cartridgeConfig.NumberOfSeparationChannels; ch++)
                {
                    var cim = new BrineTo.DataModel.ChannelImagingModes();
                    cim.Channel = ch;
                    cim.SampleName = null;
                    cim.AgentConcentration = 0;
                    cim.ImagingModes = new List<BranoTro.Common.DataModel.StainConfig>();
                    var sc = new BranoTro.Common.DataModel.StainConfig();
                    sc.ImagingModeName = _imagingData.BrightField.Name;
                    cim.ImagingModes.Add(sc);
                    channelImagingModes.Add(cim);
                }
            }
            _scanCannelImagingModes = channelImagingModes;

            return true;
        }

        /// <summary>
        /// Converts each configured scan line to instrument coordinates and stores it; returns
        /// true, and any conversion error is rethrown as ScanLineYamlLoadError carrying the
        /// original message.
        /// </summary>
        public bool UpdateChannelScanLinesFromConfig(BranoTro.Common.DataModel.CartridgeConfig config)
        {
            if (config.ScanLineConfig?.ChannelScanLines == null)
            {
                // The config is kept even when no lines exist, so SetChannelImagingModes can still
                // read the channel count.
                _cartridgeConfig = config;
                _channelScanLines = null;
                throw new BranoTro.ExceptionHandler.BranoTroException(BranoTro.ExceptionHandler.SolmetoErrorCodes.ScanLineYamlLoadError, $"No scanline is available for the selected cartridge type {config.CartridgeType}", null);
            }

            bool rtn = true;
            try
            {
                _cartridgeConfig = config;
                _channelScanLines = new List<BranoTro.Common.ScanLine4D>();
                foreach (var line_4d in config.ScanLineConfig.ChannelScanLines)
                {
                    BranoTro.Common.ScanLine4D device_line_4d;
                    // Non-Tip Cartridge (tmp use of Upper Y for device)
                    device_line_4d = line_4d.Copy();
                    // A negative Y end point is made positive before conversion, e.g. -12.5
                    // becomes 12.5.
                    if (device_line_4d.A.XYZ.Y < 0) 
                        device_line_4d.A.XYZ.Y = -device_line_4d.A.XYZ.Y;
                    if (device_line_4d.B.XYZ.Y < 0) 
                        device_line_4d.B.XYZ.Y = -device_line_4d.B.XYZ.Y;

                    // Convert from device position to instrument position
                    device_line_4d.A.XYZ = _xyzStage.InstrumentPositionFromDevicePosition(device_line_4d.A.XYZ);
                    device_line_4d.B.XYZ = _xyzStage.InstrumentPositionFromDevicePosition(device_line_4d.B.XYZ);

                    _channelScanLines.Add(device_line_4d);
                }
            }
            catch (Exception ex)
            {
                throw new BranoTro.ExceptionHandler.BranoTroException(BranoTro.ExceptionHandler.SolmetoErrorCodes.ScanLineYamlLoadError, $"Scanline device-to-instrument coordinate conversion error: {ex.Message}", ex);
            }

            return rtn;
        }

        #endregion

        #region Image Scanning
        /// <summary>
        /// Polls the abort event and otherwise advances one step per pass until
        /// MoveToNextPositionAndCaptureImages reports the end; then it finishes or drops the
        /// partial set, marks the scan completed, moves back and closes the camera stream. On any
        /// exception it does the same cleanup except the move back, and reports through
        /// OnReturnError or the log.
        /// </summary>
        void ImagingThreadProc()
        {
            bool not_completed = true;
            LCLog.Info($"ImagingThreadProc {_threadImage.Name}: Start...");

            try
            {
                // All lights start off, since each capture switches its own light on and off.
                _lightsourceLx.TurnAllOff();

                bool abort_event_set = false;
                do
                {
                    // A zero timeout makes this a non-blocking check: 0 if abort is signaled,
                    // WaitTimeout otherwise.
                    var result = WaitHandle.WaitAny(new WaitHandle[] { _imagingModule.AbortEvent }, 0);
                    switch (result)
                    {
                        case 0: // abort
                            not_completed = false;
                            abort_event_set = true;
                            LCLog.Info($"ImagingThreadProc {_threadImage.Name}: Abort signaled.");
                            break;
                        case WaitHandle.WaitTimeout:
                            not_completed = this.MoveToNextPositionAndCaptureImages();
                            break;
                    }

                } while (not_completed);

                // Runs after an abort too, so a mostly complete set can still be finished.
                CompletingScanIfNeeded();

                lock (_scanInfoLock)
                {
                    // Lets the handling thread stop once the queue is empty, and leaves no pause
                    // pending for the next StartScan.
                    _scanCompleted = true;
                    _capturePaused = false;
                }
                // The stage returns to the first step's XYZ after a normal end or an aborted
                // non-prescan; an aborted prescan leaves it where it stopped.
                if (!abort_event_set || !IsThisScanAPreScan())
                {
                    _xyzStage.Move(_scanList[0].ScanPosition.XYZ, BrineTo.DataModel.XYZStageWaitType.Wait);
                }

                // Turns back on the check that MoveToNextPosition switched off on the first move
                // of the scan.
                _insControl.EnableSafeMoveCheck(BrineTo.DataModel.SafeMoveType.None, true);
                _solmetoCamera.EndOneShotCaptureStream();
                LCLog.Info($"ImagingThreadProc {_threadImage.Name}: End.");
            }
            catch (Exception ex)
            {
                _insControl.EnableSafeMoveCheck(BrineTo.DataModel.SafeMoveType.None, true);
                _solmetoCamera.EndOneShotCaptureStream();

                lock (_scanInfoLock)
                {
                    _scanCompleted = true;
                    _capturePaused = false;
                }
                if (_imagingModule.OnReturnError != null)
                {
                    // Exact type match, so subclasses of BranoTroException are wrapped as
                    // ImageCaptureError like any other exception.
                    if (ex.GetType() == typeof(BranoTro.ExceptionHandler.BranoTroException))
                    {
                        _imagingModule.OnReturnError((BranoTro.ExceptionHandler.BranoTroException)ex);
                    }
                    else
                    {
                        _imagingModule.OnReturnError(new BranoTro.ExceptionHandler.BranoTroException(BranoTro.ExceptionHandler.SolmetoErrorCodes.ImageCaptureError, $"Image scanning error: {ex.Message}", ex));
                    }
                }
                else
                {
                    LCLog.Error($"Image scanning error: {ex.Message}", ex);
                }
            }
        }


        /// <summary>
        /// Processes at most one queued set per pass with a 1 ms sleep between passes, and stops
        /// only after the imaging thread has marked the scan completed and the queue is found
        /// empty. On error it sets the abort event, which ends the imaging thread at its next poll.
        /// </summary>
        void ImageHandlingThreadProc()
        {
            bool not_completed = true;
            LCLog.Info($"ImageHandlingThreadProc {_threadImageHandling.Name}: Start...");

            try
            {
                do
                {
                    lock (_scanInfoLock)
                    {
                        if (this._scanCompleted)
                        {
                            not_completed = !IsImageSetQueueEmpty();
                        }
                    }
                    Thread.Sleep(1);

                    CorrectionAndReturnImages();

                } while (not_completed);

                LCLog.Info($"ImageHandlingThreadProc {_threadImageHandling.Name}: End.");
            }
            catch (Exception ex)
            {
                _imagingModule.AbortEvent.Set();

                if (_imagingModule.OnReturnError != null)
                {
                    if (ex.GetType() == typeof(BranoTro.ExceptionHandler.BranoTroException))
                    {
                        _imagingModule.OnReturnError((BranoTro.ExceptionHandler.BranoTroException)ex);
                    }
                    else
                    {
                        _imagingModule.OnReturnError(new BranoTro.ExceptionHandler.BranoTroException(BranoTro.ExceptionHandler.SolmetoErrorCodes.ImageCaptureError, $"Image handling error: {ex.Message}", ex));
                    }
                }
                else
                {
                    LCLog.Error($"Image handling error: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Return false when the scan is completed.
        /// </summary>
        bool MoveToNextPositionAndCaptureImages()
        {
            ScanParameters stepParameters;
            bool done = MoveToNextPosition(out stepParameters);
            if (!done && stepParameters != null)
            {
                if (stepParameters.ZPositions != null)
                {
                    for (int i = 0; i < stepParameters.ZPositions.Count; i++)
                    {
                        var e = stepParameters.ZPositions[i];
                        // Offsets are relative to the step's focus and clamped into the motor
                        // limits, e.g. focus 1.0 with offset 0.5 and upper limit 1.2 moves to 1.2.
                        double focusPos = stepParameters.ScanPosition.Focus + e.Item2;
                        focusPos = Math.Min(Math.Max(focusPos, _focusMotor.LowerLimit), _focusMotor.UpperLimit);
                        _focusMotor.Move(focusPos, BrineTo.DataModel.FocusStageWaitType.Wait);
                        CaptureImage(stepParameters, focusPos, i + 1, e.Item1, ((i + 1) == stepParameters.ZPositions.Count));
                    }
                }
                else if (stepParameters.NumberOfZStackImages > 1)
                {
                    // Integer division centres the stack: 5 images at 0.01 give 5 / 2 = 2, so
                    // focus - 0.02 up to focus + 0.02; 4 images give focus - 0.02 up to focus +
                    // 0.01.
                    double nearFocus = stepParameters.ScanPosition.Focus - (stepParameters.NumberOfZStackImages / 2 * stepParameters.ZStackInterval);
                    _focusMotor.Move(nearFocus, BrineTo.DataModel.FocusStageWaitType.Wait);
                    for (int zind = 0; zind < stepParameters.NumberOfZStackImages; zind++)
                    {
                        double focusPos = nearFocus + (zind * stepParameters.ZStackInterval);
                        focusPos = Math.Min(Math.Max(focusPos, _focusMotor.LowerLimit), _focusMotor.UpperLimit);
                        // Waits for the move, so the capture starts after the focus settles.
                        _focusMotor.Move(focusPos, BrineTo.DataModel.FocusStageWaitType.Wait);

                        double relPos = (focusPos - stepParameters.ScanPosition.Focus);
                        // Names the image by index and offset from the step focus, e.g. "Z01:
                        // -0.020mm".
                        var name = "Z" + (zind + 1).ToString("00") + ": " + relPos.ToString("0.000") + "mm";

                        CaptureImage(stepParameters, focusPos, zind + 1, name, (zind + 1) == stepParameters.NumberOfZStackImages);
                    }
                }
                else
                {
                    CaptureImage(stepParameters, stepParameters.ScanPosition.Focus, 1, null, true);
                }
            }


            // When the step just reached is flagged ScanCompleted, nothing is captured there and
            // the imaging loop ends.
            return !done;
        }

        /// <summary>
        /// Return true when the step moved to completes the scan.
        /// </summary>
        /// <param name="currStepParameter"></param>
        /// <returns></returns>
        bool MoveToNextPosition(out ScanParameters currStepParameter)
        {
            currStepParameter = null;
            bool scanCompleted = false;
            lock (_scanInfoLock)
            {
                if (_currMoveCompletedScanStep == -1)
                {
                    lock (_scanStepLock)
                    {
                        // Lock order is always _scanInfoLock then _scanStepLock, the same as in
                        // ResetAndPauseScan, while StartScan takes only _scanStepLock.
                        _currMoveCompletedScanStep = 0;
                    }
                    // Focus starts without waiting so it moves together with the XYZ stage; the
                    // step's settling time follows the XYZ move.
                    bool focus_done = _focusMotor.Move(_scanList[_currMoveCompletedScanStep].ScanPosition.Focus, BrineTo.DataModel.FocusStageWaitType.None);

                    bool xyz_done = _xyzStage.Move(_scanList[_currMoveCompletedScanStep].ScanPosition.XYZ, _scanList[_currMoveCompletedScanStep].WaitType);
                    if (_scanList[_currMoveCompletedScanStep].SettlingTimeInMs > 0)
                    {
                        Thread.Sleep(_scanList[_currMoveCompletedScanStep].SettlingTimeInMs);
                    }

                    if (!focus_done)
                    {
                        LCLog.Error("DoScan focus move failed.");
                    }
                    if (!xyz_done)
                    {
                        LCLog.Error("DoScan xyz stage move failed.");
                        throw new Exception("DoScan xyz stage move failed.");
                    }

                    _captureEnabled = _scanList[_currMoveCompletedScanStep].ImgExps != null;
                    _captureCompleted = false;

                    _insControl.EnableSafeMoveCheck(BrineTo.DataModel.SafeMoveType.None, false);
                }
                // Reached in the same call right after moving to step 0, so a step 0 without
                // exposures is passed through at once.
                if (_scanList[_currMoveCompletedScanStep].ImgExps == null || 
                    (_scanList[_currMoveCompletedScanStep].ImgExps != null && _captureCompleted))
                {
                    if (_currMoveCompletedScanStep == _scanList.Count - 1)
                    {
                        lock (_scanStepLock)
                        {
                            _currMoveCompletedScanStep = -1;
                        }
                    }
                    else
                    {
                        lock (_scanStepLock)
                        {
                            _currMoveCompletedScanStep++;
                        }

                        bool focus_done = _focusMotor.Move(_scanList[_currMoveCompletedScanStep].ScanPosition.Focus, BrineTo.DataModel.FocusStageWaitType.None);

                        bool xyz_done = false;
                        if (_currMoveCompletedScanStep > 0)
                        {
                            // Later steps pass the previous step's XYZ as a second argument to the
                            // stage move.
                            xyz_done = _xyzStage.Move(_scanList[_currMoveCompletedScanStep].ScanPosition.XYZ, _scanList[_currMoveCompletedScanStep - 1].ScanPosition.XYZ, _scanList[_currMoveCompletedScanStep].WaitType);
                        }
                        else
                        {
                            xyz_done = _xyzStage.Move(_scanList[_currMoveCompletedScanStep].ScanPosition.XYZ, _scanList[_currMoveCompletedScanStep].WaitType);
                        }

                        if (_scanList[_currMoveCompletedScanStep].SettlingTimeInMs > 0)
                        {
                            Thread.Sleep(_scanList[_currMoveCompletedScanStep].SettlingTimeInMs);
                        }

                        _captureEnabled = _scanList[_currMoveCompletedScanStep].ImgExps != null;
                        _captureCompleted = false;

                        // Only set on an advance; moving to step 0 or wrapping to -1 never ends
                        // the scan.
                        scanCompleted = _scanList[_currMoveCompletedScanStep].ScanCompleted;

                        if (!focus_done)
                        {
                            LCLog.Error("DoScan focus move failed.");
                        }
                        if (!xyz_done)
                        {
                            LCLog.Error("DoScan xyz stage move failed.");
                            throw new Exception("DoScan xyz stage move failed.");
                        }

                    }
                }
            }
            if (_currMoveCompletedScanStep >= 0)
            {
                currStepParameter = _scanList[_currMoveCompletedScanStep];
            }
            return scanCompleted;
        }

        /// <summary>
        /// Captures every exposure of the step once it is enabled, not yet completed and not
        /// paused, stamping each image with its channel, Z and cartridge-scan details. Steps
        /// flagged FirstCartridgeScan are first held back by the cartridge scan intervals.
        /// </summary>
        void CaptureImage(ScanParameters stepParameters, double focus, 
            int z_index, string z_name, bool update_settings)
        {
            lock (_scanInfoLock)
            {
                if (_captureEnabled && !_captureCompleted && !_capturePaused)
                {
                    // pre-scan wait time
                    if (_cartridgeScanIntervals != null && stepParameters.FirstCartridgeScan)
                    {
                        // The first timed capture only starts the clock and goes ahead without
                        // waiting.
                        if (!_timerStarted)
                        {
                            _t0 = DateTimeOffset.Now;
                            _tPreviousScan = _t0;
                            _timerStarted = true;
                        }
                        else
                        {
                            // Seconds from the intervals object, turned into milliseconds here.
                            double t_to_wait = _cartridgeScanIntervals.GetWaitTimeForNextScan(stepParameters.ChannelScanType, _t0, _tPreviousScan) * 1000.0;
                            if (t_to_wait == double.MaxValue)
                            {
                                // infinity wait
                                System.Threading.Thread.Sleep(100);
                                return;
                            }
                            else if (t_to_wait > 100)
                            {
                                // give a chance for stop or reset
                                System.Threading.Thread.Sleep(10);
                                return;
                            }
                            else if (t_to_wait > 0)
                            {
                                System.Threading.Thread.Sleep((int)t_to_wait);
                            }
                            _tPreviousScan = DateTimeOffset.Now;
                        }
                    }

                    // capture image
                    foreach (var imgExp in stepParameters.ImgExps)
                    {
                        // Brightfield-only scans skip fluorescence exposures entirely.
                        if (stepParameters.BrightFieldOnly && imgExp.ImagingMode.IsFluorescence)
                            continue;

                        var channelInfo = new BranoTro.Common.ChannelInfo();
                        channelInfo.StepID = stepParameters.StepID;
                        channelInfo.ChannelScanType = stepParameters.ChannelScanType;
                        channelInfo.Channel = stepParameters.Channel;
                        channelInfo.SampleName = imgExp.SampleName;
                        channelInfo.SampleDyeAndAgentName = imgExp.SampleDyeAndAgentName;
                        channelInfo.DyeName = imgExp.DyeName;
                        channelInfo.ChannelScanIndex = stepParameters.ChannelScanIndex;
                        channelInfo.CapturePosition = stepParameters.ScanPosition.Copy();
                        channelInfo.CapturePosition.Focus = focus;
                        channelInfo.ChannelZScanIndex = z_index;
                        channelInfo.ChannelZScanName = z_name;
                        channelInfo.NumberOfScansPerChannel = stepParameters.NumberOfScansPerChannel;

                        channelInfo.CartridgeScanIndex = _currCartridgeScanIndex;
                        channelInfo.CartridgeScanProgress = stepParameters.CartridgeScanProgress;
                        channelInfo.LastCartridgeScan = stepParameters.LastCartridgeScan;
                        if (channelInfo.LastCartridgeScan && _cartridgeScanIntervals != null)
                        {
                            var t_to_wait = _cartridgeScanIntervals.GetWaitTimeForNextScan(stepParameters.ChannelScanType, _t0, _tPreviousScan);
                            if (t_to_wait == double.MaxValue)
                            {
                               // tentatively 1 year to indicate its pausing due to being at the last scan position.
                                channelInfo.NextScanTime = DateTimeOffset.Now.AddDays(365);
                            }
                            else
                            {
                                // Here the wait is used in seconds, unlike the millisecond value
                                // above.
                                channelInfo.NextScanTime = DateTimeOffset.Now.AddSeconds(t_to_wait);
                            }
                        }

                        // The light is on only around the single exposure, so each mode's image
                        // sees only its own light.
                        _lightsourceLx.TurnOn(imgExp.ImagingMode.LightName);
                        var cimg = _solmetoCamera.OneShot(imgExp.Exposure, channelInfo, imgExp.ImagingMode, BrineTo.DataModel.CameraPixelType.Bgra32);
                        _lightsourceLx.TurnOff(imgExp.ImagingMode.LightName);

                        var img = new BranoTro.Common.LxImage(cimg, false);
                        img.CaptureMode = imgExp.ImagingMode.Copy(false);
                        img.ChannelInfo = channelInfo;

                        ScannedChannelImagesAddImage(img);
                    }

                    // queue the scanned set for correction and return
                    if (stepParameters.LastChannelScan && update_settings)
                    {
                        ImageSetQueueAddScannedImages();
                    }

                    // increment cartridge scan index
                    if (_scanList[_currMoveCompletedScanStep].LastCartridgeScan && update_settings)
                    {
                        _currCartridgeScanIndex++;
                    }

                    // Flags change only after the last Z image, which keeps MoveToNextPosition on
                    // this step until the whole stack is taken.
                    if (update_settings)
                    {
                        _captureEnabled = false;
                        _captureCompleted = true;
                    }
                }
            }
        }
        
        #region Dark field, Flat field and Binning
        /// <summary>
        /// Takes the oldest queued set, corrects each image in place with the correction for its
        /// capture mode, then passes the set to OnReturnImageList; without a callback the set is
        /// dropped.
        /// </summary>
        void CorrectionAndReturnImages()
        {
            // get an image set from the queue
            List<BranoTro.Common.LxImage> imageset = ImageSetQueueGetFirstSet();
            if (imageset != null)
            {
                // peform flat field correction
                foreach (var img in imageset)
                {
                    var corrections = FindFlatField(img.CaptureMode.Name);
                    if (corrections != null)
                    {
                        corrections.CorrectImage(img);
                    }
                }

                // return the corrected image set
                if (_imagingModule.OnReturnImageList != null)
                {
                    _imagingModule.OnReturnImageList(imageset);
                }

                imageset = null;
            }
        }

        /// <summary>
        /// Matches the mode name against brightfield and the two fluorescence modes; returns null
        /// for no match or in simulation.
        /// </summary>
        BranoTro.Common.ImageCorrection FindFlatField(BranoTro.Common.ImagingModeName? imaging_mode)
        {
            BranoTro.Common.ImageCorrection results = null;

            if (!_performImageCorrection)
            {
                return results;
            }

            if (_imagingData.BrightField.Name == imaging_mode)
            {
                results = _imagingData.BrightField.Correction;
            }
            else if (_imagingData.Fluorescence1.Name == imaging_mode)
            {
                results = _imagingData.Fluorescence1.Correction;
            }
            else if (_imagingData.Fluorescence2.Name == imaging_mode)
            {
                results = _imagingData.Fluorescence2.Correction;
            }

            return results;
        }
        #endregion
        #endregion

        #region Helper Functions
        /// <summary>
        /// Walks back from the current step to the nearest step with a channel of 1 or more, e.g.
        /// channels [1, 0, 2, 0] at step 3 give 2; it stops at step 0 whatever its channel, and
        /// returns -1 when no step has been reached.
        /// </summary>
        int GetLastScannedChannel()
        {
            int lastChannel = -1;

            if (_currMoveCompletedScanStep < 0)
                return lastChannel;

            int i = _currMoveCompletedScanStep;
            for (; _scanList[i].Channel < 1 && i > 0; i--)
            {
            }
            lastChannel = _scanList[i].Channel;
            return lastChannel;
        }

        /// <summary>
        /// In simulation, the count of images per channel in the configured source paths; on
        /// hardware, enough frames of one image width to cover the first scan line plus one extra
        /// pitch.
        /// </summary>
        int getFullScanImageNumber()
        {
            // for the module simulation, 
            // always return the number of images in the image source path.
            if (_insControl.SystemConfig.IsSimulated)
            {
                return _insControl.SystemConfig.Simulation.SimulatedCameraImagePaths.GetNumberOfImagesPerChannel();
            }
            else
            {
                const int min_image_count = 100;
                double believed_pitch = _solmetoCamera.ImageWidth * _imagingData.BrightField.PixelResolution.X;
                // add believed_pitch to add forward of edge star and backward of edge end to accomodate shapes near the edges
                double exact_count = (Math.Abs(_channelScanLines[0].B.XYZ.X - _channelScanLines[0].A.XYZ.X) + believed_pitch) / believed_pitch;
                int full_image_count = (int)Math.Ceiling(exact_count);
                if ((full_image_count - exact_count) * _solmetoCamera.ImageWidth / (full_image_count - 1) < min_image_count)
                    full_image_count++;
                return full_image_count;
            }
        }

        /// <summary>
        /// A scan counts as a prescan when any capturing step has PreScan type.
        /// </summary>
        bool IsThisScanAPreScan()
        {
            foreach (var item in _scanList)
            {
                if (item.ImgExps != null && item.ChannelScanType == BranoTro.Common.ScanType.PreScan)
                {
                    return true;
                }
            }
            return false;
        }

        bool IsImageSetQueueEmpty()
        {
            bool rtn = false;
            lock (_imageSetQueueLock)
            {
                // ImageSetQueue takes the same lock again, which is allowed because Monitor locks
                // are reentrant.
                rtn = ImageSetQueue.Count == 0;
            }
            return rtn;
        }
        /// <summary>
        /// Moves the current collected list into the queue and starts a new one; holding both
        /// locks, channel list first, means no image can be added between the enqueue and the swap.
        /// </summary>
        void ImageSetQueueAddScannedImages()
        {
            lock (_channelImageListLock)
            {
                lock (_imageSetQueueLock)
                {
                    _lockedImageSetQueue.Add(_lockedScannedChannelImages);
                }
                _lockedScannedChannelImages = new List<BranoTro.Common.LxImage>();
            }
        }

        /// <summary>
        /// Removes and returns the oldest set, or null when the queue is empty.
        /// </summary>
        List<BranoTro.Common.LxImage> ImageSetQueueGetFirstSet()
        {
            List<BranoTro.Common.LxImage> rtn = null;
            lock (_imageSetQueueLock)
            {
                if (_lockedImageSetQueue.Count > 0)
                {
                    rtn = _lockedImageSetQueue[0];
                    _lockedImageSetQueue.RemoveAt(0);
                }
            }
            return rtn;
        }

        /// <summary>
        /// Returns true when the list was already empty; each removed image's data is set to null
        /// first.
        /// </summary>
        bool ClearScanChannelImageList()
        {
            bool rtn = true;
            lock (_channelImageListLock)
            {
                while (_lockedScannedChannelImages.Count > 0)
                {
                    _lockedScannedChannelImages[0].ImageData = null; // incase image was allocated with cuda
                    _lockedScannedChannelImages.RemoveAt(0);
                    rtn = false;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Swaps in a new list rather than clearing, so a list already in the queue keeps its
        /// images.
        /// </summary>
        void ResetScannedChannelImages()
        {
            lock (_channelImageListLock)
            {
                _lockedScannedChannelImages = new List<BranoTro.Common.LxImage>();
            }
        }

        void ScannedChannelImagesAddImage(BranoTro.Common.LxImage image)
        {
            lock (_channelImageListLock)
            {
                _lockedScannedChannelImages.Add(image);
            }
        }

        /// <summary>
        /// Decides what to do with a partial set after the loop ends. Prescans drop it; otherwise,
        /// if brightfield images exceed half the expected scans per channel (e.g. 6 expected needs
        /// 4 or more, 7 / 2 = 3 too), the scan keeps moving and capturing until the set is queued;
        /// else it is dropped.
        /// </summary>
        void CompletingScanIfNeeded()
        {
            if (IsThisScanAPreScan())
            {
                // remove all collected images and go
                if (ScannedChannelImages.Count > 0)
                {
                    ClearScanChannelImageList();
                }
            }
            else if (ScannedChannelImages.Count(x => !x.CaptureMode.IsFluorescence) > (_numScanPerChannel / 2))
            {
                // complete the scan
                while (ScannedChannelImages.Count > 0)
                {
                    // This loop does not poll the abort event; it ends when a last-channel step
                    // queues the collected list.
                    this.MoveToNextPositionAndCaptureImages();
                }
            }
            else if (ScannedChannelImages.Count > 0)
            {
                // remove all collected images and go
                ClearScanChannelImageList();
            }
        }
        #endregion
    }
}
