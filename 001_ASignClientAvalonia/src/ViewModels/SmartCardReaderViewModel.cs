/*
 * Holds one smart card reader's name and whether it is checked for use. Only a real change of
 * IsChecked raises PropertyChanged, which SettingsViewModel listens to so it can mark the settings
 * as changed.
 */
using System.ComponentModel;

namespace ASignClientAvalonia.ViewModels
{
    public class SmartCardReaderViewModel : INotifyPropertyChanged
    {
        public string ReaderName { get; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }

        public SmartCardReaderViewModel(string readerName, bool use)
        {
            ReaderName = readerName;
            // Assigning the field directly sets the initial state without raising an event.
            _isChecked = use;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
