using System.Windows;

namespace BranoTro.Theme
    {
    /// <summary>
    /// This class is used to allow us to get around the issues
    /// of not being able to bind to a window.
    /// </summary>
    public class BindingProxy : Freezable
        {
        /// <summary>
        /// Freezable needs this to create copies of the derived type. Deriving from Freezable lets
        /// the proxy pick up the inherited DataContext when it is declared in Resources.
        /// </summary>
        protected override Freezable CreateInstanceCore()
            {
            return new BindingProxy();
            }

        public object             Data
            {
            get
                {
                return GetValue(DataProperty);
                }
            set
                {
                SetValue(DataProperty, value);
                }
            }

        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
        }
    }
