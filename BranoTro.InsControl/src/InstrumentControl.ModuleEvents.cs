/*
 * Handles WCF callback commands, temperature-protocol events, scheduled post-run and shutdown
 * tasks, and incoming camera images for the instrument controller. Command handlers read
 * parameters from a CommandMessage and report back through RunCallbackCommand, or through
 * SendExceptionCommandReturn when an exception is caught. Temperature-protocol start and
 * completion handlers update the instrument state, experiment notes and the stored unfinished
 * post-run. They also set _temperatureProtocolCompleted, which RunScheduledTasks polls while a
 * scheduled post-run is underway. Image lists pass through
 * UpdateElapseTimeAndCheckedShouldRawImagesBeSaved, which decides from per-step fields (reset by
 * InitSaveingRawImage) whether raw images are kept before they are processed and saved.
 */
using BranoTro.DAQmx;
using BranoTro.ExceptionHandler;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using BranoTro.Focus;
using BranoTro.XYZStage;
using BranoTro.MessagingInterfaces;
using BranoTro.Experiment;
using BranoTro.SolmetoCamera;
using BranoTro.ClampMotor;
using BranoTro.TecTemperature;
using log4net;
using System.Threading;
using BranoTro.Common.OS;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using BranoTro.Common.UI;
using System.Linq;
using BranoTro.ImageProcessing;
using BranoTro.Common;
using BranoTro.DerivedDevices;
using BranoTro.InsProtocol;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.DataModel;
using BranoTro.Common.Strings.Properties;
using Prism.Events;
using BranoTro.Common.Event;

namespace BranoTro.InsControl
{
    public partial class InstrumentControl : IInstrumentControl
    {
        #region Methods

        #region Parsing Incoming Command

        #region Set/Get WCF server callback

