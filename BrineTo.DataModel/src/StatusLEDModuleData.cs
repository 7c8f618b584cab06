/*
 * Holds the LED color for each display state and whether the board has four drivers.
 * InitWithDefault builds the full list of nine states. UpdateWithDefault adds an idle entry to an
 * existing list that lacks one and leaves all other entries as they are.
 */
using BranoTro.Common.DataModel;
using System.Collections.Generic;
using System.Linq;

namespace BrineTo.DataModel
{
    public class StatusLEDModuleData : ModuleData
    {
        public bool FourDriversBoard { get; set; }
        public List<StatusColor> StatusLEDTypeAndColors { get; set; }

        public StatusLEDModuleData()
        {
            ModuleName = "StatusLEDModule";
        }

        /// <summary>
        /// Needs StatusLEDTypeAndColors to be non-null; the added idle entry uses the same values
        /// as the idle entry InitWithDefault creates.
        /// </summary>
        public override void UpdateWithDefault()
        {
            StatusColor idleColor = StatusLEDTypeAndColors.FirstOrDefault(x => x.DisplayType == LEDColorType.Idle);

            if (idleColor == null)
            {
                StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Idle, 10, 10, 140, 0.1, true, -1, -1));
            }
        }

        public override void InitWithDefault()
        {
            StatusLEDTypeAndColors = new List<StatusColor>();
            FourDriversBoard = true;
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Running, 122, 5, 140, 0.05, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Warning, 160, 200, 200, 0.05, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Hold, 190, 100, 6, 0.1, true, -1, -1));
            // Hold and Suspended share identical values, as do Running and Info.
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Suspended, 190, 100, 6, 0.1, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Complete, 30, 255, 140, 0.1, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Error, 255, 0, 0, 0.05, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Aborted, 0, 0, 0, 0, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Info, 122, 5, 140, 0.05, true, -1, -1));
            StatusLEDTypeAndColors.Add(new StatusColor(LEDColorType.Idle, 10, 10, 140, 0.1, true, -1, -1));
        }
    }
}
