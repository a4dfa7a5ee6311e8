/*
 * Finds USB devices with either of two accepted vendor IDs, shows the firmware version of the
 * selected one next to the version of a firmware image in the working directory, and writes that
 * image to the device when the user asks. A one-second DispatcherTimer polls WinUSBNet, keeps the
 * bound products collection and two path lists in step, picks a default selection and reads the
 * version once per selection change. Commands from the view switch the language, which is saved in
 * an INI file, run the update flow, or raise the closing, minimizing and about flags the view
 * binds to. The update flow opens the selected device, reads its type, checks the image against
 * it, loads an embedded chip init resource, works out the write region and passes everything,
 * along with this view model, to FirmwareUpdater.StartUpdate. Enable and visibility states are
 * kept as strings from StringTable, so the bindings receive those strings directly.
 */
using One_Click_Firmware_Upgrade.ViewModel.Command;
using WinUSBNet;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using UsbFirmware;
using TextResources;
using One_Click_Firmware_Upgrade.Model;
using One_Click_Firmware_Upgrade.ViewModel.Base;
using System.Windows.Threading;
using System.IO;
using System.Collections.Generic;

namespace One_Click_Firmware_Upgrade.ViewModel
{
    /// <summary>
    /// Change notification comes from ViewModelBase.OnPropertyChanged. The flag, version, text,
    /// progress and enable setters raise it. The command and products setters do not, so replacing
    /// one of those after the view has bound to it is not seen by the view.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        #region ICommands

        #region Choose language menu item selected command

        private ICommand chooseLanguage;

        /// <summary>
        /// The menu item passes a string parameter, which is forwarded unchanged to ChangeLanguage.
        /// A value that matches none of its three known menu strings changes no language.
        /// </summary>
        public ICommand ChooseLanguage
        {
            get { return chooseLanguage; }
            set { chooseLanguage = value; }
        }

        #endregion

        #region User request to update the FW on the device

        private ICommand _updateProduct;

        /// <summary>
        /// Runs UpdateFWEvent through UpdateFW_Function, so the whole check-and-write flow starts
        /// from this one command.
        /// </summary>
        public ICommand updateProduct 
        { 
            get { return _updateProduct; } 
            set { _updateProduct = value; } 
        }

        #endregion

        #region Window closed command

        private ICommand _windowClose;

        /// <summary>
        /// Only sets windowClosing to true. This class never sets it back to false, but the setter
        /// notifies on every call, so a repeated command still reaches the view.
        /// </summary>
        public ICommand windowClose
        {
            get { return _windowClose; }
            set { _windowClose = value; }
        }

        #endregion

        #region Window minimizing command

        private ICommand _windowMinimize;

        /// <summary>
        /// Works like windowClose: it sets windowMinimizing to true and notifies again on each
        /// call.
        /// </summary>
        public ICommand windowMinimize 
        { 
            get { return _windowMinimize; } 
            set { _windowMinimize = value; } 
        }

        #endregion

        #region Open about dialog command

        private ICommand _openAboutDialog;

        /// <summary>
        /// Works like windowClose: it sets isOpenAboutView to true, and this class never clears it.
        /// </summary>
        public ICommand openAboutDialog 
        { 
            get { return _openAboutDialog; } 
            set { _openAboutDialog = value; } 
        }

        #endregion

        #endregion

        #region WinUSBNet Details

        private ObservableCollection<ProductModel> _products;

        /// <summary>
        /// Only DeviceList_Tick fills and trims this list, and it holds at most 8 entries. It is
        /// created in the constructor before the timer starts, so the tick never sees it as null.
        /// </summary>
        public ObservableCollection<ProductModel> products
        {
            get { return _products; }
            set
            {
                _products = value;
            }
        }

        #endregion

        #region User selected device details in the view determines the properties below

        private ProductModel _selectedProduct;

        /// <summary>
        /// On a real change it notifies the view and resets deviceVersion to its initial value. The
        /// actual version is read later, when DeviceList_Tick sees that selectedProduct differs
        /// from oldProduct, so the displayed version can stay blank for up to one tick, about one
        /// second.
        /// </summary>
        public ProductModel selectedProduct
        {
            get { return _selectedProduct; }
            set
            {
                if (value != _selectedProduct)
                {
                    _selectedProduct = value;
                    OnPropertyChanged(nameof(selectedProduct));
                    deviceVersion = StringTable.GetString96();
                }
            }
        }

        #endregion

        #region Flag to indicate the window is being closed

        private bool _windowClosing;

        /// <summary>
        /// Set only by isClosing.
        /// </summary>
        public bool windowClosing
        {
            get { return _windowClosing; }
            set
            {
                _windowClosing = value;
                OnPropertyChanged(nameof(windowClosing));
            }
        }

