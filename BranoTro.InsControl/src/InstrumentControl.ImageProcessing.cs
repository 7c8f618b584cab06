/*
 * Turns image lists from a scan into processed or contrast-enhanced images, broadcasts them to the
 * UI as CommandMessages, and queues processed and raw images with ImageSaveDeleteService under the
 * active experiment's folder. It also holds protocol-engine step handlers (IOP_*) that cancel,
 * wait on the door and cartridge, home hardware or wait for temperature. Every image path reads
 * InstrumentData.ActiveExperiment and does nothing without it; the timing code also reads
 * _stepStartTime and _checkNextScanTime. Each IOP handler returns true at once during a validation
 * pass and otherwise sets the LED state, sends its commands and returns whether the last response
 * was OK.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.OS;
using BranoTro.Common.Service;
using BranoTro.Common.UI;
using BranoTro.DAQmx;
using BranoTro.DerivedDevices;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using BranoTro.InsProtocol;
using BranoTro.MessagingInterfaces;
using BranoTro.Reports;
using BrineTo.DataModel;
using log4net;
using Prism.Events;
using Unity;

namespace BranoTro.InsControl
{
    /// <summary>
    /// Instrument control class.
    /// </summary>
    /// <seealso cref="BrineTo.DataModel.IInstrumentControl" />
    public partial class InstrumentControl : IInstrumentControl
    {
        #region methods

        /// <summary>
        /// Saves the processed and raw images in the active experiment folder.
        /// </summary>
        /// <param name="images">The images.</param>
        /// <param name="save_exp_file">if set to <c>true</c> save experiment file.</param>
        private void SaveImagesToExperiment(IEnumerable<LxImage> images, IEnumerable<LxImage> processedImages, bool deletePreviousRawScan, bool save_exp_file
            , bool is_3D_stack)
        {
            // Without an active experiment or protocol, the method returns before anything
            // happens: no images are queued, no experiment file is written and no UI update is
            // sent.
            if (InstrumentData.ActiveExperiment == null || 
                InstrumentData.ActiveExperiment.Protocol == null)
                return;

            // The active step's ImageFolderName names the step sub folder and is also part of
            // every file name; with no active step, "Undefined" is used for both.
            ProtocolStep ps = InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep();
            string subFolderName = "Undefined";
            if (ps != null)
                subFolderName = ps.ImageFolderName;
            LCProtocolLog.Debug("Saving experiment images...");

            // path is the experiment root; the paths handed to the save service are relative to it
            // (the _sub variables), so every existence check joins them back onto path.
            string path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.Experiments), InstrumentData.ActiveExperiment.ExperimentFolderName);
            //first save processed images
            if (processedImages != null)
            {
                // Processed images go under <root>/<ProcessedImagesSubFolder>/<step folder>, and
                // each level is created if it is missing.
                string processedImagesFolder = Path.Combine(path, InstrumentData.ActiveExperiment.ProcessedImagesSubFolder);
                string processedImagePath = Path.Combine(processedImagesFolder, subFolderName);
                string processedImagePath_sub = Path.Combine(InstrumentData.ActiveExperiment.ProcessedImagesSubFolder, subFolderName);
                if (!Directory.Exists(processedImagesFolder))
                {
                    Directory.CreateDirectory(processedImagesFolder);
                }
                if (!Directory.Exists(processedImagePath))
                {
                    Directory.CreateDirectory(processedImagePath);
                }

                //save channel processed Image
                foreach (var image in processedImages)
                {
                    // Processed images without ChannelInfo are skipped, because the file name is
                    // built from it.
                    if (image.ChannelInfo == null)
                        continue;
                    // A null scheme means no rule matched, and the image is still saved; only a
                    // scheme with SaveImage false suppresses it. Raw images are looked up below
                    // with true as the second argument.
                    ImageSavingScheme scheme = ImageSavingScheme.FindScheme(image, false, true);
                    if (scheme != null && !scheme.SaveImage)
                        continue;
                    // The scan index is padded to two digits, e.g. 2 gives "02"; indexes of 100 or
                    // more keep all their digits.
                    string cartridgeScanIndex = image.ChannelInfo.CartridgeScanIndex.ToString("00");
                    // An empty sample name becomes "Untitled" and an empty dye becomes "BF", so no
                    // name part is blank.
                    string sampleName = string.IsNullOrEmpty(image.ChannelInfo.SampleName) ? "Untitled" : image.ChannelInfo.SampleName;
                    sampleName = BranoTroEnvironment.MakeStringPathSafe(sampleName);
                    string dyeName = string.IsNullOrEmpty(image.ChannelInfo.DyeName) ? "BF" : image.ChannelInfo.DyeName;
                    // e.g. Sample1_BF_DDC4_L0_P01_S02.tif
                    string imageFilename = string.Format("{0}_{1}_{2}_L{3}"
                        , sampleName, dyeName, subFolderName, image.ChannelInfo.Channel);
                    // Example: sample "Sample1", no dye, step folder "DDC4", channel 0 and scan 2
                    // give "Sample1_BF_DDC4_L0_S02"; in a 3D stack with Z index 1 this becomes
                    // "Sample1_BF_DDC4_L0_Z01_S02".
                    if (is_3D_stack)
                        imageFilename += "_Z" + image.ChannelInfo.ChannelZScanIndex.ToString("00");
                    imageFilename += "_S" + cartridgeScanIndex;
                    // A non-empty ImageDisplayName replaces the whole composed name, including the
                    // Z and scan suffixes, and is made path safe on the next line.
                    if (!string.IsNullOrEmpty(image.ChannelInfo.ImageDisplayName))
                        imageFilename = string.Copy(image.ChannelInfo.ImageDisplayName);
                    imageFilename = BranoTroEnvironment.MakeStringPathSafe(imageFilename);
                    // The extension comes from the scheme, which may be null here.
                    string imageFilePath_sub = Path.Combine(processedImagePath_sub, imageFilename + "." + ImageSavingScheme.FileExtension(scheme));
                    // If the name is already taken on disk, "_2", "_3" and so on are appended
                    // until it is free, e.g. X.tif exists → X_2.tif; if that also exists →
                    // X_3.tif.
                    int index = 2;
                    while (System.IO.File.Exists(Path.Combine(path, imageFilePath_sub)))
                    {
                        imageFilePath_sub = Path.Combine(processedImagePath_sub, string.Format("{0}_{1}.{2}", imageFilename, index++, ImageSavingScheme.FileExtension(scheme)));
                    }

                    // The image is queued with the experiment root and its relative path;
                    // deletions later in this part are queued with false as the fifth argument and
                    // a null scheme.
                    ImageSaveDeleteService.AddImageItem(image, path, imageFilePath_sub, true, true, scheme);

                    // The image is added to the experiment's processed list unless its scheme sets
                    // SaveToRunFile to false; having no scheme counts as yes.
                    if (scheme?.SaveToRunFile ?? true)
                        InstrumentData.ActiveExperiment.AddProcessedImage(image);

                }
            }

            //then save raw images
            if (HasRawImagesToBeSaved(images))
            {
                // Raw images mirror the processed layout under <root>/<RawImagesSubFolder>/<step
                // folder>.
                string rawImagesFolder = Path.Combine(path, InstrumentData.ActiveExperiment.RawImagesSubFolder);
                string rawImagePath = Path.Combine(rawImagesFolder, subFolderName);
                string rawImagePath_sub = Path.Combine(InstrumentData.ActiveExperiment.RawImagesSubFolder, subFolderName);
                if (!Directory.Exists(rawImagesFolder))
                {
                    Directory.CreateDirectory(rawImagesFolder);
                }
                if (!Directory.Exists(rawImagePath))
                {
                    Directory.CreateDirectory(rawImagePath);
                }
                // Each raw image is handled inside its own try, so one failure is logged and the
                // rest are still saved. The processed loop above has no such guard, so an
                // exception there leaves the method.
                foreach (var n in images)
                {
                    try
                    {
                        ImageSavingScheme scheme = ImageSavingScheme.FindScheme(n, true, true);
                        if (scheme != null && !scheme.SaveImage)
                            continue;
                        string cartridgeScanIndex = n.ChannelInfo.CartridgeScanIndex.ToString("00");
                        // The channel scan index is padded only when a channel has more than nine
                        // scans, e.g. index 3 gives "3" with 5 scans and "03" with 12. Example raw
                        // name: "Sample1_BF_DDC4_L0_P3_S02".
                        string channelScanIndex = n.ChannelInfo.NumberOfScansPerChannel > 9 ? n.ChannelInfo.ChannelScanIndex.ToString("00") : n.ChannelInfo.ChannelScanIndex.ToString();
                        string sampleName = string.IsNullOrEmpty(n.ChannelInfo.SampleName) ? "Untitled" : n.ChannelInfo.SampleName;
                        sampleName = BranoTroEnvironment.MakeStringPathSafe(sampleName);
                        string dyeName = string.IsNullOrEmpty(n.ChannelInfo.DyeName) ? "BF" : n.ChannelInfo.DyeName;
                        // e.g. Sample1_BF_DDC4_L0_P01_S02.tif
                        string imageFilename = string.Format("{0}_{1}_{2}_L{3}_P{4}"
                            , sampleName, dyeName, subFolderName, n.ChannelInfo.Channel, channelScanIndex);
                        if (is_3D_stack)
                            imageFilename += "_Z" + n.ChannelInfo.ChannelZScanIndex.ToString("00");
                        imageFilename += "_S" + cartridgeScanIndex;
                        // The name is made path safe both before and after the display-name
                        // override, so either source ends up usable as a file name.
                        imageFilename = BranoTroEnvironment.MakeStringPathSafe(imageFilename);
                        //save with user defined name if any, but then may cause overlap...
                        if (!string.IsNullOrEmpty(n.ChannelInfo.ImageDisplayName))
                            imageFilename = string.Copy(n.ChannelInfo.ImageDisplayName);
                        imageFilename = BranoTroEnvironment.MakeStringPathSafe(imageFilename);
                        string imageFilePath_sub = Path.Combine(rawImagePath_sub, imageFilename + "." + ImageSavingScheme.FileExtension(scheme));
                        int index = 2;
                        // This has the same "_2", "_3" suffixing as the processed loop, applied
                        // within the raw step folder.
                        while (System.IO.File.Exists(Path.Combine(path, imageFilePath_sub)))
                        {
                            imageFilePath_sub = Path.Combine(rawImagePath_sub, string.Format("{0}_{1}.{2}", imageFilename, index++, ImageSavingScheme.FileExtension(scheme)));
                        }

                        ImageSaveDeleteService.AddImageItem(n, path, imageFilePath_sub, true, true, scheme);

                        // This mirrors the processed branch, but the image is added to the
                        // experiment's raw channel list.
                        if (scheme?.SaveToRunFile ?? true)
                            InstrumentData.ActiveExperiment.AddRawChannelImage(n);
                    }
                    catch (Exception ex)
                    {
                        LCProtocolLog.Error("Failed to save image to experiment: " + ex.Message, ex);
                    }
                }
                // The guard above ensures that images holds at least one element, so firstImg is
                // set. Its step ID and scan index find the last saved scan index, and the raw
                // images that DeleteSavedRawImages returns for that step and the first image's
                // channel are queued with their stored file names.
                if (deletePreviousRawScan)
                {
                    LxImage firstImg = images.FirstOrDefault();
                    int lastSavedScanIndex = InstrumentData.ActiveExperiment.GetLastSavedCartridgeScanIndex(firstImg.ChannelInfo.StepID, firstImg.ChannelInfo.CartridgeScanIndex);
                    foreach (var img in InstrumentData.ActiveExperiment.DeleteSavedRawImages(firstImg.ChannelInfo.StepID, firstImg.ChannelInfo.Channel, lastSavedScanIndex))
                        ImageSaveDeleteService.AddImageItem(img, path, img.ImageFilename, true, false, null);
                }
            }

            // lastly save experiment file
            if (save_exp_file)
                InstrumentData.ActiveExperiment.SaveExperimentFile(ExperimentProvider);

            // The calling thread is blocked until a full collection and all pending finalizers
            // finish; this runs on every call that gets past the first guard, even when nothing
            // was saved.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // inform UI that experiment changed
            SendExperimentUpdate(CommandType.Experiment_SampleListUpdated);

        }

        /// <summary>
        /// Returns true at the first image that has no scheme or a scheme that allows saving. A
        /// null list, an empty list or a list where every image is suppressed gives false. It uses
        /// the same FindScheme(n, true, true) call as the raw loop, so this check and the loop
        /// agree.
        /// </summary>
        private bool HasRawImagesToBeSaved(IEnumerable<LxImage> images)
        {
            if (images == null)
                return false;
            foreach (var n in images)
            {
                ImageSavingScheme scheme = ImageSavingScheme.FindScheme(n, true, true);
                if (scheme != null && !scheme.SaveImage)
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Computes montage alignment transforms from the first separation channel's geometry, the
        /// default splitter position, the experiment's existing transforms and the magnetic core's
        /// serial number and calibration time. Only a non-empty result is added to the experiment.
        /// It needs at least one separation channel; unlike the other image methods, it does not
        /// check Protocol.
        /// </summary>
        private void ProcessImageMontageParameters(List<LxImage> images)
        {
            if (InstrumentData.ActiveExperiment == null)
                return;
            List<ImageTransform> transforms = null;

            CartridgeConfig cf = InstrumentData.ActiveExperiment.CartridgeDefinition;
            // The null-conditional chain makes mgcore null when any link is missing, and then null
            // is passed for both the serial number and the calibration time.
            var mgcore = _MagneticCoreControl?.InstrumentControl?.SystemConfig?.MgCore;
            transforms = MontageImageAlignment.EstablishMontageImageTransforms(
                images, cf.SeparationChannels[0].SeparationChannel.XSize, cf.SeparationChannels[0].SeparationChannel.YSize
                , cf.SeparationChannels[0].NonImagingRangeX, cf.SeparationChannels[0].NonAlignmentRangeX
                , cf.SeparationChannels[0].AlignmentRangeY, cf.SeparationChannels[0].AlignmentStartX
                , cf.SeparationChannels[0].PreviewHeightMargin, cf.SeparationChannels[0].SplitterLength, SystemConfig.GetDefaultSplitterPosition(cf), cf.CartridgeParameterType
                , InstrumentData.ActiveExperiment.ImageTransforms.ToList(), mgcore?.InstalledSerialNumber, mgcore?.CalibrationTime, true);

            if (transforms != null && transforms.Count > 0)
                InstrumentData.ActiveExperiment.AddImageTransforms(transforms);
        }

        /// <summary>
        /// broadcast all processed images
        /// </summary>
        /// <param name="images">The images.</param>
        /// <param name="montageImage">if set to <c>true</c> [montage image].</param>
        /// <returns></returns>
        private IEnumerable<LxImage> ProcessAndBroadcastImages(List<LxImage> images, bool montageImage, bool broadcast = true)
        {
            // Returns null rather than an empty list when there is no experiment, protocol or
            // active step; SaveImagesToExperiment then skips its processed branch.
            List<LxImage> processedImages = null;
            if (InstrumentData.ActiveExperiment == null || InstrumentData.ActiveExperiment.Protocol == null)
                return processedImages;
            if (InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep() == null)
                return processedImages;
            LCProtocolLog.Debug("Processing experiment image...");
            try
            {
                CartridgeConfig cf = InstrumentData.ActiveExperiment.CartridgeDefinition;
                // The same subsample factor of 2 is passed to both the montage routine and the
                // fixed-position routine.
                int subsample = 2;

                // A montage returns a list of transforms through out. Fixed-position extraction
                // returns one transform and a channel offset through ref; the offset is not used
                // afterwards. Either result is then applied to the raw images by
                // SetImageChannelAndMagnetPositions.
                if (montageImage)
                {
                    List<ImageTransform> transforms = null;

                    processedImages = Montage.MontageChannelImagesForEachImagingMode(
                        images, cf.SeparationChannels[0].SeparationChannel.XSize
                        , cf.SeparationChannels[0].SeparationChannel.YSize
                        , cf.SeparationChannels[0].SplitterLength
                        , cf.CartridgeParameterType, InstrumentData.ActiveExperiment.ImageTransforms.ToList(), subsample, out transforms, true);

                    SystemConfig.SetImageChannelAndMagnetPositions(images, transforms, cf);
                }
                else
                {
                    ImageTransform transform = null;
                    Point2D channelOffset = null;

                    processedImages = Montage.ExtractChannelFixedPositionImagesForEachImagingMode(
                        images, cf.SeparationChannels[0].SeparationChannel.YSize,
                        cf.SeparationChannels[0].SplitterLength
                        , cf.CartridgeParameterType, InstrumentData.ActiveExperiment.ImageTransforms.ToList(), subsample, true, ref channelOffset, ref transform, true);
                    SystemConfig.SetImageChannelAndMagnetPositions(images, transform, cf);
                }

                // Each image is stamped with the minutes since the step started, e.g. captured at
                // 10:30 with the step starting at 10:00 gives 30.0. If _stepStartTime has no
                // value, .Value throws, the catch logs it, and the list is still returned.
                foreach (LxImage n in processedImages)
                {
                    if (n.ChannelInfo != null)
                        n.ChannelInfo.TimeSinceStepStartInMin = (n.CaptureTime - _stepStartTime.Value).TotalMinutes;

                    if (broadcast)
                    {
                        // Each message carries the image metadata as JSON plus the pixels as bytes
                        // or ushorts, depending on PixelByteDepth 1 or 2; any other depth sends
                        // metadata only. ParamLast is "True" only for the final list element,
                        // found by reference, so the receiver can tell when the batch is complete.
                        CommandMessage msg = new CommandMessage(CommandType.Experiment_ResponseProcessedImage, StatusCode.OK);
                        msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamImage], Serialization.ToJson(n));
                        if (n.PixelByteDepth == 1)
                            msg.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.ParamFrame1], (byte[])n.ImageData);
                        else if (n.PixelByteDepth == 2)
                            msg.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.ParamFrame1], (ushort[])n.ImageData);
                        msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamLast], (n == processedImages.Last()).ToString());

                        RunCallbackCommand(msg);
                    }
                }

                // After the last cartridge scan, as flagged on the first processed image, the UI
                // is told how many minutes remain until the next scan. This only happens when
                // broadcasting.
                if (processedImages != null && processedImages.Count > 0 && processedImages[0].ChannelInfo.LastCartridgeScan && broadcast)
                {
                    // The next scan time is taken from the first raw image that carries one.
                    LxImage lastScanImage = images.FirstOrDefault(x => x.ChannelInfo.NextScanTime != null);
                    //note media may change after experiment start
                    double nextInMin = GetNextScanTimeInMin(lastScanImage);
                    // GetNextScanTimeInMin maps anything under 0.1 min to 0, so only a scan that
                    // is clearly in the future is announced; the invariant culture always formats
                    // the value with a decimal point.
                    if (nextInMin > 0)
                    {
                        CommandMessage msg = new CommandMessage(CommandType.Experiment_ResponseLastScanNextScanTime, StatusCode.OK);
                        msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamReport], nextInMin.ToString(CultureInfo.InvariantCulture));
                        RunCallbackCommand(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                LCProtocolLog.Error("Failed to process image and broadcast: " + ex.Message, ex);
            }
            return processedImages;
        }
        /// <summary>
        /// raw images provided to UI for display
        /// used only when mgcore not available
        /// </summary>
        /// <param name="images"></param>
        /// <returns></returns>
        private IEnumerable<LxImage> EnhanceContrastAndBroadcastImages(List<LxImage> images)
        {
            // Used in place of ProcessAndBroadcastImages: each raw image is auto-contrasted and
            // sent with the same message layout, so the UI handles both in the same way. It
            // returns null when a guard fails, and after an exception it returns only the images
            // finished so far.
            List<LxImage> enhanced_images = null;
            if (InstrumentData.ActiveExperiment == null || InstrumentData.ActiveExperiment.Protocol == null)
                return enhanced_images;
            if (InstrumentData.ActiveExperiment.Protocol.GetActiveProtocolStep() == null)
                return enhanced_images;
            LCProtocolLog.Debug("Enhance image contrast...");
            try
            {
                enhanced_images = new List<LxImage>();
                foreach (LxImage n in images)
                {
                    // The contrast bounds come from the capture mode's name and are passed to
                    // AutoContrast as Start and End; the range reported back through enhanceRange
                    // is not used.
                    Range minmax = LxImage.GetAutoContrastMinMax(n.CaptureMode.Name);
                    Range enhanceRange = new Range();
                    LxImage t = n.AutoContrast(out enhanceRange, minmax.Start, minmax.End);
                    if (t.ChannelInfo != null)
                        t.ChannelInfo.TimeSinceStepStartInMin = (t.CaptureTime - _stepStartTime.Value).TotalMinutes;

                    CommandMessage msg = new CommandMessage(CommandType.Experiment_ResponseProcessedImage, StatusCode.OK);
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamImage], Serialization.ToJson(t));
                    if (t.PixelByteDepth == 1)
                        msg.CommandParamsByte.Add(ApiConstants.apiKeys[ParamsId.ParamFrame1], (byte[])t.ImageData);
                    else if (t.PixelByteDepth == 2)
                        msg.CommandParamsUshort.Add(ApiConstants.apiKeys[ParamsId.ParamFrame1], (ushort[])t.ImageData);
                    // The "last" flag compares the source image with the input list's last
                    // element, because t is a new object.
                    msg.CommandParams.Add(ApiConstants.apiKeys[ParamsId.ParamLast], (n == images.Last()).ToString());

                    RunCallbackCommand(msg);

                    enhanced_images.Add(t);
                }
            }
            catch (Exception ex)
            {
                LCProtocolLog.Error("Failed to enhance and broadcast image: " + ex.Message, ex);
            }
            return enhanced_images;
        }

        /// <summary>
        /// Returns 0 without reading the image when next-scan checking is off. Otherwise it returns
        /// the minutes from now until NextScanTime: 5 minutes ahead gives 5.0, while 3 seconds
        /// ahead (0.05) or a time in the past is reported as 0.
        /// </summary>
        private double GetNextScanTimeInMin(LxImage last_scan_image)
        {
            if (!_checkNextScanTime)
                return 0;
            double nextInMin = (last_scan_image.ChannelInfo.NextScanTime.Value - DateTimeOffset.Now).TotalMinutes;
            if (nextInMin < 0.1)
                nextInMin = 0;
            return nextInMin;
        }

        /// <summary>
        /// hack: restrict scan numbers for all experiment images
        /// </summary>
        /// <param name="stepID"></param>
        private void TrimExtraProcessedImages(string stepID)
        {
            // Makes every enabled channel end at the same number of processed scans. The latest
            // processed image per channel (the last in list order) gives its scan index, and min
            // and max are gathered. If they match, nothing is done. Otherwise each channel past
            // the minimum loses its processed images with a higher index; they are removed from
            // the experiment and queued with the save service. Example: last indexes 5, 4 and 5
            // give a minimum of 4, so channels one and three drop scan 5. stepID only appears in
            // log messages.
            var ed = InstrumentData?.ActiveExperiment;
            if (ed == null)
                return;
            // With no enabled samples, max stays int.MinValue and min stays int.MaxValue, so they
            // differ; the trimming loop then skips every sample and does nothing.
            int maxScanIndex = int.MinValue;
            int minScanIndex = int.MaxValue;
            foreach (var sd in ed.Samples)
            {
                if (!sd.Enabled)
                    continue;
                var im = ed.ProcessedChannelImages.Where(x =>
                    x.ChannelInfo.Channel == sd.Channel)
                    .LastOrDefault();
                int scanIndex = im.ChannelInfo.CartridgeScanIndex;
                maxScanIndex = Math.Max(maxScanIndex, scanIndex);
                minScanIndex = Math.Min(minScanIndex, scanIndex);
            }
            if (maxScanIndex == minScanIndex)
            {
                LCLog.Debug(string.Format("Number ({0}) of processed image scans at step {1} is the same for all channels.", maxScanIndex, stepID));
                return;
            }

            //trim
            string path = Path.Combine(BranoTroEnvironment.GetApplicationPath(BranoTroPath.Experiments), ed.ExperimentFolderName);
            foreach (var sd in ed.Samples)
            {
                if (!sd.Enabled)
                    continue;
                //move excess processed channel scans to the raw image folder
                var im = ed.ProcessedChannelImages.Where(x =>
                    x.ChannelInfo.Channel == sd.Channel)
                    .LastOrDefault();
                int scanIndex = im.ChannelInfo.CartridgeScanIndex;
                if (scanIndex != minScanIndex)
                {
                    // Every image in the channel above the minimum is selected, not just the last
                    // one, so a channel two scans ahead loses both.
                    var list2 = ed.ProcessedChannelImages.Where(x =>
                       x.ChannelInfo.Channel == sd.Channel
                       && x.ChannelInfo.CartridgeScanIndex > minScanIndex).ToList();
                    foreach (var n in list2)
                    {
                        ed.RemoveProcessedImage(n);
                        ImageSaveDeleteService.AddImageItem(n, path, n.ImageFilename, true, false, null);
                    }
                    LCLog.Debug(string.Format("last {0} processed image scan(s) in channel {1} at step {2} are removed to make the number of scan(s) equal to {3}."
                        , scanIndex - minScanIndex, sd.Channel, stepID, minScanIndex));
                }
            }
        }
        #region ExperimentStepHandler : building blocks for ProtocolEngine

        /// <summary>
        /// Runs SystemAction_Cancel and then detaches ProcessImageListReturn from the imaging
        /// module, so later image lists no longer reach this class. The detach happens whatever the
        /// response status is.
        /// </summary>
        public bool IOP_Cancel(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
                return true;
            SetLEDDisplayState(args.Operation);

            CommandMessage cmd = new CommandMessage(CommandType.SystemAction_Cancel);

            CommandMessage rsp = FunctionalCommand.RunActions(cmd);

            _imagingModule.OnReturnImageList -= ProcessImageListReturn;
            return rsp.IsStatusCodeOK;
        }

        /// <summary>
        /// During validation, only the DISPENSE_SAMPLES step is affected: a true
        /// SkipSampleDispensingStep parameter marks the operation as a no-op for this run.
        /// </summary>
        public bool IOP_WaitForDoorOpen(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                if(args.Step.StepID != "DISPENSE_SAMPLES")
                    return true;
                var noop = false;
                if (args.Parameters.ContainsKey("SkipSampleDispensingStep"))
                    noop = args.Parameters["SkipSampleDispensingStep"].BooleanValue;
                args.Operation.IsNoOpForThisRun = noop;

                return true;
            }

            SetLEDDisplayState(args.Operation);

            // The door is polled every 500 ms until the query returns true, a query fails or
            // cancellation is requested. The result is false only when a query failed; a cancelled
            // wait still returns true if the last query was OK.
            CommandMessage cmd = new CommandMessage(CommandType.SystemQuery_DeviceDoor);
            CommandMessage rsp = _functionalCommand.RunQuery(cmd);
            while (rsp.IsStatusCodeOK && rsp.GetQueryValueBool() != true
                && !args.CancelTokens.IsCancellationRequested)
            {
                Thread.Sleep(500);
                rsp = _functionalCommand.RunQuery(cmd);
            }
            return rsp.IsStatusCodeOK;
        }
        
        /// <summary>
        /// Returns at once only when the presence query succeeds and reports a cartridge; a failed
        /// presence query falls through to the same door wait as IOP_WaitForDoorOpen.
        /// </summary>
        public bool IOP_WaitForDoorOpenIfCartridgeNotPresent(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
                return true;

            SetLEDDisplayState(args.Operation);

            CommandMessage cmdc = new CommandMessage(CommandType.Cartridge_TrayCartridgePresenceQuery);
            CommandMessage rspc = _functionalCommand.RunQuery(cmdc);
            if (rspc.IsStatusCodeOK && rspc.GetQueryValueBool() == true)
            {
                LCProtocolLog.Info("Cartridge is present.");
                return true;
            }

            CommandMessage cmd = new CommandMessage(CommandType.SystemQuery_DeviceDoor);
            CommandMessage rsp = _functionalCommand.RunQuery(cmd);
            while (rsp.IsStatusCodeOK && rsp.GetQueryValueBool() != true
                && !args.CancelTokens.IsCancellationRequested)
            {
                Thread.Sleep(500);
                rsp = _functionalCommand.RunQuery(cmd);
            }
            return rsp.IsStatusCodeOK;
        }

        /// <summary>
        /// The reverse of the handler above: it returns at once when the query succeeds and does
        /// not report a cartridge, so the door wait happens only when a cartridge is present or the
        /// presence query fails.
        /// </summary>
        public bool IOP_WaitForDoorOpenIfCartridgePresent(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
                return true;

            SetLEDDisplayState(args.Operation);

            CommandMessage cmdc = new CommandMessage(CommandType.Cartridge_TrayCartridgePresenceQuery);
            CommandMessage rspc = _functionalCommand.RunQuery(cmdc);
            if (rspc.IsStatusCodeOK && rspc.GetQueryValueBool() != true)
            {
                LCProtocolLog.Info("No cartridge is present.");
                return true;
            }

            CommandMessage cmd = new CommandMessage(CommandType.SystemQuery_DeviceDoor);
            CommandMessage rsp = _functionalCommand.RunQuery(cmd);
            while (rsp.IsStatusCodeOK && rsp.GetQueryValueBool() != true
                && !args.CancelTokens.IsCancellationRequested)
            {
                Thread.Sleep(500);
                rsp = _functionalCommand.RunQuery(cmd);
            }
            return rsp.IsStatusCodeOK;
        }

        /// <summary>
        /// Validation is the same as IOP_WaitForDoorOpen, but here polling continues while the door
        /// query returns true and ends once it returns anything else.
        /// </summary>
        public bool IOP_WaitForDoorClose(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
            {
                if (args.Step.StepID != "DISPENSE_SAMPLES")
                    return true;
                var noop = false;
                if (args.Parameters.ContainsKey("SkipSampleDispensingStep"))
                    noop = args.Parameters["SkipSampleDispensingStep"].BooleanValue;
                args.Operation.IsNoOpForThisRun = noop;

                return true;
            }

            SetLEDDisplayState(args.Operation);
            CommandMessage cmd = new CommandMessage(CommandType.SystemQuery_DeviceDoor);
            CommandMessage rsp = _functionalCommand.RunQuery(cmd);
            while (rsp.IsStatusCodeOK && rsp.GetQueryValueBool() == true
                && !args.CancelTokens.IsCancellationRequested)
            {
                Thread.Sleep(500);
                rsp = _functionalCommand.RunQuery(cmd);
            }
            return rsp.IsStatusCodeOK;
        }

        /// <summary>
        /// Sleeps DelaySeconds before sending the command, with negative values clamped to zero,
        /// e.g. 3 gives 3000 ms and -2 gives none; this sleep does not respond to cancellation.
        /// HomePumps defaults to true and is sent as the string "True" or "False".
        /// </summary>
        public bool IOP_HomePumpAndApplyClamp(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
                return true;

            SetLEDDisplayState(args.Operation);
            if (args.Parameters.ContainsKey("DelaySeconds"))
            {
                Thread.Sleep(Math.Max(args.Parameters["DelaySeconds"].IntValue,0) * 1000);
            }
            var homePump = true;
            if (args.Parameters.ContainsKey("HomePumps"))
            {
                homePump = args.Parameters["HomePumps"].BooleanValue;
            }
            CommandMessage cmd = new CommandMessage(CommandType.SystemAction_HomePumpsAndReleaseClamp);
            cmd.CommandParams.Add(ApiConstants.apiKeys[ParamsId.HomePumpAndCloseClampId], homePump.ToString());
            CommandMessage rsp = this.FunctionalCommand.RunActions(cmd);
            return rsp.IsStatusCodeOK;
        }

        /// <summary>
        /// Sends one command with no parameters and returns whether it succeeded.
        /// </summary>
        public bool IOP_HomeStageAndReleaseClamp(ProtocolEngineHandlerArgs args)
        {
            if (args.ValidateOnly)
                return true;

            SetLEDDisplayState(args.Operation);
            CommandMessage cmd = new CommandMessage(CommandType.SystemAction_HomeStageAndReleaseClamp);
            CommandMessage rsp = this.FunctionalCommand.RunActions(cmd);

            return rsp.IsStatusCodeOK;
        }

        /// <summary>
        /// Delegates to WaitForTemperatureToReach with both flags set to false.
        /// </summary>
        public bool IOP_WaitingForTemperature(ProtocolEngineHandlerArgs args)
        {
            return WaitForTemperatureToReach(args, false, false);
        }
        #endregion ExperimentStepHandler : building blocks for ProtocolEngine

        #endregion methods
    }
}
