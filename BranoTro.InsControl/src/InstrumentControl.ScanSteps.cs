/*
 * Implements protocol-step handlers that drive sample flow, levitation, prescan, resume, full,
 * Z-stack, reset and stop scans, and final report generation by sending command messages to the
 * instrument. The protocol engine calls each handler with ValidateOnly set to estimate duration or
 * mark the step a no-op, and again without it to do the work. Scanning handlers first set the
 * shared raw-image fields (_saveRawImages, _stepMaxNumberOfImages, _stepStartTime,
 * _stepDurationInMin, _checkNextScanTime), then call InitSaveingRawImage, then attach
 * ProcessImageListReturn to the imaging module. Most of them detach it once the scan ends, and
 * IOP_StopLevitationScan detaches it after stopping a running scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.OS;
using BranoTro.Common.Service;
using BranoTro.Common.UI;
using BranoTro.DAQmx;
using BranoTro.DerivedDevices;
using BranoTro.ExceptionHandler;
using BranoTro.Focus;
using BranoTro.ImageProcessing;
using BranoTro.InsProtocol;
using BranoTro.SolmetoCamera;
using BranoTro.MessagingInterfaces;
using BranoTro.ClampMotor;
using BranoTro.Reports;
using BranoTro.TecanPump;
using BranoTro.TecTemperature;
using BranoTro.XYZStage;
using System.Globalization;
using BranoTro.Experiment;
using BrineTo.DataModel;
using log4net;

namespace BranoTro.InsControl
{
    public partial class InstrumentControl : BrineTo.DataModel.IInstrumentControl
    {
        /// <summary>
        /// Flows and collects each enabled sample channel not yet collected for this step, one
        /// channel at a time. Returns true only if every channel command succeeded; the validate
        /// pass always returns true.
        /// </summary>
        public bool IOP_FlowIndvSamples(ProtocolEngineHandlerArgs args)
        {
            // Optional parameters are read before the ValidateOnly branch because the modulation
            // value also feeds the time estimate.
            var sampleFlowModulation = GetSampleFlowModulation(args);

            // Defaults apply when a key is absent: a one-minute capture interval, bright-field
            // only, no exposure cap (double.MaxValue), and equal image counts.
            var imageCaptureInterval = 1d;
            if (args.Parameters.ContainsKey("FlowSampleImageCaptureInterval")) imageCaptureInterval = args.Parameters["FlowSampleImageCaptureInterval"].DoubleValue;
            bool brightFieldOnly = true;
            if (args.Parameters.ContainsKey("FlowSampleBrightFieldImageOnly")) brightFieldOnly = args.Parameters["FlowSampleBrightFieldImageOnly"].BooleanValue;
            var stainedExposureMaxFactor = double.MaxValue;
            if (args.Parameters.ContainsKey("FlowSampleStainImageMaxExposureFactor")) stainedExposureMaxFactor = args.Parameters["FlowSampleStainImageMaxExposureFactor"].DoubleValue;
            var equalNumberOfImaging = true;
            if (args.Parameters.ContainsKey("IsNumberOfSampleFlowImagesEqual")) equalNumberOfImaging = args.Parameters["IsNumberOfSampleFlowImagesEqual"].BooleanValue;

            // The validate pass either marks the step a no-op or asks the instrument for a time
            // estimate; it never moves fluid.
            if (args.ValidateOnly)
            {
                // With SkipSampleFlowStep true the step is flagged as a no-op for this run, and no
                // estimate is requested.
                if (args.Parameters.ContainsKey("SkipSampleFlowStep") && args.Parameters["SkipSampleFlowStep"].BooleanValue)
                {
                    args.Operation.IsNoOpForThisRun = true;
                    return true;
                }
                // The count uses the same filter as the run loop below, so the estimate covers
                // only channels still left to process.
                int numOfSamplesRemaining = 0;

                foreach (var samp in InstrumentData.ActiveExperiment.Samples)
                {
                    if (samp != null && samp.Enabled && !InstrumentData.ActiveExperiment.IsChannelCollected(samp.Channel, args.Step.StepID))
                        numOfSamplesRemaining++;
                }

                var estimateTimeCommand = new CommandMessage(CommandType.QUERY_SAMPLE_FLOW_ESTIMATE);
                estimateTimeCommand.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_FLOW_STEP], Enum.GetName(typeof(SampleStep), SampleStep.IndividualChannelFlowAndCollection));
                estimateTimeCommand.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_COUNT], numOfSamplesRemaining.ToString(CultureInfo.InvariantCulture));
                if (sampleFlowModulation != null)
                    estimateTimeCommand.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.FLOW_MODULATION], sampleFlowModulation);

                // The reply is in minutes and is truncated to whole seconds, so 2.5 minutes gives
                // 150 and 0.51 gives 30. A failed query or a null value leaves DurationSeconds
                // unchanged.
                var estimateTimeResult = FunctionalCommand.RunQuery(estimateTimeCommand);
                if (estimateTimeResult.IsStatusCodeOK)
                {
                    if (estimateTimeResult.GetQueryValueDouble() != null)
                        args.Step.DurationSeconds = (int)(estimateTimeResult.GetQueryValueDouble().Value * 60d);
                }
                return true;
            }

            // Raw flow images are saved unless SaveRawFlowScans says otherwise; no image cap, step
            // duration or next-scan timing applies to this step.
            SetLEDDisplayState(args.Operation);
            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawFlowScans"))
                _saveRawImages = args.Parameters["SaveRawFlowScans"].BooleanValue;
            _stepMaxNumberOfImages = -1;
            _stepDurationInMin = -1;
            _checkNextScanTime = false;

            InitSaveingRawImage();

            // The handler is attached only when the delegate is empty, so repeated steps don't add
            // it twice; if some other handler is already attached, this one is not added.
            if (_imagingModule.OnReturnImageList == null)
                _imagingModule.OnReturnImageList += ProcessImageListReturn;

            var allPassed = true;

            // Null, disabled and already collected channels are skipped, so running the step again
            // processes only the remaining ones.
            foreach (var sample in InstrumentData.ActiveExperiment.Samples)
            {
                if (sample != null && sample.Enabled && !InstrumentData.ActiveExperiment.IsChannelCollected(sample.Channel, args.Step.StepID))
                {
                    LCProtocolLog.Info(string.Format("Separate lane {0} with split line value {1} ...", sample.Channel, sample.SplitValue));
                    // LevitationEnd and _stepStartTime are reset for each channel, marking when
                    // that channel's flow began.
                    sample.LevitationEnd = DateTimeOffset.Now;
                    _stepStartTime = DateTimeOffset.Now;
                    var commandMsg = new CommandMessage(CommandType.FLOW_ONE_SAMPLE_CHANNEL);
                    commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID], args.Step.StepID);
                    commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_CHANNEL], sample.Channel.ToString(CultureInfo.InvariantCulture));
                    commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_SPLIT_LINE_VALUE], sample.SplitValue.ToString(CultureInfo.InvariantCulture));
                    commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.IMAGE_CAPTURE_INTERVAL_IN_MINS], imageCaptureInterval.ToString(CultureInfo.InvariantCulture));
                    commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_STAIN_CHANNEL_IMAGE_MAX_EXPOSURE], stainedExposureMaxFactor.ToString(CultureInfo.InvariantCulture));
                    commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.CONDUCT_BRIGHTFIELD_IMAGE_ONLY], brightFieldOnly.ToString());
                    if (sampleFlowModulation != null)
                        commandMsg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.FLOW_MODULATION], sampleFlowModulation);

                    var result = FunctionalCommand.RunActions(commandMsg);
                    // A failed channel clears allPassed but doesn't stop the loop; later channels
                    // are still flowed.
                    allPassed &= result.IsStatusCodeOK;
                    if (result.IsStatusCodeOK) LCProtocolLog.Info(string.Format("Separate lane {0} completed", sample.Channel));
                    else LCProtocolLog.Info(string.Format("Separate lane {0} failed", sample.Channel));

                    // The experiment file is saved after every channel, whether it passed or
                    // failed.
                    InstrumentData.ActiveExperiment.SaveExperimentFile(ExperimentProvider);
                }
            }

            // Detached before waiting, so images that arrive after the last channel are no longer
            // handled here.
            _imagingModule.OnReturnImageList -= ProcessImageListReturn;

            // Blocks until one of the step's cancellation tokens is signalled, before completion
            // is reported.
            args.CancelTokens.WaitAny();

            // The completion callback carries every sample, including skipped ones, serialized as
            // JSON.
            var resultMsg = new CommandMessage(CommandType.SAMPLE_PROCESSING_COMPLETED, StatusCode.STATUS_CODE_OK);
            var json = Serialization.ToJson(InstrumentData.ActiveExperiment.Samples);
            resultMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_SEPARATION], json);

            RunCallbackCommand(resultMsg);

            // With IsNumberOfSampleFlowImagesEqual true (the default), extra processed images for
            // this step are trimmed.
            if (equalNumberOfImaging) 
                TrimExtraProcessedImages(args.Step.StepID);

            // Booster threads of the image save/delete service are enabled only after the whole
            // flow step is done.
            ImageSaveDeleteService.EnableBoosterThreads();
            return allPassed;
        }

        /// <summary>
        /// Stamps levitation start times on enabled samples and sends the levitation initialize
        /// command; the result is that command's status.
        /// </summary>
        public bool IOP_InitLevitation(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly) return true;

            LCProtocolLog.Info("Levitation initializing ...");
            foreach (var sample in InstrumentData.ActiveExperiment.Samples)
            {
                if (sample != null && sample.Enabled)
                {
                    // An existing LevitationStart is kept, so rerunning this step doesn't move the
                    // start time.
                    if (!sample.LevitationStart.HasValue) sample.LevitationStart = DateTimeOffset.Now;
                }
            }
            SetLEDDisplayState(args.Operation);

            var initLevitationMsg = new CommandMessage(CommandType.EXPLORE_LEVITATE_INITIALIZE);

            var initLevitationResult = FunctionalCommand.RunActions(initLevitationMsg);
            return initLevitationResult.IsStatusCodeOK;
        }

        /// <summary>
        /// Sends the advance command with the channel numbers of enabled samples as a JSON list.
        /// </summary>
        public bool IOP_AdvanceSample(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly) return true;

            LCProtocolLog.Info("Advance samples ...");
            SetLEDDisplayState(args.Operation);

            var advanceSamplesMsg = new CommandMessage(CommandType.EXPLORE_LEVITATE_ADVANCE_INDV_SAMPLES);
            var channels = InstrumentData.ActiveExperiment.GetChannelsOfEnabledChannels();
            var channelListParam = Serialization.ToJson(channels);
            advanceSamplesMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SAMPLE_CHANNELS], channelListParam);

            var advanceSamplesResult = FunctionalCommand.RunActions(advanceSamplesMsg);

            return advanceSamplesResult.IsStatusCodeOK;
        }

        /// <summary>
        /// Runs the full prefocus scan, waits for the cartridge barcode, updates the splitter
        /// position database, and aligns the montage displays unless cancelled.
        /// </summary>
        public bool IOP_Prescan(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                if (InstrumentData?.ActiveExperiment?.Samples != null)
                {
                    var channelCount = InstrumentData.ActiveExperiment.Samples.Count(x => x.Enabled);
                    // For example, three enabled samples give 36 seconds. With no sample list,
                    // DurationSeconds is left as is.
                    args.Operation.DurationSeconds = 12 * channelCount; //12 secs per channel
                }

                return true;
            }

            // _stepStartTime comes from the active protocol step's start time, not from the clock.
            SetLEDDisplayState(args.Operation);
            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawPreScans"))
                _saveRawImages = args.Parameters["SaveRawPreScans"].BooleanValue;
            _stepMaxNumberOfImages = -1;
            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            _stepDurationInMin = -1;
            _checkNextScanTime = false;

            InitSaveingRawImage();

            if (_imagingModule.OnReturnImageList == null)
                _imagingModule.OnReturnImageList += ProcessImageListReturn;


            var commandPrescan = new CommandMessage(CommandType.FULL_PREFOCUS_SCAN);
            commandPrescan.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID], args.Step.StepID);
            var commandPrescanResult = FunctionalCommand.RunActions(commandPrescan);

            // Polls every 500 ms until the barcode reads present, the query fails, or cancellation
            // is requested.
            var commandBarcode = _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
            while (commandBarcode.IsStatusCodeOK && commandBarcode.GetQueryValueBool() != true)
            {
                if (args.CancelTokens.IsCancellationRequested) break;
                Thread.Sleep(500);

                commandBarcode = _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
            }
            // On cancellation the barcode is checked once more; if it is still absent the full
            // scan is stopped, and if it is present no stop is sent.
            if (args.CancelTokens.IsCancellationRequested)
            {
                commandBarcode = _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
                if (commandBarcode.IsStatusCodeOK && commandBarcode.GetQueryValueBool() != true)
                {
                    FunctionalCommand.RunActions(new CommandMessage(CommandType.STOP_FULL_SCAN));
                }
            }

            // The splitter database is updated from the image transforms and magnetic core serial
            // number and calibration time, even after cancellation.
            var magCoreData = _MagneticCoreControl?.InstrumentControl?.SystemConfig?.MgCore;
            var databaseIsUpdated = SplitterPositionDatabase.UpdateSplitterPositionDatabase(
                InstrumentData.ActiveExperiment.CartridgeDefinition.CartridgeParameterType, 
                InstrumentData.ActiveExperiment.ImageTransforms.ToList(),
                magCoreData.InstalledSerialNumber, 
                magCoreData.CalibrationTime);

            // Display alignment uses the first separation channel's display range and X size, the
            // pixel resolution and the camera image width.
            if (!args.CancelTokens.IsCancellationRequested )
            {
                MontageImageAlignment.AlignDisplays(
                    InstrumentData.ActiveExperiment.ImageTransforms.ToList(),
                    InstrumentData.ActiveExperiment.CartridgeDefinition.SeparationChannels[0].DisplayRangeX,
                    InstrumentData.ActiveExperiment.CartridgeDefinition.SeparationChannels[0].SeparationChannel.XSize,
                    _imagingModule.InstrumentControl.SystemConfig.Imaging.GetPixelResolution(),
                    _imagingModule.InstrumentControl.SystemConfig.Camera.GetImageWidth());
            }
            _imagingModule.OnReturnImageList -= ProcessImageListReturn;

            // Both the prescan command and the database update must succeed; only then does the
            // step pause two seconds before returning.
            var isToContinue = commandPrescanResult.IsStatusCodeOK && databaseIsUpdated ;
            if (isToContinue) Thread.Sleep(2000);
                 
            return isToContinue;
        }

        /// <summary>
        /// Same flow as IOP_Prescan but sends RESUME_FOCUS_SCAN, does no database update or
        /// alignment, and sends no stop on cancellation.
        /// </summary>
        public bool IOP_ResumeScan(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly) return true;

            SetLEDDisplayState(args.Operation);
            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawResumeScans"))
                _saveRawImages = args.Parameters["SaveRawResumeScans"].BooleanValue;
            _stepMaxNumberOfImages = -1;
            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            _stepDurationInMin = -1;
            _checkNextScanTime = false;

            InitSaveingRawImage();

            if (_imagingModule.OnReturnImageList == null)
                _imagingModule.OnReturnImageList += ProcessImageListReturn;

            var commandResumeScan = new CommandMessage(CommandType.RESUME_FOCUS_SCAN);
            commandResumeScan.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID], args.Step.StepID);
            var commandResumeScanResult = FunctionalCommand.RunActions(commandResumeScan);

            // Waits in 500 ms steps for the barcode; the loop ends on presence, a failed query or
            // cancellation.
            var commandBarcode = _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
            while (commandBarcode.IsStatusCodeOK && commandBarcode.GetQueryValueBool() != true)
            {
                if (args.CancelTokens.IsCancellationRequested) break;
                Thread.Sleep(500);

                commandBarcode = _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
            }

            _imagingModule.OnReturnImageList -= ProcessImageListReturn;

            // Only the resume command decides the result; the barcode wait doesn't affect it.
            var isSuceeded = commandResumeScanResult.IsStatusCodeOK;
            if(isSuceeded) Thread.Sleep(2000);

            return isSuceeded;
        }

        /// <summary>
        /// Starts the levitation full scan with scan intervals, scan type and an initial cartridge
        /// scan index, then waits for cancellation.
        /// </summary>
        public bool IOP_FullScan(ProtocolEngineHandlerArgs args)
        {
            var scanIntervals = CartridgeScanIntervals.GetDefault();
            if (args.Parameters.ContainsKey("MaxCartridgeScanDurationInSeconds"))
                scanIntervals.MaxCartridgeScanDurationInSeconds = args.Parameters["MaxCartridgeScanDurationInSeconds"].DoubleValue;

            // When the key is present the default intervals are cleared, so a value with no valid
            // entries leaves the list empty.
            if (args.Parameters.ContainsKey("RelativeTimeAndScanIntervals"))
            {
                scanIntervals.RelativeTimeAndScanIntervals.Clear();

                var csIntervalsStr = args.Parameters["RelativeTimeAndScanIntervals"].Value;
                // Each entry is "Type,int,int", separated by '|'. For example
                // "FullChannelScan,0,30|FastChannelScan,60,10" yields (FullChannelScan,0,30) and
                // (FastChannelScan,60,10). Entries with decimals or other type names don't match
                // and are dropped.
                var regStr = @"\s*((FullChannelScan|FastChannelScan)\s*,\s*(\d+)\s*,\s*(\d+))\s*[|]*";
                var reg = new System.Text.RegularExpressions.Regex(regStr);
                var matches = reg.Matches(csIntervalsStr);
                if(matches.Count>0)
                {
                    foreach(System.Text.RegularExpressions.Match m in matches)
                    {
                        scanIntervals.RelativeTimeAndScanIntervals.Add(new Tuple<ScanType, double, double>((ScanType)Enum.Parse(typeof(ScanType), m.Groups[2].Value), Double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), Double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture)));
                    }
                }
            }

            var scanType = ScanType.FullChannelScan;
            // If the value can't be parsed, TryParse sets scanType to the enum's zero value, not
            // to FullChannelScan.
            if (args.Parameters.ContainsKey("ScanType")) Enum.TryParse(args.Parameters["ScanType"].Value, out scanType);

            // Parameters are parsed before this check, so a bad value can throw in the validate
            // pass as well.
            if (args.ValidateOnly)
                return true;

            LCProtocolLog.Info("Fullscan ...");
            SetLEDDisplayState(args.Operation);
            _saveRawImages = true;
            if (args.Parameters.ContainsKey("SaveRawLevitationScans"))
                _saveRawImages = args.Parameters["SaveRawLevitationScans"].BooleanValue;
            _stepMaxNumberOfImages = -1;
            // The raw-scan cap is read only when raw images are saved; otherwise -1 means no cap.
            if (_saveRawImages && args.Parameters.ContainsKey("NumberOfRawScansSavedForLevitation"))
            {
                _stepMaxNumberOfImages = args.Parameters["NumberOfRawScansSavedForLevitation"].IntValue;
            }
            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            // .Value throws InvalidOperationException if the experiment has no levitation step
            // duration.
            _stepDurationInMin = InstrumentData.ActiveExperiment.ProtocolLevitationStepDurationMin.Value;
            _checkNextScanTime = true;

            InitSaveingRawImage();

            if (_imagingModule.OnReturnImageList == null)
                _imagingModule.OnReturnImageList += ProcessImageListReturn;

            // The highest FullChannelScan index already recorded for this step is sent as the
            // initial index, or -1 when none exists.
            int cartridgeScanIndex = -1;
            var rawImages = InstrumentData.ActiveExperiment.RawChannelImages
                .Where(x => x.ChannelInfo?.StepID == args.Step.StepID)
                .Where(x => x.ChannelInfo.ChannelScanType == ScanType.FullChannelScan);
            if (rawImages.Any()) cartridgeScanIndex = rawImages.Max(x => x.ChannelInfo.CartridgeScanIndex);

            var commandMsg = new CommandMessage(CommandType.FULL_LEVITATION_SCAN);
            commandMsg.CommandParamObjects.Add(ApiConstants.apiKeys[ParamsId.CARTRIDGE_SCAN_INTERVALS], scanIntervals);
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.SCAN_TYPE], scanType.ToString());
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID], args.Step.StepID);
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.INITIAL_CARTRIDGE_INDEX], cartridgeScanIndex.ToString());

            var fullScanResult = FunctionalCommand.RunActions(commandMsg);

            // The scan result is read when the command returns; the handler then blocks until
            // cancellation before returning it.
            args.CancelTokens.WaitAny();

            return fullScanResult.IsStatusCodeOK;
        }

        /// <summary>
        /// Runs a Z-stack scan only when PerformZScan is true; a missing key makes the step a
        /// no-op.
        /// </summary>
        public bool IOP_3DScan(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                if (args.Parameters.ContainsKey("PerformZScan"))
                    args.Operation.IsNoOpForThisRun = !args.Parameters["PerformZScan"].BooleanValue;
                else
                    args.Operation.IsNoOpForThisRun = true;

                if (!args.Operation.IsNoOpForThisRun)
                {
                    int estimatedTime = 0;
                    foreach (var sample in InstrumentData.ActiveExperiment.Samples)
                    {
                        var imagingModeCount = sample.GetImagingModeNames().Count;

                        // Each sample costs 80 s plus 30 s per imaging mode beyond the first,
                        // counting every sample in the list. Two samples with three modes each
                        // give 2 × 140 = 280 s.
                        estimatedTime += 80 + ((imagingModeCount - 1) * 30);
                    }
                    args.Operation.DurationSeconds = estimatedTime;
                }
                return true;
            }

            SetLEDDisplayState(args.Operation);
            _saveRawImages = true;
            _stepMaxNumberOfImages = -1;
            _stepStartTime = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep().StartedTime;
            _stepDurationInMin = -1;
            _checkNextScanTime = false;

            InitSaveingRawImage();

            if (_imagingModule.OnReturnImageList == null)
                _imagingModule.OnReturnImageList += ProcessImageListReturn;

            // Defaults are a group size of 1 and a spacing of 0.
            int zGoupScanSize = 1;
            if (args.Parameters.ContainsKey("NumberOfZStackImages"))
                zGoupScanSize = args.Parameters["NumberOfZStackImages"].IntValue;

            var zSpacing = 0d;
            if (args.Parameters.ContainsKey("ZStackInterval"))
                zSpacing = args.Parameters["ZStackInterval"].DoubleValue;

            List<Tuple<string, double>> channelScanPositions = null;
            if (args.Parameters.ContainsKey("ZStackPositions"))
                channelScanPositions = GetScanPositions(args.Parameters["ZStackPositions"].Value);

            var commandMsg = new CommandMessage(CommandType.START_ZSTACK_SCAN);
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.PROTOCOL_STEP_ID], args.Step.StepID);
            commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ZSTACK_GROUP_SIZE], zGoupScanSize.ToString());
            // Explicit positions take priority; only one of positions or spacing is sent in the
            // command.
            if (channelScanPositions != null)
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ZSTACK_SPECIAL_POSITIONS],
                    Serialization.ToJson(channelScanPositions));
            else
                commandMsg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ZSTACK_SPACING], zSpacing.ToString(CultureInfo.InvariantCulture));
            var startZStackMsg = FunctionalCommand.RunActions(commandMsg);

            var commandBarcode = _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
            // Unlike the other scans, this wait polls every 100 ms. It ends when the barcode is
            // present, the query fails, or cancellation is requested.
            while (commandBarcode.IsStatusCodeOK && commandBarcode.GetQueryValueBool() != true)
            {
                if (args.CancelTokens.IsCancellationRequested) break;
                Thread.Sleep(100);
                commandBarcode =
                    _functionalCommand.RunQuery(new CommandMessage(CommandType.GET_CARTRIDGE_BARCODE_PRESENT));
            }

            _imagingModule.OnReturnImageList -= ProcessImageListReturn;
            return startZStackMsg.IsStatusCodeOK;
        }

        /// <summary>
        /// Sends the main light path reset and returns its status.
        /// </summary>
        public bool IOP_ResetScan(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly) return true;

            LCProtocolLog.Info("Reset scan ...");
            SetLEDDisplayState(args.Operation);

            var resetMsg = new CommandMessage(CommandType.RESET_MAIN_LIGHTPATH);

            var resetMsgResult = FunctionalCommand.RunActions(resetMsg);

            return resetMsgResult.IsStatusCodeOK;
        }

        /// <summary>
        /// Stops the full scan, detaches the image handler, and keeps the step at least two seconds
        /// long.
        /// </summary>
        public bool IOP_StopLevitationScan(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly) return true;

            LCProtocolLog.Info("Stop Scan ...");
            SetLEDDisplayState(args.Operation);

            var time1 = DateTimeOffset.Now;
            var stopScanMsg = new CommandMessage(CommandType.STOP_FULL_SCAN);
            var stopScanMsgResult = FunctionalCommand.RunActions(stopScanMsg);

            _imagingModule.OnReturnImageList -= ProcessImageListReturn;

            // The stop command's own time counts toward the two seconds: a 700 ms stop sleeps 1300
            // ms, and a stop over 2000 ms doesn't sleep.
            var sleepMS = 2000 - (int)((DateTimeOffset.Now - time1)).TotalMilliseconds;
            if (sleepMS > 0) Thread.Sleep(sleepMS);

            return stopScanMsgResult.IsStatusCodeOK;
        }

        /// <summary>
        /// Initializes the cartridge image, then builds the final image set and writes the PDF
        /// summary; any failure returns false.
        /// </summary>
        public bool IOP_CompleteImageAnalysis(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
                return true;

            LCProtocolLog.Info("Complete image analysis");
            SetLEDDisplayState(args.Operation);

            var succeeded = true;

            var msg = new CommandMessage(CommandType.INITIALIZE_CARTRIDGE_IMAGE);
            var msgResult = FunctionalCommand.RunActions(msg);

            // A failed initialize is recorded but report generation still runs.
            if (!msgResult.IsStatusCodeOK) succeeded = false;

            try
            {
                var experimentFolder = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.TestResults),
                    InstrumentData.ActiveExperiment.ExperimentFolderName);
                var reportDir = Path.Combine(experimentFolder, InstrumentData.ActiveExperiment.ReportSubFolder);

                var imageSet = InstrumentData.ActiveExperiment.CreateFinalImageSet();

                var provider = new ExperimentDiskProvider();
                provider.LoadImagesFromDisk(experimentFolder, imageSet.Images.ToArray());

                // CompletedTime is set before the summary report is prepared.
                InstrumentData.ActiveExperiment.Protocol.CompletedTime = DateTimeOffset.Now;
                var reportGenerator = new PDFReportGenerator();
                reportGenerator.PrepareSummaryReportPDF(InstrumentData.ActiveExperiment, imageSet).Wait();

                // The file is named after the experiment folder, so folder "Run42" gives
                // "Run42_RunSummary.pdf" in the report subfolder.
                var pdfFilePath = InstrumentData.ActiveExperiment.ExperimentFolderName + "_RunSummary.pdf";
                reportGenerator.SavePDF(Path.Combine(reportDir, pdfFilePath)).Wait();
                // Separate image files are written only for separation cartridge experiments.
                if (InstrumentData.ActiveExperiment.ExperimentType == ExperimentType.SeparationCartridge)
                    reportGenerator.SaveImageFiles(reportDir);

                InstrumentData.ActiveExperiment.SetIsCompressed();
            }
            catch (Exception e)
            {
                // Any exception while building the report is logged and makes the step fail
                // instead of propagating.
                LCLog.Error("Complete Image Analysis error: " + e.Message, e);
                succeeded = false;
            }
            return succeeded;
        }
    }
}