        #endregion

        #region Flag to indicate the window is being minimized

        private bool _windowMinimizing;

        public bool windowMinimizing 
        { 
            get { return _windowMinimizing; } 
            set 
            { 
                _windowMinimizing = value; 
                OnPropertyChanged(nameof(windowMinimizing)); 
            } 
        }

        #endregion

        #region Flag to indicate the user wants to open the about view

        private bool _isOpenAboutView;

        public bool isOpenAboutView 
        { 
            get { return _isOpenAboutView; } 
            set 
            { 
                _isOpenAboutView = value; 
                OnPropertyChanged(nameof(isOpenAboutView)); 
            } 
        }

        #endregion

        #region Files and the selected device version

        /// <summary>
        /// Written only by ChooseFWFile. UpdateFWEvent compares it with deviceVersion by plain
        /// string equality to detect an upgrade to the same version.
        /// </summary>
        private string _fileVersion = StringTable.GetString96();

        public string fileVersion
        {
            get { return _fileVersion; }
            private set
            {
                _fileVersion = value;
                OnPropertyChanged(nameof(fileVersion));
            }
        }

        /// <summary>
        /// Set by ShowDeviceVersion, by the selectedProduct setter, by the tick when no device is
        /// left, and by UpdateFWEvent on open failure or when nothing is selected.
        /// </summary>
        private string _deviceVersion = StringTable.GetString96();

        public string deviceVersion
        {
            get { return _deviceVersion; }
            private set
            {
                _deviceVersion = value;
                OnPropertyChanged(nameof(deviceVersion));
            }
        }

        #endregion

        #region Debug textbox information

        private string _textBoxContent = StringTable.GetString96();

        /// <summary>
        /// Serves as a running log: the rest of the class only appends to it with +=, and nothing
        /// here shortens it.
        /// </summary>
        public string textBoxContent
        {
            get { return _textBoxContent; }
            set
            {
                _textBoxContent = value;
                OnPropertyChanged(nameof(textBoxContent));
            }
        }

        #endregion

        #region Process bar information

        private int _processBarValue;

        /// <summary>
        /// Set to 0 just before StartUpdate. StartUpdate receives this view model, so the public
        /// progress properties can be reached from there.
        /// </summary>
        public int processBarValue
        {
            get { return _processBarValue; }
            set
            {
                _processBarValue = value;
                OnPropertyChanged(nameof(processBarValue));
            }
        }

        /// <summary>
        /// Starts as GetString121. It becomes GetString168 when a write is confirmed, and each exit
        /// that abandons the write after that point sets it back to GetString121.
        /// </summary>
        private string _processBarVisibility = StringTable.GetString121();

        public string processBarVisibility 
        { 
            get { return _processBarVisibility; } 
            set 
            { 
                _processBarVisibility = value; 
                OnPropertyChanged(nameof(processBarVisibility)); 
            } 
        }

        private string _txblDownloadPercent = StringTable.GetString122();

        public string txblDownloadPercent 
        { 
            get { return _txblDownloadPercent; } 
            set 
            { 
                _txblDownloadPercent = value; 
                OnPropertyChanged(nameof(txblDownloadPercent)); 
            } 
        }

        private string _txblDownloadPercentVisibility = StringTable.GetString121();

        public string txblDownloadPercentVisibility 
        { 
            get { return _txblDownloadPercentVisibility; } 
            set 
            { 
                _txblDownloadPercentVisibility = value; 
                OnPropertyChanged(nameof(txblDownloadPercentVisibility)); 
            } 
        }

        #endregion

        #region Button & ComboBox Settings

        /// <summary>
        /// Set to GetString124 when a write starts. The exits that abandon the write assign
        /// GetString173.
        /// </summary>
        private string _btnUpdateFWIsEnble = StringTable.GetString123();

        public string btnUpdateFWIsEnble 
        { 
            get { return _btnUpdateFWIsEnble; } 
            set 
            { 
                _btnUpdateFWIsEnble = value; 
                OnPropertyChanged(nameof(btnUpdateFWIsEnble)); 
            } 
        }

        private string _comboBoxIsEnable = StringTable.GetString124();

        /// <summary>
        /// Recomputed on every tick: GetString124 while no product is listed or isUpdating is true,
        /// otherwise GetString123.
        /// </summary>
        public string comboBoxIsEnable 
        { 
            get { return _comboBoxIsEnable; } 
            set 
            { 
                _comboBoxIsEnable = value; 
                OnPropertyChanged(nameof(comboBoxIsEnable)); 
            } 
        }

        private string _menuItemCheckModeIsCheck = StringTable.GetString124();

