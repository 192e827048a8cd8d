/*
 * Flashes new firmware onto a device over its serial port and runs the device assignment checks
 * against the portal. The flash path writes out a loader executable stored in the assembly. It
 * pauses the background connection thread and sends a 0xF8 command that the device must echo, then
 * closes the link and confirms the port is free. It then runs the loader as a child process on a
 * task while the calling thread polls it, and the loader's redirected output builds up in
 * messageStr and sets processSuccess. Both paths build a portal serial string from ProductInfoV4
 * or ProductInfoV3, with V4 first, and assignment ends by handing work to a BackgroundWorker
 * through StartDeviceClassification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Diagnostics;
using WpfAnimatedGif;

using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Factories.Tuning;
using TuningLibrary.BL.Factories.ConnectionFactory;
using DeviceManager.WPF.Entities.User;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Enum.Shared;


using System.Drawing.Printing;
using System.Drawing.Imaging;
using Microsoft.VisualBasic.Devices;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Bootload
        /// <summary>
        /// The caller must be a background thread. runTask and the output handlers use
        /// Dispatcher.Invoke, which would wait forever on a UI thread that is stuck in the polling
        /// loop below. The file at filePath is deleted in the finally block, so the caller hands it
        /// over. Only its file name reaches the loader, whose working directory is the application
        /// base directory, so the firmware file has to sit in that directory. When the device does
        /// not echo 0xF8, the method returns without calling StartConnectionAgain.
        /// </summary>
        public void DoDeviceBootloadOperation(string comPort, string filePath, bool showMessageBox = true)
        {
            // Loader path in the application base directory, used for extraction, the existence
            // check and cleanup in the finally block.
            string filename = AppDomain.CurrentDomain.BaseDirectory + @"\efm8load.exe";
            try
            {
                Dispatcher.Invoke(new Action(delegate ()
                {


                    loadingPleaseWaitPanelText.Text = "Retrieving Firmware file data";


                }));

                // Any copy left over is deleted first, because CreateExe only writes when the file
                // is absent, so this forces a fresh copy from the assembly. Setting Normal
                // attributes lets a read-only copy be deleted.
                if (System.IO.File.Exists(filename))
                {
                    System.IO.File.SetAttributes(filename, FileAttributes.Normal);
                    System.IO.File.Delete(filename);
                }

                Dispatcher.Invoke(new Action(delegate ()
                {


                    loadingPleaseWaitPanelText.Text = "Confirming exe...";


                }));

                // CreateExe logs and swallows its own errors, so the File.Exists check below is
                // the real test of whether extraction worked.
                CreateExe();



                // When extraction failed, control falls to the else branch near the end, which
                // restarts the connection and reports the missing file.
                if (System.IO.File.Exists(filename))
                {
                    Dispatcher.Invoke(new Action(delegate ()
                    {


                        loadingPleaseWaitPanelText.Text = "Starting process...";


                    }));
                    // The pause flag is raised and the thread waits 200 ms before its own serial
                    // write, giving any thread that polls this flag time to see it.
                    PauseDeviceConnectionThread = true;
                    System.Threading.Thread.Sleep(200);
                    // A FlashWrite command carrying the single byte 0xF8; the UI text calls this
                    // value 248.
                    Command command = new Command(TuningLibrary.BL.Enum.Shared.CommandType.FlashWrite,new byte[]{0xF8});

                    Dispatcher.Invoke(new Action(delegate ()
                    {


                        loadingPleaseWaitPanelText.Text = "Setting device to boot mode 248...";


                    }));

                    // The reply is accepted only if it is non-null, non-empty and its first byte
                    // is 0xF8. On any other reply the pause is lifted and the method returns at
                    // once; the finally block still deletes the loader and the firmware file.
                    byte[] returnBytes = connectionFactory.WriteToSerial(command,ApplicationDataViewModel.BluetoothDevice,ApplicationDataViewModel.BluetoothDeviceDelay);
                    if(returnBytes == null || returnBytes.Length == 0 || returnBytes[0] != 0xF8)
                    {
                        PauseDeviceConnectionThread = false;
                        this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "Device did not return 248. Process stopped!",
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error)));
                        return;
                    }
                    // Both flags are set, then the thread waits 200 ms before Disconnect, matching
                    // the stop sequence that StartConnectionAgain uses.
                    BreakOutOfConnectionLoop = true;
                    PauseDeviceConnectionThread = false;
                    System.Threading.Thread.Sleep(200);
                    Dispatcher.Invoke(new Action(delegate ()
                    {


                        loadingPleaseWaitPanelText.Text = "Closing Com Port...";


                    }));
                    // Disconnect is skipped when there is no connectionFactory, but the port check
                    // below still runs.
                    if (connectionFactory != null)
                    {
                        connectionFactory.Disconnect();
                    }
                    Dispatcher.Invoke(new Action(delegate ()
                    {


                        loadingPleaseWaitPanelText.Text = "Com Port Closed!";


                    }));

                    Dispatcher.Invoke(new Action(delegate ()
                    {


                        loadingPleaseWaitPanelText.Text = "Confirming Com Port Status...";


                    }));
                    //Confirm serial is closed
                    // Opening the port is the test: another program holding it makes Open fail.
                    SerialPort checkInUsePort = new SerialPort(comPort);
                    bool portInUse = false;
                    try
                    {
                        checkInUsePort.Open();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Only UnauthorizedAccessException marks the port as busy. Any other
                        // exception from Open goes to the outer catch, which restarts the
                        // connection thread and logs the error.
                        portInUse = true;
                    }
                    if (!portInUse) // close it so nothing else is using it
                    {
                        // The test port is closed and disposed, with 200 ms and 400 ms pauses,
                        // before the loader tries to open the same port.
                        checkInUsePort.Close();
                        System.Threading.Thread.Sleep(200);
                        checkInUsePort.Dispose();
                        System.Threading.Thread.Sleep(400);


                        // The shared result state is reset before the task starts, because the
                        // output handlers append to messageStr and may set processSuccess.
                        processSuccess = false;
                        messageStr = "";
                        // Only the bare file name is passed to the loader, so it is resolved
                        // against the working directory set in runProc.
                        var t = Task.Factory.StartNew(() => runTask(comPort, System.IO.Path.GetFileName(filePath)));
                        // Polls every 100 ms. runProc can take up to 10 s plus its own 500 ms and
                        // 250 ms sleeps, and this thread blocks for all of it.
                        while (!t.IsCompleted)
                        {
                            Thread.Sleep(100);
                        }


                        // The result is read on the UI thread, the same thread the output handlers
                        // use to write messageStr and processSuccess.
                        Dispatcher.Invoke(new Action(delegate ()
                        {


                            loadingPleaseWaitPanelText.Text = "Completed";
                            loadingPleaseWaitPanel.Visibility = Visibility.Hidden;

                            if (!processSuccess)
                            {

                                // The raw loader output is shown alone first, then again inside
                                // the full error message.
                                MessageBox.Show(messageStr);

                                MessageBox.Show(Application.Current.MainWindow, "Firmware was not successfully downloaded to the device. Success code was not received! Please turn device off and reconnect again before attemting another firmware download!" + Environment.NewLine + Environment.NewLine + messageStr,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                // This returns from the dispatched delegate only, so the
                                // connection is restarted here as well.
                                StartConnectionAgain();
                                return;

                            }
                            else
                            {
                                //Retrieve the portal details of the device
                                string snumber = "";
                                // Cleared before the lookup so that details from an earlier device
                                // can never be logged against this flash.
                                ConnectedDeviceDetails = null;
                                if (ProductInfoV4 != null)
                                {
                                    // Four parts, each padded to three digits, highest part first.
                                    // For example, parts 3..0 of 1, 23, 4, 56 give "001 023 004
                                    // 056".
                                    snumber = ProductInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') +
                                        " " + ProductInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0')
                                        + " " + ProductInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') +
                                        " " + ProductInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, snumber, false, ProductInfoV4.CalculatedHardwareReleaseID, false);
                                }
                                else if (ProductInfoV3 != null)
                                {
                                    // Three parts padded to two digits, for example 5, 12, 7 gives
                                    // "05 12 07". PadLeft never shortens, so a value such as 123
                                    // stays "123".
                                    snumber = ProductInfoV3.SerialNumber1.ToString().PadLeft(2, '0') +
                                        " " + ProductInfoV3.SerialNumber2.ToString().PadLeft(2, '0') +
                                        " " + ProductInfoV3.SerialNumber3.ToString().PadLeft(2, '0');

                                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, snumber,
                                        false, ProductInfoV3.CalculatedHardwareReleaseID, false);

                                    // When the two-digit lookup finds nothing, the same parts are
                                    // retried with three-digit padding and the third argument set
                                    // to true; 5, 12, 7 becomes "005 012 007".
                                    if (ConnectedDeviceDetails == null)
                                    {
                                        //x3 for PD devices
                                        snumber = ProductInfoV3.SerialNumber1.ToString().PadLeft(3, '0') +
                                        " " + ProductInfoV3.SerialNumber2.ToString().PadLeft(3, '0') +
                                        " " + ProductInfoV3.SerialNumber3.ToString().PadLeft(3, '0');

                                        ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, snumber, true,
                                            ProductInfoV3.CalculatedHardwareReleaseID, false);
                                    }
                                }
                                // When showMessageBox is false, both the firmware log and the
                                // success box are skipped; only the portal lookup runs.
                                if (showMessageBox)
                                {
                                    if (ConnectedDeviceDetails != null)
                                    {
                                        // The log entry is written only when a portal record was
                                        // found, using the useFirmwareFileName field and the
                                        // window Title.
                                        SharedDeviceMethods.LogLoadedFirmware(PortalWCFUrl, ConnectedDeviceDetails,
                                    useFirmwareFileName, Title);
                                    }


                                    MessageBox.Show(Application.Current.MainWindow, "Firmware was successfully downloaded to the device!",
                                        "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                }

                            }

                            // The success path reaches this line; the failure path above has
                            // already restarted the connection and returned from the delegate.
                            StartConnectionAgain();



                        }));

                    }
                    else
                    {

                        // The connection thread is restarted before the message box, so it runs
                        // again even while the user reads the warning.
                        StartConnectionAgain();


                        this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The com port is open. Please close all other programs that could lock the port and try again!",
                                        "Locked COM Port", MessageBoxButton.OK, MessageBoxImage.Error)));


                    }






                }
                else
                {

                    // Reached when CreateExe left no loader file on disk.
                    StartConnectionAgain();


                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The efm8load.exe file is missing. Please contact support or try again!",
                                    "Missing file", MessageBoxButton.OK, MessageBoxImage.Error)));


                }
            }
            catch (Exception ex)
            {

                // Any exception not caught above restarts the connection thread and is logged; the
                // user sees no message box from this path.
                StartConnectionAgain();

                TuningFactory.LogError("An error occured performing the firmware download to the device. Error: " + ex.ToString());

            }
            finally

            {

                // Cleanup errors are swallowed so that the finally block never throws over the
                // real outcome.
                try
                {

                    if (System.IO.File.Exists(filename))
                    {
                        System.IO.File.SetAttributes(filename, FileAttributes.Normal);
                        System.IO.File.Delete(filename);
                    }


                    // The firmware file is deleted after every attempt, whether it succeeded or
                    // not.
                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.SetAttributes(filePath, FileAttributes.Normal);
                        System.IO.File.Delete(filePath);
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// A new background connection thread is always created and started. When a recorded
        /// thread is still running, its loop is first signalled to stop and lowered from pause,
        /// then given 200 ms before the new thread begins.
        /// </summary>
        public void StartConnectionAgain()
        {
            try
            {
                //Start Connection Thread Again
                if (ConnectionThread != null && ConnectionThread.IsAlive)
                {
                    BreakOutOfConnectionLoop = true;
                    PauseDeviceConnectionThread = false;
                    System.Threading.Thread.Sleep(200);
                }
                // The status image is set to disconnected before the new thread starts. The
                // earlier thread is not joined, only given the 200 ms above.
                SetConnectionImage("disconnected");
                ConnectionThread = new Thread(ConnectionDoWork);
                ConnectionThread.IsBackground = true;
                ConnectionThread.Start();      
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured starting the connection thread after firmware load!. Error: " + ex.ToString());
            }

        }

        /// <summary>
        /// Runs on a task started by DoDeviceBootloadOperation. It depends on runProc having
        /// assigned the process field, which it disposes at the end.
        /// </summary>
        public void runTask(string comPort, string fileName)
        {
            Dispatcher.Invoke(new Action(delegate ()
            {


                loadingPleaseWaitPanelText.Text = "Writing firmware to device. Please do not switch the power off!";


            }));


            // For example, comPort "COM3" and fileName "fw.hex" give the arguments -p "COM3"
            // "fw.hex".
            runProc("-p \"" + comPort + "\" \"" + fileName + "\"");
            // WaitForExit with a timeout can return before all redirected output has been
            // delivered. The 250 ms wait and the second check catch lines that arrive late.
            System.Threading.Thread.Sleep(250);
            Dispatcher.Invoke(new Action(delegate ()
            {
                if (messageStr.Contains("[ 0 ]"))
                {

                    processSuccess = true;

                }
            }));
            // Disposes the Process instance that runProc stored in the shared process field.
            process.Dispose();
        }
        /// <summary>
        /// Writes the loader out of the assembly's embedded resources, but only when no file is
        /// present at the target path. Failures are logged and not rethrown.
        /// </summary>
        public void CreateExe()
        {
            try
            {

                string filename = AppDomain.CurrentDomain.BaseDirectory + @"\efm8load.exe";
                if (!System.IO.File.Exists(filename))
                {
                    var assm = System.Reflection.Assembly.GetExecutingAssembly();
                    var resourceNames = assm.GetManifestResourceNames();
                    // Takes the first resource name that contains the loader's file name. When
                    // none matches, indexing the empty array throws, and the catch below logs it.
                    Stream resFilestream = assm.GetManifestResourceStream(Array.FindAll(resourceNames, s => s.Contains("efm8load.exe"))[0]);
                    if (resFilestream != null)
                    {
                        // FileMode.Create overwrites any file that appears between the existence
                        // check and this line.
                        using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                        {
                            resFilestream.CopyTo(fileStream);
                        }
                    }

                    // Waits one second after writing, before the caller checks the file and starts
                    // it.
                    System.Threading.Thread.Sleep(1000);


                }
            }
            catch (Exception ex)
            {
                TuningFactory.LogError("An error occured creating the exe. Error: " + ex.ToString());
            }




        }


        /// <summary>
        /// Error output is added to messageStr for display but never sets processSuccess.
        /// </summary>
        void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {

                Dispatcher.Invoke(new Action(delegate ()
                {

                    // Appends are marshalled onto the UI thread, so they happen one at a time with
                    // the reads in runTask and in the completion delegate.
                    messageStr += e.Data;



                }));


            }

        }

        /// <summary>
        /// Output lines are joined with no separator. Success is judged on the whole text gathered
        /// so far, so a "[ 0 ]" in any earlier line counts.
        /// </summary>
        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {

                Dispatcher.Invoke(new Action(delegate ()
                {

                    messageStr += e.Data;

                    if (messageStr.Contains("[ 0 ]"))
                    {

                        processSuccess = true;

                    }

                }));


            }
        }
        /// <summary>
        /// Starts the loader with redirected output and waits for it. The result travels through
        /// messageStr and processSuccess rather than through the return value.
        /// </summary>
        private string runProc(string args)
        {

            System.Threading.Thread.Sleep(500);


            // The new process is stored in the shared process field, which runTask later disposes.
            process = new Process()
            {

                StartInfo =
                 {
                     FileName = "efm8load.exe", Arguments = args,
                     UseShellExecute = false, CreateNoWindow = true,
                     RedirectStandardOutput = true,
                     RedirectStandardError = true, WorkingDirectory = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory + @"\efm8load.exe")
                 }

            };




            // Handlers are attached before Start so that no early output line is missed.
            process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
            process.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);


            strBalance = string.Empty;
            process.Start();
            // Asynchronous reading can only begin after Start, and it must begin for the
            // DataReceived handlers to fire.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The wait is capped at 10 seconds. A loader still running then is stopped so that it
            // releases the port, and success depends only on the output seen so far.
            if (!process.WaitForExit(10000))
            {
                process.Kill();
            }
            return strBalance;
        }

        #endregion
        /// <summary>
        /// Touches controls directly without the Dispatcher, so it must be called on the UI thread.
        /// Any exception is logged, and the controls after the failing one are left as they were.
        /// </summary>
        public void ClearControlsToDefaults()
        {

            try
            {

                // Hides the assign and print buttons and blanks every V3 and V4 detail box.
                assignDeviceButton.Visibility = Visibility.Hidden;
                printBarcodeButton.Visibility = Visibility.Hidden;

                serialNumberV3TextBox.Text = "";
                hardwareReleaseV3TextBox.Text = "";
                hardwareClassV3TextBox.Text = "";
                productReleaseV3TextBox.Text = "";
                firmwareClassV3TextBox.Text = "";
                programNumberV3TextBox.Text = "";
                protocolVersionV3TextBox.Text = "";
                firmwareVerionV3TextBox.Text = "";
                programRestrictionV3TextBox.Text = "";
                brandCodeV3TextBox.Text = "";
                softwareVersionV3TextBox.Text = "";

                deviceSerialNumberV4TextBox.Text = "";
                hardwareReleaseV4TextBox.Text = "";
                hardwareClassV4TextBox.Text = "";
                productReleaseV4TextBox.Text = "";
                firmwareClassV4TextBox.Text = "";
                programNumberV4TextBox.Text = "";
                productNumberV4TextBox.Text = "";
                firmwareVersionV4TextBox.Text = "";
                softwareVersionV4TextBox.Text = "";
                programRestrictionV4TextBox.Text = "";
                brandCodeV4TextBox.Text = "";
                codeSpaceErasedV4Label.Visibility = Visibility.Hidden;

                mobileCapableLabel.Visibility = Visibility.Hidden;
                bootloaderLabel.Visibility = Visibility.Hidden;
                flashMapLabel.Visibility = Visibility.Hidden;
                deviceStatusLabel.Visibility = Visibility.Hidden;

                // The live data panels are made visible again.
                rpmDigitalPanel.Visibility = Visibility.Visible;
                speedDigitalPanel.Visibility = Visibility.Visible;
                mapDigitalPanel.Visibility = Visibility.Visible;
                throttleTPSDigitalPanel.Visibility = Visibility.Visible;
                lambdaDigitalPanel.Visibility = Visibility.Visible;
                waterTemperatureDigitalPanel.Visibility = Visibility.Visible;
                airTemperatureDigitalPanel.Visibility = Visibility.Visible;
                potDigitalPanel.Visibility = Visibility.Visible;
                batteryDigitalPanel.Visibility = Visibility.Visible;
                altitudeDigitalPanel.Visibility = Visibility.Visible;
                fuelPressureDigitalPanel.Visibility = Visibility.Visible;
                downSwitchDigitalPanel.Visibility = Visibility.Visible;
                upSwitchDigitalPanel.Visibility = Visibility.Visible;
                pedalTPSDigitalPanel.Visibility = Visibility.Visible;
                errorCodeDigitalPanel.Visibility = Visibility.Visible;



            }
            catch (Exception ex)
            {

                TuningFactory.LogError("Error occured clearing the form. Error: " + ex.ToString());

            }

        }
        /// <summary>
        /// Assignment works only over a serial link. It looks the device up on the portal, then
        /// either classifies at once when ForceAllowClassification is set or runs the following
        /// checks in order: blacklisted, recovery mode, not activated, already classified, Test
        /// One, and Test Two in assignment mode. Any failed check shows a message and stops.
        /// </summary>
        private void assignDeviceButton_Click(object sender, RoutedEventArgs e)
        {

            try
            {

                // Over a non-serial connection the handler stops before any portal lookup.
                if (!connectionFactory.IsSerial)
                {

                    MessageBox.Show(App.Current.MainWindow, "Functionality not supported over wifi", "WiFi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;


                }

                // Cleared so that a failed lookup leaves it null and the steps below are skipped.
                ConnectedDeviceDetails = null;

                string snumber = "";
                // V4 information is used first; V3 is used only when V4 is null.
                if (ProductInfoV4 != null)
                {
                    snumber = ProductInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') +
                        " " + ProductInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " +
                        ProductInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " +
                        ProductInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');
                    //First Try Standard Device Info
                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, snumber, false, ProductInfoV4.CalculatedHardwareReleaseID, false);
                }
                else if (ProductInfoV3 != null)
                {
                    //Standard Device  (must be 2 numebrs)
                    snumber = ProductInfoV3.SerialNumber1.ToString().PadLeft(2, '0') + " " +
                    ProductInfoV3.SerialNumber2.ToString().PadLeft(2, '0') + " " +
                    ProductInfoV3.SerialNumber3.ToString().PadLeft(2, '0');
                    //First Try Standard Device Info
                    ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, snumber, false, ProductInfoV3.CalculatedHardwareReleaseID, false);
                    // The "not detected" box is shown only on the V3 path, after both the
                    // two-digit and three-digit lookups fail. A failed V4 lookup ends silently.
                    if (ConnectedDeviceDetails == null)
                    {
                        //PD Device (must be 3 numebrs)
                        snumber = ProductInfoV3.SerialNumber1.ToString().PadLeft(3, '0') + " " +
                        ProductInfoV3.SerialNumber2.ToString().PadLeft(3, '0') + " " +
                        ProductInfoV3.SerialNumber3.ToString().PadLeft(3, '0');
                        //PD Device
                        ConnectedDeviceDetails = SharedDeviceMethods.GetPortalDetails(PortalWCFUrl, snumber, true, ProductInfoV3.CalculatedHardwareReleaseID, false);

                        //Device not detected
                        if (ConnectedDeviceDetails == null)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The device was not detected on the portal. Please ensure that you have an internet connection. If the error continues please contact your manufacturer!",
                            "Device not detected", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                if (ConnectedDeviceDetails != null)
                {

                    // The force flag skips every later check and always starts in mode 0, with the
                    // session user's ID or 1 when nobody is logged in.
                    if (ConnectedDeviceDetails.ForceAllowClassification)
                    {
                        if (SessionUser != null)
                        {
                            StartDeviceClassification(SessionUser.UserID, 0, true, false);
                        }
                        else
                        {
                            StartDeviceClassification(1, 0, true, false);
                        }
                    }
                    else
                    {
                        if (ConnectedDeviceDetails.Blacklisted)
                        {

                            MessageBox.Show(Application.Current.MainWindow, "The device is locked. Device will not be classified! Please contact your service provider with any enquiries.",
                                            "Device Locked", MessageBoxButton.OK, MessageBoxImage.Warning);

                            return;

                        }
                        // Recovery mode (1) is chosen when the device reports hardware class 0 and
                        // its calculated customer code differs from the portal's code.
                        int mode = 0;//0 is assignment,1 is recovery
                        if (ProductInfoV4 != null)
                        {


                            //Check to see if Hardware Class ID is 0 and calc customer code doesn't match
                            if (ProductInfoV4.HardwareClassID == 0 && ProductInfoV4.CalculatedCustomerCode != ConnectedDeviceDetails.CustomerCode)
                            {
                                mode = 1; //This is recovery mode

                            }

                        }
                        else if (ProductInfoV3 != null)
                        {

                            //Check to see if Hardware Class ID is 0 and calc customer code doesn't match
                            if (ProductInfoV3.HardwareClassID == 0 && ProductInfoV3.CalculatedCustomerCode != ConnectedDeviceDetails.CustomerCode)
                            {
                                mode = 1; //This is recovery mode

                            }

                        }


                        // The "not activated" stop needs matching customer codes and recovery mode
                        // needs differing ones. For the same product information the two cannot
                        // both apply, so a device in recovery mode never stops here.
                        if (ProductInfoV4 != null)
                        {
                            if (ConnectedDeviceDetails.HardwareClassTypeID == 0 && ProductInfoV4.CalculatedCustomerCode == ConnectedDeviceDetails.CustomerCode)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device is not activated. Please contact your service provider",
                                    "Device not activated", MessageBoxButton.OK, MessageBoxImage.Information);

                                return;
                            }
                        }
                        else if (ProductInfoV3 != null)
                        {
                            if (ConnectedDeviceDetails.HardwareClassTypeID == 0 && ProductInfoV3.CalculatedCustomerCode == ConnectedDeviceDetails.CustomerCode)
                            {
                                MessageBox.Show(Application.Current.MainWindow, "The device is not activated. Please contact your service provider",
                                    "Device not activated", MessageBoxButton.OK, MessageBoxImage.Information);

                                return;
                            }
                        }




                        // A device already marked as classified on the portal is never sent for
                        // classification again from this handler.
                        if (ConnectedDeviceDetails.Classified)
                        {

                            MessageBox.Show(Application.Current.MainWindow, "The device is already classified and can not be re-classified. Device will not be classified! Please contact your service provider with any enquiries.",
                                            "Device already classified", MessageBoxButton.OK, MessageBoxImage.Warning);

                            return;

                        }





                        // Test One must be complete in both modes.
                        if (!ConnectedDeviceDetails.TestOneCompleted)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "The device is not yet tested (Test One). Please contact your provider.",
                                            "Test One", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // Defaults to 1. Only the assignment path with Test Two incomplete
                        // replaces it with the session user's ID; recovery mode always keeps 1.
                        int logUserID = 1;
                        if (mode == 0)
                        {
                            // This early return means SessionUser is non-null wherever it is read
                            // further down in this branch.
                            if (!ConnectedDeviceDetails.TestTwoCompleted && SessionUser == null)
                            {

                                MessageBox.Show(Application.Current.MainWindow, "The device is not yet tested (Test Two). Please log in first and try again. Alternatively contact your provider.",
                                            "Test Two", MessageBoxButton.OK, MessageBoxImage.Warning);

                                return;

                            }

                            // IDs outside 0 to 8 keep the default "Micro"; for example, ID 9 is
                            // shown as "Micro".
                            string hardwareClassName = "Micro";
                            switch (ConnectedDeviceDetails.HardwareClassTypeID)
                            {
                                case 0:
                                    hardwareClassName = "Not Initialised";
                                    break;
                                case 1:
                                    hardwareClassName = "Micro";
                                    break;
                                case 2:
                                    hardwareClassName = "Basic Enquiries";
                                    break;
                                case 3:
                                    hardwareClassName = "Standard";
                                    break;
                                case 4:
                                    hardwareClassName = "Intermediate";
                                    break;
                                case 5:
                                    hardwareClassName = "Advance";
                                    break;
                                case 6:
                                    hardwareClassName = "Ultimate";
                                    break;
                                case 7:
                                    hardwareClassName = "Commercial";
                                    break;
                                case 8:
                                    hardwareClassName = "Racing";
                                    break;
                            }

                            string messageText = "You are about to classify the device with hardware class: " + hardwareClassName
                                + ", Firmware Type Locked: " + ConnectedDeviceDetails.FirmwareTypeLocked +
                                ", Firmware Number Locked: " + ConnectedDeviceDetails.FirmwareNumberLocked +
                                ". Are you sure you want to continue?";
                            // Without Test Two, the user's confirmation stands in for the test and
                            // their ID is logged. This wording leaves out the firmware-type lock.
                            if (!ConnectedDeviceDetails.TestTwoCompleted) // If test two is not done yet, the logged in user confirms
                            {

                                logUserID = SessionUser.UserID;
                                messageText = "The second test on the device is not completed if you continue you confirm that the device is working and has been tested. The device will be classified with hardware class: " +
                                hardwareClassName + 
                                ", Firmware Number Locked: " + ConnectedDeviceDetails.FirmwareNumberLocked +
                                ". Are you sure you want to continue?";

                            }

                            // Classification starts only on Yes; No simply ends the handler.
                            if (MessageBox.Show(Application.Current.MainWindow, messageText,
                                                "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {

                                StartDeviceClassification(logUserID, mode, true, false);

                            }

                        }
                        else
                        {
                            // Recovery mode asks for no confirmation and skips the Test Two check.
                            StartDeviceClassification(logUserID, mode, true, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                TuningFactory.LogError("An error occured during the device classification process. Error: " + ex.ToString());

            }
        }

        /// <summary>
        /// Shows the loading panel, then runs the V4 or V3 classification on a BackgroundWorker.
        /// WorkerCompleted runs when it finishes. Errors while setting up the worker are logged.
        /// </summary>
        public void StartDeviceClassification(int logUserID, int mode, bool isAssign, bool isRecovery)
        {

            try
            {
                // Marshalled through the Dispatcher so the method can also be called from a thread
                // other than the UI thread.
                Dispatcher.Invoke(new Action(delegate ()
                {

                    statusLabel.Content = "";
                    loadingPleaseWaitPanel.Visibility = Visibility.Visible;

                }));

                BackgroundWorker worker = new BackgroundWorker();
                worker.WorkerReportsProgress = true;
                // V4 is chosen first. When both product infos are null, no DoWork handler is
                // attached, yet the worker still runs and WorkerCompleted still fires.
                if (ProductInfoV4 != null)
                {
                    worker.DoWork += delegate (object obj, DoWorkEventArgs e)
                    {

                        DoDeviceClassificationV4(logUserID, mode, isAssign, isRecovery);

                    };

                }
                else if (ProductInfoV3 != null)
                {
                    worker.DoWork += delegate (object obj, DoWorkEventArgs e)
                    {

                        DoDeviceClassificationV3(logUserID, mode, isAssign, isRecovery);

                    };

                }

                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
                worker.RunWorkerAsync();

            }
            catch (Exception ex)
            {

                TuningFactory.LogError("An error occured starting the classification of the device. Error: " + ex.ToString());

            }


        }

    }
}
