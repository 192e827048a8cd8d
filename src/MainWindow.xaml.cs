/*
 * Provides the main window's device tasks: printing a barcode for the connected device, opening
 * the serialise window and writing a batch number, keeping a device blacklist, writing
 * classification commands, and uploading firmware. The blacklist is loaded from a stored encrypted
 * setting and then refreshed from a web service every five minutes by a polling loop that also
 * rewrites that setting. Firmware comes from a selection window whose callback downloads the file
 * to tmpFile.firm in the application folder, or from a local file copied there, and is then
 * bootloaded on a BackgroundWorker. The serialise and firmware selection windows are each held in
 * a field that is non-null while open and cleared by a callback, so a click opens at most one of
 * each. Long operations run on BackgroundWorkers that report to WorkerCompleted, and UI changes
 * from other threads go through Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;

using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using DeviceManager.WPF.ViewModel;
using DeviceManager.WPF.Entities.SetupTable;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using DeviceManager.WPF.Controls.Serailise;
using Newtonsoft.Json;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using UpDown = TuningLibrary.BL.SharedControls.UploadDownload.UploadDownload;
using DeviceManager.WPF.Controls.Login;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.SharedControls.FirmwareSelection;
using DeviceManager.WPF.Entities.ProductSettings;

namespace DeviceManager.WPF
{
    public partial class MainWindow
    {
        private bool IsBeta;
        /// <summary>
        /// Read by the barcode button; a null value is treated there as no device connected.
        /// </summary>
        private Device ConnectedDeviceDetails;
        private UpDown ConfirmUpDownDialog;
        private ApplicationViewModel ApplicationDataViewModel;
        private User SessionUser;
        private TuningLibrary.BL.SharedControls.Settings.Settings SettingsForm;
        private Login loginWindow;
        private Serialise serialiseWindow;
        public ProductV3 ProductInfoV3;
        public ProductV4 ProductInfoV4;
        private bool PauseDeviceConnectionThread;
        public ConnectionFactory connectionFactory;
        private bool BreakOutOfConnectionLoop;
        private bool ClosingApplication;
        private Thread BlacklistingThread;
        public bool DeviceConnectionLive;
        private int PollCounter;
        private bool LoadCompleted;
        private Thread ConnectionThread;
        private Thread UpdateThread;
        private SetupTable SetupTableData;
        bool isMapOpenedOffline = false;
        TuningLibrary.BL.SharedControls.Connection.Connection ConnectionForm;
        private string LastOpenedFirmware;
        private Thread InternetThread;
        /// <summary>
        /// Non-null while a selection window is open; CloseFirmwareSelection and
        /// DownloadFirmwareSelection set it back to null so the next click can build a new one.
        /// </summary>
        FirmwareSelection firmwareSelectionWindow;
        #region Current map and device (PingServerForProductDetails)
        private bool useDeviceConfiguration = false;
        private Device _device;
        private TuningLibrary.BL.Devices.Device _deviceInstance = new TuningLibrary.BL.Devices.Device();
        private ProductSettings _swSetting = new ProductSettings();
        #endregion
        #region Barcode variables
        /// <summary>
        /// Kept as a field because printDocument_PrintPage draws it after PrintBarcode returns;
        /// each print disposes the old image and replaces it.
        /// </summary>
        Image barcodeImg;
        /// <summary>
        /// Rebuilt for every print so that each document has exactly one PrintPage handler
        /// attached.
        /// </summary>
        PrintDocument printDocument;
        #endregion
        #region updater variables
        private Process process;
        private bool processSuccess;
        #endregion
        /// <summary>
        /// Asks for confirmation and then prints using the connected device's serial number and
        /// hardware release type; any exception is shown to the user and logged rather than
        /// rethrown.
        /// </summary>
        private void printBarcodeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ConnectedDeviceDetails != null)
                {
                    if (System.Windows.MessageBox.Show(Application.Current.MainWindow, "You are about to print the barcode. Are you sure you want to continue?", "Print confirmation?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        PrintBarcode(ConnectedDeviceDetails.SerialNo, ConnectedDeviceDetails.HardwareReleaseTypeID);
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("No device is connected to the software. Please connect a device and try again.", "No Device Detected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("An error occured printing the barcode. Please try again.", "Print Error", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the barcode text from a two-letter prefix chosen by hardwareReleaseTypeID
        /// followed by the serial number with its spaces removed, then renders it and prints it
        /// through a print dialog. For example, id 4 with serial "12 345" gives "MM12345".
        /// </summary>
        public void PrintBarcode(string serialNo, int hardwareReleaseTypeID)
        {

            string deviceCode;
            try
            {
                deviceCode = "";

                // Ids with no case, such as 23, leave deviceCode empty, so the barcode holds the
                // serial number alone. Ids 7, 19 and 20 all give "ER".
                switch (hardwareReleaseTypeID)
                {
                    case 3:
                        deviceCode = "VE";
                        break;
                    case 4:
                        deviceCode = "MM";
                        break;
                    case 5:
                        deviceCode = "PU";
                        break;
                    case 6:
                        deviceCode = "MT";
                        break;
                    case 7:
                        deviceCode = "ER";
                        break;
                    case 8:
                        deviceCode = "PX";
                        break;
                    case 9:
                        deviceCode = "SA";
                        break;
                    case 10:
                        deviceCode = "PB";
                        break;
                    case 11:
                        deviceCode = "OR";
                        break;
                    case 12:
                        deviceCode = "OB";
                        break;
                    case 13:
                        deviceCode = "OT";
                        break;
                    case 14:
                        deviceCode = "NE";
                        break;
                    case 15:
                        deviceCode = "VD";
                        break;
                    case 16:
                        deviceCode = "CA";
                        break;
                    case 17:
                        deviceCode = "MD";
                        break;
                    case 18:
                        deviceCode = "PM";
                        break;
                    case 19:
                        deviceCode = "ER";
                        break;
                    case 20:
                        deviceCode = "ER";
                        break;
                    case 21:
                        deviceCode = "NT";
                        break;
                    case 22:
                        deviceCode = "NB";
                        break;
                    case 24:
                        deviceCode = "VG";
                        break;
                    case 25:
                        deviceCode = "OG";
                        break;
                    case 26:
                        deviceCode = "MG";
                        break;
                    case 30:
                        deviceCode = "SM";
                        break;
                    case 40:
                        deviceCode = "BC";
                        break;
                }

                // Invoke runs the image and print dialog work on the UI thread and waits for it,
                // so the method can be called from any thread, and an exception thrown inside
                // reaches the catch below.
                Dispatcher.Invoke(new Action(() =>
                {
                    string bcText = deviceCode + serialNo.Replace(" ", "");

                    //Encode the barcode text
                    Methods.Encoder encoder = new Methods.Encoder();

                    //Create the barcode image
                    Methods.BarcodeImage barcodeImage = new Methods.BarcodeImage();
                    // Frees the previous barcode image before it is replaced.
                    barcodeImg?.Dispose();
                    barcodeImg = barcodeImage.CreateImage(encoder.Encode(bcText), 1, true, bcText);

                    //Do printing
                    printDocument?.Dispose();
                    printDocument = new PrintDocument();
                    printDocument.PrintPage += new PrintPageEventHandler(printDocument_PrintPage);
                    System.Windows.Forms.PrintDialog pDialog = new System.Windows.Forms.PrintDialog();
                    pDialog.Document = printDocument;
                    // The document prints only when the user confirms the dialog; cancelling
                    // leaves the new image and document in place without printing.
                    if (pDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        printDocument.Print();
                    }
                }));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("An error occured printing the barcode. Please try again.", "Print Error", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                TuningFactory.LogError("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Draws the image at x 0 and y 10 in page units. HasMorePages is never set, so each print
        /// job is a single page.
        /// </summary>
        private void printDocument_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            e.Graphics.DrawImage(barcodeImg, 0, 10);
        }
        /// <summary>
        /// Needs both a live connection and V4 product information; a device known only through
        /// ProductInfoV3 gets the same "no device" message.
        /// </summary>
        private void menuSerialise_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!DeviceConnectionLive || ProductInfoV4 == null)
                {
                    System.Windows.MessageBox.Show("No device is connected to the software. Please connect a device and try again.", "No Device Detected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }

                // The field guards against a second window; CloseSerialiseWindowCallback clears it.
                if (serialiseWindow == null)
                {
                    // SerialiseDevice is passed as the callback that receives the batch number.
                    // ShowDialog blocks here until the window closes.
                    serialiseWindow = new Serialise(SerialiseDevice, CloseSerialiseWindowCallback, ProductInfoV4);
                    serialiseWindow.Owner = this;
                    serialiseWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured opening the serialise window. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Called when the serialise window closes, so the next menu click can open a new window.
        /// </summary>
        public void CloseSerialiseWindowCallback()
        {
            serialiseWindow = null;
        }

        /// <summary>
        /// Writes the batch number to the device with FlashWrite on a worker, as DownloadConfirm
        /// starts it. The hidden serialise window is closed once the confirmation that called back
        /// here has closed itself.
        /// </summary>
        public void SerialiseDevice(int batchNumber)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (serialiseWindow != null)
                    {
                        serialiseWindow.Close();
                    }
                }));
                // The panel is set directly rather than through Dispatcher, so this method has to
                // be called on the UI thread.
                loadingPleaseWaitPanel.Visibility = Visibility.Visible;

                BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
                // BitConverter.GetBytes turns the int into 4 bytes in the machine's byte order; on
                // little-endian hardware 258 becomes 02 01 00 00.
                bw.DoWork += (obj, e) => FlashWrite(CommandType.DeviceSerialisation, BitConverter.GetBytes(batchNumber));
                bw.RunWorkerCompleted += WorkerCompleted;
                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the device serialisation. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds BlacklistedDevices from the stored encrypted setting. The list is reset to
        /// empty first, so an empty setting, an empty decryption result or any exception afterwards
        /// leaves an empty list, and errors are swallowed.
        /// </summary>
        public void GeneratedBlacklistedDevicesList()
        {
            try
            {
                BlacklistedDevices = new List<string>();
                string mobileList = ConfigurationMethods.RetrieveSettings("SystemBLSettings", TypeCode.String);
                if (mobileList != "")
                {
                    string mobileResult = EncryptionMethods.DecryptString(mobileList);
                    if (mobileResult != "")
                    {
                        // Splits on commas without trimming, so "a,b" gives "a" and "b", and "a,
                        // b" keeps the leading space on " b".
                        BlacklistedDevices = mobileResult.Split(',').ToList();
                    }
                }
            }
            catch 
            {
                //error getting things
            }
        }
        /// <summary>
        /// Polls once a second until ClosingApplication is set. The first fetch happens straight
        /// away because nextUpdateTime starts at now, and each later fetch comes five minutes after
        /// the previous attempt, whether or not it succeeded.
        /// </summary>
        public void BlackListingDoWork()
        {
            DateTime nextUpdateTime = DateTime.Now;
            // Sets this thread to the invariant culture so that formatting done on it does not
            // depend on the user's locale.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                while (true)
                {
                    if (ClosingApplication)
                    {
                        break;
                    }
                    if (nextUpdateTime <= DateTime.Now)
                    {
                        try
                        {
                            // Sends a GET request to the portal's ListBlacklistedDevices endpoint;
                            // exceptions from the request are swallowed by the empty catch below.
                            WebResponse response = (WebRequest.Create(PortalWCFUrl + "/ListBlacklistedDevices") as HttpWebRequest).GetResponse() as HttpWebResponse;
                            if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                            {
                                var encoding = Encoding.Default;
                                using (var sr = new StreamReader(response.GetResponseStream(), encoding))
                                {
                                    // The body is a JSON string holding encrypted text, which is
                                    // decrypted next. A response that decrypts to an empty string
                                    // keeps the current list and the stored setting unchanged.
                                    string encryptedJson = JsonConvert.DeserializeObject<string>(sr.ReadToEnd());
                                    string json = EncryptionMethods.DecryptString(encryptedJson);
                                    if (json != "")
                                    {
                                        // Stores the encrypted form under the same key that
                                        // GeneratedBlacklistedDevicesList reads, so a later start
                                        // begins from the last list fetched.
                                        ConfigurationMethods.SaveSettings("SystemBLSettings", encryptedJson);
                                        BlacklistedDevices = json.Split(',').ToList();
                                    }
                                }
                            }
                            response.Close();
                        }
                        catch
                        {

                        }
                        // Set after every attempt, including failures, so a failed fetch is
                        // retried five minutes later rather than every second.
                        nextUpdateTime = DateTime.Now.AddMinutes(5);
                    }
                    // A one-second sleep means a ClosingApplication change is noticed within about
                    // a second.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the sytem bl-mode procedure. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Writes a DeviceClassification command built from fixed device values to the given
        /// connection, using the Bluetooth settings from the view model. The CustomerCode sent is
        /// the ApplicationBranding value, because that assignment comes after the value 1. Errors
        /// are logged and not rethrown.
        /// </summary>
        public void BlacklistConnectedDeviceV4(ProductV4 prInfo, ConnectionFactory conn)
        {
            try
            {
                Device mobileDevice = new Device();
                mobileDevice.CustomerCode = 1;
                mobileDevice.HardwareClassTypeID = 0;
                mobileDevice.FirmwareNumberLocked = 255;
                mobileDevice.FirmwareTypeLocked = 255;
                mobileDevice.CustomerCode = Convert.ToInt16(ApplicationBranding.CustomerCode);
                mobileDevice.MobileCapable = false;
                
                // Encodes the classification using the V4 layout together with the connected
                // product's details.
                var bytes = SharedDeviceMethods.BuildClassificationV4(mobileDevice, prInfo);
                Command command = new Command(CommandType.DeviceClassification, bytes);
                conn.WriteToSerial(command,  ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the system bl-write procedure. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Does the same as BlacklistConnectedDeviceV4 but builds the classification with the V3
        /// layout.
        /// </summary>
        public void BlacklistConnectedDeviceV3(ProductV3 prInfo, ConnectionFactory conn)
        {
            try
            {
                Device mobileDevice = new Device();
                mobileDevice.CustomerCode = 1;
                mobileDevice.HardwareClassTypeID = 0;
                mobileDevice.FirmwareNumberLocked = 255;
                mobileDevice.FirmwareTypeLocked = 255;
                mobileDevice.CustomerCode = Convert.ToInt16(ApplicationBranding.CustomerCode);
                mobileDevice.MobileCapable = false;
                var bytes = SharedDeviceMethods.BuildClassificationV3(mobileDevice, prInfo);
                Command command = new Command(CommandType.DeviceClassification, bytes);
                conn.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured during the system bl-write procedure. Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Opens the firmware selection window only when the connection is live, a connection
        /// factory exists and it is serial, because the later bootload uses its serial port name.
        /// The window is shown without blocking, so the button is enabled again as soon as it is
        /// built.
        /// </summary>
        private void uploadFirmwareButton_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (!DeviceConnectionLive)
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "No device is currently connected. Please connect and try again!", "No Device", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (connectionFactory == null)
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "There is no COM Port! Please reconnect your device and try again!", "COM Port", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!(connectionFactory.IsSerial))
                {
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, "Functionality not supported over wifi", "WiFi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                uploadFirmwareButton.IsEnabled = false;
                if (firmwareSelectionWindow == null)
                {
                    // When both product versions are set, the V3 branch wins. V3 passes 0x00 as
                    // the firmware type lock and ProgramLockNumber as the number lock, while V4
                    // passes its own locked type and number.
                    if (ProductInfoV3 != null) //version 3
                    {
                        firmwareSelectionWindow = new FirmwareSelection((short)ProductInfoV3.CalculatedHardwareReleaseID, DownloadFirmwareSelection, 0x00, ProductInfoV3.ProgramLockNumber, CloseFirmwareSelection);
                    }
                    else if (ProductInfoV4 != null) //version 4
                    {
                        firmwareSelectionWindow = new FirmwareSelection((short)ProductInfoV4.CalculatedHardwareReleaseID, DownloadFirmwareSelection, ProductInfoV4.FirmwareTypeLocked, ProductInfoV4.FirmwareNumberLocked, CloseFirmwareSelection);
                    }
                    firmwareSelectionWindow.Owner = this;
                    firmwareSelectionWindow.Visibility = Visibility.Visible;
                }
                uploadFirmwareButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                uploadFirmwareButton.IsEnabled = true;
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError("An error occured downloading the firmware to the device! Error: " + ex.ToString());
            }
        }

        public void CloseFirmwareSelection()
        {
            try
            {
                firmwareSelectionWindow = null;
            }
            catch (Exception ex)
            {
                TuningFactory.LogError(ex.ToString());
            }
        }
        /// <summary>
        /// Called by the selection window with the chosen file location, which must be an absolute
        /// URI because ProcessFirmwareSelection builds a Uri from it. UI updates go through
        /// Dispatcher, so the callback may come from any thread.
        /// </summary>
        public void DownloadFirmwareSelection(string filePath)
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Downloading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));
                // Clears the field before the download starts, so the upload button can open a new
                // selection window.
                firmwareSelectionWindow = null;
                ProcessFirmwareSelection(filePath);
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured downloading the firmware from the web! Error: " + ex.ToString());
            }
        }
        /// <summary>
        /// Records the selected location and starts an asynchronous download into the application
        /// folder. StartDeviceFirmwareUpload handles the result, and an invalid URI throws here and
        /// is logged by the caller.
        /// </summary>
        private void ProcessFirmwareSelection(String filePath)
        {
            useFirmwareFileName = filePath;
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm"))
            {
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm");
            }
            WebClient wc = new WebClient();
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(StartDeviceFirmwareUpload);
            wc.DownloadFileAsync(new Uri(filePath), AppDomain.CurrentDomain.BaseDirectory + "\\tmpFile.firm");

        }
        /// <summary>
        /// Runs when the download finishes. On an error or cancellation it hides the panel and
        /// tells the user; otherwise it bootloads the downloaded file on a worker.
        /// </summary>
        public void StartDeviceFirmwareUpload(object sender, System.ComponentModel.AsyncCompletedEventArgs ec)
        {
            try
            {
                if (ec.Error != null || ec.Cancelled)
                {
                    // After a cancellation ec.Error is null, so the logged message ends with
                    // nothing after "Error: ".
                    TuningFactory.LogError("The firmware could not be downloaded. Error: " + ec.Error);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        loadingPleaseWaitPanel.Visibility = Visibility.Collapsed;
                        System.Windows.MessageBox.Show(Application.Current.MainWindow, "The firmware could not be downloaded. Please check your internet connection and try again!", "Download Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                    return;
                }

                Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Uploading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));


                BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
                // connectionFactory is read when the worker runs, so it must still be set and
                // serial at that moment. The final argument, true, takes the place that the manual
                // path fills with showMessageBox.
                bw.DoWork += (obj, e) => DoDeviceBootloadOperation(connectionFactory.SerialPort.PortName, AppDomain.CurrentDomain.BaseDirectory + "tmpFile.firm", true);
                bw.RunWorkerCompleted += WorkerCompleted;

                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {

                TuningFactory.LogError("An error occured starting the firmware download to the device. Error: " + ex.ToString());
            }


        }

        /// <summary>
        /// Uploads a local firmware file. The copy and the bootload both run on a worker, and
        /// WorkerCompleted handles the end as in the download path.
        /// </summary>
        public void manualStartDeviceFirmwareUpload(string filePath, bool showMessageBox)
        {
            try
            {
                useFirmwareFileName = filePath;
                Dispatcher.Invoke(new Action(() =>
                {
                    statusLabel.Content = "Uploading firmware...";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;
                }));


                BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
                bw.DoWork += (obj, e) => ProcessManualFirmwareSelection(filePath, showMessageBox);
                bw.RunWorkerCompleted += WorkerCompleted;

                bw.RunWorkerAsync();
            }
            catch (Exception ex)
            {

                TuningFactory.LogError("An error occured performing the firmware download to the device. Error: " + ex.ToString());
            }


        }

        /// <summary>
        /// Runs on the worker thread, which is why the error message box is raised through
        /// Dispatcher.
        /// </summary>
        private void ProcessManualFirmwareSelection(String fileName, bool showMessageBox)
        {

            try
            {
                // File.Copy without an overwrite flag throws if the target exists, so any earlier
                // temp file is deleted first.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\tmpFile.firm"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"\tmpFile.firm");
                }

                File.Copy(fileName, AppDomain.CurrentDomain.BaseDirectory + @"\tmpFile.firm");


                DoDeviceBootloadOperation(connectionFactory.SerialPort.PortName, AppDomain.CurrentDomain.BaseDirectory + @"\tmpFile.firm", showMessageBox);


            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured performing the firmware download to the device. Error: " + ex.ToString());
                Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(Application.Current.MainWindow, "An error occured performing the firmware download to the device. Please try again!", "Error", MessageBoxButton.OK, MessageBoxImage.Error)));
            }

        }



    }
}
