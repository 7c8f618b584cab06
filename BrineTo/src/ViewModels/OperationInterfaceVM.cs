/*
 * Carries the display settings for one protocol operation's screen, such as which panels, video
 * and progress ring to show and the button label, as plain auto-properties.
 */
using BranoTro.MessagingInterfaces;
using BranoTro.Common.UI;
using System;
using BranoTro.Common.Strings.Properties;

namespace BrineTo.ViewModels
{
    public class OperationInterfaceVM
    {
        public string InterfaceID { get; set; }
        public bool ShowPipetteSamples { get; set; }
        public bool IsRunning { get; set; }
        public bool ShowRunDetails { get; set; }
        public bool ShowInstructionVideo { get; set; }
        public bool ShowInstructionVideoMessage { get; set; }
        public string InstructionVideoMessage { get; set; }
        public bool ShowProgressRing { get; set; }
        public Uri InstructionVideoSrc { get; set; }
        /// <summary>
        /// Defaults to the localized Next label until a caller overrides it.
        /// </summary>
        public string NextButtonLabel { get; set; } = BranoTroStrings.NextButtonLabel;
        public bool IsCooling { get; set; }
        public bool IsHeating { get; set; }
        public bool IsClamping { get; set; }

    }
}
