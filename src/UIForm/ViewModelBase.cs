/*
 * Base for view models that raise PropertyChanged, where derived setters call SetProperty so
 * listeners hear only real changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZallaNix.UIForm
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void RaisePropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // The static object.Equals accepts null on either side, so assigning null over null
            // raises nothing. A changed value is stored and announced under the caller's property
            // name.
            if (Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);

            return true;
        }
    }
}
