/*
 * Runs the device manager's main window: it decides whether the app may start, starts it, shows
 * the details read from a connected product and opens the settings and release-notes windows. The
 * constructor may show a one-time low-memory warning. When branding asks for it, it may also hold
 * startup behind a terms-and-conditions dialog, whose accept callback then calls StartApplication.
 * StartApplication restores the window from saved settings, applies UI settings through
 * SetupUICallback and starts four background threads. ProcessProductDetailsV3 and
 * ProcessProductDetailsV4 each fill their own panel, turning IDs into text through lookup lists,
 * and then show their panel and hide the other one. The settings dialog calls SetupUICallback to
 * re-apply one changed setting and CloseSettingsFormCallback so it can be opened again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DeviceManager.WPF.Controls.ReleaseNotes;
using DeviceManager.WPF.ViewModel;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using TuningLibrary.BL;
using TuningLibrary.BL.Entities.Branding;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.FirmwareClassType;
using TuningLibrary.BL.Entities.FirmwareVersionType;
using TuningLibrary.BL.Entities.HardwareClassType;
using TuningLibrary.BL.Entities.HardwareReleaseType;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.ProductReleaseType;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.SharedControls.TermsAndConditions;
using TuningLibrary.BL.SharedControls.Wait;
using System.ComponentModel.Design;
using DeviceManager.WPF.Entities.SetupTable;
using System.Configuration;
using System.Drawing.Imaging;
using System.Windows.Media.Animation;
using Device = TuningLibrary.BL.Devices.Device;
using TuningLibrary.BL.SharedControls.Settings;
using System.Diagnostics;
using System.Windows.Media.TextFormatting;
using TuningFactory = TuningLibrary.BL.Factories.Tuning.TuningFactory;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Versions
        private string ReleaseVersion = "3.7";
        /// <summary>
        /// Used in the window title just after ReleaseVersion with a dot between them, so "3.7" and
        /// 6 give "V3.7.6".
        /// </summary>
        private int ChangeSetNo = 6;
        /// <summary>
        /// Appended directly after ChangeSetNo with no separator, so a value of "a" would make the
        /// title read "V3.7.6a".
        /// </summary>
        private string DevelopmentNo = "";
        /// <summary>
        /// Kept as text and appended to the window title as is; it is never parsed as a date here.
        /// </summary>
        private string ReleaseDate = "2024-08-27 18:00:00";

        //Branding
        private Branding ApplicationBranding = new Branding(1);

        //Global Variables
        public List<Command> commands = new List<Command>();
        private List<string> BlacklistedDevices = new List<string>();
        private string mapPathDetail = "";
        /// <summary>
        /// Both service addresses are reassigned in the constructor after InitializeComponent, so
        /// code that runs after construction sees those values rather than these initial ones.
        /// </summary>
        private string PortalWCFUrl = "http://localhost:8731/Design_Time_Addresses/Alvivo.WCF/AlvivoService.svc";
        private string SecurityWCFUrl = "http://localhost:8731/Design_Time_Addresses/Security.WCF/SecurityService.svc";
        private DateTime lastActiveConnectionTime = DateTime.Now;
        private bool resetComs = true;
        private string strBalance = "";
        private string messageStr = "";
        private string useFirmwareFileName = "";

        //Constructor
        public MainWindow()
        {
            // Every startup step is inside this try, so an exception shows a message box and the
            // constructor still returns normally. The window can then be left only partly set up,
            // for example without threads, or without controls if InitializeComponent threw.
            try
            {
                // Set before any setting is parsed, so values such as window sizes stored as "1.5"
                // convert the same way whatever the machine's regional decimal separator is.
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

                // The flag is saved only when the warning is actually shown, so a machine with
                // more memory repeats this check on every start but never sees the box.
                if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("MemoryWarningAccepted", TypeCode.Boolean)))
                {
                    // TotalPhysicalMemory is in bytes, and two divisions by 1024 give
                    // megabytes. 2147483648 bytes becomes 2048, and since the test is <=, that
                    // still shows the warning.
                    if (new ComputerInfo().TotalPhysicalMemory / 1024 / 1024 <= 2048)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Please note that your computer has less than 2048MB of memory. Please note that some features might not work properly.", "Low Memory", MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Saving the flag means the warning appears once per settings store, not
                        // once per launch.
                        ConfigurationMethods.SaveSettings("MemoryWarningAccepted", "True");
                    }
                }

                // Runs after the memory prompt, so that box appears before any controls are built.
                // It must also run before the next line, because the view model is read from the
                // DataContext that the markup sets.
                InitializeComponent();

                // A direct cast, so a DataContext of another type throws and is caught by the
                // handler below. A null DataContext passes the cast, and later uses of
                // ApplicationDataViewModel would then fail.
                ApplicationDataViewModel = (ApplicationViewModel)this.DataContext;

                string localMachineName = Environment.MachineName;
                // Both names are trimmed before they are compared at the terms check. If the
                // stored name differs, for example after the settings were copied to another
                // computer, the terms are asked for again.
                string machineName = ConfigurationMethods.RetrieveSettings("MachineName", TypeCode.String);

                //Live WCF Services
                PortalWCFUrl = "http://portal.example/AlvivoWCF/Alvivo.WCF.AlvivoService.svc";
                SecurityWCFUrl = "http://portal.example/SecurityWCF/Security.WCF.SecurityService.svc";

                // When the branding does not ask for terms, the terms check is skipped entirely
                // and the app starts directly.
                if (ApplicationBranding.PromptTermsAndConditions)
                {
                    //First ask the terms and conditions
                    if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("TermsAndConditions", TypeCode.Boolean)) || localMachineName.Trim() != machineName.Trim())
                    {
                        // The accept callback saves the acceptance and then starts the app, while
                        // the decline callback ends the process. These callbacks are the only
                        // route from here to StartApplication.
                        TermsAndConditions termsForm = new TermsAndConditions(AcceptTermsCallback, DeclineTermsCallback, ApplicationBranding.CustomerCode);
                        // The main window is hidden while the modal terms dialog is up;
                        // AcceptTermsCallback makes it visible again after startup.
                        this.Visibility = Visibility.Hidden;
                        termsForm.ShowDialog();
                        // Returns so that StartApplication below is not run a second time; when
                        // terms are prompted, startup happens only through AcceptTermsCallback.
                        return;
                    }
                }

                StartApplication();
            }
            catch (Exception ex)
            {
                // Startup errors here are shown to the user with ex.Message only, while the other
                // handlers in this class write them through TuningFactory.LogError.
                MessageBox.Show(Application.Current.MainWindow, "An error occured starting up the application. Please contact your service provider. Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //Update UI
        public void SetupUICallback(bool bindAll, string propertyName)
        {
            // With bindAll true it re-applies the language, the loading colour and both Bluetooth
            // settings; this is how StartApplication uses it. With bindAll false it re-applies
            // only the setting named by propertyName; this is the form passed to the Settings
            // window. Names other than the three checked below are ignored.
            try
            {
                // In this full refresh the steps share one try block, so a bad colour value stops
                // the Bluetooth settings below from being applied.
                if (bindAll)
                {
                    //Set Language Dictionary
                    SetLanguageDictionary();

                    //Set Loading Indicator Color
                    waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(
                            Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[0]),
                            Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[1]),
                            Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[2])
                    ));

                    // The setting is read as a string and must be "true" or "false" in any letter
                    // case; any other text throws a FormatException, which is logged below.
                    ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                    // Convert.ToInt32 on the stored text throws for non-numeric text or for values
                    // outside the Int32 range; the old delay is then kept and the error is logged.
                    ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                }
                else
                {
                    //Set Loading Indicator Color
                    if (propertyName == "LoadingIndicatorColor")
                    {
                        // The colour is stored as "R,G,B" text and each part is converted to a
                        // byte, so "255,128,0" gives orange. A part above 255 throws
                        // OverflowException, and fewer than three parts throws
                        // IndexOutOfRangeException; both leave the old fill in place.
                        waitAnimationColor.AnimationFill = new SolidColorBrush(Color.FromRgb(
                            Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[0]),
                            Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[1]),
                            Convert.ToByte(ConfigurationMethods.RetrieveSettings("LoadingIndicatorColor", TypeCode.String).ToString().Split(',')[2])
                        ));
                    }

                    // These checks are separate ifs, not else-ifs, but at most one can match a
                    // given propertyName.
                    if (propertyName == "BluetoothDevice")
                    {
                        ApplicationDataViewModel.BluetoothDevice = Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("BluetoothDevice", TypeCode.String).ToString());
                    }

                    if (propertyName == "BluetoothDeviceDelay")
                    {
                        ApplicationDataViewModel.BluetoothDeviceDelay = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("BluetoothDeviceDelay", TypeCode.String).ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // All errors in this method are only logged, so a bad setting leaves the UI as it
                // was without telling the user.
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        //Private Functions
        public void AcceptTermsCallback()
        {
            // Called by the terms dialog when the user accepts.
            try
            {
                // The machine name and the acceptance flag are saved before startup, so the next
                // launch on this computer skips the terms dialog even if startup then fails.
                ConfigurationMethods.SaveSettings("MachineName", Environment.MachineName);
                ConfigurationMethods.SaveSettings("TermsAndConditions", "True");
                // StartApplication runs before the window is shown, so the saved size and position
                // are already applied when it appears.
                StartApplication();
                this.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Called by the terms dialog when the user declines.
        /// </summary>
        public void DeclineTermsCallback()
        {
            try
            {
                // Ends the whole process at once with exit code 1, so the rest of the constructor
                // and StartApplication never run.
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        //Start Main application
        public void StartApplication()
        {
            // The steps run in order inside one try. If one throws, every later step, including
            // the remaining thread starts, is skipped and only a log entry is written.
            try
            {
                //Set windows size
                if (!Convert.ToBoolean(ConfigurationMethods.RetrieveSettings("WindowMaximised", TypeCode.Boolean)))
                {
                    // The state is set to Normal before the size is applied, so the saved width
                    // and height take effect on a window that is not maximised.
                    this.WindowState = WindowState.Normal;
                    this.Width = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowWidth", TypeCode.Double));
                    this.Height = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowHeight", TypeCode.Double));
                }
                else
                {
                    // When the window is maximised, the saved width and height are not applied.
                    this.WindowState = WindowState.Maximized;
                }

                // The saved position is applied in both branches, so when the window is
                // un-maximised it returns to where it was saved.
                this.Left = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowLocationX", TypeCode.Double));
                this.Top = Convert.ToDouble(ConfigurationMethods.RetrieveSettings("WindowLocationY", TypeCode.Double));

                //Image Source
                ImageSource image = SharedDeviceMethods.GetTunerImage(ApplicationBranding.CustomerCode);
                // The window icon is always replaced. The picture box below changes only when an
                // image is found, so a null image keeps the default picture from the markup.
                base.Icon = SharedDeviceMethods.GetTunerIcon(ApplicationBranding.CustomerCode);

                if (image != null)
                {
                    this.devicePictureBox.Source = image;
                }

                //Screen access
                SetScreenAccess();

                //Setup UI
                SetupUICallback(true, "");

                //Clear all screens
                ClearControlsToDefaults();

                //Thread for blacklisting, starting from the cached list
                GeneratedBlacklistedDevicesList();
                // GeneratedBlacklistedDevicesList runs on this thread before the blacklisting
                // thread starts, so the list is already filled when the worker begins.
                BlacklistingThread = new Thread(BlackListingDoWork);
                // All four threads are background threads, so they do not keep the process alive
                // after the application's foreground threads have ended.
                BlacklistingThread.IsBackground = true;
                BlacklistingThread.Start();

                //Thread for connection
                ConnectionThread = new Thread(ConnectionDoWork);
                // The connection thread starts after ClearControlsToDefaults, so device data it
                // reports lands on controls that have already been reset.
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();

                //Thread for updates
                UpdateThread = new Thread(StartCheckForUpdate);
                UpdateThread.IsBackground = true;
                UpdateThread.Start();

                //Thread for internet connection
                InternetThread = new Thread(CheckInternetConnection);
                InternetThread.IsBackground = true;
                InternetThread.Start();
            }
            catch (Exception ex)
            {
                // The log entry holds the message, then the inner exception if there is one, then
                // the full exception text, so the same details can appear more than once.
                TuningFactory.LogError("An error occured starting up the application Method. Please contact your service provider. Error: " + ex.Message + ". Inner: " + (ex.InnerException != null ? ex.InnerException.ToString() : "") + ". Total: " + ex.ToString());
            }
        }

        //Event triggered when window is loaded
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both branches build the title from the tuner name and the three version fields.
                // A beta build adds " Beta " before the release date, while a normal build adds a
                // single space.
                if (IsBeta)
                {
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString() + " Beta " + ReleaseDate;
                }
                else
                {
                    this.Title = ApplicationBranding.TunerName + " Device Manager V" + ReleaseVersion + "." + ChangeSetNo.ToString() + DevelopmentNo.ToString() + " " + ReleaseDate;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the window loaded event. Error: " + ex.ToString());
            }
        }

        //Event triggered when window closes
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Settings are saved before disconnecting, so an exception in SaveWindowsSettings
                // skips the disconnect. e.Cancel is never set here, so the window always goes on
                // closing.
                SaveWindowsSettings();

                if (connectionFactory != null)
                {
                    connectionFactory.Disconnect();
                    // The field is set to null so later checks treat the device as disconnected
                    // and Disconnect is not called twice.
                    connectionFactory = null;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the window closing event. Error: " + ex.ToString());
            }
        }

        //Structure Methods
        public void ProcessProductDetailsV3(ProductV3 product, string offlineMapSoftwareVersion = "")
        {
            // Fills the V3 panel and then makes it the visible one. Each ID is shown as its lookup
            // description when found and as the raw number when not. A null product returns
            // without changing anything.
            try
            {
                if (product != null)
                {
                    //ProductReleaseTypes
                    List<ProductReleaseType> productReleaseTypes = TuningFactory.ListProductReleaseTypes(ApplicationDataViewModel.Language);
                    // Release, hardware class and firmware class texts are fetched in the current
                    // view-model language. Firmware versions take no language, and hardware
                    // releases are looked up by the brand's customer code.
                    List<HardwareClassType> hardwareClassTypes = TuningFactory.ListHardwareClassTypes(ApplicationDataViewModel.Language);
                    List<FirmwareClassType> firmwareClassTypes = TuningFactory.ListFirmwareClassTypes(ApplicationDataViewModel.Language);
                    List<FirmwareVersionType> firmwareVersionTypes = TuningFactory.ListFirmwareVersionTypes();

                    HardwareReleaseType hardwareRelease = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode).Find(h => h.ID == product.CalculatedHardwareReleaseID);

                    if (hardwareRelease != null)
                    {
                        this.hardwareReleaseV3TextBox.Text = hardwareRelease.Description;
                        // The device picture is updated only when the hardware release is known,
                        // using its description text; an unknown release keeps the previous
                        // picture.
                        SharedDeviceMethods.SetDeviceImage(ApplicationBranding.CustomerCode, this.hardwareReleaseV3TextBox.Text, this.devicePictureBox);
                    }
                    else
                    {
                        this.hardwareReleaseV3TextBox.Text = product.CalculatedHardwareReleaseID.ToString();
                    }

                    ProductReleaseType productRelease = productReleaseTypes.Find(p => p.ID == product.ProductReleaseID);

                    if (productRelease != null)
                    {
                        this.productReleaseV3TextBox.Text = productRelease.Description;
                    }
                    else
                    {
                        this.productReleaseV3TextBox.Text = product.ProductReleaseID.ToString();
                    }

                    HardwareClassType hardwareClass = hardwareClassTypes.Find(h => h.ID == product.HardwareClassID);

                    if (hardwareClass != null)
                    {
                        this.hardwareClassV3TextBox.Text = hardwareClass.Description;
                    }
                    else
                    {
                        this.hardwareClassV3TextBox.Text = product.HardwareClassID.ToString();
                    }

                    FirmwareClassType firmwareClass = firmwareClassTypes.Find(f => f.ID == product.FirmwareClassID);

                    if (firmwareClass != null)
                    {
                        this.firmwareClassV3TextBox.Text = firmwareClass.Description;
                    }
                    else
                    {
                        this.firmwareClassV3TextBox.Text = product.FirmwareClassID.ToString();
                    }

                    FirmwareVersionType firmwareVersion = firmwareVersionTypes.Find(f => f.ID == product.FirmwareVersionID);

                    if (firmwareVersion != null)
                    {
                        // The description is upper-cased, so "b" is shown as "B"; the fallback ID
                        // is also passed through ToUpper, which does not change a number.
                        this.firmwareVerionV3TextBox.Text = firmwareVersion.Description.ToUpper();
                    }
                    else
                    {
                        this.firmwareVerionV3TextBox.Text = product.FirmwareVersionID.ToString().ToUpper();
                    }

                    // The software version is shown only for a map opened offline with non-blank
                    // text. Hidden, unlike Collapsed, keeps the box's space in the layout so the
                    // other fields do not move.
                    if (this.isMapOpenedOffline && offlineMapSoftwareVersion != null && offlineMapSoftwareVersion.Trim() != "")
                    {
                        this.softwareVersionV3TextBox.Text = offlineMapSoftwareVersion.Trim();
                        this.softwareVersionV3TextBox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.softwareVersionV3TextBox.Text = "";
                        this.softwareVersionV3TextBox.Visibility = Visibility.Hidden;
                    }

                    // Each part is padded to at least two digits, and PadLeft never cuts a longer
                    // value. Parts 5, 12 and 130 therefore show as "05 12 130".
                    this.serialNumberV3TextBox.Text = product.SerialNumber1.ToString().PadLeft(2, '0')
                        + " " + product.SerialNumber2.ToString().PadLeft(2, '0')
                        + " " + product.SerialNumber3.ToString().PadLeft(2, '0');

                    // A lock number of zero or less is shown as no restriction.
                    if (product.ProgramLockNumber > 0)
                    {
                        this.programRestrictionV3TextBox.Text = "Restricted to program " + product.ProgramLockNumber.ToString();
                    }
                    else
                    {
                        this.programRestrictionV3TextBox.Text = "No restrictions";
                    }

                    this.programNumberV3TextBox.Text = product.ProgramNumber.ToString();
                    // Software and protocol versions are joined with a dot, so 3 and 14 read
                    // "3.14".
                    this.protocolVersionV3TextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString();
                    this.brandCodeV3TextBox.Text = product.CalculatedCustomerCode.ToString();

                    //Pass the status bits
                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 0)) == 0)
                    {
                        // Status bits 0 to 3 each pick one of two label texts, depending on
                        // whether GetBit returns zero for that index.
                        this.bootloaderLabel.Content = "Bootloader not present";
                    }
                    else
                    {
                        this.bootloaderLabel.Content = "Bootloader present";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 1)) == 0)
                    {
                        this.deviceStatusLabel.Content = "Flash ID";
                    }
                    else
                    {
                        this.deviceStatusLabel.Content = "Device ID";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 2)) == 0)
                    {
                        this.mobileCapableLabel.Content = "Mobile - No";
                    }
                    else
                    {
                        this.mobileCapableLabel.Content = "Mobile - Yes";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 3)) == 0)
                    {
                        this.flashMapLabel.Content = "Flash Map";
                    }
                    else
                    {
                        this.flashMapLabel.Content = "Device Map";
                    }

                    // V3 shows all four status labels; ProcessProductDetailsV4 hides the device
                    // status label.
                    mobileCapableLabel.Visibility = Visibility.Visible;
                    deviceStatusLabel.Visibility = Visibility.Visible;
                    bootloaderLabel.Visibility = Visibility.Visible;
                    flashMapLabel.Visibility = Visibility.Visible;

                    //Switch to V3 screen
                    this.deviceInfoPanelV3.Visibility = Visibility.Visible;
                    // The V3 and V4 panels overlap, so the panel not in use is hidden.
                    this.deviceInfoPanelV4.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured processing hardware release data. Error: " + ex.ToString());
            }
        }

        public void ProcessProductDetailsV4(ProductV4 product, string offlineMapSoftwareVersion = "")
        {
            // Mirrors ProcessProductDetailsV3 for V4 products. It formats serials with three
            // digits per part, decodes the locked firmware type into a name and shows only three
            // of the status bits. A null product returns without changing anything.
            try
            {
                if (product != null)
                {
                    //ProductReleaseTypes
                    List<ProductReleaseType> productReleaseTypes = TuningFactory.ListProductReleaseTypes(ApplicationDataViewModel.Language);
                    List<HardwareClassType> hardwareClassTypes = TuningFactory.ListHardwareClassTypes(ApplicationDataViewModel.Language);
                    List<FirmwareClassType> firmwareClassTypes = TuningFactory.ListFirmwareClassTypes(ApplicationDataViewModel.Language);
                    List<FirmwareVersionType> firmwareVersionTypes = TuningFactory.ListFirmwareVersionTypes();
                    List<HardwareReleaseType> hardwareReleaseTypes = TuningFactory.ListHardwareReleaseTypes(ApplicationBranding.CustomerCode);

                    // The flash serial uses parts 2, 1 and 0, highest first, each padded to three
                    // digits, so parts 1, 2 and 3 give "003 002 001".
                    string flashSerialNumberV4 = product.FlashSerialNumber2.ToString().PadLeft(3, '0')
                        + " " + product.FlashSerialNumber1.ToString().PadLeft(3, '0')
                        + " " + product.FlashSerialNumber0.ToString().PadLeft(3, '0');

                    // The device serial is four parts, 3 down to 0, each padded to three digits;
                    // only this serial is written to the panel.
                    string deviceSerialNumberV4 = product.DeviceSerialNumber3.ToString().PadLeft(3, '0')
                        + " " + product.DeviceSerialNumber2.ToString().PadLeft(3, '0')
                        + " " + product.DeviceSerialNumber1.ToString().PadLeft(3, '0')
                        + " " + product.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                    this.deviceSerialNumberV4TextBox.Text = deviceSerialNumberV4;

                    // A flash serial that is not exactly "255 255 255" and differs from the device
                    // serial's lower three parts is rebuilt with two-digit padding. Parts 3, 2 and
                    // 1 then become "03 02 01" instead of "003 002 001".
                    if (flashSerialNumberV4 != "255 255 255")
                    {
                        if (flashSerialNumberV4 != product.DeviceSerialNumber2.ToString().PadLeft(3, '0')
                        + " " + product.DeviceSerialNumber1.ToString().PadLeft(3, '0')
                        + " " + product.DeviceSerialNumber0.ToString().PadLeft(3, '0'))
                        {
                            flashSerialNumberV4 = product.FlashSerialNumber2.ToString().PadLeft(2, '0')
                            + " " + product.FlashSerialNumber1.ToString().PadLeft(2, '0')
                            + " " + product.FlashSerialNumber0.ToString().PadLeft(2, '0');
                        }
                    }

                    HardwareReleaseType hardwareRelease = hardwareReleaseTypes.Find(h => h.ID == product.CalculatedHardwareReleaseID);

                    if (hardwareRelease != null)
                    {
                        this.hardwareReleaseV4TextBox.Text = hardwareRelease.Description;
                        SharedDeviceMethods.SetDeviceImage(ApplicationBranding.CustomerCode, this.hardwareReleaseV4TextBox.Text, this.devicePictureBox);
                    }
                    else
                    {
                        this.hardwareReleaseV4TextBox.Text = product.CalculatedHardwareReleaseID.ToString();
                    }

                    ProductReleaseType productRelease = productReleaseTypes.Find(p => p.ID == product.ProductReleaseID);

                    if (productRelease != null)
                    {
                        this.productReleaseV4TextBox.Text = productRelease.Description;
                    }
                    else
                    {
                        this.productReleaseV4TextBox.Text = product.ProductReleaseID.ToString();
                    }

                    HardwareClassType hardwareClass = hardwareClassTypes.Find(h => h.ID == product.HardwareClassID);

                    if (hardwareClass != null)
                    {
                        this.hardwareClassV4TextBox.Text = hardwareClass.Description;
                    }
                    else
                    {
                        this.hardwareClassV4TextBox.Text = product.HardwareClassID.ToString();
                    }

                    FirmwareClassType firmwareClass = firmwareClassTypes.Find(f => f.ID == product.FirmwareClassID);

                    if (firmwareClass != null)
                    {
                        this.firmwareClassV4TextBox.Text = firmwareClass.Description;
                    }
                    else
                    {
                        this.firmwareClassV4TextBox.Text = product.FirmwareClassID.ToString();
                    }

                    // This V4 box shows the locked firmware number, while V3 uses the same box
                    // name for the program lock.
                    if (product.FirmwareNumberLocked > 0)
                    {
                        this.programRestrictionV4TextBox.Text = "Restricted to firmware type " + product.FirmwareNumberLocked.ToString();
                    }
                    else
                    {
                        this.programRestrictionV4TextBox.Text = "No restrictions";
                    }

                    // Types 1 to 11 get a name, while any other positive type shows its number;
                    // zero or a negative value means no restriction.
                    if (product.FirmwareTypeLocked > 0)
                    {
                        switch (product.FirmwareTypeLocked)
                        {
                            //ECU
                            case 1:
                                this.productNumberV4TextBox.Text = "Restricted to ECU";
                                break;
                            //TCU
                            case 2:
                                this.productNumberV4TextBox.Text = "Restricted to TCU";
                                break;
                            //CAM CONTROL
                            case 3:
                                this.productNumberV4TextBox.Text = "Restricted to Cam Control";
                                break;
                            //TBW
                            case 4:
                                this.productNumberV4TextBox.Text = "Restricted to Throttle by Wire";
                                break;
                            //SIM
                            case 5:
                                this.productNumberV4TextBox.Text = "Restricted to Simulator";
                                break;
                            case 6:
                                this.productNumberV4TextBox.Text = "Restricted to Boost Control";
                                break;
                            case 7:
                                this.productNumberV4TextBox.Text = "Restricted to Serializer";
                                break;
                            case 8:
                                this.productNumberV4TextBox.Text = "Restricted to Test Program";
                                break;
                            case 9:
                                this.productNumberV4TextBox.Text = "Restricted to Recover Program";
                                break;
                            case 10:
                                this.productNumberV4TextBox.Text = "Restricted to WiFi Module";
                                break;
                            case 11:
                                this.productNumberV4TextBox.Text = "Restricted to Body Computer";
                                break;
                            default:
                                this.productNumberV4TextBox.Text = "Restricted to firmware type " + product.FirmwareTypeLocked.ToString();
                                break;
                        }
                    }
                    else
                    {
                        this.productNumberV4TextBox.Text = "No restrictions";
                    }

                    this.programNumberV4TextBox.Text = product.FirmwareProgramNo.ToString();

                    // V4 looks up the product's FirmwareVersion field, while V3 uses
                    // FirmwareVersionID.
                    FirmwareVersionType firmwareVersion = firmwareVersionTypes.Find(f => f.ID == product.FirmwareVersion);

                    if (firmwareVersion != null)
                    {
                        // A found version adds its upper-cased description as a third part, so 3,
                        // 14 and "b" read "3.14.B". When none is found, only "3.14" is shown and
                        // the raw ID is not appended.
                        this.firmwareVersionV4TextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString() + "." + firmwareVersion.Description.ToUpper();
                    }
                    else
                    {
                        this.firmwareVersionV4TextBox.Text = product.SoftwareVersion.ToString() + "." + product.ProtocolVersion.ToString();
                    }

                    if (this.isMapOpenedOffline && offlineMapSoftwareVersion != null && offlineMapSoftwareVersion.Trim() != "")
                    {
                        this.softwareVersionV4TextBox.Text = offlineMapSoftwareVersion.Trim();
                        this.softwareVersionV4TextBox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.softwareVersionV4TextBox.Text = "";
                        this.softwareVersionV4TextBox.Visibility = Visibility.Hidden;
                    }

                    this.brandCodeV4TextBox.Text = product.CalculatedCustomerCode.ToString();

                    //Pass the status bits
                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 0)) == 0)
                    {
                        this.bootloaderLabel.Content = "Bootloader not present";
                    }
                    else
                    {
                        this.bootloaderLabel.Content = "Bootloader present";
                    }

                    // Bit 1 is not read for V4, which is why the device status label is hidden
                    // below.
                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 2)) == 0)
                    {
                        this.mobileCapableLabel.Content = "Mobile - No";
                    }
                    else
                    {
                        this.mobileCapableLabel.Content = "Mobile - Yes";
                    }

                    if (Convert.ToInt32(SharedDeviceMethods.GetBit(product.DeviceStatus, 3)) == 0)
                    {
                        this.flashMapLabel.Content = "Flash Map";
                    }
                    else
                    {
                        this.flashMapLabel.Content = "Device Map";
                    }

                    deviceStatusLabel.Visibility = Visibility.Hidden;
                    mobileCapableLabel.Visibility = Visibility.Visible;
                    bootloaderLabel.Visibility = Visibility.Visible;
                    flashMapLabel.Visibility = Visibility.Visible;

                    //Switch to V4 screen
                    this.deviceInfoPanelV3.Visibility = Visibility.Hidden;
                    // Showing V4 hides V3 so only one set of fields is visible on the shared area.
                    this.deviceInfoPanelV4.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured processing harware release data. Error: " + ex.ToString());
            }
        }

        public void ProcessSetupTable(SetupTable data)
        {
            // A null data argument throws a NullReferenceException here, which is only logged, so
            // the flash memory box keeps its old text.
            try
            {
                flashMemoryTextBox.Text = data.FlashMemory.ToString();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured applying setup data to UI. Error: " + ex.ToString());
            }
        }

        //Open release notes
        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            // Each click opens a new, modeless release notes window, so several can be open at
            // once.
            try
            {
                ReleaseNotes releaseForm = new ReleaseNotes();
                releaseForm.Show();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the menu about click event. Error: " + ex.ToString());
            }
        }

        //Open Settings Form
        private void MenuItem_Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window can be opened again only after CloseSettingsFormCallback has set this
                // field back to null.
                if(SettingsForm == null)
                {
                    // SetupUICallback is passed in so the settings window can push each changed
                    // setting back to this window, and CloseSettingsFormCallback lets it clear
                    // SettingsForm when it closes.
                    SettingsForm = new Settings(false, false, false, false, false, null, CloseSettingsFormCallback, SetupUICallback, ApplicationBranding.CustomerCode, null, "DeviceManager");
                    SettingsForm.Owner = this;
                    // ShowDialog blocks this handler and disables the main window until the
                    // settings window closes.
                    SettingsForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the settings window. Error: " + ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the settings window.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //Close Settings
        public void CloseSettingsFormCallback()
        {
            // Resetting the field re-enables the null check in MenuItem_Settings_Click, so the
            // next menu click creates a new settings window.
            SettingsForm = null;
        }
    }
}
