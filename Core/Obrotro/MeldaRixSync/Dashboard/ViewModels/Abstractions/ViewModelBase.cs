using System.ComponentModel;

namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Abstractions
{
    /// <summary>
    /// Base of the dashboard's view models: tells bindings that a property changed.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null name tells that every property changed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
