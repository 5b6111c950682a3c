using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DataAcquisition.ViewModels
{
    /// <summary>
    /// Base of the view models: property change notification, and the Initialize / Cleanup hooks
    /// that the views and services call.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Sets the field and raises PropertyChanged; false when the value is unchanged.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>As SetProperty, then runs <paramref name="onChanged"/> when the value changed.</summary>
        protected bool SetProperty<T>(ref T field, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref field, value, propertyName)) return false;
            onChanged?.Invoke();
            return true;
        }

        public virtual void Initialize() { }

        public virtual void Cleanup() { }
    }
}
