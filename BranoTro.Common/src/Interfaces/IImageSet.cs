using System;
using System.Collections.Generic;

namespace BranoTro.Common.Interfaces
{
    /// <summary>
    /// A set of images collected as a part of a workflow step
    /// </summary>
    public interface IImageSet
    {
        /// <summary>
        /// Unique identifier for this ImageSet
        /// </summary>
        Guid GUID { get; }

        /// <summary>
        /// Identifier for the workflow step that this ImageSet is capturing
        /// </summary>
        string StepID { get; set; }

        /// <summary>
        /// Progress index of the ImageSet, determining its order of execution within a step (one-based)
        /// </summary>
        int ImageSetIndex { get; set; }

        /// <summary>
        /// Recorded start time of the first image captured in this set
        /// </summary>
        DateTimeOffset CaptureStartTime { get; set; }

        /// <summary>
        /// Recorded end time of the last image captured in this set
        /// </summary>
        DateTimeOffset CaptureEndTime { get; set; }

        /// <summary>
        /// Length of time that this image set was captured since the progress start event (i.e. since EMULSION_FLOW_STARTED or RESET_FLOW_STARTED)
        /// </summary>
        string TimeFromStepStart { get; set; }

        /// <summary>
        /// Indicates whether the images captured are for emulsion or reset flow purposes
        /// </summary>
        bool IsLevitationStep { get; set; }

        /// <summary>
        /// Progress of the ImageSet within the parent Workflow step (in %), with the step start being at 0%, and the step end being at 100% (exclusive)
        /// </summary>
        double ImageSetProgress { get; set; }

        /// <summary>
        /// Indicates whether this set of images is from a complete scan
        /// </summary>
        bool ImageSetComplete { get; set; }

        /// <summary>
        /// List of images within this set
        /// </summary>
        IReadOnlyList<LxImage> Images { get; }

        /// <summary>
        /// Adds an image to this set of images
        /// </summary>
        /// <param name="image">Image to add</param>
        void AddImage(LxImage image);

        /// <summary>
        /// Adds images to this set of images
        /// </summary>
        /// <param name="images">Images to add</param>
        void AddImages(LxImage[] images);

        // String value for the ImageSet's tooltip. For automatic update of the tooltip.
        string ImageSetTooltip { get; }

        #region Getter for image in specific mode
        // Selected Mode Images [DPF Image, active Image1, active Image2 , active Image3] (empyt lxImageL as place holder if mode not exsited in the set)
        List<(LxImage, LxImage, LxImage, LxImage)> GetSelectedModeImages(ImagingModeName? imageMode1, ImagingModeName? imageMode2, ImagingModeName? imageMode3);

        // Selected Mode Images at Z depth [DPF Image, active Image1, active Image2 , active Image3] (empyt lxImageL as place holder if mode not exsited in the set)
        List<(LxImage, LxImage, LxImage, LxImage)> GetSelectedModeImages(int? ZOffset, ImagingModeName? imageMode1, ImagingModeName? imageMode2, ImagingModeName? imageMode3);
        #endregion
        /// <summary>
        /// This dictionary is keyed by string with one Range per key. It is read-only through this
        /// interface, so only the implementing class fills it.
        /// </summary>
        Dictionary<string, Range> MaxStepChannelRanges { get; }
    }
}
