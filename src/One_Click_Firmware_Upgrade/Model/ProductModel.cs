/*
 * Holds one connected USB device's PID, VID and device path, plus the status text and enabled flag
 * that a WPF view binds to. Only displayInfo and isEnabled raise PropertyChanged, so changes to
 * PID, VID or devicePath after construction do not refresh bindings.
 */
using One_Click_Firmware_Upgrade.Model;
using System.ComponentModel;
using System.Windows;

namespace One_Click_Firmware_Upgrade.Model
{
    public class ProductModel : INotifyPropertyChanged
    {
        #region components

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged is not null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        private int _PID;           // PID record of product
        public int PID
        {
            get { return _PID; }
            set { _PID = value; }
        }
        private int _VID;           // VID record of product
        public int VID
        {
            get { return _VID; }
            set { _VID = value; }
        }
        private string _devicePath; // device path record of product
        public string devicePath 
        {
            get { return _devicePath; }
            set { _devicePath = value; }
        }

        /// <summary>
        /// TryFindResource returns null when no "Connected" resource exists, and the cast then
        /// leaves null. Application.Current must be set, or this initializer throws before the
        /// constructor body runs.
        /// </summary>
        private string _displayInfo = (string)System.Windows.Application.Current.TryFindResource("Connected");     // display info
        public string displayInfo
        {
            get 
            { 
                return _displayInfo;
            }
            set 
            {
                _displayInfo = value;
                OnPropertyChanged("displayInfo");
            }
        }

        private bool _isEnabled;
        public bool isEnabled
        {
            get { return _isEnabled; }
            set { 
                _isEnabled = value;
                OnPropertyChanged("isEnabled");
            }
        }

        
        public ProductModel(int _PID, int _VID, string _devicePath)
        {
            this.PID = _PID;
            this.VID = _VID;
            this.devicePath = _devicePath;
            // This repeats the field initializer through the setter, so it raises PropertyChanged,
            // which has no subscribers yet during construction.
            this.displayInfo = (string)System.Windows.Application.Current.TryFindResource("Connected");
            // Writes the backing field directly, so no change notification is sent for the initial
            // true.
            this._isEnabled = true;
        }
    }
}
