/*
 * Data holder for a motor choice: numeric id, display name and tooltip text.
 */
namespace SolmetoCal.UI.ViewModels
{
    public class TMCLMotor
    {
        public int MotorId { get; set; }
        public string MotorName { get; set; }
        public string CommandTooltip { get; set; }
    }
}
