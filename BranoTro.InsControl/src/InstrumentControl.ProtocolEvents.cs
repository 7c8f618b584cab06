/*
 * Connects the protocol engine to the instrument controller and reacts to a run's lifecycle.
 * ConfigureProtocolEngine maps each protocol operation type to a handler, answers step
 * pre-conditions with door, clamp and cartridge queries, and subscribes the lifecycle handlers
 * below. Each operation change is appended to the active experiment, which is saved in the
 * background; the instrument state is then refreshed and an update is broadcast. Completion,
 * error, cancel and abort each detach the image-list handler, save the experiment and clear
 * experiment logging, while cancel and abort also delete the experiment folder. Two helpers fill
 * in simulated device state and set or read per-module WCF callback flags through ModuleType bit
 * flags.
 */
namespace BranoTro.InsControl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows;

    using BrineTo.DataModel;

    using BranoTro.Common.OS;
    using BranoTro.DAQmx;
    using BranoTro.DerivedDevices;
    using BranoTro.ExceptionHandler;
    using BranoTro.Experiment;
    using BranoTro.Focus;
    using BranoTro.SolmetoCamera;
    using BranoTro.MessagingInterfaces;
    using BranoTro.TecanPump;

    using Microsoft.Win32;

    using Common = BranoTro.Common;

    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using BranoTro.ClampMotor;
    using BranoTro.Common.DataModel.Protocol;
    using BranoTro.InsProtocol;
    using BranoTro.Analysis;
    using BranoTro.TecTemperature;
    using BranoTro.XYZStage;
    using Prism.Commands;

    /// <summary>
    /// The Instrument Control 
    /// </summary>
    public partial class InstrumentControl : IInstrumentControl
    {
        /// <summary>
        /// Registers handlers and subscribes events with +=, so this is meant to run once: a second
        /// call would attach every lifecycle handler again, and each event would then run its
        /// handler twice.
        /// </summary>
        private void ConfigureProtocolEngine()
        {
            // log4net returns the logger registered under this name, so protocol output goes
            // wherever the logging configuration routes the "Protocol" logger.
            ProtocolEngine.ProtocolLogger = log4net.LogManager.GetLogger("Protocol");

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_NoOp, IOP_NoOp);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_Wait, IOP_Wait);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitForDoorOpen, IOP_WaitForDoorOpen);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitForDoorOpenIfCartridgePresent, IOP_WaitForDoorOpenIfCartridgePresent);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitForDoorOpenIfCartridgeNotPresent, IOP_WaitForDoorOpenIfCartridgeNotPresent);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitForDoorClose, IOP_WaitForDoorClose);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_InsertCartridge, IOP_InsertCartridge);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_RemoveCartridge, IOP_RemoveCartridge);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_HomePumpAndApplyClamp, IOP_HomePumpAndApplyClamp);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_HomeStageAndReleaseClamp, IOP_HomeStageAndReleaseClamp);
            // Pump homing is mapped to the same method as IOP_HomePumpAndApplyClamp, so both
            // operation types run identical code, including any clamp action that method takes.
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_PumpToHomePosition, IOP_HomePumpAndApplyClamp);
            // Likewise, StageToHomePosition shares the IOP_HomeStageAndReleaseClamp handler, so it
            // behaves exactly like that operation.
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_StageToHomePosition, IOP_HomeStageAndReleaseClamp);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitingForTemperature, IOP_WaitingForTemperature);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_ConditioningCore, IOP_ConditioningCore);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitingForCool, IOP_WaitingForCool);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_WaitingForWarm, IOP_WaitingForWarm);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_PreCollectionTemperature, IOP_PreCollectionTemperature);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_StartThermalProtocol, IOP_StartThermalProtocol);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_StopThermalProtocol, IOP_StopThermalProtocol);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_StartPostRunHeating, IOP_StartPostRunHeating);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_StopPostRunHeating, IOP_StopPostRunHeating);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_ResumePostRunHeating, IOP_ResumePostRunHeating);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_DispenseSamples, IOP_DispenseSamples);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_LoadSampleInChannel, IOP_LoadSampleInChannel);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_AdvanceSample, IOP_AdvanceSample);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_Prescan, IOP_Prescan);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_ResumeScan, IOP_ResumeScan);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_FullScan, IOP_FullScan);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_StopLevitationScan, IOP_StopLevitationScan);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_3DScan, IOP_3DScan);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_CompleteImageAnalysis, IOP_CompleteImageAnalysis);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_ResetScan, IOP_ResetScan);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_FlowSamples, IOP_FlowSamples);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_FlowIndvSamples, IOP_FlowIndvSamples);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_InitLevitation, IOP_InitLevitation);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_Cancel, IOP_Cancel);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_MoveStageToPosition, IOP_MoveStageToPosition);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_MoveStageToLockingPosition, IOP_MoveStageToLockingPosition);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_DetectCoreFiducials, IOP_DetectCoreFiducials);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_DetectCoreMagnets, IOP_DetectCoreMagnets);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_ShutdownInstrument, IOP_ShutdownInstrument);

            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_EnableUserAttention, IOP_EnableUserAttention);
            ProtocolEngine.RegisterOperationHandler(ProtocolOperationType.IOP_DisableUserAttention, IOP_DisableUserAttention);

            // Operation changes go to ProtocolEngine_ProtocolUpdated, which records the operation
            // and saves the experiment; the start handler also calls it directly.
            ProtocolEngine.ActiveOperationChanged += ProtocolEngine_ProtocolUpdated;
            ProtocolEngine.ProtocolStarted += ProtocolEngine_ProtocolStarted;
            ProtocolEngine.ProtocolCompleted += ProtocolEngine_ProtocolCompleted;
            ProtocolEngine.ProtocolErrored += ProtocolEngine_ProtocolErrored;
            ProtocolEngine.ProtocolCancelled += ProtocolEngine_ProtocolCancelled;
            ProtocolEngine.ProtocolAborted += ProtocolEngine_ProtocolAborted;

            // Errors reported by the imaging module and the magnetic core go straight to the
            // engine's abort method, so a module failure ends the running protocol through the
            // engine rather than through this class.
            _imagingModule.OnReturnError += ProtocolEngine.AbortProtocolWithError;
            this._MagneticCoreControl.OnReturnError += ProtocolEngine.AbortProtocolWithError;

            // Step pre-conditions are answered by the same FunctionalCommand queries the IOP handlers use.
            ProtocolEngine.RegisterConditionHandler(ProtocolStepCondition.DOOR_OPEN, c => IsFunctionalQueryTrue((QueryType)CommandType.SystemQuery_DeviceDoor));
            // The negated conditions DOOR_CLOSE, CLAMP_OFF and CARTRIDGE_OUT count as met whenever
            // IsFunctionalQueryTrue returns false, and that includes a query that fails with a
            // non-OK status. DOOR_OPEN and DOOR_CLOSE both use the door system-query value, cast
            // from CommandType to QueryType.
            ProtocolEngine.RegisterConditionHandler(ProtocolStepCondition.DOOR_CLOSE, c => !IsFunctionalQueryTrue((QueryType)CommandType.SystemQuery_DeviceDoor));
            ProtocolEngine.RegisterConditionHandler(ProtocolStepCondition.CLAMP_ON, c => IsFunctionalQueryTrue(QueryType.CheckClampApplied));
            ProtocolEngine.RegisterConditionHandler(ProtocolStepCondition.CLAMP_OFF, c => !IsFunctionalQueryTrue(QueryType.CheckClampApplied));
            ProtocolEngine.RegisterConditionHandler(ProtocolStepCondition.CATRIDGE_IN, c => IsFunctionalQueryTrue(QueryType.CheckCartridgePresent));
            ProtocolEngine.RegisterConditionHandler(ProtocolStepCondition.CARTRIDGE_OUT, c => !IsFunctionalQueryTrue(QueryType.CheckCartridgePresent));
        }

        /// <summary>
        /// Sends a single query through the functional command module and reads it as a yes/no
        /// answer. It is true only when the response status is OK and the returned value is true. A
        /// non-OK status short-circuits, so the value is never read.
        /// </summary>
        private bool IsFunctionalQueryTrue(QueryType query)
        {
            CommandMessage rsp = _functionalCommand.RunQuery(new CommandMessage((int)query));
            return rsp.IsStatusCodeOK && rsp.GetQueryValueBool() == true;
        }

        /// <summary>
        /// Runs on every operation change. Under a lock on the experiment object it appends the
        /// operation, then saves the file on a pool thread that takes the same lock, so appends and
        /// saves never run at the same time on that object. Instrument state is refreshed and an
        /// update is broadcast even when no experiment is active.
        /// </summary>
        private void ProtocolEngine_ProtocolUpdated(object sender, ProtocolEngineEventArgs e)
        {
            try
            {
                // The experiment is read once into a local, so the background save writes the
                // experiment that was active when the event fired, even if ActiveExperiment
                // changes before the task runs.
                var experiment = InstrumentData.ActiveExperiment;
                if (experiment != null)
                {
                    // A null operation skips the append, but the file is still saved and the
                    // update is still sent.
                    if (e.Operation != null)
                    {
                        lock (experiment)
                        {
                            experiment.OperationExecutionList.Add(e.Operation);
                        }
                    }

                    // Save the current state to the file
                    Task.Run(() =>
                    {
                        lock (experiment)
                        {
                            experiment.SaveExperimentFile(ExperimentProvider);
                        }
                    });
                }

                // Refreshes state before broadcasting, so the BC_ExperimentUpdate message carries
                // the state after this operation change.
                UpdateInstrumentExperimentState();

                SendExperimentUpdate(CommandType.BC_ExperimentUpdate);         
            }
            catch(System.Exception ex1)
            {
                // Exceptions that are not already BranoTroException are wrapped with
                // ICLoadProtocolError, so every failure is logged with an error code. Nothing is
                // rethrown, so a failure here never propagates back into the protocol engine.
                var lcEx = ex1 as BranoTroException;
                if (lcEx == null)
                {
                    lcEx = new BranoTroException(SolmetoErrorCodes.ICLoadProtocolError, ex1.Message, ex1);
                }

                LCLog.Error(lcEx.SolmetoErrorMessage, lcEx);
            }
        }

        /// <summary>
        /// Registers log data for the run under AppCommon path plus the experiment folder name; the
        /// cancel and abort handlers build the same path and delete it. It then reuses the update
        /// handler to record the first operation, save and broadcast. The handler expects
        /// ActiveExperiment to be set. If it is null, the NullReferenceException is caught and
        /// logged, and the update call is skipped.
        /// </summary>
        private void ProtocolEngine_ProtocolStarted(object sender, ProtocolEngineEventArgs e)
        {
            try
            {
                this.ExperimentLogControl.AddExperimentLogData(Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.AppCommon), this.InstrumentData.ActiveExperiment.ExperimentFolderName), this.InstrumentData.ActiveExperiment);
                // ProtocolEngine_ProtocolUpdated has its own try/catch, so failures inside it are
                // logged there and never reach this method's catch.
                ProtocolEngine_ProtocolUpdated(sender, e);
            }
            catch (System.Exception ex1)
            {
                var lcEx = ex1 as BranoTroException;
                if (lcEx == null)
                {
                    lcEx = new BranoTroException(SolmetoErrorCodes.ICLoadProtocolError, ex1.Message, ex1);
                }

                LCLog.Error(lcEx.SolmetoErrorMessage, lcEx);
            }
        }

        /// <summary>
        /// Sends the BC_ExperimentErrored broadcast through SendExperimentCompleted and then saves.
        /// Unlike cancel and abort, it keeps the experiment folder and leaves the CurrentRunPath
        /// registry value untouched.
        /// </summary>
        private void ProtocolEngine_ProtocolErrored(object sender, ProtocolEngineEventArgs e)
        {
            try
            {
                UpdateInstrumentExperimentState();

                SendExperimentCompleted(CommandType.BC_ExperimentErrored);

                // Detaching ProcessImageListReturn stops image lists from reaching this controller
                // after the run ends. Removing a handler that is not attached has no effect on a
                // standard event, so repeated cleanup does no harm.
                this._imagingModule.OnReturnImageList -= ProcessImageListReturn;

                if (InstrumentData.ActiveExperiment != null)
                {
                    // In case of an error, make sure to save the current state to the file
                    InstrumentData.ActiveExperiment.SaveExperimentFile(this.ExperimentProvider);
                    // Experiment logging is cleared only after the save, so entries written during
                    // the save still go to the experiment log.
                    Common.Logger.ClearExperimentLogging();
                }

            }
            catch (System.Exception ex1)
            {
                var lcEx = ex1 as BranoTroException;
                if (lcEx == null)
                {
                    lcEx = new BranoTroException(SolmetoErrorCodes.ICLoadProtocolError, ex1.Message, ex1);
                }

                LCLog.Error(lcEx.SolmetoErrorMessage, lcEx);
            }
            finally
            {
                // Runs in finally, so the instrument enters the error state with the engine's
                // exception even when any earlier step here throws.
                SetInstrumentErrorState(e.BranoTroException);
            }
        }

        /// <summary>
        /// Cleanup after a user cancel runs in this order: detach images, refresh state, save,
        /// clear logging, reset the run path, drop the log record, collect garbage, delete the run
        /// folder and broadcast. The broadcast goes through SendExperimentUpdate with
        /// BC_ExperimentCancelled, and it is skipped only when a step before it throws.
        /// </summary>
        private void ProtocolEngine_ProtocolCancelled(object sender, ProtocolEngineEventArgs e)
        {
            try
            {
                this._imagingModule.OnReturnImageList -= ProcessImageListReturn;

                UpdateInstrumentExperimentState();

                if (InstrumentData.ActiveExperiment != null)
                {
                    // Save the current state to the file
                    InstrumentData.ActiveExperiment.SaveExperimentFile(this.ExperimentProvider);
                    Common.Logger.ClearExperimentLogging();
                    // Clears the per-user registry value CurrentRunPath, so it no longer points at
                    // this run.
                    SysUtils.SetCurrentUserRegistryString("CurrentRunPath", "");

                    // The log record is removed by experiment GUID before the folder holding its
                    // data is deleted.
                    this.ExperimentLogControl.RemoveExperimentLogData(InstrumentData.ActiveExperiment.ExperimentGuid);
                    // A full collection followed by WaitForPendingFinalizers lets finalizers of
                    // objects that are no longer referenced run before the delete, which can
                    // release file handles they still hold.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // Same path the start handler gave to AddExperimentLogData, so this removes
                    // the folder created for the run.
                    var path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.AppCommon), InstrumentData.ActiveExperiment.ExperimentFolderName);

                    if (Directory.Exists(path))
                    {
                        // The recursive delete removes subfolders and the experiment logs under
                        // the folder. If it fails, the error is logged, and the cancelled
                        // broadcast below is still sent.
                        try
                        {
                            Directory.Delete(path, true);
                        }
                        catch (System.Exception ex2)
                        {
                            LCLog.Error(ex2.Message, ex2);
                        }
                    }
                }

                SendExperimentUpdate(CommandType.BC_ExperimentCancelled);
            }
            catch (System.Exception ex1)
            {
                var lcEx = ex1 as BranoTroException;
                if (lcEx == null)
                {
                    lcEx = new BranoTroException(SolmetoErrorCodes.ICLoadProtocolError, ex1.Message, ex1);
                }

                LCLog.Error(lcEx.SolmetoErrorMessage, lcEx);
            }
        }

        /// <summary>
        /// Protocol engine aborted.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ProtocolEngineEventArgs"/> instance containing the event data.</param>
        private void ProtocolEngine_ProtocolAborted(object sender, ProtocolEngineEventArgs e)
        {
            // Same cleanup as cancel, but without the forced garbage collection before the delete.
            // The aborted broadcast is sent unless a step before it fails; a failed delete is
            // only logged.
            try
            {
                this._imagingModule.OnReturnImageList -= ProcessImageListReturn;

                UpdateInstrumentExperimentState();

                if (InstrumentData.ActiveExperiment != null)
                {
                    // Save the current state to the file
                    InstrumentData.ActiveExperiment.SaveExperimentFile(this.ExperimentProvider);
                    Common.Logger.ClearExperimentLogging();
                    // Abort resets the registry run path just as cancel does, so no run is left
                    // recorded as current.
                    SysUtils.SetCurrentUserRegistryString("CurrentRunPath", "");

                    this.ExperimentLogControl.RemoveExperimentLogData(InstrumentData.ActiveExperiment.ExperimentGuid);

                    var path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.AppCommon), InstrumentData.ActiveExperiment.ExperimentFolderName);

                    if (Directory.Exists(path))
                    {
                        try
                        {
                            // Recursive delete with no garbage collection first. Any failure,
                            // including one caused by a file still in use, is only logged.
                            Directory.Delete(path, true);
                        }
                        catch (System.Exception ex2)
                        {
                            LCLog.Error(ex2.Message, ex2);
                        }
                    }
                }

                // Uses the same broadcast path as cancel, but with the BC_ExperimentAborted
                // command type.
                SendExperimentUpdate(CommandType.BC_ExperimentAborted);
            }
            catch (System.Exception ex1)
            {
                var lcEx = ex1 as BranoTroException;
                if (lcEx == null)
                {
                    lcEx = new BranoTroException(SolmetoErrorCodes.ICLoadProtocolError, ex1.Message, ex1);
                }

                LCLog.Error(lcEx.SolmetoErrorMessage, lcEx);
            }
        }

        /// <summary>
        /// Normal end of a run. It records the completion time, does the final save, clears logging
        /// and the run path, and for Instrument experiments writes a configuration snapshot. The
        /// experiment folder is kept, and BC_ExperimentCompleted is broadcast unless an earlier
        /// step throws.
        /// </summary>
        private void ProtocolEngine_ProtocolCompleted(object sender, ProtocolEngineEventArgs e)
        {
            try
            {
                this._imagingModule.OnReturnImageList -= ProcessImageListReturn;

                UpdateInstrumentExperimentState();

                if (InstrumentData.ActiveExperiment != null)
                {
                    // Make sure to log the completion time before saving
                    this.ExperimentLogControl.UpdateExperimentLogDataCompletionTime(InstrumentData.ActiveExperiment);

                    // Final save
                    string experimentFilePathName = InstrumentData.ActiveExperiment.SaveExperimentFile(this.ExperimentProvider);
                    Common.Logger.ClearExperimentLogging();
                    // The run path is cleared once the final save has succeeded; if the save
                    // throws, control jumps to the catch and this line does not run.
                    SysUtils.SetCurrentUserRegistryString("CurrentRunPath", "");

                    // Only Instrument-type experiments get the configuration snapshot; other types
                    // end with the save alone.
                    if (InstrumentData.ActiveExperiment.ExperimentType == Experiment.ExperimentType.Instrument)
                    {
                        string systemConfigPath = Path.Combine(BranoTro.Common.Logger.GetExperimentLoggingPath(Path.GetDirectoryName(experimentFilePathName)), "SystemConfig.json");
                        // The current SystemConfig is serialized as the file stands at completion,
                        // so the run keeps the configuration it finished with.
                        Common.Serialization.ToJsonFile(systemConfigPath, SystemConfig);
                    }
                }

                SendExperimentUpdate(CommandType.BC_ExperimentCompleted);
            }
            catch (System.Exception ex1)
            {
                var lcEx = ex1 as BranoTroException;
                if (lcEx == null)
                {
                    lcEx = new BranoTroException(SolmetoErrorCodes.ICLoadProtocolError, ex1.Message, ex1);
                }

                LCLog.Error(lcEx.SolmetoErrorMessage, lcEx);
            }
        }

        /// <summary>
        /// Updates the device state.
        /// </summary>
        private void UpdateDeviceState()
        {
            // Creates one false entry for each name in DeviceState; with N names the list has
            // indexes 0 to N-1. Indexing by (int)DeviceState below therefore works only if the
            // enum values run 0 to N-1; a larger value throws ArgumentOutOfRangeException.
            this.InstrumentData.DeviceState = new List<bool>(new bool[Enum.GetNames(typeof(DeviceState)).Length]);

            // The door entries follow the NI6001 simulation flag, and so do the cartridge entries
            // below.
            if (this._systemConfig.NI6001.IsSimulated)
            {
                this.InstrumentData.DeviceState[(int)DeviceState.DoorOpened] = this.InstrumentData.SimulatedInstrumentData.DoorOpened;
                // The paired entries are kept opposite: a simulated open door sets DoorOpened true
                // and DoorClosed false.
                this.InstrumentData.DeviceState[(int)DeviceState.DoorClosed] = !this.InstrumentData.SimulatedInstrumentData.DoorOpened;
            }

            if (this._systemConfig.NI6001.IsSimulated)
            {
                this.InstrumentData.DeviceState[(int)DeviceState.CartridgeInserted] = this.InstrumentData.SimulatedInstrumentData.CartridgeInserted;
                this.InstrumentData.DeviceState[(int)DeviceState.CartridgeRemoved] = !this.InstrumentData.SimulatedInstrumentData.CartridgeInserted;
            }

            if (this._systemConfig.Clamp.IsSimulated)
            {
                this.InstrumentData.DeviceState[(int)DeviceState.ClampApplied] = this.InstrumentData.SimulatedInstrumentData.ClampApplied;
                this.InstrumentData.DeviceState[(int)DeviceState.ClampReleased] = !this.InstrumentData.SimulatedInstrumentData.ClampApplied;
            }

            if (this._systemConfig.Thermal.IsSimulated)
            {
                // Thermal has a single on/off entry, taken from ThermalControlIsOn.
                this.InstrumentData.DeviceState[(int)DeviceState.ThermalOnOff] = this.InstrumentData.SimulatedInstrumentData.ThermalControlIsOn;
            }

            if (this._systemConfig.Pump.IsSimulated)
            {
                this.InstrumentData.DeviceState[(int)DeviceState.PumpIdle] = this.InstrumentData.SimulatedInstrumentData.PumpIsIdle;
                this.InstrumentData.DeviceState[(int)DeviceState.PumpBusy] = !this.InstrumentData.SimulatedInstrumentData.PumpIsIdle;
            }

            if (this._systemConfig.XYZStage.IsSimulated)
            {
                // The three stage flags are copied independently rather than derived from one
                // value, so the simulated data alone decides whether several are true at once.
                this.InstrumentData.DeviceState[(int)DeviceState.StageAtHome] = this.InstrumentData.SimulatedInstrumentData.StageAtHome;
                this.InstrumentData.DeviceState[(int)DeviceState.StageAtReady] = this.InstrumentData.SimulatedInstrumentData.StageAtReady;
                this.InstrumentData.DeviceState[(int)DeviceState.StageAtInProgress] = this.InstrumentData.SimulatedInstrumentData.StageAtInProgress;
            }
        }

        /// <summary>
        /// Updates the WCF callback.
        /// </summary>
        /// <param name="moduleType">Type of the module.</param>
        /// <param name="valueToSet">if set to <c>true</c> [value to set].</param>
        /// <returns></returns>
        private bool UpdateWCFCallback(ModuleType moduleType, bool valueToSet)
        {
            string message = "Module: ";

            if ((moduleType & ModuleType.SampleProcessor) != 0)
            {
                this.SampleProcessorModule.EnableWCFCallback = valueToSet;
                message += "Sample Processor, ";
            }

            if ((moduleType & ModuleType.Housing) != 0)
            {
                this.HousingModule.EnableWCFCallback = valueToSet;
                message += "Housing, ";
            }

            if ((moduleType & ModuleType.Imaging) != 0)
            {
                this.ImagingModule.EnableWCFCallback = valueToSet;
                message += "Imaging, ";
            }

            if ((moduleType & ModuleType.Calibrator) != 0)
            {
                this.CalibratorModule.EnableWCFCallback = valueToSet;
                message += "Calibrator, ";
            }

            if ((moduleType & ModuleType.Focus) != 0)
            {
                this.FocusControl.EnableWCFCallback = valueToSet;
                message += "Focus, ";
            }

            if ((moduleType & ModuleType.Clamp) != 0)
            {
                this.ClampMotorControl.EnableWCFCallback = valueToSet;
                message += "Clamp, ";
            }

            if ((moduleType & ModuleType.Camera) != 0)
            {
                this.CameraControl.EnableWCFCallback = valueToSet;
                message += "Camera, ";
            }

            if ((moduleType & ModuleType.Pump) != 0)
            {
                this.PumpControl.EnableWCFCallback = valueToSet;
                message += "Pump, ";
            }

            if ((moduleType & ModuleType.Thermal) != 0)
            {
                // The Thermal bit maps to TemperatureControl, and its log label reads Temperature.
                this.TemperatureControl.EnableWCFCallback = valueToSet;
                message += "Temperature, ";
            }

            if ((moduleType & ModuleType.XYZStage) != 0)
            {
                this.XYZStageControl.EnableWCFCallback = valueToSet;
                message += "XYZ Stag, ";
            }

            if ((moduleType & ModuleType.Cartridge) != 0)
            {
                this.CartridgeControl.EnableWCFCallback = valueToSet;
                message += "Cartridge, ";
            }

            if ((moduleType & ModuleType.Door) != 0)
            {
                this.DoorControl.EnableWCFCallback = valueToSet;
                message += "Door, ";
            }

            if ((moduleType & ModuleType.EnclosureFan) != 0)
            {
                this.EnclosureFanControl.EnableWCFCallback = valueToSet;
                message += "Enclosure, ";
            }

            if ((moduleType & ModuleType.LightSource) != 0)
            {
                this.LightSourceControl.EnableWCFCallback = valueToSet;
                message += "Light Source, ";
            }

            if ((moduleType & ModuleType.StatusLED) != 0)
            {
                this.StatusLEDControl.EnableWCFCallback = valueToSet;
                message += "Status LED, ";
            }

            if ((moduleType & ModuleType.LCD) != 0)
            {
                this.LCDBacklightControl.EnableWCFCallback = valueToSet;
                message += "LCD, ";
            }

            if ((moduleType & ModuleType.NI6001) != 0)
            {
                // The NI6001 bit maps to DigitalIOControl.
                this.DigitalIOControl.EnableWCFCallback = valueToSet;
                message += "NI6001, ";
            }

            if ((moduleType & ModuleType.FunctionalCommand) != 0)
            {
                this.FunctionalCommand.EnableWCFCallback = valueToSet;
                message += "Functional Command, ";
            }

            if ((moduleType & ModuleType.MagneticCore) != 0)
            {
                this.MagneticCoreControl.EnableWCFCallback = valueToSet;
                message += "Magnetic Core ";
            }

            // The closing text depends only on valueToSet. If no known bit is set, the message is
            // just the prefix followed by the enabled or disabled text.
            if (valueToSet)
            {
                message += "WCF callback enabled.\n";
            }
            else
            {
                message += "WCF callback disabled.\n";
            }

            LCLog.Debug(message);
            // The text is appended, so LocalCmdText grows with each call.
            this.InstrumentData.LocalCmdText += message;

            return true;
        }

        /// <summary>
        /// Gets the WCF callback status.
        /// </summary>
        /// <returns></returns>
        private uint GetWCFCallbackStatus() 
        {
            // Starting from ModuleType.None, a result equal to (uint)ModuleType.None means no
            // checked module has its callback enabled.
            ModuleType moduleList = ModuleType.None;

            if (this.SampleProcessorModule.EnableWCFCallback) 
            {
                moduleList = moduleList | ModuleType.SampleProcessor;
            }

            if (this.HousingModule.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Housing;
            }

            if (this.ImagingModule.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Imaging;
            }

            if (this.CalibratorModule.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Calibrator;
            }

            if (this.FocusControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Focus;
            }

            if (this.ClampMotorControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Clamp;
            }

            if (this.CameraControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Camera;
            }

            if (this.PumpControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Pump;
            }

            if (this.TemperatureControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Thermal;
            }

            if (this.XYZStageControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.XYZStage;
            }

            if (this.CartridgeControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Cartridge;
            }

            if (this.DoorControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.Door;
            }

            if (this.EnclosureFanControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.EnclosureFan;
            }

            if (this.LightSourceControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.LightSource;
            }

            if (this.DigitalIOControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.NI6001;
            }

            if (this.FunctionalCommand.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.FunctionalCommand;
            }

            if (this.StatusLEDControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.StatusLED;
            }

            if (this.LCDBacklightControl.EnableWCFCallback)
            {
                moduleList = moduleList | ModuleType.LCD;
            }

            // The caller gets the raw bit pattern, so it must decode it with the same ModuleType
            // flag values.
            return (uint)moduleList;
        }
    }
}
