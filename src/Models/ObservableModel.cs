/*
 * Base class for bindable models. Property setters call SetProperty, which stores a changed value
 * and raises PropertyChanged with the calling property's name; an equal value is neither stored
 * nor announced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WordOllama.Models
{
    public abstract class ObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
