/*
 * Data holder for one TMCL command: numeric id, name and tooltip.
 */
namespace SolmetoCal.UI.ViewModels
{
    public class TMCLCommand
    {
        public int CommandId { get; set; }
        public string CommandName { get; set; }
        public string CommandTooltip { get; set; }
    }
}
