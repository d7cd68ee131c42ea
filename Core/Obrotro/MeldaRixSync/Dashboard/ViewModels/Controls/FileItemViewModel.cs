/*
 * Holds the display strings for one file entry in the dashboard. Each setter stores the value and
 * raises a change notification naming its own property, even when the value is unchanged. The
 * constructor writes the backing fields directly, so all five properties start as empty strings
 * and no notification is raised.
 */
namespace Obrotro.MeldaRixSync.Dashboard.ViewModels.Controls
{
    using Abstractions;

    public class FileItemViewModel : ViewModelBase
    {
        private string _coExpirationDateTime;

        private string _creatorAndTimeStamp;

        private string _error;

        private string _name;

        private string _path;


        public string CoExpirationDateTime
        {
            get
            {
                return _coExpirationDateTime;
            }
            set
            {
                _coExpirationDateTime = value;
                // The property name is passed as a string literal, so renaming the property means
                // changing this argument to match.
                RaisePropertyChanged("CoExpirationDateTime");
            }
        }

        public string CreatorAndTimeStamp
        {
            get
            {
                return _creatorAndTimeStamp;
            }
            set
            {
                _creatorAndTimeStamp = value;
                RaisePropertyChanged("CreatorAndTimeStamp");
            }
        }

        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                _error = value;
                RaisePropertyChanged("Error");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string Path
        {
            get
            {
                return _path;
            }
            set 
            {
                _path = value;
                RaisePropertyChanged("Path");
            }
        }

        public FileItemViewModel()
        {
            _name = string.Empty;
            _error = string.Empty;
            _path = string.Empty;
            _creatorAndTimeStamp = string.Empty;
            _coExpirationDateTime = string.Empty;

        }
    }
}