        /// <summary>
        /// Needs a WCFModule parameter that parses as uint. WCFCallbackStatus is optional: when it
        /// is absent, activeCallback stays false, so the module's callback is turned off. For
        /// example, WCFModule "3" with no status calls UpdateWCFCallback with module 3 and false.
        /// The return value only reports whether the parameters parsed; a failed update shows up
        /// only as an Error status in the reply.
        /// </summary>
        private bool SetWCFCallbackCommand(CommandMessage cmd)
        {
            StatusCode status_code = StatusCode.Error;
            uint wcfModule = (uint)ModuleType.BranotroInstrument;
            bool statusUpdated;
            bool cmdReady = false;
            bool activeCallback = false;
            try
            {
                // Without the module key, cmdReady stays false and an Error reply is still sent
                // below.
                if (cmd.CommandParams.ContainsKey(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.WCFModule]))
                {
                    cmdReady = UInt32.TryParse(cmd.CommandParams[BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.WCFModule]], out wcfModule);
                    if (cmdReady && cmd.CommandParams.ContainsKey(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.WCFCallbackStatus]))
                    {
                        cmdReady = Boolean.TryParse(cmd.CommandParams[BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.WCFCallbackStatus]], out activeCallback);
                    }
                }
                if (cmdReady)
                {
                    statusUpdated = this.UpdateWCFCallback((ModuleType)wcfModule, activeCallback);
                    status_code = statusUpdated ? StatusCode.Ready : StatusCode.Error;
                }

                // A reply is sent on every path that reaches here, with Ready only when parsing
                // and the update both succeeded.
                var setCallbackEvent = new CommandMessage(CommandType.InstrumentSetWCFCallback, status_code);
                this.RunCallbackCommand(setCallbackEvent);
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.InstrumentSetWCFCallback, StatusCode.Error, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.InstrumentSetWCFCallback, StatusCode.Error, ex);
                LCLog.Error(ex.Message, ex);
            }
            return cmdReady;
        }

        /// <summary>
        /// Reads the current callback status and returns it as a number in the reply's
        /// WCFCallbackStatus parameter. Exceptions are reported to the caller with an Error status
        /// and logged.
        /// </summary>
        private bool GetWCFCallbackCommand(CommandMessage cmd)
        {
            StatusCode status_code = StatusCode.Error;
            uint callbackStatus = (uint)ModuleType.None;
            bool cmdReady = false;
            try
            {
                callbackStatus = this.GetWCFCallbackStatus();
                status_code = StatusCode.Ready;

                // Return WCF Callback status
                var getCallbackEvent = new CommandMessage(CommandType.InstrumentGetWCFCallback, status_code);

                getCallbackEvent.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.WCFCallbackStatus], callbackStatus.ToString());

                this.RunCallbackCommand(getCallbackEvent);
            }
            catch (BranoTroException ex)
            {
                SendExceptionCommandReturn(CommandType.InstrumentGetWCFCallback, StatusCode.Error, ex);
                LCLog.Error(ex.SolmetoErrorMessage, ex);
            }
            catch (Exception ex)
            {
                SendExceptionCommandReturn(CommandType.InstrumentGetWCFCallback, StatusCode.Error, ex);
                LCLog.Error(ex.Message, ex);
            }
            return cmdReady;
        }

        #endregion Set/Get WCF server callback


        /// <summary>
        /// All logs to output panel and the local log is done in RunActionsLog.
        /// </summary>
        private void RunActionsLog(int command_id, string msg)
        {
            // Routine alert polling and buffer reads are left out of the debug log. Every message,
            // including theirs, is still appended to LocalCmdText.
            if (command_id != (int)CommandType.InstrumentCheckAlert
                && command_id != (int)CommandType.InstrumentClearAlert
                && command_id != (int)CommandType.InstrumentGetLocalCommandBuffer)
            {
                this.LCLog.Debug(msg);
            }
            if (this.InstrumentData != null)
            {
                this.InstrumentData.LocalCmdText += msg + "\n";
            }
        }

        #region Config

        /// <summary>
        /// Builds a unique backup path in the ConfigBackup folder, creating the folder first if
        /// needed. The name is made of the running config's base name, the reason and a timestamp.
        /// If that name is taken, a counter is appended after ".bak", for example
        /// "name.reason_on_stamp.bak_1" and then "_2", until a free name is found.
        /// </summary>
        string GetBackupConfigFileName(string reason)
        {
            string folder = BranoTroEnvironment.GetApplicationPath(BranoTroPath.ConfigBackup);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            int i = 1;
            string file = Path.Combine(folder, _runningConfigFilenameWithoutExtension + "." + reason + "_on_" + Utility.DateTimeToFileName(DateTimeOffset.Now, false) + ".bak");
            string result = file;
            while (File.Exists(result))
            {
                result = file + string.Format("_{0}", i);
                i++;
            }
            return result;
        }

        /// <summary>
        /// Each of these config sections has UpdateWithDefault called on it.
        /// </summary>
        private void UpdateUserConfig(SystemConfig config)
        {
            config.UniformityReticleConfig.UpdateWithDefault();
            config.Imaging.UpdateWithDefault();
            config.StatusLED.UpdateWithDefault();
        }

        /// <summary>
        /// Returns null when the system is not calibrated, so callers must handle that case.
        /// Otherwise the zone origin is mapped from core to instrument position and the zone box is
        /// converted by the stage into a device box. The result keeps the original condition and is
        /// constructed with the second argument set to true.
        /// </summary>
        SafeZone ConvertToDeviceCoord(SafeZone sz)
        {
            if (_systemConfig.IsSystemCalibrated)
            {
                var coreSafeZone = sz.Copy();
                coreSafeZone.Origin = _systemConfig.MgCore.InstalledCoreConfig.CorePositionToInstrumentPosition(coreSafeZone.Origin);
                var deviceSafeZone = this._systemConfig.XYZStage.AxisBoxToDeviceBox(coreSafeZone);
                return new SafeZone(sz.Condition, true, deviceSafeZone);
            }
            else
            {
                return null;
            }
        }
        #endregion Load/Save config

        #region Temperature Control

        /// <summary>
        /// Saves a post-run protocol as the last unfinished one as soon as it starts. The
        /// completion handler clears this record only when the run completes, so a post-run that is
        /// interrupted remains on record.
        /// </summary>
        private void OnTemperatureProtocolStarted(TemperatureControlProtocol protocol)
        {
            if (protocol.Type == TemperatureProtocolType.PostRun)
            {
                _systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.SetLastUnfinishedPostRun(protocol);
            }
        }

        /// <summary>
        /// Runs when a temperature protocol ends, whether it completed or was cancelled. It sets
        /// _temperatureProtocolCompleted on every path, and RunScheduledTasks waits on that flag.
        /// </summary>
        private void OnTemperatureProtocolCompletion((TemperatureControlProtocol, ExecutedTemperatureControlProtocol) data)
        {
            // On a system error the flag is set and the method returns early with no
            // state change.
            if (data.Item2.SystemErrored)
            {
                // Do not need to change state - Alert has been raised.
                this._temperatureProtocolCompleted = true;
                return;
            }
            // A post-run that the user started ends here. If it is not complete, it is stored as
            // unfinished so it can be found later, and a completed one clears that record.
            if (this.InstrumentData.InstrumentState == InstrumentState.PostRunHeating && data.Item1.Type == TemperatureProtocolType.PostRun)
            {
                // Post-Run is completed or user ends it
                this.SetInstrumentState(InstrumentState.Idle, null);
                this.UpdateInstrumentExperimentState();
                // UpdateInstrumentExperimentState may move the state away from Idle. If it moves
                // to Running, the active experiment property is refreshed.
                if (this.InstrumentData.InstrumentState == InstrumentState.Running)
                {
                    this.InstrumentData.UpdateActiveExperimentProperty();
                }
                if (data.Item2.IsCompleted)
                {
                    _systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.SetLastUnfinishedPostRun(null);
                }
                else
                {
                    _systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.SetLastUnfinishedPostRun(data.Item1);
                }
            }
            // A post-run started by the scheduler returns the instrument to Idle. Unlike the
            // manual case, an incomplete run here is not stored as unfinished.
            if (this.InstrumentData.InstrumentState == InstrumentState.RunningScheduledTasks && data.Item1.Type == TemperatureProtocolType.PostRun)
            {
                this.SetInstrumentState(InstrumentState.Idle, null);
                this.UpdateInstrumentExperimentState();
                if (data.Item2.IsCompleted)
                {
                    _systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.SetLastUnfinishedPostRun(null);
                }
            }
            // Taken before the stored copy below is forced to completed, as it is the same object.
            bool isCompleted = data.Item2.IsCompleted;
            // Experiment Temperature Protocol Completes (No matter Completed or Canceled)
            if (data.Item1.Type == TemperatureProtocolType.Control & this.InstrumentData?.ActiveExperiment != null)
            {
                // Only the experiment's own protocol result is stored, and it is marked completed
                // even when it was cancelled.
                if (this.InstrumentData.ActiveExperiment.IsMyTemperatureProtocol(data.Item2))
                {
                    this.InstrumentData.ActiveExperiment.RunTemperatureProtocol = data.Item2;
                    this.InstrumentData.ActiveExperiment.RunTemperatureProtocol.IsCompleted = true;
                }
                // add note of temperature stats.
                if (data.Item1.TrackDeviationDuringIncubation)
                {
                    string message0 = null;
                    var initialTemperatureDeviation = data.Item2.InitialRunTemperatureDeviation;
                    // Deviations within ±1 degree add no note. For example, an initial deviation
                    // of -2.4 produces the cooler message with "2".
                    if (initialTemperatureDeviation < -1)
                    {
                        message0 = string.Format(BranoTroStrings.InitialTemperatureIsCoolerThanExpected, (-initialTemperatureDeviation).ToString("F0"));
                    }
                    else if (initialTemperatureDeviation > 1)
                    {
                        message0 = string.Format(BranoTroStrings.InitialTemperatureIsWarmerThanExpected, initialTemperatureDeviation.ToString("F0"));
                    }
                    string message1 = null;
                    // The deviation during incubation is measured against the initial deviation.
                    // For example, an incubation deviation of 3.6 with an initial deviation of 1.0
                    // gives 2.6, which adds the warmer message with "3".
                    var runTemperatureDeviation = data.Item2.TemperatureDeviationDuringIncubation - initialTemperatureDeviation;
                    if (runTemperatureDeviation < -1)
                    {
                        message1 = string.Format(BranoTroStrings.DuringTemperatureIsCoolerThanExpected, (-runTemperatureDeviation).ToString("F0"));
                    }
                    else if (runTemperatureDeviation > 1)
                    {
                        message1 = string.Format(BranoTroStrings.DuringTemperatureIsWarmerThanExpected, runTemperatureDeviation.ToString("F0"));
                    }
                    // When both messages are present they are joined with a space, and when only
                    // one is present that one is used alone.
                    string message = message0;
                    if (message == null)
                        message = message1;
                    else if (message != null && message1 != null)
                        message += " " + message1;
                    // The note is set directly when Notes is empty. Otherwise it is appended after
                    // a blank line.
                    if (message != null && string.IsNullOrEmpty(this.InstrumentData.ActiveExperiment.Notes))
                    {
                        this.InstrumentData.ActiveExperiment.Notes = message;
                    }
                    else if (message != null)
                    {
                        this.InstrumentData.ActiveExperiment.Notes += "\n\n" + message;
                    }
                }
            }
            // If Run Protocol completed by the background scheduler
            if (data.Item1.Type == TemperatureProtocolType.Control & this.InstrumentData?.ActiveExperiment != null
                && isCompleted)
            {
                // Only a Control protocol that actually completed gets here, and what happens
                // depends on the step the protocol engine is running now.
                var activeStep = this.ProtocolEngine?.ActiveProtocol?.GetActiveProtocolStep();
                if (activeStep != null && activeStep.IsLevitationStep)
                {
                    // Incubation duration is in hours, while sDuration is the number of minutes
                    // since the active step started. Both are formatted without decimals.
                    var incubateDuration = this.InstrumentData.ActiveExperiment.RunTemperatureProtocol.GetIncubationDurationinHours();
                    var sIncubateDuration = incubateDuration.ToString("F0");
                    var sDuration = (DateTimeOffset.Now - activeStep.StartedTime.Value).TotalMinutes.ToString("F0");

                    if (string.IsNullOrEmpty(this.InstrumentData.ActiveExperiment.Notes))
                    {
                        this.InstrumentData.ActiveExperiment.Notes = string.Format(BranoTroStrings.ThermalRegulationEndedDuringLevitation, sDuration, sIncubateDuration);
                    }
                    else
                    {
                        this.InstrumentData.ActiveExperiment.Notes += "\n\n" + string.Format(BranoTroStrings.ThermalRegulationEndedDuringLevitation, sDuration, sIncubateDuration);
                    }
                    // The engine is notified, and the client then receives the elapsed incubation
                    // time in invariant culture, so the decimal separator does not depend on the
                    // locale.
                    this.ProtocolEngine.AnnounceThermalRegulationEnded();

                    var ret = new CommandMessage(CommandType.InstrumentRunCallbackThermalRegulationCompleted);
                    ret.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.ConstantTemperatureElapsedTime], incubateDuration.ToString(CultureInfo.InvariantCulture));
                    this.RunCallbackCommand(ret);

                    this.InstrumentData.ActiveExperiment.TemperatureProtocolEndedDuringRun = true;
                    this.InstrumentData.ActiveExperiment.TemperatureProtocolEndedDuringLevitation = true;
                }
                else if (activeStep != null && activeStep.ReportThermalTermination)
                {
                    // The same handling as for levitation steps, without the minutes since the
                    // step started and without setting the levitation flag.
                    var incubateDuration = this.InstrumentData.ActiveExperiment.RunTemperatureProtocol.GetIncubationDurationinHours();
                    var sIncubateDuration = incubateDuration.ToString("F0");

                    if (string.IsNullOrEmpty(this.InstrumentData.ActiveExperiment.Notes))
                    {
                        this.InstrumentData.ActiveExperiment.Notes = string.Format(BranoTroStrings.ThermalRegulationEndedDuringStep, activeStep.Name, sIncubateDuration);
                    }
                    else
                    {
                        this.InstrumentData.ActiveExperiment.Notes += "\n\n" + string.Format(BranoTroStrings.ThermalRegulationEndedDuringStep, activeStep.Name, sIncubateDuration);
                    }
                    this.ProtocolEngine.AnnounceThermalRegulationEnded();

                    var ret = new CommandMessage(CommandType.InstrumentRunCallbackThermalRegulationCompleted);
                    ret.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.ConstantTemperatureElapsedTime], incubateDuration.ToString(CultureInfo.InvariantCulture));
                    this.RunCallbackCommand(ret);                    

                    this.InstrumentData.ActiveExperiment.TemperatureProtocolEndedDuringRun = true;
                }
            }
            this._temperatureProtocolCompleted = true;
        }

        private void OnTemperatureProtocolStepDisplayInfoUpdate((ThermalStep, StepDisplayInfo) data)
        {
            if(data.Item2 == null)
            {
                return;
            }

            // The set temperature and title are stored for display, passed to the protocol engine
            // and sent to the client.
            this.InstrumentData.DisplayTemperature = data.Item2.SetTemperature;
            this.InstrumentData.DisplayTitle = data.Item2.Title;
            ProtocolEngine.UpdateDisplayInfo(data.Item2.SetTemperature, data.Item2.Title);

            var stepChangeEvent = new CommandMessage(CommandType.InstrumentRunCallbackTempControlStepID);

            // The set temperature is sent under the TempControlStepID key, and the title under
            // TempControlStepTitle.
            stepChangeEvent.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.TempControlStepID], data.Item2.SetTemperature.ToString());
            stepChangeEvent.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.TempControlStepTitle], data.Item2.Title);
            this.RunCallbackCommand(stepChangeEvent);
        }

        #endregion Temperature Control

        #region Image Simulation

        /// <summary>
        /// Simulation images come from a stored experiment. Image paths are resolved against that
        /// experiment's folder. A relative path names a file under the program folder (the shipped
        /// SimulationImages). If the file is missing, the previous settings are kept.
        /// </summary>
        private void UpdateSimulationImages()
        {
            // Path.Combine returns the second path unchanged when it is absolute, so an absolute
            // SimulationExperimentPath is used as given. A null path becomes the program folder
            // itself, which File.Exists does not match, so nothing changes.
            string path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.Application), _systemConfig.Simulation.SimulationExperimentPath ?? "");
            if (File.Exists(path))
            {
                // Image paths in the loaded experiment are resolved against the experiment file's
                // folder.
                ExperimentData simulation_experiment = new ExperimentDiskProvider().LoadExperiment(path);
                _systemConfig.Simulation.SimulatedCameraImagePaths.SimulationImageParentFolder = Path.GetDirectoryName(path);
                _systemConfig.Simulation.SimulatedCameraImagePaths.SimulationImages = simulation_experiment.RawChannelImages.ToList();
            }
        }

        #endregion Image Simulation
        #endregion Parsing Incoming Command

        #region Operation
        #region Temperature Control

        private bool IsRunThermalControlRequired(Temperature runTemperature)
        {
            // Comparing with true turns a null anywhere in the chain into false.
            return this._systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.IsRunThermalControlRequired(runTemperature) == true;
        }

        private bool IsPostRunHeatingRequired(Temperature runTemperature)
        {
            return this._systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.IsPostRunHeatingRequired(runTemperature) == true;
        }

        private bool IsResumePostRunHeatingRequired(Temperature runTemperature)
        {
            // Asks the thermal unit whether an unfinished post-run should be resumed. The
            // runTemperature argument is not passed on.
            return this._systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.IsResumePostRunHeatingRequired() == true;
        }

        private void AddScheduledPostRunTaskIfRequired(Temperature runTemperature)
        {
            // When the chain is null or no follow-up is needed, no task is added.
            var postRunTask = _systemConfig?.MgCore?.InstalledCoreConfig?.ThermalControlUnit?.GetFollowUpPostRunTask(runTemperature, SystemConfig.ScheduledTaskRunTimeHour);
            if (postRunTask != null)
            {
                _scheduledTasks.AddTask(postRunTask);
            }
        }

        private void AddShutDownTask()
        {
            var task = new BranoTroTask(BranoTroTaskType.Shutdown, "");
            _scheduledTasks.AddTask(task);
        }

        /// <summary>
        /// Blocks the calling thread. It polls once a second until any run ends, stops any post-run
        /// heating that is active, and then works through the queued tasks in the
        /// RunningScheduledTasks state before returning to Idle.
        /// </summary>
        private void RunScheduledTasks()
        {
            if (!_scheduledTasks.HaveTasks())
            {
                return;
            }

            if (this.InstrumentData.InstrumentState == InstrumentState.Running)
            {
                ToastNotifications.ShowInfoToast(BranoTroStrings.ScheduledTasksWillRunAfterRunCompletes, keepOpen: true);
                LCLog.Debug("Waiting for run completes before running scheduled tasks.");

                // Wait until the instrument stops running
                while (this.InstrumentData.InstrumentState == InstrumentState.Running)
                {
                    Thread.Sleep(1000);
                }

                LCLog.Debug("Run is completed.");
                Thread.Sleep(1000);
            }

            // Switch to Post Run
            if (this.InstrumentData.InstrumentState == InstrumentState.PostRunHeating)
            {
                LCLog.Debug("Stop the previous Post Run if any.");
                var postRunCommand = new CommandMessage(CommandType.InstrumentStopTemperatureProtocol);
                this.FunctionalCommand.RunActions(postRunCommand);

                Thread.Sleep(1000); // Wait for the instrument to allow it to finish stopping temperature protocol
            }

            // The total duration of the queue is published before the state changes and before the
            // first task is taken.
            this.EventAggregator.GetEvent<ScheduledTaskStartEvent>().Publish(this._scheduledTasks.GetTotalDuration());
            this.SetInstrumentState(InstrumentState.RunningScheduledTasks, null);

            var task = _scheduledTasks.NextTask();
            while (task != null)
            {
                if (task.TaskType == BranoTroTaskType.PostRun)
                {
                    LCLog.Debug("Start Scheduled Post Run.");
                    var postRunCommand = new CommandMessage(CommandType.InstrumentStartPostRun);

                    postRunCommand.CommandParams.Add(BranoTro.MessagingInterfaces.ApiConstants.apiKeys[ParamsId.SchedulingPostRun], true.ToString());
                    // Cleared before the start command is sent. The loop ends only when
                    // OnTemperatureProtocolCompletion sets the flag.
                    _temperatureProtocolCompleted = false;
                    this.FunctionalCommand.RunActions(postRunCommand);
                    
                    // Each post-run is finished before the next task is taken, so tasks run
                    // strictly one after another.
                    while (!_temperatureProtocolCompleted)
                    {
                        Thread.Sleep(1000);
                    }
                    LCLog.Debug("Scheduled Post Run is completed.");
                }
                else if (task.TaskType == BranoTroTaskType.Shutdown)
                {
                    LCLog.Debug("Start scheduled shutdown.");
                    // Asks Windows to shut down after five seconds. The "completed" log line only
                    // means the request was issued.
                    Process.Start("shutdown.exe", "-s -t 5");
                    LCLog.Debug("Scheduled shutdown is completed.");
                }

                task = _scheduledTasks.NextTask();
            }

            this.SetInstrumentState(InstrumentState.Idle, null);
        }

        #endregion


        #region Image Returns
        /// <summary>
        /// The scan type of the first image decides how the whole list is handled. Null or empty
        /// lists are ignored, and the save decision is made once for the entire list.
        /// </summary>
        private void ProcessImageListReturn(List<LxImage> images)
        {
            if (images == null || images.Count == 0)
            {
                return;
            }

            bool delete_previous_scan;
            bool should_raw_images_be_saved;
            UpdateElapseTimeAndCheckedShouldRawImagesBeSaved(images, out should_raw_images_be_saved, out delete_previous_scan);
            if (images[0].ChannelInfo.ChannelScanType == ScanType.SingleZ)
            {
                var composited_images = this.ProcessAndBroadcastImages(images, montageImage: true);
                SaveImagesToExperiment(should_raw_images_be_saved ? images : null, composited_images, delete_previous_scan, false, false);
            }
            else if (images[0].ChannelInfo.ChannelScanType == ScanType.GreyScale || images[0].ChannelInfo.ChannelScanType == ScanType.FocusOverlay)
            {
                var contrast_enhanced_images = this.EnhanceContrastAndBroadcastImages(images);
                SaveImagesToExperiment(should_raw_images_be_saved ? images : null, contrast_enhanced_images, delete_previous_scan, true, false);
            }
            else if (images[0].ChannelInfo.ChannelScanType == ScanType.ZStack)
            {
                {
                    // Z-stacks are split by ZScanIndex from 1 to the scan count, and each slice is
                    // processed without a montage and saved separately. The previous scan is never
                    // deleted here, whatever the save rule decided.
                    var z_scan_count = ChannelInfo.GetNumberOfZScans(images);
                    for (var zi = 1; zi <= z_scan_count; zi++)
                    {
                        var z_stacked = images.Where(x => x.ChannelInfo.ChannelZScanIndex == zi).ToList();
                        // process if needed
                        this.ProcessImageMontageParameters(z_stacked);
                        var composited_images = this.ProcessAndBroadcastImages(z_stacked, montageImage: false);
                        SaveImagesToExperiment(should_raw_images_be_saved ? z_stacked : null, composited_images, false, true, true);
                    }
                    return;
                }
            }
            else
            {
                // process if needed
                this.ProcessImageMontageParameters(images);
                var composited_images = this.ProcessAndBroadcastImages(images, montageImage: true);
                SaveImagesToExperiment(should_raw_images_be_saved ? images : null, composited_images, delete_previous_scan, true, false);
            }
        }

        /// <summary>
        /// Stamps each image with its minutes since the step started, tracks the scan index,
        /// capture time and scan interval, and then decides whether to save and whether to delete
        /// the previous scan. The rules apply in this order: no raw saving; a negative maximum
        /// saves everything; a zero maximum or zero duration saves and deletes; a maximum of one
        /// keeps only scan index 1; otherwise a compressed schedule is used.
        /// </summary>
        private void UpdateElapseTimeAndCheckedShouldRawImagesBeSaved(List<LxImage> images, out bool save_raw_images, out bool delete_previous_scan)
        {
            delete_previous_scan = false;
            // images are never saved until the end of each step manually        
            save_raw_images = false;
            if (images == null || images.Count <= 0)
            {
                return;
            }
            // update time since step start
            foreach (var image in images)
            {
                if (image.ChannelInfo != null && _stepStartTime != null)
                {
                    image.ChannelInfo.TimeSinceStepStartInMin = (image.CaptureTime - _stepStartTime.Value).TotalMinutes;
                }
            }

            // update index
            if (images[0].ChannelInfo.CartridgeScanIndex > _currentCartridgeScanIndex)
            {
                _currentCartridgeScanIndex = images[0].ChannelInfo.CartridgeScanIndex;
                var lastscancaptime = _currentCartridgeScanTime;
                _currentCartridgeScanTime = LxImage.GetFirstCaptureTime(images);

                // calculate current scan interval
                if (lastscancaptime != null)
                {
                    // The interval is the gap between the first capture times of consecutive
                    // scans. Until two scans have been seen, the value from InitSaveingRawImage is
                    // used.
                    _scanInterval = (_currentCartridgeScanTime.Value - lastscancaptime.Value).TotalMinutes;
                    LCDataLog.Debug($"Scan Interval: { _scanInterval } minutes");
                }
            }

            if (!_saveRawImages)
            {
                // if the step is not saving raw images, do not save the image
                save_raw_images = false;
                delete_previous_scan = false;
                return;
            }

            // if max_number_of_images is negative, then save all images
            if (_stepMaxNumberOfImages < 0)
            {
                delete_previous_scan = false;
                save_raw_images = true;
                return;
            }

            // if max_number_of_images is zero, then remove existing image if exists and do not save
            if (_stepMaxNumberOfImages == 0 || _stepDurationInMin <= 0)
            {
                delete_previous_scan = true;
                save_raw_images = true;
                return;
            }

            // if only one image is supposed to be saved, then save the first images and do not remove existing
            if (_stepMaxNumberOfImages == 1)
            {
                delete_previous_scan = false;
                save_raw_images = _currentCartridgeScanIndex == 1;
                return;
            }

            // >= 2 images to save will come here
            // delete the saved scan in the last protocol iteration
            var lastCartridgeScanSaveTime = this.InstrumentData.ActiveExperiment.GetLastSavedCartridgeScanTime(images[0].ChannelInfo.StepID, images[0].ChannelInfo.CartridgeScanIndex);
            if (lastCartridgeScanSaveTime != null)
            {
                // Deletion is requested when the previous saved scan came later than the step
                // duration after the step started. That decision only stands on the two returns
                // below, because the compressed path clears it.
                delete_previous_scan = (lastCartridgeScanSaveTime.Value - _stepStartTime.Value).TotalMinutes > _stepDurationInMin;
            }
            else
            {
                delete_previous_scan = false;
            }

            // A scan that is already the current saved cartridge scan is always saved again.
            if (InstrumentData.ActiveExperiment.IsScanCurrentSavedCartridgeScan(images[0].ChannelInfo.StepID, images[0].ChannelInfo.CartridgeScanIndex))
            {
                save_raw_images = true;
                return;
            }

            // check whether the step duration is exceces

            var scan_time_from_step_start = (_currentCartridgeScanTime.Value - _stepStartTime.Value).TotalMinutes;
            if (scan_time_from_step_start > _stepDurationInMin)
            {
                save_raw_images = true;
                return;
            }
            delete_previous_scan = false;
            // use different approches
            double compression_power = 1d;
            // if some max_number_of_image from the second image needed to be saved
            if (_stepDurationInMin > _stepMaxNumberOfImages)
            {
                // The exponent is chosen so that a scan time of (duration - 1) maps to an index of
                // about (max - 1). For example, with max 5 and duration 17, the exponent is log 4
                // / log 16 = 0.5. Scans at 0, 1, 4, 9 and 16 minutes then reach indices 0 to 4,
                // and each new index is saved once.
                compression_power = Math.Log(_stepMaxNumberOfImages - 1) / Math.Log(_stepDurationInMin - 1);
            }
            int compression_index = (int)Math.Pow(scan_time_from_step_start, compression_power);

            // save if the compression index jump increases or at least the last 4 scans
            if ((compression_index > _lastSavedCompressionIndex) || scan_time_from_step_start > _stepDurationInMin - 1.75 * _scanInterval)
            {
                save_raw_images = true;
                _lastSavedCompressionIndex = compression_index;
            }
            else
            {
                save_raw_images = false;
            }
        }

        /// <summary>
        /// Resets the raw-image save tracking. The -1 values let the first scan index and
        /// compression index 0 count as new, and the interval is 1 minute until a real gap has been
        /// measured.
        /// </summary>
        private void InitSaveingRawImage()
        {
            _lastSavedCompressionIndex = -1;
            _currentCartridgeScanIndex = -1;
            _currentCartridgeScanTime = null;
            _scanInterval = 1;
        }
        #endregion
        #endregion Operation
        #endregion Methods
    }
}
