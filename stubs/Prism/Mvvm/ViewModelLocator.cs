// Stand-in for Prism 8 Prism.Mvvm.ViewModelLocator (AutoWireViewModel attached property and the
// view-to-view-model naming convention), written from this repo's callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Prism.Ioc;
using Unity;

namespace Prism.Mvvm
{
    /// <summary>
    /// Sets a view's DataContext to its view model, created through the application container.
    /// The view model is found by name: X.Views.NameView -> X.ViewModels.NameViewModel and
    /// X.Views.Name -> X.ViewModels.NameViewModel, in the view's assembly, unless a dialog
    /// registration paired the view with a view model.
    /// </summary>
    public static class ViewModelLocator
    {
        private static readonly Dictionary<Type, Type> _registered = new Dictionary<Type, Type>();

        public static readonly DependencyProperty AutoWireViewModelProperty =
            DependencyProperty.RegisterAttached("AutoWireViewModel", typeof(bool?), typeof(ViewModelLocator),
                new PropertyMetadata(null, OnAutoWireViewModelChanged));

        public static bool? GetAutoWireViewModel(DependencyObject obj)
        {
            return (bool?)obj.GetValue(AutoWireViewModelProperty);
        }

        public static void SetAutoWireViewModel(DependencyObject obj, bool? value)
        {
            obj.SetValue(AutoWireViewModelProperty, value);
        }

        internal static void Register(Type viewType, Type viewModelType)
        {
            lock (_registered) _registered[viewType] = viewModelType;
        }

        /// <summary>
        /// Wires a view that neither asked for nor refused auto-wiring and has no DataContext yet
        /// (views created by navigation, view discovery, dialogs and the shell).
        /// </summary>
        internal static void AutowireIfUnset(object view)
        {
            if (view is FrameworkElement element && GetAutoWireViewModel(element) == null && element.DataContext == null)
                SetAutoWireViewModel(element, true);
        }

        private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d)) return;
            if (!(e.NewValue is bool wire) || !wire || !(d is FrameworkElement view)) return;
            Type viewModelType = GetViewModelType(view.GetType());
            if (viewModelType == null) return;
            IUnityContainer container = ContainerLocator.Container;
            view.DataContext = container != null ? container.Resolve(viewModelType) : Activator.CreateInstance(viewModelType);
        }

        private static Type GetViewModelType(Type viewType)
        {
            lock (_registered)
                if (_registered.TryGetValue(viewType, out Type registered)) return registered;
            string viewName = viewType.FullName.Replace(".Views.", ".ViewModels.");
            string suffix = viewName.EndsWith("View") ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(viewName + suffix);
        }
    }
}
