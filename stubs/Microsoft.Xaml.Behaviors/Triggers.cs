// Stand-in for Microsoft.Xaml.Behaviors.Wpf triggers and actions (Interaction.Triggers,
// TriggerBase, EventTrigger, TriggerAction, TriggerAction<T>), written from this repo's callers:
// SolmetoCal's CloseTriggerAction derives from TriggerAction<Button> and is attached in XAML with
// <i:Interaction.Triggers><i:EventTrigger EventName="Click"> ... </i:EventTrigger>.
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Holds the triggers attached to an element.
    /// </summary>
    public static class Interaction
    {
        private static readonly DependencyProperty ShadowTriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction),
                new PropertyMetadata(null));

        /// <summary>
        /// The element's trigger collection, created on first use; triggers added to it attach to
        /// the element.
        /// </summary>
        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(ShadowTriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(ShadowTriggersProperty, triggers);
            }
            return triggers;
        }
    }

    public class TriggerCollection : Collection<TriggerBase>
    {
        private readonly DependencyObject _associatedObject;

        internal TriggerCollection(DependencyObject associatedObject)
        {
            _associatedObject = associatedObject;
        }

        protected override void InsertItem(int index, TriggerBase item)
        {
            base.InsertItem(index, item);
            item.Attach(_associatedObject);
        }
    }

    public class TriggerActionCollection : Collection<TriggerAction>
    {
        private readonly TriggerBase _owner;

        internal TriggerActionCollection(TriggerBase owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, TriggerAction item)
        {
            base.InsertItem(index, item);
            if (_owner.AssociatedElement != null) item.Attach(_owner.AssociatedElement);
        }
    }

    /// <summary>
    /// Runs its actions, in order, when it fires.
    /// </summary>
    [ContentProperty("Actions")]
    public abstract class TriggerBase : DependencyObject
    {
        protected TriggerBase()
        {
            Actions = new TriggerActionCollection(this);
        }

        public TriggerActionCollection Actions { get; }

        protected DependencyObject AssociatedObject { get; private set; }

        internal DependencyObject AssociatedElement => AssociatedObject;

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            foreach (TriggerAction action in Actions) action.Attach(associatedObject);
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }

        protected void InvokeActions(object parameter)
        {
            foreach (TriggerAction action in Actions) action.CallInvoke(parameter);
        }
    }

    /// <summary>
    /// Fires when the associated element raises the named event (Loaded when none is named),
    /// passing the event arguments to the actions.
    /// </summary>
    public class EventTrigger : TriggerBase
    {
        private static readonly MethodInfo HandlerMethod =
            typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic);

        private string _eventName = "Loaded";
        private EventInfo _hookedEvent;
        private Delegate _handler;

        /// <summary>
        /// May be set before or after the trigger is attached; the handler follows the name.
        /// </summary>
        public string EventName
        {
            get { return _eventName; }
            set
            {
                _eventName = value;
                if (AssociatedObject != null) HookEvent();
            }
        }

        protected override void OnAttached()
        {
            HookEvent();
        }

        private void HookEvent()
        {
            _hookedEvent?.RemoveEventHandler(AssociatedObject, _handler);
            _hookedEvent = AssociatedObject.GetType().GetEvent(_eventName);
            if (_hookedEvent == null)
                throw new ArgumentException("The event " + _eventName + " is not found on " + AssociatedObject.GetType().Name + ".");
            _handler = Delegate.CreateDelegate(_hookedEvent.EventHandlerType, this, HandlerMethod);
            _hookedEvent.AddEventHandler(AssociatedObject, _handler);
        }

        private void OnEvent(object sender, EventArgs eventArgs)
        {
            InvokeActions(eventArgs);
        }
    }

    /// <summary>
    /// An action run by a trigger on the element the trigger is attached to.
    /// </summary>
    public abstract class TriggerAction : DependencyObject
    {
        protected DependencyObject AssociatedObject { get; private set; }

        internal virtual void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
        }

        internal void CallInvoke(object parameter)
        {
            Invoke(parameter);
        }

        protected abstract void Invoke(object parameter);
    }

    /// <summary>
    /// An action that may only be attached to a T.
    /// </summary>
    public abstract class TriggerAction<T> : TriggerAction where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;

        internal override void Attach(DependencyObject associatedObject)
        {
            if (!(associatedObject is T))
                throw new InvalidOperationException(GetType().Name + " can only be attached to a " + typeof(T).Name + ".");
            base.Attach(associatedObject);
        }
    }
}
