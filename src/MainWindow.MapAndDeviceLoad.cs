/*
 * Loads device data into the main window from two sources, a saved map file opened offline and a
 * live connection, and also handles login and logout and the live readings stream. Both load paths
 * clear the controls, fill ProductInfoV4 or ProductInfoV3 and SetupTableData, and hand them to the
 * product and setup-table display methods. The live path runs on a BackgroundWorker, reads the
 * limit table (retrying with a reconnect), then fills the setup table and looks up portal details
 * by serial number. Because that work runs off the UI thread, every control change goes through
 * Dispatcher.Invoke. SetScreenAccess is the single place that decides which buttons a user sees;
 * the load and login paths both call it after the product data and session user are set.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Entities.Security;
using System.IO.Ports;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Factories.ConnectionFactory;
using System.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;
using DeviceManager.WPF.Entities.SetupTable;
using DeviceManager.WPF.Entities.User;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Map Select Logic

        /// <summary>
        /// Opens a map file without a device. It accepts the file only if both arrays are present
        /// and non-empty and setup byte 1792 equals 58. Any exception, including a setup array too
        /// short to hold index 1792, is logged with no message box and leaves isMapOpenedOffline
        /// false.
        /// </summary>
        public void OpenMapOfflineOperation(string path)
        {
            try
            {
                // Three separate reads of the same file; the software version string is passed on
                // unchanged to the product display.
                byte[] productData = GlobalMethods.ReadProductDataFromFile(path);
                byte[] setupData = GlobalMethods.ReadSetupDataFromFile(path);
                string softwareVersion = GlobalMethods.ReadMapOtherDataFromFile(path);

                // The && chain checks null and length before indexing, so a null or empty array
                // takes the incompatible-file branch instead of throwing.
                if (productData != null && setupData != null && productData.Length > 0 && setupData.Length > 0 && setupData[1792] == 58)
                {
                    // Stays null when the product block is neither 28 bytes (V4 layout) nor 17
                    // bytes (V3 layout), and the check below then rejects the file.
                    ProductV4 product = null;

                    // A 28-byte block is already in V4 layout, so productData is passed on as
                    // read.
                    if (productData.Length == 28)
                    {
                        product = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(productData);
                    }
                    else if (productData.Length == 17)
                    {
                        // A 17-byte V3 block is converted field by field into a V4 object, so
                        // ProcessMapDetails only ever has to parse the V4 layout.
                        ProductV3 productV3 = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(productData);
                        product = new ProductV4();
                        product.HardwareReleaseLowID = productV3.HardwareReleaseFirstID;
                        product.HardwareReleaseHighID = productV3.HardwareReleaseSecondID;
                        product.ProductReleaseID = productV3.ProductReleaseID;
                        product.HardwareClassID = productV3.HardwareClassID;
                        product.FirmwareTypeLocked = 0;
                        product.FirmwareNumberLocked = productV3.ProgramLockNumber;
                        product.FirmwareClassID = productV3.FirmwareClassID;
                        product.FirmwareProgramNo = productV3.ProgramNumber;
                        product.SoftwareVersion = productV3.SoftwareVersion;
                        product.ProtocolVersion = productV3.ProtocolVersion;
                        product.FirmwareVersion = productV3.FirmwareVersionID;
                        product.CustomerHighByte = productV3.CustomerHighByte;
                        product.CustomerLowByte = productV3.CustomerLowByte;
                        product.DeviceSerialNumber3 = productV3.SerialNumber3;
                        product.DeviceSerialNumber2 = productV3.SerialNumber2;
                        product.DeviceSerialNumber1 = productV3.SerialNumber1;
                        // V3 holds only three serial bytes, so the fourth V4 device serial byte is
                        // zero. V3 serial 3, 2, 1 become device serial 3, 2, 1 and are copied
                        // again into flash serial 2, 1, 0.
                        product.DeviceSerialNumber0 = 0;
                        product.FlashSerialNumber2 = productV3.SerialNumber3;
                        product.FlashSerialNumber1 = productV3.SerialNumber2;
                        product.FlashSerialNumber0 = productV3.SerialNumber1;
                        // Sponsor counter, start status and the four random-code bytes have no V3
                        // source and are zeroed.
                        product.SponsorCounter = 0;
                        product.StartStatus = 0;
                        product.RandomCode3 = 0;
                        product.RandomCode2 = 0;
                        product.RandomCode1 = 0;
                        product.RandomCode0 = 0;
                        product.DeviceStatus = productV3.DeviceStatus;
                        product.CalculatedCustomerCode = productV3.CalculatedCustomerCode;
                        product.CalculatedHardwareReleaseID = productV3.CalculatedHardwareReleaseID;

                        // Re-encodes the converted product so productData now has the 28-byte V4
                        // layout that ProcessMapDetails decodes again.
                        productData = SharedDeviceMethods.CreateProductByteArrayV4(product);
                    }

                    // Reached with product null only when the block length was neither 28 nor 17;
                    // the file is rejected before any window state changes.
                    if (product == null && productData != null)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "ID table could not be read. Map will not opened!", "Map", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }

                    // Live values are reset before the offline map is shown so no readings from an
                    // earlier connection remain on screen.
                    ResetRealtimeValues();

                    // The path is stored and the offline flag is set before ProcessMapDetails
                    // runs, so code run from there sees the window in offline mode.
                    this.mapPathDetail = path;

                    this.isMapOpenedOffline = true;
                    connectionStatusLabel.Content = "Offline MAP: " + path;
                    ProcessMapDetails(productData, setupData, softwareVersion);
                }
                else
                {
                    // An incompatible file also clears the offline flag, even if an earlier map
                    // had been opened offline.
                    this.isMapOpenedOffline = false;

                    MessageBox.Show(Application.Current.MainWindow, "The map file you are trying to load is not compatible with version 3.7 Device Manager. Please ensure that the file was saved from a device running V3.7.", "Incompatible File", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception ex)
            {
                // Only logged, so a read failure here shows the user no message.
                this.isMapOpenedOffline = false;
                TuningFactory.LogError("An error occured reading and processing the selected map file. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Shows decoded map data in the window. Order matters: the controls are cleared first,
        /// then the setup table and the V4 product are decoded and stored in the shared properties,
        /// then the product details are shown before the setup table.
        /// </summary>
        public void ProcessMapDetails(byte[] productData, byte[] setupData, string offlineMapSoftwareVersion)
        {
            try
            {
                // Raises the same shared flag the live-load retry loop sets before it gives up,
                // and does so before the window switches to the map's data.
                BreakOutOfConnectionLoop = true;

                ClearControlsToDefaults();

                // Stored in SetupTableData so later code works on this map's table rather than a
                // device's.
                SetupTableData = DeviceMethods.ReadSetupTableFromByte(setupData);

                // Always decoded as V4; OpenMapOfflineOperation converts V3 blocks before calling
                // here. ProductInfoV3 is not changed here.
                ProductInfoV4 = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(productData);

                ProcessProductDetailsV4(ProductInfoV4, offlineMapSoftwareVersion);
                ProcessSetupTable(SetupTableData);

                // The image shows disconnected because the data came from a file, yet the
                // controller panel is enabled so the map can be worked on.
                SetConnectionImage("disconnected");

                deviceControllerPanel.IsEnabled = true;

                // Checked after ProcessSetupTable has already been called with the value, so the
                // message only reports the empty result.
                if (SetupTableData == null)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No data could be read from file!", "No Data Detected", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured reading device manager map file. Error: " + ex.ToString());
                // Unlike the caller's catch, this one both logs and tells the user.
                MessageBox.Show(Application.Current.MainWindow, "An error occured reading device manager map file!", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        #endregion
        #region Error Table Logic

        /// <summary>
        /// Reads the device's limit table and applies it three bytes at a time: table ID, minimum,
        /// maximum. Returns true only when a triple of 250, 250, 250 is reached; no connection, an
        /// empty reply, a reply without that triple, or an exception all give false. Example: bytes
        /// 0,0,0,250,250,250 pass (0,0,0) to ProcessTableLimitDataSet, which hides the RPM panel,
        /// then return true.
        /// </summary>
        public bool ProcessTableLimits()
        {
            try
            {
                if (connectionFactory != null)
                {
                    // Only the reply bytes are used here; each byte becomes an int in 0–255.
                    byte[] limitsReceived = connectionFactory.ReadLimitTable();

                    if (limitsReceived != null && limitsReceived.Length != 0)
                    {
                        int tableID = 0;
                        int minValue = 0;
                        int maxValue = 0;

                        bool tableIDSet = false;
                        bool minValueSet = false;
                        bool maxValueSet = false;

                        // Each byte fills the next empty slot of the current triple, in the order
                        // ID, minimum, maximum.
                        foreach (byte limitByte in limitsReceived)
                        {
                            // A complete triple is handed on only when the next byte arrives,
                            // before that byte starts a new triple. The terminating 250 triple
                            // returns before this point, so it is never applied as a limit.
                            if (tableIDSet && minValueSet && maxValueSet)
                            {
                                ProcessTableLimitDataSet(tableID, minValue, maxValue);

                                tableIDSet = false;
                                minValueSet = false;
                                maxValueSet = false;
                            }

                            if (!tableIDSet)
                            {
                                tableID = limitByte;
                                tableIDSet = true;
                            }
                            else if (!minValueSet)
                            {
                                minValue = limitByte;
                                minValueSet = true;
                            }
                            else if (!maxValueSet)
                            {
                                maxValue = limitByte;
                                maxValueSet = true;
                            }

                            // The end marker is tested right after each triple is completed, so
                            // bytes after the marker are never read.
                            if (maxValueSet && minValueSet && tableIDSet)
                            {
                                if (maxValue == 250 && minValue == 250 && tableID == 250)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // An empty or null reply counts as a failed read, which the load loop
                        // answers with a retry.
                        return false;
                    }
                }

                // Also the result when no connection exists or the loop ends without seeing the
                // end marker.
                return false;
            }
            catch (Exception ex)
            {
                // Unlike most handlers in this window, a failure here is shown to the user instead
                // of logged.
                MessageBox.Show(Application.Current.MainWindow, "Error occured reading the command (250) response. Please contact your service provider. Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }
        }

        /// <summary>
        /// Applies one limit triple. Table IDs 0 to 14 each map to one live-value panel, and a
        /// minimum and maximum both of zero collapse that panel. Other IDs or non-zero ranges
        /// change nothing, and nothing here ever makes a panel visible again.
        /// </summary>
        public void ProcessTableLimitDataSet(int tableID, int minValue, int maxValue)
        {
            try
            {
                // Called from the background load path, so the panel changes are marshalled to the
                // UI thread.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    switch (tableID)
                    {
                        case 0:
                            if (minValue == 0 && maxValue == 0)
                            {
                                rpmDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 1:
                            if (minValue == 0 && maxValue == 0)
                            {
                                speedDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 2:
                            if (minValue == 0 && maxValue == 0)
                            {
                                mapDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 3:
                            if (minValue == 0 && maxValue == 0)
                            {
                                throttleTPSDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 4:
                            if (minValue == 0 && maxValue == 0)
                            {
                                lambdaDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 5:
                            if (minValue == 0 && maxValue == 0)
                            {
                                waterTemperatureDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 6:
                            if (minValue == 0 && maxValue == 0)
                            {
                                airTemperatureDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 7:
                            if (minValue == 0 && maxValue == 0)
                            {
                                potDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 8:
                            if (minValue == 0 && maxValue == 0)
                            {
                                batteryDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 9:
                            if (minValue == 0 && maxValue == 0)
                            {
                                altitudeDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 10:
                            if (minValue == 0 && maxValue == 0)
                            {
                                fuelPressureDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 11:
                            if (minValue == 0 && maxValue == 0)
                            {
                                downSwitchDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 12:
                            if (minValue == 0 && maxValue == 0)
                            {
                                upSwitchDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 13:
                            if (minValue == 0 && maxValue == 0)
                            {
                                pedalTPSDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                        case 14:
                            if (minValue == 0 && maxValue == 0)
                            {
                                errorCodeDigitalPanel.Visibility = Visibility.Collapsed;
                            }
                            break;
                    }
                }));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured setting limits. Error: " + ex.ToString());
            }
        }

        #endregion
        #region Button Events

        /// <summary>
        /// The menu items and the toolbar buttons share DoLogin and DoLogout, so both routes behave
        /// the same.
        /// </summary>
        private void menuLogin_Click(object sender, RoutedEventArgs e)
        {
            DoLogin();
        }

        private void menuLogout_Click(object sender, RoutedEventArgs e)
        {
            DoLogout();
        }

        private void logoutButton_Click(object sender, RoutedEventArgs e)
        {
            DoLogout();
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            DoLogin();
        }

        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Opens the login dialog with two callbacks: SetSessionLoginDetails receives the signed-in
        /// user and CloseLoginWindowCallback clears the window field. The remembered email address,
        /// the security service URL and the current language's dictionary are passed in as well.
        /// </summary>
        public void DoLogin()
        {
            try
            {
                // The null check stops a second login window from opening while one is still
                // referenced.
                if (loginWindow == null)
                {
                    loginWindow = new Login(SetSessionLoginDetails, CloseLoginWindowCallback, ConfigurationMethods.RetrieveSettings("RememberEmailAddress", TypeCode.String), SecurityWCFUrl, GetLanguageDictionary(ApplicationDataViewModel.Language));
                    loginWindow.Owner = this;
                    // ShowDialog blocks until the dialog closes; the owner keeps it centred on and
                    // modal to this window.
                    loginWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the login window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Called by the login window when it closes so the next DoLogin creates a fresh window
        /// instead of being blocked by the null check.
        /// </summary>
        public void CloseLoginWindowCallback()
        {
            try
            {
                loginWindow = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the close login window callback method. Error: " + ex.ToString());
            }
        }


        /// <summary>
        /// Logout is confirmed first; on Yes the session is cleared through the same method used
        /// for login, with a null user.
        /// </summary>
        public void DoLogout()
        {
            try
            {
                if (MessageBox.Show(Application.Current.MainWindow, "You are about to logout. Are you sure you want to continue?", "Logout", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SetSessionLoginDetails(null);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured logging out. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Decides which buttons and menu items the user sees, from the tester tab, the product
        /// data (V4 preferred over V3), the connection and the session user. It starts by
        /// collapsing the barcode, assign and firmware buttons, so each is shown only if a later
        /// check turns it back on.
        /// </summary>
        public void SetScreenAccess()
        {
            try
            {
                printBarcodeButton.Visibility = Visibility.Collapsed;
                assignDeviceButton.Visibility = Visibility.Collapsed;
                uploadFirmwareButton.Visibility = Visibility.Collapsed;

                // Device-level buttons are only considered while the tester tab is hidden.
                if (testerTabPage.Visibility == Visibility.Collapsed)
                {
                    if (ProductInfoV4 != null)
                    {
                        // Assign stays hidden when all four serial bytes are 255. If even one byte
                        // differs, the program-number and connection checks decide.
                        if (ProductInfoV4.DeviceSerialNumber0 == 255 && ProductInfoV4.DeviceSerialNumber1 == 255 && ProductInfoV4.DeviceSerialNumber2 == 255 && ProductInfoV4.DeviceSerialNumber3 == 255)
                        {
                            assignDeviceButton.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // Program numbers 248 and 251 never get the assign button. Other
                            // devices get it only with a connection.
                            if (ProductInfoV4.FirmwareProgramNo == 248 || ProductInfoV4.FirmwareProgramNo == 251)
                            {
                                assignDeviceButton.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                if (connectionFactory != null)
                                {
                                    assignDeviceButton.Visibility = Visibility.Visible;
                                }
                            }

                            // Bit 0 of the device status byte set to 1 offers the firmware upload,
                            // but only while a connection exists.
                            if (Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfoV4.DeviceStatus, 0)) == 1)
                            {
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (connectionFactory != null)
                                    {
                                        uploadFirmwareButton.Visibility = Visibility.Visible;
                                    }
                                }));
                            }
                        }
                    }
                    else if (ProductInfoV3 != null)
                    {
                        // Same rules for the V3 layout, which has three serial bytes. Its firmware
                        // button here does not depend on a connection.
                        if (ProductInfoV3.SerialNumber1 == 255 && ProductInfoV3.SerialNumber2 == 255 && ProductInfoV3.SerialNumber3 == 255)
                        {
                            assignDeviceButton.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            if (ProductInfoV3.ProgramNumber == 248 || ProductInfoV3.ProgramNumber == 251)
                            {
                                assignDeviceButton.Visibility = Visibility.Collapsed;
                            }
                            else
                            {
                                if (connectionFactory != null)
                                {
                                    assignDeviceButton.Visibility = Visibility.Visible;
                                }
                            }

                            if (Convert.ToInt32(SharedDeviceMethods.GetBit(ProductInfoV3.DeviceStatus, 0)) == 1)
                            {
                                uploadFirmwareButton.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }

                // The login-state items and the barcode button are only reconsidered when a user
                // is logged in and a device connection is live; otherwise they keep their current
                // state.
                if (SessionUser != null && DeviceConnectionLive)
                {
                    logoutButton.Visibility = Visibility.Visible;
                    loginButton.Visibility = Visibility.Collapsed;
                    menuLogout.Visibility = Visibility.Visible;
                    menuLogin.Visibility = Visibility.Collapsed;

                    // The barcode option is limited to a company with type ID 4 or company ID 1.
                    // Unlike the assign check, every serial byte must differ from 255. Example:
                    // serial bytes 255,10,10,10 can show assign but never barcode.
                    if (SessionUser.Company.CompanyTypeID == 4 || SessionUser.Company.CompanyID == 1)
                    {
                        if (ProductInfoV4 != null)
                        {
                            if (ProductInfoV4.DeviceSerialNumber0 != 255 && ProductInfoV4.DeviceSerialNumber1 != 255 && ProductInfoV4.DeviceSerialNumber2 != 255 && ProductInfoV4.DeviceSerialNumber3 != 255)
                            {
                                printBarcodeButton.Visibility = Visibility.Visible;
                            }

                            // While the tester tab is visible, barcode printing stays only for
                            // program number 251.
                            if (testerTabPage.Visibility == Visibility.Visible && ProductInfoV4.FirmwareProgramNo != 251)
                            {
                                printBarcodeButton.Visibility = Visibility.Collapsed;
                            }
                        }
                        else if (ProductInfoV3 != null)
                        {
                            if (ProductInfoV3.SerialNumber1 != 255 && ProductInfoV3.SerialNumber2 != 255 && ProductInfoV3.SerialNumber3 != 255)
                            {
                                printBarcodeButton.Visibility = Visibility.Visible;
                            }

                            if (testerTabPage.Visibility == Visibility.Visible && ProductInfoV3.ProgramNumber != 251)
                            {
                                printBarcodeButton.Visibility = Visibility.Collapsed;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured setting the screen access. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sets or clears the session user; null means logged out. Labels, login and logout
        /// controls and the remembered email address are updated, then SetScreenAccess recomputes
        /// the rest from the new user.
        /// </summary>
        public void SetSessionLoginDetails(User userDetails)
        {
            try
            {
                // Stored first because SetScreenAccess, called at the end, reads SessionUser.
                this.SessionUser = userDetails;

                if (this.SessionUser != null)
                {
                    loggedInUserDetailsLabel.Content = SessionUser.FirstName + " " + SessionUser.LastName;
                    loggedInUserCompanyLabel.Content = SessionUser.Company.Name;

                    logoutButton.Visibility = Visibility.Visible;
                    loginButton.Visibility = Visibility.Collapsed;
                    menuLogout.Visibility = Visibility.Visible;
                    menuLogin.Visibility = Visibility.Collapsed;

                    // The email is saved only when it differs from the stored one, and the login
                    // dialog reads it as its default next time.
                    if (ConfigurationMethods.RetrieveSettings("RememberEmailAddress", TypeCode.String) != SessionUser.EmailAddress)
                    {
                        ConfigurationMethods.SaveSettings("RememberEmailAddress", SessionUser.EmailAddress);
                    }

                    // The window is closed from here and the field cleared so a later DoLogin can
                    // open a new one.
                    if (loginWindow != null)
                    {
                        loginWindow.Close();
                        loginWindow = null;
                    }
                }
                else
                {
                    // Logout resets both labels and swaps the login and logout controls back.
                    loggedInUserDetailsLabel.Content = "Not logged in";
                    loggedInUserCompanyLabel.Content = "Not logged in";

                    logoutButton.Visibility = Visibility.Collapsed;
                    loginButton.Visibility = Visibility.Visible;
                    menuLogout.Visibility = Visibility.Collapsed;
                    menuLogin.Visibility = Visibility.Visible;
                }

                // Runs for both login and logout so button visibility always matches the current
                // user.
                SetScreenAccess();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occure setting the session logged in user details. Error: " + ex.ToString());
            }
        }

        #endregion
        #region Real-Time Data Events

        /// <summary>
        /// Unpacks one 15-byte live-data frame into the view model, one byte per value. Frames of
        /// any other length are ignored. Values are written off the UI thread, while label and
        /// image changes go through the dispatcher.
        /// </summary>
        public void ProcessRealTimeData(byte[] data)
        {
            try
            {
                if (data.Length == 15)
                {
                    // RPM is sent in hundreds, so a byte of 35 becomes 3500.
                    ApplicationDataViewModel.RPM = data[0] * 100;
                    ApplicationDataViewModel.Speed = data[1];
                    ApplicationDataViewModel.Map = data[2];
                    ApplicationDataViewModel.ThrottleTPS = data[3];
                    ApplicationDataViewModel.Lambda = data[4];
                    ApplicationDataViewModel.WaterTemperature = data[5];
                    ApplicationDataViewModel.AirTemperature = data[6];
                    ApplicationDataViewModel.POT = data[7];
                    // Battery is sent in tenths of a volt, so 127 becomes 12.7.
                    ApplicationDataViewModel.Battery = data[8] / 10.0;
                    ApplicationDataViewModel.Altitude = data[9];
                    ApplicationDataViewModel.FuelPressure = data[10];
                    ApplicationDataViewModel.DownSwitch = data[11];
                    ApplicationDataViewModel.UpSwitch = data[12];
                    ApplicationDataViewModel.PedalTPS = data[13];
                    ApplicationDataViewModel.ErrorCode = data[14];

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // Error codes 253 and 24 show the warning label with their own text. Other
                        // codes leave the label unchanged, so a warning already shown stays on
                        // screen.
                        if (ApplicationDataViewModel.ErrorCode == 253)
                        {
                            if (codeSpaceErasedV4Label.Visibility != Visibility.Visible)
                            {
                                codeSpaceErasedV4Label.Visibility = Visibility.Visible;
                            }

                            codeSpaceErasedV4Label.Content = "Code space is erased! Contact manufacturer!";
                        }
                        else if (ApplicationDataViewModel.ErrorCode == 24)
                        {
                            if (codeSpaceErasedV4Label.Visibility != Visibility.Visible)
                            {
                                codeSpaceErasedV4Label.Visibility = Visibility.Visible;
                            }

                            codeSpaceErasedV4Label.Content = "Bootloader Not Present!";
                        }

                        // Switch images are refreshed only for panels the limit table left
                        // visible; any non-zero switch byte counts as on.
                        if (downSwitchDigitalPanel.Visibility != Visibility.Collapsed)
                        {
                            if (ApplicationDataViewModel.DownSwitch > 0)
                            {
                                downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            }
                            else
                            {
                                downSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }

                        if (upSwitchDigitalPanel.Visibility != Visibility.Collapsed)
                        {
                            if (ApplicationDataViewModel.UpSwitch > 0)
                            {
                                upSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOn256x256.png", UriKind.Relative));
                            }
                            else
                            {
                                upSwitchPictureBox.Source = new BitmapImage(new Uri("/DeviceManager.WPF;component/Resources/GreenOff256x256.png", UriKind.Relative));
                            }
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("Error occured processing real time thread data. Error: " + ex.ToString());
            }
        }

        #endregion
        #region Connect Settings

        /// <summary>
        /// Starts the live load: shows the wait panel on the UI thread, then runs
        /// ProcessLoadConnectedDeviceDetails on a BackgroundWorker and returns at once.
        /// WorkerCompleted hides the panel when the work ends.
        /// </summary>
        public void LoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "";

                    loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Visible;
                }));

                // WorkerReportsProgress is enabled, yet no progress handler is attached here.
                BackgroundWorker loadWorker = new BackgroundWorker() { WorkerReportsProgress = true };
                loadWorker.DoWork += new DoWorkEventHandler((obj, e) =>
                {
                    ProcessLoadConnectedDeviceDetails(setupTableData);
                });
                // The completion handler runs whether the load finished, returned early or hit an
                // exception, so the wait panel is always hidden.
                loadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                loadWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the load connected device details method. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread, and every control change goes through Dispatcher.Invoke. It
        /// shows the product details, reads the limit table with reconnect retries, decodes the
        /// setup table and updates screen access, then looks up portal details by serial number.
        /// LoadCompleted becomes true only when the method reaches its end without an exception or
        /// early return.
        /// </summary>
        public void ProcessLoadConnectedDeviceDetails(byte[] setupTableData)
        {
            try
            {
                // Cleared first so other code can tell a load is in progress or was abandoned.
                LoadCompleted = false;

                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                    ClearControlsToDefaults();
                }));

                // With no connection the method skips all loading and goes straight to setting
                // LoadCompleted.
                if (connectionFactory != null)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        SetConnectionImage("connected");

                        if (ProductInfoV4 != null)
                        {
                            // An empty software version string is passed for a live device; only
                            // the offline path supplies one from the file.
                            ProcessProductDetailsV4(ProductInfoV4, "");
                        }
                        else if (ProductInfoV3 != null)
                        {
                            ProcessProductDetailsV3(ProductInfoV3, "");
                        }
                    }));

                    // Tracks whether the limit table was read; the code after the loop runs only
                    // if it ends true.
                    bool successfulLoad = true;

                    // The limit table is read again at the start of each pass, and the loop stops
                    // as soon as a read returns true. While the controller panel is visible, a
                    // failed read leads to a reconnect, and the failure on pass 3 shows an error
                    // and returns instead.
                    for (int i = 0; !ProcessTableLimits() && i <= 3; i++)
                    {
                        successfulLoad = false;

                        // The panel visibility is read on the UI thread and returned to this
                        // thread by Dispatcher.Invoke.
                        if (this.Dispatcher.Invoke(() => deviceControllerPanel.IsVisible))
                        {
                            // Before the error box, the shared connection-loop flag is raised and
                            // the thread waits 250 ms.
                            if (i >= 3)
                            {
                                BreakOutOfConnectionLoop = true;
                                Thread.Sleep(250);
                                this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The limit table data string was not read correctly. Please reconnect the device", "Limit Table Error", MessageBoxButton.OK, MessageBoxImage.Stop)));
                                return;
                            }

                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                loadingPleaseWaitPanelText.Text = "Reconnecting device, Please wait...";
                            }));

                            if (connectionFactory != null)
                            {
                                if (connectionFactory.SerialPort != null)
                                {
                                    // The port name is kept before disconnecting so the same port
                                    // can be reopened.
                                    string portName = connectionFactory.SerialPort.PortName;

                                    connectionFactory.Disconnect();
                                    Thread.Sleep(250);

                                    // The new connection replaces the old one only if its port
                                    // opened; otherwise the disconnected one stays in place and
                                    // the next read fails again.
                                    ConnectionFactory foundConnectionFactory = new ConnectionFactory(portName);

                                    if (foundConnectionFactory.SerialPort != null && foundConnectionFactory.SerialPort.IsOpen)
                                    {
                                        connectionFactory = foundConnectionFactory;
                                    }
                                }
                                else
                                {
                                    // A connection without a serial port is treated as a network
                                    // connection and reopened to a fixed address and port.
                                    connectionFactory.Disconnect();
                                    Thread.Sleep(250);

                                    ConnectionFactory foundConnectionFactory = new ConnectionFactory("192.168.4.1", 8882);

                                    if (foundConnectionFactory.Socket != null && foundConnectionFactory.Socket.Connected)
                                    {
                                        connectionFactory = foundConnectionFactory;
                                    }
                                }
                            }

                            // Set after every reconnect attempt so that, if the next read
                            // succeeds, the loop ends with a successful load.
                            successfulLoad = true;
                        }
                        else
                        {
                            // With the controller panel hidden, no reconnect is tried. The flag is
                            // raised and successfulLoad stays false, so the method returns after
                            // the loop.
                            BreakOutOfConnectionLoop = true;
                            Thread.Sleep(250);
                        }
                    }

                    // Returning here leaves LoadCompleted false and leaves the setup table and
                    // portal details unchanged.
                    if (!successfulLoad)
                    {
                        return;
                    }

                    // Decoded on the worker thread, then shown and followed by SetScreenAccess on
                    // the UI thread, which reads the product data set earlier.
                    SetupTableData = DeviceMethods.ReadSetupTableFromByte(setupTableData);

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        ProcessSetupTable(SetupTableData);
                        SetScreenAccess();
                    }));

                    // Cleared before the lookup so a device without a usable serial number has no
                    // details left over from an earlier device.
                    ConnectedDeviceDetails = null;
                    if (ProductInfoV4 != null)
                    {
                        if (ProductInfoV4.DeviceSerialNumber0 != 255 && ProductInfoV4.DeviceSerialNumber1 != 255 && ProductInfoV4.DeviceSerialNumber2 != 255 && ProductInfoV4.DeviceSerialNumber3 != 255)
                        {
                            try
                            {
                                // The four V4 serial bytes are joined from byte 3 down to byte 0,
                                // each padded to three digits; bytes 12,3,45,7 become "012 003 045
                                // 007".
                                string deviceSerialNumber = ProductInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " + ProductInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " + ProductInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " + ProductInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                                // Both this string check and the byte check above guard the portal
                                // lookup against a serial of all 255 bytes.
                                if (deviceSerialNumber != "255 255 255 255")
                                {
                                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, deviceSerialNumber, false, ProductInfoV4.CalculatedHardwareReleaseID, false);
                                }
                            }
                            catch
                            {
                                ConnectedDeviceDetails = null;
                            }
                        }
                    }
                    else if (ProductInfoV3 != null)
                    {
                        if (ProductInfoV3.SerialNumber1 != 255 && ProductInfoV3.SerialNumber2 != 255 && ProductInfoV3.SerialNumber3 != 255)
                        {
                            try
                            {
                                // V3 serial bytes 1, 2 and 3 are padded to only two digits, so
                                // 5,12,200 becomes "05 12 200".
                                string deviceSerialNumber = ProductInfoV3.SerialNumber1.ToString().PadLeft(2, '0') + " " + ProductInfoV3.SerialNumber2.ToString().PadLeft(2, '0') + " " + ProductInfoV3.SerialNumber3.ToString().PadLeft(2, '0');

                                if (deviceSerialNumber != "255 255 255")
                                {
                                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, deviceSerialNumber, false, ProductInfoV3.CalculatedHardwareReleaseID, false);
                                }
                            }
                            catch
                            {
                                ConnectedDeviceDetails = null;
                            }
                        }
                    }
                }

                // Also reached when there was no connection, since that branch is skipped rather
                // than returned from.
                LoadCompleted = true;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured loading the connected device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Handles the worker's completion; the wait panel is hidden through the dispatcher
        /// whatever the outcome of the load.
        /// </summary>
        void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    loadingPleaseWaitPanel.Visibility = System.Windows.Visibility.Collapsed;
                }));
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the work completed event. Error: " + ex.ToString());
            }
        }

        #endregion
    }
}
