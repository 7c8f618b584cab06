using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;

namespace SolmetoCal.UI.Controls
{
    /// <summary>
    /// Trigger action that runs the command named by CommandName on the associated element's
    /// view model (its DataContext), e.g. LoadedCommand from an EventTrigger on Loaded. The
    /// command is looked up when the trigger fires, so the view model may be wired after the
    /// view is created. Nothing happens when the view model has no such command or it cannot
    /// execute. With PassElement the element itself is the command parameter (the chart views
    /// hand themselves to their view model's ChartLoadedCommand this way).
    /// </summary>
    public class ExecuteCommandAction : TriggerAction<FrameworkElement>
    {
        public string CommandName { get; set; }

        public bool PassElement { get; set; }

        protected override void Invoke(object parameter)
        {
            object viewModel = AssociatedObject?.DataContext;
            if (viewModel == null || string.IsNullOrEmpty(CommandName)) return;
            PropertyInfo property = viewModel.GetType().GetProperty(CommandName);
            object commandParameter = PassElement ? AssociatedObject : null;
            if (property?.GetValue(viewModel) is ICommand command && command.CanExecute(commandParameter))
            {
                command.Execute(commandParameter);
            }
        }
    }
}
