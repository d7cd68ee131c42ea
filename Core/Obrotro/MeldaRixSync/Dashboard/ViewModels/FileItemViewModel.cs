/*
 * Holds the display strings for one file entry as bindable properties, and every setter stores the
 * new value and then calls RaisePropertyChanged with that property's name.
 */
using Obrotro.MeldaRixSync.Dashboard.ViewModels.Abstractions;

namespace Obrotro.MeldaRixSync.Dashboard.ViewModels
{
    public class FileItemViewModel : ViewModelBase
    {
        private string _Name;
        private string _CreatorAndTimeStamp;
        private string _Error;
        private string _Path;
        private string _CoExpirationDateTime;

        public string Name
        {
            get { return _Name; }
            // No equality check is made, so assigning the same value again still raises a
            // notification.
            set 
            {
                _Name = value; 
                RaisePropertyChanged("Name");
            }
        }

        public string CreatorAndTimeStamp
        {
            get { return _CreatorAndTimeStamp; }
            set 
            {
                _CreatorAndTimeStamp = value; 
                RaisePropertyChanged("CreatorAndTimeStamp");
            }
        }

        public string Error
        {
            get { return _Error; }
            set 
            {
                _Error = value; 
                RaisePropertyChanged("Error");
            }
        }

        public string Path
        {
            get { return _Path; }
            set 
            {
                _Path = value;
                RaisePropertyChanged("Path");
            }
        }

        /// <summary>
        /// The notification name must match this property's casing, "COExpirationDateTime", not the
        /// backing field's casing.
        /// </summary>
        public string COExpirationDateTime
        {
            get { return _CoExpirationDateTime; }
            set
            {
                _CoExpirationDateTime = value;
                RaisePropertyChanged("COExpirationDateTime");
            }
        }

        /// <summary>
        /// All five fields start as empty strings, so getters return "" rather than null before any
        /// assignment; writing the fields directly raises no notifications here.
        /// </summary>
        public FileItemViewModel()
        {
            _Name = string.Empty;
            _Error = string.Empty;
            _Path = string.Empty;
            _CreatorAndTimeStamp = string.Empty;
            _CoExpirationDateTime = string.Empty;
        }
    }
}
