/*
 * Keeps the images of one scan in a lock-guarded list, so images can be added while other threads
 * read copies of it. GetSelectedModeImages groups those copies by channel and Z scan index and
 * pairs each group's earliest image with its first image in each requested mode.
 */
using BranoTro.Common;
using BranoTro.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.Experiment
{
    /// <summary>
    /// The images of one cartridge scan of a protocol step.
    /// </summary>
    public class ExperimentImageSet : IImageSet
    {
        private readonly List<LxImage> _images = new List<LxImage>();
        /// <summary>
        /// Every add and every read of _images takes this lock.
        /// </summary>
        private readonly object _syncLock = new object();

        public Guid GUID { get; } = Guid.NewGuid();
        public string StepID { get; set; }
        public int ImageSetIndex { get; set; }
        public DateTimeOffset CaptureStartTime { get; set; }
        public DateTimeOffset CaptureEndTime { get; set; }
        public string TimeFromStepStart { get; set; }
        public bool IsLevitationStep { get; set; }
        public double ImageSetProgress { get; set; }
        public bool ImageSetComplete { get; set; }

        public IReadOnlyList<LxImage> Images
        {
            get
            {
                // Returns a new copy on each call, so callers can enumerate it while AddImage
                // keeps running.
                lock (_syncLock)
                    return _images.ToList();
            }
        }

        /// <summary>
        /// Widest contrast range per "channel:imagingMode" over the images of the step.
        /// </summary>
        public Dictionary<string, Range> MaxStepChannelRanges { get; set; } = new Dictionary<string, Range>();

        /// <summary>
        /// With StepID "Flow", ImageSetIndex 2 and no TimeFromStepStart this gives "Flow #2".
        /// </summary>
        public string ImageSetTooltip => string.IsNullOrEmpty(TimeFromStepStart) ? $"{StepID} #{ImageSetIndex}" : $"{StepID} #{ImageSetIndex} ({TimeFromStepStart})";

        public void AddImage(LxImage image)
        {
            lock (_syncLock)
                _images.Add(image);
        }

        public void AddImages(LxImage[] images)
        {
            lock (_syncLock)
                _images.AddRange(images);
        }

        public List<(LxImage, LxImage, LxImage, LxImage)> GetSelectedModeImages(ImagingModeName? imageMode1, ImagingModeName? imageMode2, ImagingModeName? imageMode3)
        {
            // A null ZOffset applies no Z filter, so each Z scan of a channel gets its own entry.
            return GetSelectedModeImages(null, imageMode1, imageMode2, imageMode3);
        }

        /// <summary>
        /// One entry per channel (and Z scan when ZOffset is null): the first image of the channel,
        /// then the images in the three requested modes, an empty LxImage where a mode is missing.
        /// </summary>
        public List<(LxImage, LxImage, LxImage, LxImage)> GetSelectedModeImages(int? ZOffset, ImagingModeName? imageMode1, ImagingModeName? imageMode2, ImagingModeName? imageMode3)
        {
            var ret = new List<(LxImage, LxImage, LxImage, LxImage)>();
            // Images without ChannelInfo are skipped. With channels 1 and 2 each scanned at Z
            // indexes 0 and 1, a null ZOffset gives four entries in the order (1,0), (1,1), (2,0),
            // (2,1), and a ZOffset of 1 gives (1,1) and (2,1).
            var groups = Images.Where(x => x.ChannelInfo != null && (ZOffset == null || x.ChannelInfo.ChannelZScanIndex == ZOffset))
                               .GroupBy(x => new { x.ChannelInfo.Channel, x.ChannelInfo.ChannelZScanIndex })
                               .OrderBy(g => g.Key.Channel).ThenBy(g => g.Key.ChannelZScanIndex);
            foreach (var group in groups)
            {
                // Sorting by CaptureTime makes First the earliest image and makes Find return the
                // earliest image in each mode.
                var ordered = group.OrderBy(x => x.CaptureTime).ToList();
                // A null mode or a mode with no image yields a new LxImage, so no tuple item is
                // ever null.
                LxImage Find(ImagingModeName? mode) => (mode == null ? null : ordered.FirstOrDefault(x => x.CaptureMode?.Name == mode)) ?? new LxImage();
                ret.Add((ordered.First(), Find(imageMode1), Find(imageMode2), Find(imageMode3)));
            }
            return ret;
        }
    }
}
