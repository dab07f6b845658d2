/*
 * Holds one transfer log row for binding: a file name and its status text, and each setter raises
 * PropertyChanged even when the value does not change. TransferViewModel creates a new row for
 * every logged event and removes any older row with the same file name.
 */
using System.ComponentModel;

namespace Elravex.LanreLin.ViewModels
{
    public class TransferItemViewModel : INotifyPropertyChanged
    {
        public string State
        {
            get { return _state; }
            set 
            { 
                _state = value;
                NotifyPropertyChanged("State");
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set 
            { 
                _fileName = value;
                NotifyPropertyChanged("FileName");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private string _state;
        private string _fileName;
    }
}
