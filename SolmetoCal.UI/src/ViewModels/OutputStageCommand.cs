/*
 * Data holder for an output stage command: id, display name and tooltip.
 */
namespace SolmetoCal.UI.ViewModels
{
    public class OutputStageCommand
    {
        public int CommandId { get; set; }
        public string CommandName { get; set; }
        public string CommandTooltip { get; set; }
    }
}
