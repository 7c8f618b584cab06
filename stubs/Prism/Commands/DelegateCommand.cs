// Stand-in for Prism 8 Prism.Commands.DelegateCommand, DelegateCommand<T> and their common base,
// written from this repo's callers. No WPF type is touched (CanExecuteChanged is posted through
// the SynchronizationContext captured at construction), so commands run under Mono.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// ICommand over delegates; CanExecuteChanged is raised on demand or when an observed property
    /// of the command's owner changes.
    /// </summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _synchronizationContext;

        protected DelegateCommandBase()
        {
            _synchronizationContext = SynchronizationContext.Current;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Raised on the thread the command was created on when that thread had a
        /// SynchronizationContext; otherwise on the caller's thread.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null) return;
            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post(_ => handler.Invoke(this, EventArgs.Empty), null);
            else
                handler.Invoke(this, EventArgs.Empty);
        }

        void ICommand.Execute(object parameter) => Execute(parameter);

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        protected abstract void Execute(object parameter);

        protected abstract bool CanExecute(object parameter);

        /// <summary>
        /// Watches the property named by a "() => Owner.Property" expression and raises
        /// CanExecuteChanged whenever the owner reports it changed.
        /// </summary>
        protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            if (!(propertyExpression.Body is MemberExpression member))
                throw new ArgumentException("The expression must name a property.", nameof(propertyExpression));
            string name = member.Member.Name;
            object owner = Evaluate(member.Expression);
            if (owner is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += (s, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) RaiseCanExecuteChanged();
                };
            }
        }

        private static object Evaluate(Expression expression)
        {
            if (expression == null) return null;
            if (expression is ConstantExpression constant) return constant.Value;
            return Expression.Lambda(expression).Compile().DynamicInvoke();
        }
    }

    /// <summary>
    /// Command without a parameter.
    /// </summary>
    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _executeMethod;
        private Func<bool> _canExecuteMethod;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute()
        {
            _executeMethod();
        }

        public bool CanExecute()
        {
            return _canExecuteMethod();
        }

        protected override void Execute(object parameter) => Execute();

        protected override bool CanExecute(object parameter) => CanExecute();

        /// <summary>
        /// The boolean property becomes the command's CanExecute (replacing the one given to the
        /// constructor), and its changes raise CanExecuteChanged.
        /// </summary>
        public DelegateCommand ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            _canExecuteMethod = canExecuteExpression.Compile();
            ObservesPropertyInternal(canExecuteExpression);
            return this;
        }
    }

    /// <summary>
    /// Command with a parameter of type T; a parameter that is not a T is passed as default(T).
    /// </summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _executeMethod;
        private Func<T, bool> _canExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, o => true)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecuteMethod = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter)
        {
            _executeMethod(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return _canExecuteMethod(parameter);
        }

        protected override void Execute(object parameter) => Execute(parameter is T t ? t : default(T));

        protected override bool CanExecute(object parameter) => CanExecute(parameter is T t ? t : default(T));

        /// <summary>
        /// The boolean property becomes the command's CanExecute, whatever the parameter, and its
        /// changes raise CanExecuteChanged.
        /// </summary>
        public DelegateCommand<T> ObservesCanExecute(Expression<Func<bool>> canExecuteExpression)
        {
            Func<bool> canExecute = canExecuteExpression.Compile();
            _canExecuteMethod = p => canExecute();
            ObservesPropertyInternal(canExecuteExpression);
            return this;
        }
    }
}
