/*
 * Data holder for a type choice: numeric id, display name and tooltip text.
 */
namespace SolmetoCal.UI.ViewModels
{
    public class TMCLType
    {
        public int TypeId { get; set; }
        public string TypeName { get; set; }
        public string CommandTooltip { get; set; }
    }
}