        /// <summary>
        /// UpdateFWEvent takes the version-compare-only branch only when this equals GetString123.
        /// It starts as GetString124 and nothing in this class changes it, so only a binding can
        /// switch the mode.
        /// </summary>
        public string menuItemCheckModeIsCheck 
        { 
            get { return _menuItemCheckModeIsCheck; } 
            set 
            { 
                _menuItemCheckModeIsCheck = value; 
                OnPropertyChanged(nameof(menuItemCheckModeIsCheck)); 
            } 
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// The single open device handle. ShowDeviceVersion and UpdateFWEvent dispose it before
        /// reopening, and after a successful read it stays open until the next reopen.
        /// </summary>
        USBDevice _WinUSBDevice;
        /// <summary>
        /// Set true when a confirmed write starts and false on the abandoning exits. While it is
        /// true, the tick keeps the combo box at GetString124.
        /// </summary>
        public bool isUpdating;
        /// <summary>
        /// Paths that already have a ProductModel. Checking this list stops the same device from
        /// being added again on later ticks.
        /// </summary>
        private List<string> USB_PID_ADD_LIST = new List<string>();
        /// <summary>
        /// Paths of accepted devices seen in the current tick only. It is cleared and rebuilt on
        /// every tick.
        /// </summary>
        private List<string> USB_PID_DropOut_LIST = new List<string>();
        /// <summary>
        /// Copy of products taken at the end of the previous tick. The removal loop enumerates this
        /// copy, so products can be changed during that loop without altering the collection being
        /// iterated.
        /// </summary>
        List<ProductModel> OriProducts = new List<ProductModel>();
        /// <summary>
        /// Set by ChooseFWFile. UpdateFWEvent reads it again to build its own FirmwareImage.
        /// </summary>
        string ImageFilePath = StringTable.GetString96();
        string ImagePrimaryVersion = StringTable.GetString96();
        /// <summary>
        /// Because it is a DispatcherTimer, its Tick runs on the UI thread, so the handler can
        /// change the bound ObservableCollection directly.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// The selection whose version was last requested. The tick compares it with
        /// selectedProduct so the device is read once per change instead of every second.
        /// </summary>
        ProductModel oldProduct;

        // Get device list. Runs every second so that if the display devices have been 
        // added or removed, the WinUSBNet.USBDevice.Device shows the correct devices connected.
        private void DeviceList_Tick(object sender, System.EventArgs e)
        {
            // Lists devices for the interface string from StringTable. Only entries whose VID is
            // one of the two values checked below are used.
            USBDeviceInfo[] devices = WinUSBNet.USBDevice.GetDevices(StringTable.GetString148());

            //--Copy the new device path of the device to the list--//
            USB_PID_DropOut_LIST.Clear();
            for (int i = 0; i < devices.Length; i++)
            {
                if (devices[i].VID == 9636 || devices[i].VID == 38454)
                {
                    USB_PID_DropOut_LIST.Add(devices[i].DevicePath);
                    // A path is added only when it is new and fewer than 8 products are listed.
                    // With 8 already listed, a ninth device still goes into the drop-out list but
                    // gets no product; because its path is not in the add list, it is added on a
                    // later tick once a slot frees up.
                    if (!USB_PID_ADD_LIST.Contains(devices[i].DevicePath) && products.Count < 8)
                    {
                        ProductModel new_product = new ProductModel(devices[i].PID, devices[i].VID, devices[i].DevicePath);
                        USB_PID_ADD_LIST.Add(new_product.devicePath);
                        OriProducts.Add(new_product);
                        products.Add(new_product);
                    }
                }
            }

            //--Remove the device no longer to be used--//
            foreach (var device in OriProducts)
            {
                // A product from the snapshot whose path was not seen this tick is removed, and
                // its path is removed from the add list. If that device is plugged in again, it
                // gets a fresh ProductModel. Products added in this tick are also in the snapshot,
                // but their paths were just seen, so they stay.
                if (!USB_PID_DropOut_LIST.Contains(device.devicePath))
                {
                    products.Remove(device);
                    USB_PID_ADD_LIST.Remove(device.devicePath);
                }
            }

            //--Compare and refresh to disaply on the Combo Box--//
            OriProducts.Clear();
            // The snapshot is rebuilt after the removals, so the next tick compares against what
            // is actually listed now.
            foreach (var item in products)
            {
                OriProducts.Add(item);
            }

            //--Set the visibility when inserted device into PC--//
            if (products.Count == 0 || isUpdating == true)
            {
                // The combo box stays at GetString124 during a write even while devices come and
                // go.
                comboBoxIsEnable = StringTable.GetString124();
            }
            else
            {
                comboBoxIsEnable = StringTable.GetString123();
            }

            // Update the selected device to the first product if there is a productase connected and it was not
            // set when the event handler for the comboBox changes was called.                       
            if (products.Count != 0 && selectedProduct == null)
            {
                // Assigning through the property notifies the view and blanks deviceVersion. The
                // check just below then reads the version in this same tick, because oldProduct
                // still differs.
                selectedProduct = products[0];
            }

            //--Display the newest device version when the selected device change--//
            if (oldProduct != selectedProduct && selectedProduct != null)
            {
                // oldProduct is updated even when ShowDeviceVersion fails. This keeps a device
                // that cannot be read from raising an error dialog every second; a new selection
                // is needed to try again.
                ShowDeviceVersion();
                oldProduct = selectedProduct;
            }

            if (products.Count == 0)
            {
                // With no device attached, the version is blanked on every tick.
                deviceVersion = StringTable.GetString96();
            }
        }

        #endregion

        #region Command Functions

        // Apply the language chosen from the menu.
        private void ChooseLanguage_Function(string language) => ChangeLanguage(language);

        // Call UpdateFWEvent() to start updating FW due to the user clicked the button.
        private void UpdateFW_Function() => UpdateFWEvent();

        // Notice that the window is closing.
        private void windowClose_Function() => isClosing();

        /// <summary>
        /// Routes the minimize command to isMimnimizing.
        /// </summary>
        private void windowMinimize_Function() => isMimnimizing();

        // Open the about dialog box.
        private void openAboutDialog_Function() => openAboutView();

        #endregion

        #region Window details fuction support

        /// <summary>
        /// The constructor runs on the UI thread, so the first Tick can fire only after it returns,
        /// and one full interval after Start. LoadLanguageSetting therefore always runs before any
        /// product is listed.
        /// </summary>
        public MainViewModel()
        {
            //--Initialize RelayCommanding--//
            chooseLanguage = new RelayCommandParam<string>(ChooseLanguage_Function);
            _updateProduct = new RelayCommand(UpdateFW_Function);
            _windowClose = new RelayCommand(windowClose_Function);
            _windowMinimize = new RelayCommand(windowMinimize_Function);
            _openAboutDialog = new RelayCommand(openAboutDialog_Function);

            // My textBoxContent.
            textBoxContent = StringTable.GetString125();

            //Recognization list.
            products = new ObservableCollection<ProductModel>();

            // Timer to update the textbox version and the device list.
            timer = new DispatcherTimer();
            timer.Tick += new System.EventHandler(DeviceList_Tick);
            // The handler is attached and the one-second interval set before Start, so the first
            // tick already uses both.
            timer.Interval = System.TimeSpan.FromSeconds(1);
            timer.Start();

            // Load the language saved in the initialization file.
            LoadLanguageSetting();
        }

        #endregion

        #region Language settings

        private void LoadLanguageSetting()
        {
            // The file name from StringTable is appended to the current directory, so the settings
            // file follows the process's working directory, which may differ from the executable's
            // folder.
            string INIFileName = Directory.GetCurrentDirectory() + StringTable.GetString139();
            // First, check if the initialization file exists.
            var AccessINIfile = new IniManagerModel(INIFileName);
            if (!AccessINIfile.ExistINIFile())
            {
                //If we can't find the file, we will create new one and set the default language.
                FileStream fileStream = new FileStream(INIFileName, FileMode.Create);
                // The stream is disposed right after creating the empty file, releasing its handle
                // before IniWriteValue writes the default language (GetString79). App.Language is
                // not assigned in this branch.
                fileStream.Dispose();
                AccessINIfile.IniWriteValue(StringTable.GetString140(), StringTable.GetString141(), StringTable.GetString79());
            }
            else
            {
                //Secondly, Check the Language INI file and get the key.
                var GetLangaugeIniKey = AccessINIfile.IniReadValue(StringTable.GetString140(), StringTable.GetString141());

                //--We have to check that INI file content is correct or not.--//
                if (GetLangaugeIniKey == StringTable.GetString79())
                {
                    // The stored key must equal one of three accepted language values (79, 142,
                    // 143) exactly. Any other content shows an error and rewrites GetString79,
                    // leaving App.Language unchanged.
                    App.Language = StringTable.GetString79();
                }
                else if (GetLangaugeIniKey == StringTable.GetString142())
                {
                    App.Language = StringTable.GetString142();
                }
                else if (GetLangaugeIniKey == StringTable.GetString143())
                {
                    App.Language = StringTable.GetString143();
                }
                else
                {
                    Dialogs.ShowError(StringTable.GetString144());
                    AccessINIfile.IniWriteValue(StringTable.GetString140(), StringTable.GetString141(), StringTable.GetString79());
                }

                // Refreshes the selected item's text from resource GetString117 in the now-active
                // language. TryFindResource returns null when the key is missing, and the cast
                // then yields null.
                if (selectedProduct != null)
                {
                    selectedProduct.displayInfo = (string)Application.Current.TryFindResource(StringTable.GetString117());
                }
                return;
            }
        }

        /// <summary>
        /// Maps each menu parameter to the stored language value: 145 to 79, 146 to 142 and 147 to
        /// 143. It sets App.Language and saves the same value through WriteIntoIniFile. With an
        /// unknown parameter, neither happens, but displayInfo is still refreshed below.
        /// </summary>
        private void ChangeLanguage(string language)
        {
            //First, update the ui in select language.
            if (language == StringTable.GetString145())
            {
                // App.Language is set before the file is written, so the UI language changes even
                // if the write then fails.
                App.Language = StringTable.GetString79();
                WriteIntoIniFile(StringTable.GetString79());
            }
            else if (language == StringTable.GetString146())
            {
                App.Language = StringTable.GetString142();
                WriteIntoIniFile(StringTable.GetString142());
            }
            else if (language == StringTable.GetString147())
            {
                App.Language = StringTable.GetString143();
                WriteIntoIniFile(StringTable.GetString143());
            }

            //We need to update the VID and PID of the ComboBox item.
            if (selectedProduct != null)
            {
                // This mirrors the refresh in LoadLanguageSetting, so the selected combo box entry
                // shows its text in the new language.
                selectedProduct.displayInfo = (string)Application.Current.TryFindResource(StringTable.GetString117());
            }
        }

        // Write-in/modify the language in the initialization file.
        private void WriteIntoIniFile(string strValue)
        {
            // Both branches end with the same write; when the file is missing, it is only created
            // first, with its stream disposed so the handle is released.
            string INIFileName = Directory.GetCurrentDirectory() + StringTable.GetString139();
            // First, check if the initialization file exists.
            var AccessINIfile = new IniManagerModel(INIFileName);
            if (AccessINIfile.ExistINIFile())
            {
                AccessINIfile.IniWriteValue(StringTable.GetString140(), StringTable.GetString141(), strValue);
            }
            else
            {
                FileStream fileStream = new FileStream(INIFileName, FileMode.Create);
                fileStream.Dispose();
                AccessINIfile.IniWriteValue(StringTable.GetString140(), StringTable.GetString141(), strValue);
            }
        }

        #endregion

        #region FW Function Support

        // Choose Firmware File.
        private bool ChooseFWFile(ref string Image_Primary_Ver)
        {
            // Reset to the same GetString96 value that the check below treats as "not found", so a
            // path from an earlier call cannot be reused. Returns true only when a file is found
            // and both its version and primary version read without an error string.
            ImageFilePath = StringTable.GetString96();
            //Take the first file whose name contains the keyword.
            var me = new DirectoryInfo(Directory.GetCurrentDirectory());
            // The first file that matches the search pattern and whose name contains GetString150
            // is taken. DirectoryInfo.GetFiles does not guarantee any order, so with several
            // candidates the chosen one is not fixed.
            FileInfo[] files = me.GetFiles(StringTable.GetString149());
            foreach (FileInfo file in files)
            {
                if (file.Name.Contains(StringTable.GetString150()))
                {
                    ImageFilePath = Path.Combine(Directory.GetCurrentDirectory(), file.Name);
                    break;
                }
            }
            // No matching file: the user gets an error, the log gets a line and fileVersion is
            // cleared, so a stale file version is not compared later.
            if (ImageFilePath == StringTable.GetString96())
            {
                Dialogs.ShowError(StringTable.GetString87());
                textBoxContent += StringTable.GetString151();

                fileVersion = StringTable.GetString96();

                return false;
            }

            FirmwareImage image = new FirmwareImage(ImageFilePath);
            //Get The FW Version
            string Image_Ver = image.ExtractVersion();
            // ExtractVersion reports failure by returning GetString87 or GetString94 instead of
            // throwing. The returned text is shown as is, and fileVersion keeps its previous
            // value.
            if (Image_Ver == StringTable.GetString87() || Image_Ver == StringTable.GetString94())
            {
                Dialogs.ShowError(Image_Ver);
                return false;
            }
            fileVersion = Image_Ver;
            textBoxContent += StringTable.GetString152();
            //Get The Primary Version
            Image_Primary_Ver = image.GetPrimaryVersion();
            // The ref variable is assigned before this check, so on failure it already holds the
            // error text GetString87 or GetString153 when false is returned.
            if (Image_Primary_Ver == StringTable.GetString87() || Image_Primary_Ver == StringTable.GetString153())
            {
                Dialogs.ShowError(Image_Primary_Ver);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called by the tick only when selectedProduct is not null. It releases any earlier
        /// handle, then opens the selected path; a USBException shows an error and blanks
        /// deviceVersion.
        /// </summary>
        private void ShowDeviceVersion()
        {
            // Release the previously opened device.
            if (_WinUSBDevice != null) { _WinUSBDevice.Dispose(); }

            // Open selected device.
            try
            {
                _WinUSBDevice = new WinUSBNet.USBDevice(selectedProduct.devicePath);
            }
            catch (WinUSBNet.USBException)
            {
                Dialogs.ShowError(StringTable.GetString154());
                deviceVersion = StringTable.GetString96();
                return;
            }

            // Create USBDevice instance.
            FirmwareUpdater FW_Device = new FirmwareUpdater(_WinUSBDevice);

            // Get the inforamtion of device.
            string GetDeviceVer = FW_Device.ReadDeviceName();
            // ReadDeviceName reports problems through return values: GetString95 is shown as an
            // error, and GetString96 means no version could be read. Both cases dispose the handle
            // and return.
            if (GetDeviceVer == StringTable.GetString95())
            {
                Dialogs.ShowError(StringTable.GetString95());
                _WinUSBDevice.Dispose();
                return;
            }

            // Reading device version failure.
            if (GetDeviceVer == StringTable.GetString96())
            {
                Dialogs.ShowWarning(StringTable.GetString155());
                _WinUSBDevice.Dispose();
                return;
            }

            // Let value can pass the version's value to the next step.
            if (GetDeviceVer.Contains(StringTable.GetString150()) || !GetDeviceVer.Contains('\0'))
            {
                // A name is accepted when it contains GetString150 or has no NUL character.
                // Anything else is shown as the GetString157 text with its own log line.
                deviceVersion = GetDeviceVer;
                textBoxContent += StringTable.GetString156();
                return;
            }

            deviceVersion = StringTable.GetString157();
            textBoxContent += StringTable.GetString158();
        }

        /// <summary>
        /// Two branches. When menuItemCheckModeIsCheck equals GetString123, it only compares the
        /// file and device versions, shows a message and returns in every case without writing.
        /// Otherwise it validates the device and image, asks for confirmation and starts the write.
        /// </summary>
        private void UpdateFWEvent()
        {
            // FW Auto Upgrade Mode.
            if (menuItemCheckModeIsCheck == StringTable.GetString123())
            {
                // File name error.
                if (!ChooseFWFile(ref ImagePrimaryVersion))
                {
                    return;
                }

                // Plain string equality with deviceVersion, which the tick filled when the
                // selection changed.
                if (fileVersion == deviceVersion)
                {
                    Dialogs.ShowInformation(StringTable.GetString159());
                    return;
                }
                else
                {
                    Dialogs.ShowWarning(StringTable.GetString160());
                    return;
                }
            }

            // FW Manual Upgrade Mode.
            else
            {
                // -3 is only a starting value. Both paths either replace it with ReadStatus or
                // return before it is used.
                int iDeviceType = -3;
                bool bSPIPackage = false;
                // Selected device from list.
                if (selectedProduct != null)
                {
                    // Release the previously opened device.
                    if (_WinUSBDevice != null) { _WinUSBDevice.Dispose(); }

                    //Open selected device    
                    try
                    {
                        // The device is reopened here, after disposing any handle
                        // ShowDeviceVersion left, so the write works with a new handle for the
                        // current selection.
                        _WinUSBDevice = new WinUSBNet.USBDevice(selectedProduct.devicePath);
                    }
                    catch (WinUSBNet.USBException)
                    {
                        Dialogs.ShowError(StringTable.GetString154());
                        deviceVersion = StringTable.GetString96();
                        return;
                    }

                    // Create USBDevice instance.
                    FirmwareUpdater FW_Device = new FirmwareUpdater(_WinUSBDevice);

                    // Get the inforamtion of device.
                    string GetDeviceVer = FW_Device.ReadDeviceName();
                    if (GetDeviceVer == StringTable.GetString95())
                    {
                        Dialogs.ShowError(StringTable.GetString95());
                        _WinUSBDevice.Dispose();
                        return;
                    }

                    // Reading device version failure.
                    if (GetDeviceVer == StringTable.GetString96())
                    {
                        Dialogs.ShowWarning(StringTable.GetString155());
                        _WinUSBDevice.Dispose();
                        return;
                    }
                    //Get The Device Type.
                    iDeviceType = FW_Device.ReadStatus();
                    // ReadStatus returns -1 or -2 on failure. Any other value is used as the
                    // device type in the switch below and in MatchesConfigEntry.
                    if (iDeviceType == -1 || iDeviceType == -2)
                    {
                        Dialogs.ShowError(StringTable.GetString161());
                        return;
                    }
                }
                else
                {
                    // With nothing selected, the version is blanked and the user is warned before
                    // any file is read.
                    deviceVersion = StringTable.GetString96();
                    Dialogs.ShowWarning(StringTable.GetString162());
                    textBoxContent += StringTable.GetString163();
                    return;
                }

                // Choose FW File Successful :
                if (!ChooseFWFile(ref ImagePrimaryVersion))
                {
                    // The file is looked up only after the device checks pass. A missing or
                    // unreadable file then ends the flow with the messages from ChooseFWFile.
                    return;
                }

                FirmwareImage image = new FirmwareImage(ImageFilePath);
                //--If file type is not matched the device type, the progress will be stopped.--//
                if (!FirmwareUpdater.MatchesConfigEntry(iDeviceType, ImagePrimaryVersion))
                {
                    // The image's primary version, filled by ChooseFWFile through ref, has to
                    // match the device type read above, or the flow stops.
                    Dialogs.ShowError(StringTable.GetString164());
                    return;
                }
                // An image whose sections include key '1' is refused before the confirmation
                // dialog.
                if (image.Sections().ContainsKey('1') == true)
                {
                    Dialogs.ShowError(StringTable.GetString165());
                    return;
                }
                string msgBoxContext = StringTable.GetString166();

                //--Additional prompts messages for same version upgrade--//
                if (fileVersion == deviceVersion)
                {
                    // When both versions are equal, extra text is added to the confirmation, but
                    // the write can still go ahead.
                    msgBoxContext += StringTable.GetString167();
                }

                // Everything below runs only on Yes. On No, nothing has changed yet, so the method
                // just returns.
                if (Dialogs.AskYesNo(msgBoxContext) == MessageBoxResult.Yes)
                {
                    // Locks the UI before the long work: the button is disabled, isUpdating makes
                    // the next tick disable the combo box, and progress controls become visible.
                    btnUpdateFWIsEnble = StringTable.GetString124();
                    isUpdating = true;

                    processBarVisibility = StringTable.GetString168();
                    txblDownloadPercentVisibility = StringTable.GetString168();

                    textBoxContent += StringTable.GetString169();
                    textBoxContent += StringTable.GetString170();

                    // A second FirmwareUpdater on the same open handle. It is the instance that
                    // loads the page table and performs the write.
                    FirmwareUpdater FW_Device = new FirmwareUpdater(_WinUSBDevice);

                    FirmwareLayout.MemoryRange RX_SPI_Value = default(FirmwareLayout.MemoryRange);

                    //--Check has SPI package or not--//
                    if (FW_Device.LoadPageTable())
                    {
                        // The result of LoadPageTable selects how getReadFw and
                        // CalculateWriteRegion read the device layout.
                        bSPIPackage = true;
                    }

                    // A null image buffer abandons the write, marks fileVersion with GetString87
                    // and returns the UI to its idle state.
                    byte[] MIPI_RX_MemoryArray = image.ReadFile();
                    if (MIPI_RX_MemoryArray == null)
                    {
                        Dialogs.ShowError(StringTable.GetString171());
                        fileVersion = StringTable.GetString87();
                        textBoxContent += StringTable.GetString172();
                        btnUpdateFWIsEnble = StringTable.GetString173();
                        processBarVisibility = StringTable.GetString121();
                        txblDownloadPercentVisibility = StringTable.GetString121();
                        isUpdating = false;
                        return;
                    }
                    // Picks an embedded init resource by device type. Types 1, 3 and 4 choose by
                    // the getReadFw result: 524800 gives resource 176, 528896 gives 177, and any
                    // other value picks none. Any type not listed also picks none, so the null
                    // check after the switch stops the flow.
                    System.IO.Stream manifestResourceStreamChip = null;
                    //--Get chip init code--//
                    switch (iDeviceType)
                    {
                        case 0:
                            manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString174());
                            break;

                        case 160:
                            manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString175());
                            break;

                        case 1:
                        case 3:
                        case 4:
                            // For example, getReadFw returns the smaller of 528896 (device) and
                            // 524800 (image), which is 524800, so resource 176 is used.
                            switch (getReadFw(FW_Device, image, bSPIPackage))
                            {
                                case 524800:
                                    manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString176());
                                    break;
                                case 528896:
                                    manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString177());
                                    break;
                            }
                            break;

                        case 9:
                        case 11:
                            manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString176());
                            break;

                        case 161:
                        case 163:
                        case 167:
                        case 168:
                            manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString178());
                            break;

                        case 5:
                        case 8:
                            manifestResourceStreamChip = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString179());
                            break;
                    }
                    // No resource for this device type or layout: the write is abandoned and the
                    // UI state restored.
                    if (manifestResourceStreamChip == null)
                    {
                        Dialogs.ShowError(StringTable.GetString180());
                        btnUpdateFWIsEnble = StringTable.GetString173();
                        processBarVisibility = StringTable.GetString121();
                        txblDownloadPercentVisibility = StringTable.GetString121();
                        isUpdating = false;
                        return;
                    }

                    //--Open image file then copy to local memory(byte[] array)--//
                    byte[] newChipAry;
                    System.IO.BinaryReader br = new System.IO.BinaryReader(manifestResourceStreamChip);
                    // Convert.ToInt32 throws an OverflowException if the resource is longer than
                    // int.MaxValue bytes. Otherwise the whole stream is read into one array.
                    int Chip_len = System.Convert.ToInt32(manifestResourceStreamChip.Length);
                    newChipAry = br.ReadBytes(Chip_len);
                    br.Close();
                    manifestResourceStreamChip.Close();

                    // This exit restores the same UI state as the others after the write was
                    // confirmed.
                    if (newChipAry == null)
                    {
                        Dialogs.ShowError(StringTable.GetString181());
                        textBoxContent += StringTable.GetString172();
                        btnUpdateFWIsEnble = StringTable.GetString173();

                        processBarVisibility = StringTable.GetString121();
                        txblDownloadPercentVisibility = StringTable.GetString121();
                        isUpdating = false;
                        return;
                    }

                    // Progress is reset so a previous run's value does not show at the start.
                    processBarValue = 0;
                    txblDownloadPercent = StringTable.GetString122();
                    // The region is computed from the device pages, the image and the page-table
                    // flag, with false as the last argument. It is passed to StartUpdate together
                    // with the init bytes, the image bytes, the device type and this view model.
                    RX_SPI_Value = FirmwareLayout.CalculateWriteRegion(FW_Device, image, bSPIPackage, false);
                    
                    //Confirm when the device data lies inside the region to be written.
                    if (FW_Device.Pages().ContainsKey('1'))
                    {
                        // Integer division to whole KiB past 524800. For example, a size of
                        // 1,048,576 gives (1,048,576 - 524,800) / 1024 = 511.5, which becomes 511.
                        int FactoryLength = (FW_Device.Pages()['1'].Size - 524800) / 1024;

                        // Because of && short-circuiting, the question appears only when
                        // FactoryLength is strictly greater than PageCount and strictly less than
                        // PageSize. No abandons the write and restores the UI; Yes, or a length
                        // outside that range, goes on to StartUpdate.
                        if (FactoryLength > RX_SPI_Value.PageCount && FactoryLength < RX_SPI_Value.PageSize && Dialogs.AskYesNo(StringTable.GetString182()) == MessageBoxResult.No)
                        {
                            textBoxContent += StringTable.GetString172();
                            btnUpdateFWIsEnble = StringTable.GetString173();
                            processBarVisibility = StringTable.GetString121();
                            txblDownloadPercentVisibility = StringTable.GetString121();
                            isUpdating = false;
                            return;
                        }
                    }

                    // Start: update FW.
                    FW_Device.StartUpdate(newChipAry, MIPI_RX_MemoryArray, iDeviceType, this, RX_SPI_Value);
                }
            }
        }

        #endregion

        /// <summary>
        /// Without a page table it returns 524800. With one, it takes the size of page '0', or of
        /// page '1' if there is no page '0', and returns the smaller of that and the size of image
        /// section '0'. For example, a device value of 524800 with an image value of 528896 gives
        /// 524800.
        /// </summary>
        private int getReadFw(FirmwareUpdater device_info, FirmwareImage image, bool SPI_Locate)
        {
            if (SPI_Locate)
            {
                int startFlash;
                if (device_info.Pages().ContainsKey('0'))
                {
                    startFlash = device_info.Pages()['0'].Size;
                }
                else
                {
                    startFlash = device_info.Pages()['1'].Size;
                }

                //If the device start address is not below the image's, the image's start address is used.
                if (startFlash >= image.Sections()['0'].Size)
                {
                    // When the two sizes are equal, either return gives the same value.
                    return image.Sections()['0'].Size;
                }
                return startFlash;
            }

            return 524800;
        }

        /// <summary>
        /// Called only by the close command.
        /// </summary>
        private void isClosing()
        {
            windowClosing = true;
        }

        /// <summary>
        /// Called only by the minimize command.
        /// </summary>
        private void isMimnimizing()
        {
            //--Notice that the window is minimizing--//
            windowMinimizing = true;
        }

        /// <summary>
        /// Called only by the about command. This class never resets the flag.
        /// </summary>
        private void openAboutView()
        {
            isOpenAboutView = true;
        }
    }
}
