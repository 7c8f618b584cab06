/*
 * Holds settable flags, texts and a video address that describe one operation screen, with no
 * logic of its own; most flags start false, while a few start true and both button labels start
 * from shared resource strings, so a fresh instance shows the split line, elapsed time and next
 * button until a caller changes them.
 */
using BranoTro.Common.Strings.Properties;
using System;

namespace BranoTro.UI.ViewModels.Runs
{
    public class OperationInterfaceVM
    {
        public string InterfaceID { get; set; }
        public string ViewName { get; set; }
        public bool ShowImageSets { get; set; }
        public bool ShowAutoNextAfterDuration { get; set; }
        public bool ShowInstructions { get; set; }
        public bool ShowRunSidebarDetails { get; set; }
        public bool ShowPipetteSamples { get; set; }
        public bool ShowProgressBar { get; set; }
        public bool ShowInstructionVideoMessage { get; set; }
        public string InstructionVideoMessage { get; set; }
        public Uri InstructionVideoSrc { get; set; }
        public bool IsRunning { get; set; }
        public bool IsCooling { get; set; }
        public bool IsHeating { get; set; }
        public bool IsClamping { get; set; }
        /// <summary>
        /// Starts true, unlike the other Show flags above, which stay false until set.
        /// </summary>
        public bool ShowSplitLineOnImage { get; set; } = true;
        public bool ShowElapsedTimeOnImage { get; set; } = true;
        public bool ShowTimer { get; set; }
        /// <summary>
        /// Visible by default but not editable, since IsSplitLineEditable starts false.
        /// </summary>
        public bool IsSplitLineVisible { get; set; } = true;
        public bool IsSplitLineEditable { get; set; }
        public bool IsNextButtonVisible { get; set; } = true;
        /// <summary>
        /// Read from the string resources when the object is built; assigning a value replaces it
        /// for this instance.
        /// </summary>
        public string NextButtonLabel { get; set; } = BranoTroStrings.NextButtonLabel;
        public bool IsGotoButtonVisible { get; set; }
        public string GotoButtonLabel { get; set; } = BranoTroStrings.GotoButtonLabel;
    }
}
