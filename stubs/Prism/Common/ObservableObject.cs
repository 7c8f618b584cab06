// Stand-in for Prism 8 Prism.Common.ObservableObject<T>, written from this repo's callers (the
// run views read RegionContext.GetObservableContext(view) through it).
using System.ComponentModel;

namespace Prism.Common
{
    /// <summary>
    /// A value holder that raises PropertyChanged("Value") when the value is replaced.
    /// </summary>
    public class ObservableObject<T> : INotifyPropertyChanged
    {
        private T _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }
}
