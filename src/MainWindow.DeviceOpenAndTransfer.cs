/*
 * Carries the main window's device session forward once a product table has been read. It records
 * the V3 or V4 product info, reads the device's setup and real-time tables, and then loads the
 * device's settings, asks for fresh product details, or hands off to the reconnect routines. The
 * same state runs through every step: connectionFactory is the open link, ProductInfoV3 and
 * ProductInfoV4 hold the current product (each open path clears the other one), and
 * DeviceConnectionLive, PauseDeviceConnectionThread and BreakOutOfConnectionLoop steer the
 * background ConnectionDoWork thread. Upload copies the device's setup table into the window,
 * while download checks product release, program number and lock bytes before FlashWrite sends the
 * setup table on a BackgroundWorker and reloads the device. Opening a map file pauses the
 * connection thread during the file dialog and then breaks its loop, and isMapOpenedOffline then
 * changes how the reconnect, upload and flash paths behave.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TuningLibrary.BL.SharedControls.UploadDownload;
using WpfAnimatedGif;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Methods;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Factories.Tuning;
using System.ComponentModel;
using DeviceManager.WPF.Methods;
using DeviceManager.WPF.ViewModel;
using TuningLibrary.BL.Entities.Command;
using TuningLibrary.BL.Enum.Shared;
using TuningLibrary.BL.SharedControls.Connection;
using System.Threading;
using TuningLibrary.BL.Entities.Branding;
using System.Linq;
using static DeviceManager.WPF.Entities.SetupTable.SetupTable;
using DeviceManager.WPF.Entities.SetupTable;
using System.IO;
using TuningLibrary.BL.Entities.HardwareReleaseType;

using Microsoft.Win32;

namespace DeviceManager.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Handles a V4 product table that has just been read. It stores the product, shows its
        /// details and configuration, and then, unless only device info is wanted, uses the setup
        /// and real-time tables to choose between loading the settings, re-querying product
        /// details, or reconnecting. UI work goes through Dispatcher.Invoke so the method can run
        /// off the UI thread.
        /// </summary>
        public void ContinueDeviceManagerOpenV4(TuningLibrary.BL.Entities.Product.ProductV4 newProductInfo, bool showOnlyDeviceInfo = false) {
            try {
                // With no earlier V4 product, the new one stands in as the old one, so the serial
                // and version comparisons below match and a first connect with a visible panel
                // loads the device details.
                var oldProductInfo = this.ProductInfoV4 ?? newProductInfo;
                // Only one product generation is kept at a time, and UploadConfirm,
                // DownloadConfirm and FlashWrite test ProductInfoV4 first to pick their V4 path.
                this.ProductInfoV3 = null;
                this.ProductInfoV4 = newProductInfo;

                this.DeviceConnectionLive = true;
                // Each successful open resets the poll counter to the configured
                // MaxPollErrorCount.
                this.PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", System.TypeCode.Int32));

                // Fetched once here for the branding's customer code and handed to
                // RetrieveConfiguration inside the dispatcher call.
                var hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);

                this.SetConnectionImage("connected");

                // Invoke blocks until the UI work has finished, so product details are processed
                // before the configuration and connection label are shown.
                this.Dispatcher.Invoke(new Action(() => {
                    this.ProcessProductDetailsV4(newProductInfo);
                }));

                this.Dispatcher.Invoke(new Action(() => {
                    this.RetrieveConfiguration(newProductInfo, hardwareReleaseTypeList);
                }));

                // When showOnlyDeviceInfo is true the method stops after showing details: no
                // tables are read and no reconnect decision is made.
                if (!showOnlyDeviceInfo) {
                    // Read set up table
                    var deviceSetupData = this.connectionFactory.ReadSetupDataTable();

                    // A null setup table makes the method restart the connection through
                    // ReconnectDeviceAfterMapLoad and return at once.
                    if (deviceSetupData == null) {
                        this.Dispatcher.Invoke(new Action(() => {
                            ReconnectDeviceAfterMapLoad();
                        }));

                        return;
                    }

                    if (deviceSetupData != null && deviceSetupData.Length > 0) {
                        // Fourteen real-time bytes are requested, or nineteen when the calculated
                        // hardware release ID is 40.
                        int requiredBytes = 14;
                        if (this.ProductInfoV4.CalculatedHardwareReleaseID == 40) {
                            requiredBytes = 19;
                        }
                        var data = this.connectionFactory.ReadRealTimeTable(requiredBytes);

                        // A null real-time read is only logged, and the connection and panels are
                        // left as they are.
                        if (data == null) {
                        TuningFactory.LogError("Real time could not be read. Required " + requiredBytes + " bytes!");
                    } else if (isMapOpenedOffline) {
                        SetConnectionImage("connected");
                        this.Dispatcher.Invoke(new Action(() => {
                            deviceControllerPanel.Visibility = Visibility.Visible;
                            ReconnectDeviceAfterMapLoad();

                            LoadConnectedDeviceDetails(deviceSetupData);
                        }));
                    } else if (data.Length == requiredBytes && data[9] == 250) {
                            // IsVisible is read on the UI thread through Invoke. A hidden
                            // controller panel leads to NoDeviceConnected.
                            if (this.Dispatcher.Invoke(() => deviceControllerPanel.IsVisible) && this.ProductInfoV4 != null) {
                                // The serial is the four parts joined as decimal text from part 3
                                // down to part 0, for example 1, 20, 3 and 4 give "12034".
                                string oldConnectedSerialNumber = oldProductInfo.DeviceSerialNumber3.ToString() +
                                    oldProductInfo.DeviceSerialNumber2.ToString() +
                                    oldProductInfo.DeviceSerialNumber1.ToString() +
                                    oldProductInfo.DeviceSerialNumber0.ToString();

                                string newConnectedSerialNumber = newProductInfo.DeviceSerialNumber3.ToString() +
                                    newProductInfo.DeviceSerialNumber2.ToString() +
                                    newProductInfo.DeviceSerialNumber1.ToString() +
                                    newProductInfo.DeviceSerialNumber0.ToString();

                                // Same device: a changed software version asks for fresh product
                                // details, an unchanged one loads the setup bytes already read.
                                if (newConnectedSerialNumber == oldConnectedSerialNumber) {
                                    if (newProductInfo.SoftwareVersion != oldProductInfo.SoftwareVersion) {
                                        this.Dispatcher.Invoke(new Action(() => {
                                            PingServerForProductDetails();
                                        }));
                                    } else {
                                        this.Dispatcher.Invoke(new Action(() => {
                                            LoadConnectedDeviceDetails(deviceSetupData);
                                        }));
                                    }
                                } else {
                                    // A different serial means another device was plugged in, so
                                    // product details are fetched again instead of reusing the
                                    // loaded ones.
                                    this.Dispatcher.Invoke(new Action(() => {
                                        PingServerForProductDetails();
                                    }));
                                }
                            } else {
                                this.Dispatcher.Invoke(new Action(() => {
                                    NoDeviceConnected();
                                }));
                            }
                        } else {
                            // Reached when the real-time table has the wrong length or byte 9 is
                            // not 250. ProductInfoV4 was set above, so LostConnection runs unless
                            // a null product was passed in.
                            if (this.ProductInfoV4 != null) {
                                this.Dispatcher.Invoke(new Action(() => {
                                    LostConnection();
                                }));
                            } else {
                                this.Dispatcher.Invoke(new Action(() => {
                                    ReconnectDevice();
                                }));
                            }
                        }
                    } else {
                        // No data in set up table
                        if (connectionFactory != null) {
                            // An empty setup table ends the session: the link is closed and
                            // cleared and the icon shows disconnected.
                            this.connectionFactory.Disconnect();                            
                        }
                        connectionFactory = null;
                        this.SetConnectionImage("disconnected");
                    }
                }
            } catch (Exception ex) {
                // Any exception is only logged, so the state set at the top (live flag, product
                // info, connected icon) stays as it was.
                TuningFactory.LogError("An error occured processing the device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Does the same as ContinueDeviceManagerOpenV4 for a V3 product: serials have three parts,
        /// ProgramNumber takes the place of SoftwareVersion, and RetrieveConfigurationV3 reads the
        /// configuration.
        /// </summary>
        public void ContinueDeviceManagerOpenV3(TuningLibrary.BL.Entities.Product.ProductV3 newProductInfo, bool showOnlyDeviceInfo = false) {
            try {
                // As in the V4 path, a first connect compares the new product with itself, so the
                // comparisons below match.
                var oldProductInfo = this.ProductInfoV3 ?? newProductInfo;
                this.ProductInfoV4 = null;
                this.ProductInfoV3 = newProductInfo;

                this.DeviceConnectionLive = true;
                this.PollCounter = Convert.ToInt32(ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", System.TypeCode.Int32));

                var hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);

                this.SetConnectionImage("connected");

                this.Dispatcher.Invoke(new Action(() => {
                    this.ProcessProductDetailsV3(newProductInfo);
                }));

                this.Dispatcher.Invoke(new Action(() => {
                    this.RetrieveConfigurationV3(newProductInfo, hardwareReleaseTypeList);
                }));

                if (!showOnlyDeviceInfo) {
                    // Read set up table
                    var deviceSetupData = connectionFactory.ReadSetupDataTable();

                    // Here a null setup table calls ReconnectDevice and does not return. The
                    // length check below then fails, so the no-data branch also runs,
                    // disconnecting and clearing connectionFactory.
                    if (deviceSetupData == null) {
                        this.Dispatcher.Invoke(new Action(() => {
                            ReconnectDevice();
                        }));
                    }

                    if (deviceSetupData != null && deviceSetupData.Length > 0) {
                        int requiredBytes = 14;
                        // Same byte count rule as the V4 path: 14, or 19 for hardware release 40.
                        if (this.ProductInfoV3.CalculatedHardwareReleaseID == 40) {
                            requiredBytes = 19;
                        }
                        var data = connectionFactory.ReadRealTimeTable(requiredBytes);

                        if (data == null) {
                            TuningFactory.LogError("Real time could not be read. Required " + requiredBytes + " bytes!");
                        } else if (isMapOpenedOffline) {
                            SetConnectionImage("connected");
                            this.Dispatcher.Invoke(new Action(() => {
                                ReconnectDeviceAfterMapLoad();

                                LoadConnectedDeviceDetails(deviceSetupData);
                            }));
                        } else if (data.Length == requiredBytes && data[9] == 250) {
                            // Reads the panel's visibility on the UI thread. The product was set
                            // at the top, so the null test fails only for a null argument.
                            if (this.Dispatcher.Invoke(() => deviceControllerPanel.IsVisible) && this.ProductInfoV3 != null) {
                                // Three parts joined as decimal text from 1 to 3, for example 12,
                                // 3 and 45 give "12345".
                                string oldConnectedSerialNumber = oldProductInfo.SerialNumber1.ToString() +
                                    oldProductInfo.SerialNumber2.ToString() +
                                    oldProductInfo.SerialNumber3.ToString();

                                string newConnectedSerialNumber = newProductInfo.SerialNumber1.ToString() +
                                    newProductInfo.SerialNumber2.ToString() +
                                    newProductInfo.SerialNumber3.ToString();

                                if (newConnectedSerialNumber == oldConnectedSerialNumber) {
                                    // A changed program number on the same device asks for fresh
                                    // product details.
                                    if (newProductInfo.ProgramNumber != oldProductInfo.ProgramNumber) {
                                        this.Dispatcher.Invoke(new Action(() => {
                                            PingServerForProductDetails();
                                        }));
                                    } else {
                                        this.Dispatcher.Invoke(new Action(() => {
                                            LoadConnectedDeviceDetails(deviceSetupData);
                                        }));
                                    }
                                } else {
                                    this.Dispatcher.Invoke(new Action(() => {
                                        PingServerForProductDetails();
                                    }));
                                }
                            } else {
                                this.Dispatcher.Invoke(new Action(() => {
                                    NoDeviceConnected();
                                }));
                            }
                        } else {
                            // Wrong length or byte 9 not 250: the device stopped answering in the
                            // expected form.
                            if (this.ProductInfoV3 != null) {
                                this.Dispatcher.Invoke(new Action(() => {
                                    LostConnection();
                                }));
                            } else {
                                this.Dispatcher.Invoke(new Action(() => {
                                    ReconnectDevice();
                                }));
                            }
                        }
                    } else {
                        // No data in set up table
                        if (connectionFactory != null) {
                            connectionFactory.Disconnect();
                        }
                        connectionFactory = null;
                        this.SetConnectionImage("disconnected");
                    }
                }
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured processing the device details. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Feeds the V4 firmware program number and hardware release into the shared display
        /// routine.
        /// </summary>
        public void RetrieveConfiguration(TuningLibrary.BL.Entities.Product.ProductV4 productInfo, List<HardwareReleaseType> hardwareReleaseTypes) {
            ShowDeviceConfiguration(productInfo.FirmwareProgramNo, productInfo.CalculatedHardwareReleaseID, hardwareReleaseTypes);
        }

        /// <summary>
        /// Feeds the V3 program number, in place of the V4 firmware program number, into the same
        /// display routine.
        /// </summary>
        public void RetrieveConfigurationV3(TuningLibrary.BL.Entities.Product.ProductV3 productInfo, List<HardwareReleaseType> hardwareReleaseTypes) {
            ShowDeviceConfiguration(productInfo.ProgramNumber, productInfo.CalculatedHardwareReleaseID, hardwareReleaseTypes);
        }

        /// <summary>
        /// Shows the tester tab only for firmware programs 248 and 251, as PingServerForProductDetails
        /// decides, and names the hardware release (its ID when the list has none) and the link in
        /// the connection status.
        /// </summary>
        private void ShowDeviceConfiguration(int programNumber, int hardwareReleaseID, List<HardwareReleaseType> hardwareReleaseTypes) {
            try {
                testerTabPage.Visibility = (programNumber == 248 || programNumber == 251) ? Visibility.Visible : Visibility.Collapsed;

                // Find returns null when no release has this ID, and the label then shows the bare
                // number, for example "Device connected: 40 on COM3" over a serial port.
                HardwareReleaseType hardwareRelease = hardwareReleaseTypes.Find(h => h.ID == hardwareReleaseID);
                connectionStatusLabel.Content = "Device connected: " + (hardwareRelease != null ? hardwareRelease.Description : hardwareReleaseID.ToString())
                    + " on " + (connectionFactory.IsSerial ? connectionFactory.SerialPort.PortName : "192.168.4.1");
            } catch (Exception ex) {
                // A failure here is only logged, leaving the tab and label as they were.
                TuningFactory.LogError("An error occured showing the device configuration. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Only updates the status and icon. connectionFactory and DeviceConnectionLive are left
        /// untouched, unlike LostConnection.
        /// </summary>
        public void NoDeviceConnected() {
            statusLabel.Content = "No device connected";
            SetConnectionImage("disconnected");
        }

        /// <summary>
        /// Runs on the UI thread because it resets controls. The connection is no longer live and
        /// is cleared, so the connection thread's next pass goes back to scanning.
        /// </summary>
        public void LostConnection() {
            DeviceConnectionLive = false;
            ResetRealtimeValues();
            ClearControlsToDefaults();
            SetConnectionImage("disconnected");
            connectionStatusLabel.Content = "Connection lost!";

            // The link is closed before the reference is dropped, and the null test keeps a second
            // call from throwing.
            if (connectionFactory != null) {
                connectionFactory.Disconnect();
            }
            connectionFactory = null;
        }

        /// <summary>
        /// Passed to the UploadDownload dialog as its close callback. It asks the connection loop
        /// to break and clears the pause in the same step, waits 200 ms on the calling thread, and
        /// then drops the dialog and connection form references.
        /// </summary>
        public void CloseApplicationConnectionDialog() {
            try {
                this.BreakOutOfConnectionLoop = true;
                this.PauseDeviceConnectionThread = false;
                Thread.Sleep(200);
                this.ConfirmUpDownDialog = null;
                this.ConnectionForm = null;
                SetConnectionImage("disconnected");
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured closing the tuning window after the connection was lost. Error: " + ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured closing the tuning window after the connection was lost.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the upload/download choice dialog only while the controller panel is visible. Its
        /// buttons call back into UploadConfirm, DownloadConfirm, CloseApplicationConnectionDialog
        /// and ReconnectDeviceAfterMapLoad.
        /// </summary>
        public void ShowUploadDownloadConfirm(bool read250, bool mapChanged, bool allowClone) {
            try {
                if (this.deviceControllerPanel.IsVisible) {
                    this.Dispatcher.Invoke(new Action(() => {
                        // Any earlier dialog is closed first, so at most one confirm dialog is
                        // referenced at a time.
                        if (this.ConfirmUpDownDialog != null) {
                            this.ConfirmUpDownDialog.Close();
                            this.ConfirmUpDownDialog = null;
                        }

                        this.ConfirmUpDownDialog = new TuningLibrary.BL.SharedControls.UploadDownload.UploadDownload(
                            UploadConfirm, DownloadConfirm, CloseApplicationConnectionDialog, null, null, ReconnectDeviceAfterMapLoad, read250, ApplicationDataViewModel.Language, mapChanged, allowClone);
                        this.ConfirmUpDownDialog.Owner = this;
                        // ShowDialog is modal, so this dispatcher call does not return until the
                        // dialog closes and any callback it fired has run.
                        this.ConfirmUpDownDialog.ShowDialog();
                    }));
                }
            } catch (Exception ex) {
                TuningFactory.LogError("Error occured showing the upload download dialog.Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Copies the device's current setup table into the window. The connection thread is paused
        /// for the whole read, and the two lines after the try resume it even when a read throws.
        /// </summary>
        public void UploadConfirm(bool read250, bool mapChanged) {
            try {
                this.PauseDeviceConnectionThread = true;
                // Pending commands are discarded, since the window is about to hold the device's
                // own values.
                this.commands = new List<Command>();

                this.Dispatcher.Invoke(new Action(() => {
                    // The icon shows connected when the read was requested for the 250 case or
                    // after a map change, and pending in all other cases.
                    if (read250) {
                        this.SetConnectionImage("connected");
                    } else if (mapChanged) {
                        this.SetConnectionImage("connected");
                    } else {
                        this.SetConnectionImage("pending");
                    }

                    statusLabel.Content = "Uploading to pc...";
                }));

                // Details are reprocessed for whichever product generation is held. V4 is tried
                // first.
                if (this.ProductInfoV4 != null) {
                    this.ProcessProductDetailsV4(this.ProductInfoV4, "");
                } else if (this.ProductInfoV3 != null) {
                    this.ProcessProductDetailsV3(this.ProductInfoV3, "");
                }

                // Reads directly through connectionFactory, so a null factory throws and ends up
                // in the catch below.
                byte[] deviceSetupData = connectionFactory.ReadSetupDataTable();

                if (deviceSetupData != null && deviceSetupData.Length > 0) {
                    var hardwareReleaseTypeList = TuningFactory.ListHardwareReleaseTypes(this.ApplicationBranding.CustomerCode);

                    // Once the device's data is loaded, the window no longer holds an offline map.
                    if (isMapOpenedOffline) {
                        this.isMapOpenedOffline = false;
                    }

                    if (deviceControllerPanel.IsVisible) {
                        this.Dispatcher.Invoke(new Action(() => {
                            LoadConnectedDeviceDetails(deviceSetupData);
                        }));
                    }

                    this.ConfirmUpDownDialog = null;
                    this.Dispatcher.Invoke(new Action(() => {
                        statusLabel.Content = "Upload to pc complete!";
                    }));
                } else {
                    MessageBox.Show(Application.Current.MainWindow, "An error occured loading the new data to the PC. Please reconnect the device and try again.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured uploading the map to the pc. Error: " + ex.ToString());
            }

            this.DeviceConnectionLive = true;
            this.PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Prepares a write of the window's setup table to the device. It reads the device's
        /// product info and refuses when the product release differs. It asks the user when the
        /// program number differs or the device is locked, and then starts FlashWrite on a
        /// BackgroundWorker. Each early return clears the pause itself; on success the pause is
        /// cleared when FlashWrite ends.
        /// </summary>
        public void DownloadConfirm() {
            try {
                this.PauseDeviceConnectionThread = true;
                CommandType cmdType = CommandType.FlashWrite;

                this.Dispatcher.Invoke(new Action(() => {
                    statusLabel.Content = "Saving...";
                }));

                if (ProductInfoV4 != null) {
                    // The V4 path reads product info with the flag false and the V3 path with
                    // true, and each decodes with its own generation's parser.
                    var deviceProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(SharedDeviceMethods.ReadProductInfoData(connectionFactory, false));
                    var fileProductInfo = this.ProductInfoV4;

                    // A product release mismatch always aborts, and no confirmation is offered.
                    if (deviceProductInfo.ProductReleaseID != fileProductInfo.ProductReleaseID) {
                        MessageBox.Show(Application.Current.MainWindow, "The product release does not match. Data will not be downloaded to device!",
                        "Product Release", MessageBoxButton.OK, MessageBoxImage.Hand);
                        PauseDeviceConnectionThread = false;
                        return;
                    } else {
                        if (deviceProductInfo.FirmwareProgramNo != fileProductInfo.FirmwareProgramNo) {
                            // A differing program number lets the user continue, while No aborts
                            // and resumes the connection thread.
                            if (MessageBox.Show(Application.Current.MainWindow, "The program number differs. Please ensure all settings is correct when you save after the upload is complete. Are you sure you want to continue?",
                            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) {
                                PauseDeviceConnectionThread = false;
                                return;
                            }
                        }
                    }

                    this.ProcessProductDetailsV4(this.ProductInfoV4, "");
                } else if (ProductInfoV3 != null) {
                    var deviceProductInfo = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(SharedDeviceMethods.ReadProductInfoData(connectionFactory, true));
                    var fileProductInfo = this.ProductInfoV3;

                    if (deviceProductInfo.ProductReleaseID != fileProductInfo.ProductReleaseID) {
                        MessageBox.Show(Application.Current.MainWindow, "The product release does not match. Data will not be downloaded to device!",
                        "Product Release", MessageBoxButton.OK, MessageBoxImage.Hand);
                        PauseDeviceConnectionThread = false;
                        return;
                    } else {
                        if (deviceProductInfo.ProgramNumber != fileProductInfo.ProgramNumber) {
                            if (MessageBox.Show(Application.Current.MainWindow, "The program number differs. Please ensure all settings is correct when you save after the upload is complete. Are you sure you want to continue?",
                            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) {
                                PauseDeviceConnectionThread = false;
                                return;
                            }
                        }
                    }

                    this.ProcessProductDetailsV3(ProductInfoV3, "");
                }

                var setupData = connectionFactory.ReadSetupDataTable();
                // The three lock bytes at PasswordOffset are joined as decimal text, so only 0, 0,
                // 0 gives "000". For example 0, 1, 0 gives "010" and counts as locked.
                var password1 = setupData[DeviceMethods.PasswordOffset].ToString();
                var password2 = setupData[DeviceMethods.PasswordOffset + 1].ToString();
                var password3 = setupData[DeviceMethods.PasswordOffset + 2].ToString();

                string lockValues = password1 + password2 + password3;

                if (lockValues != "000") {
                    if (MessageBox.Show(Application.Current.MainWindow, "The device is still locked. If you continue all maps will be overwritten with the uploading map. Are you sure you want to continue?",
                        "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) {
                        PauseDeviceConnectionThread = false;
                        return;
                    }

                    // A locked device that the user agrees to overwrite is written with CloneWrite
                    // in place of FlashWrite.
                    cmdType = CommandType.CloneWrite;
                }

                this.loadingPleaseWaitPanel.Visibility = Visibility.Visible;

                // The write runs on a worker thread so the UI thread stays free. FlashWrite
                // marshals its own UI updates, and WorkerCompleted handles the end of the work.
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.DoWork += (obj, e) => FlashWrite(cmdType);
                worker.RunWorkerCompleted += WorkerCompleted;
                worker.RunWorkerAsync();
                
                SetConnectionImage("connected");

                // The dialog reference is dropped once the write has started, and the dialog
                // itself is not closed here.
                this.ConfirmUpDownDialog = null;
            } catch (Exception ex) {
                PauseDeviceConnectionThread = false;
                TuningFactory.LogError("Error occured uploading the map to the device. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Sends one write command and, when the device echoes it, waits for the device to answer
        /// again and reloads its product and setup data. It is used by DownloadConfirm on a worker
        /// thread. It writes commandData when given, otherwise the window's setup table. The last
        /// two lines always mark the connection live and resume the connection thread, even after
        /// an exception.
        /// </summary>
        public void FlashWrite(TuningLibrary.BL.Enum.Shared.CommandType cmdType, byte[] commandData = null) {
            try {
                this.Dispatcher.Invoke(new Action(() => {
                    loadingPleaseWaitPanelText.Text = "Saving...";
                }));

                this.PauseDeviceConnectionThread = true;
                // The connection thread is paused again and given 200 ms before the port is used
                // for the write.
                Thread.Sleep(200);
                // The setup table is written unless other command data is given.
                byte[] setupDataBytes = commandData ?? DeviceMethods.CreateSetupTableByteArray(SetupTableData, false);

                var command = new Command(cmdType, setupDataBytes);
                byte[] writeResult = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                // Success means a non-empty reply whose first byte equals the first byte of the
                // command's data. Any other reply, or null, takes the warning branch.
                if (writeResult != null && writeResult.Length > 0 && writeResult[0] == command.CommandData[0]) {
                    this.Dispatcher.Invoke(new Action(() => {
                        loadingPleaseWaitPanelText.Text = "Loading, Please wait...";
                        statusLabel.Content = "Save was successful.";
                        // Commands are cleared only after a confirmed write, so a failed save
                        // keeps them for another try.
                        this.commands.Clear();
        
                        // Inside this UI-thread callback, the product table is polled every 250 ms
                        // for up to one minute until it returns data, and a timeout simply moves
                        // on to reading the setup table.
                        DateTime afterRestartConnectionDate = DateTime.Now.AddMinutes(1);

                        while (DateTime.Now < afterRestartConnectionDate) {
                            var productDetails = this.connectionFactory.ReadProductTable();

                            if (productDetails != null && productDetails.Length > 0) {
                                break;
                            }

                            Thread.Sleep(250);
                        }

                        byte[] deviceNewSetupData = connectionFactory.ReadSetupDataTable();

                        if (deviceNewSetupData != null && deviceNewSetupData.Length > 0) {
                            // This nested Invoke is already on the UI thread, so it runs at once.
                            // Product info is re-read from the device so the window shows the
                            // values after the write.
                            this.Dispatcher.Invoke(new Action(() => {
                                if (ProductInfoV4 != null) {
                                    ProductInfoV4 = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(SharedDeviceMethods.ReadProductInfoData(connectionFactory, false));
                                    ProcessProductDetailsV4(ProductInfoV4, "");
                                } else if (ProductInfoV3 != null) {
                                    ProductInfoV3 = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(SharedDeviceMethods.ReadProductInfoData(connectionFactory, true));
                                    ProcessProductDetailsV3(ProductInfoV3, "");
                                }

                                LoadConnectedDeviceDetails(deviceNewSetupData);
                                SetScreenAccess();
                            }));

                            // A success box is shown for serialisation and classification. For a
                            // plain flash write it appears only when an offline map was written.
                            if (cmdType == CommandType.DeviceSerialisation) {
                                MessageBox.Show(Application.Current.MainWindow, "The device was serialised successfully.",
                                "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            } else if (cmdType == CommandType.DeviceClassification) {
                                MessageBox.Show(Application.Current.MainWindow, "The device was classified successfully.",
                                "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            } else if (cmdType == CommandType.FlashWrite) {
                                if (this.isMapOpenedOffline) {
                                    MessageBox.Show(Application.Current.MainWindow, "The map was saved successfully to the device.",
                                "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                            }

                            SetConnectionImage("connected");
                        } else {
                            MessageBox.Show(Application.Current.MainWindow, "An error occured reading the device new data after the download. Please reconnect the device and try again.",
                                "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }

                        SetConnectionImage("connected");

                        // After any confirmed write, the window's data comes from the device, so
                        // the offline map state and its path are cleared.
                        this.isMapOpenedOffline = false;
                        this.mapPathDetail = "";
                    }));
                } else {
                    // The write was not echoed: the user is warned, and the icon is left pending.
                    this.Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(Application.Current.MainWindow, "The save operation was not successful. Please try again or if this message continues to show, increase the flash write interval time in your settings!",
                        "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

                        statusLabel.Content = "Save was not successful. Please try again.";
                        SetConnectionImage("pending");
                    }));
                }
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured during a major flash process. Error: " + ex.ToString());
            }

            this.DeviceConnectionLive = true;
            this.PauseDeviceConnectionThread = false;
        }

        /// <summary>
        /// Restarts the connection in one of four ways depending on state. When the break flag is
        /// set and then cleared to start a new ConnectionDoWork thread, the clear comes just before
        /// Start, so the break request meant for the old loop is not left set for the new one. A
        /// new thread is started only when none is alive.
        /// </summary>
        public void ReconnectDeviceAfterMapLoad() {
            try {
                // With an offline map open, the link is always closed and cleared and a fresh
                // connection thread is started if needed.
                if (isMapOpenedOffline) {
                    BreakOutOfConnectionLoop = true;
                    if (connectionFactory != null) {
                        connectionFactory.Disconnect();
                        this.DeviceConnectionLive = false;
                    }

                    connectionFactory = null;

                    if (ConnectionThread == null || !ConnectionThread.IsAlive) {
                        BreakOutOfConnectionLoop = false;
                        ConnectionThread = new Thread(this.ConnectionDoWork);
                        ConnectionThread.IsBackground = true;
                        ConnectionThread.Start();
                    }
                } else if (connectionFactory != null && this.DeviceConnectionLive) {
                    BreakOutOfConnectionLoop = true;
                    this.isMapOpenedOffline = false;
                    this.mapPathDetail = "";
                    SetConnectionImage("disconnected");

                    if (deviceControllerPanel.IsVisible) {
                        if (connectionFactory != null) {
                            connectionFactory.Disconnect();
                        }

                        connectionFactory = null;

                        if (ConnectionThread == null || !ConnectionThread.IsAlive) {
                            BreakOutOfConnectionLoop = false;
                            ConnectionThread = new Thread(this.ConnectionDoWork);
                            ConnectionThread.IsBackground = true;
                            ConnectionThread.Start();
                        }
                    }
                } else if (connectionFactory == null && ConnectionThread != null && ConnectionThread.IsAlive) {
                    if (PauseDeviceConnectionThread) {
                        PauseDeviceConnectionThread = false;
                    }

                    BreakOutOfConnectionLoop = true;
                    this.DeviceConnectionLive = false;
                    SetConnectionImage("disconnected");
                } else {
                    // In every other case, any link is closed and cleared and a connection thread
                    // is started if none is alive.
                    BreakOutOfConnectionLoop = true;
                    if (connectionFactory != null) {
                        connectionFactory.Disconnect();
                        this.DeviceConnectionLive = false;
                    }

                    connectionFactory = null;

                    if (ConnectionThread == null || !ConnectionThread.IsAlive) {
                        BreakOutOfConnectionLoop = false;
                        ConnectionThread = new Thread(this.ConnectionDoWork);
                        ConnectionThread.IsBackground = true;
                        ConnectionThread.Start();
                    }
                }
            } catch (Exception ex) {
                TuningFactory.LogError("Reconnect error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Like ReconnectDeviceAfterMapLoad without the offline map cases. With a live link it
        /// unpauses the thread, signals a break, waits 100 ms and marks the link not live, but does
        /// not close or clear connectionFactory.
        /// </summary>
        public void ReconnectDevice() {
            try {
                if (connectionFactory != null && this.DeviceConnectionLive) {
                    if (PauseDeviceConnectionThread) {
                        PauseDeviceConnectionThread = false;
                    }

                    BreakOutOfConnectionLoop = true;
                    Thread.Sleep(100);

                    this.DeviceConnectionLive = false;
                    SetConnectionImage("disconnected");
                } else if (connectionFactory == null && ConnectionThread != null && ConnectionThread.IsAlive) {
                    if (PauseDeviceConnectionThread) {
                        PauseDeviceConnectionThread = false;
                    }

                    BreakOutOfConnectionLoop = true;
                    this.DeviceConnectionLive = false;
                    SetConnectionImage("disconnected");
                } else {
                    // Not live, and either a link exists or no thread is running: the link is
                    // closed and cleared and a new connection thread is started if none is alive.
                    if (connectionFactory != null) {
                        BreakOutOfConnectionLoop = true;
                        connectionFactory.Disconnect();
                        this.DeviceConnectionLive = false;
                    }

                    connectionFactory = null;

                    if (this.ConnectionThread == null || (!this.ConnectionThread.IsAlive)) {
                        BreakOutOfConnectionLoop = false;
                        ConnectionThread = new Thread(this.ConnectionDoWork);
                        ConnectionThread.IsBackground = true;
                        ConnectionThread.Start();
                    }
                }
            } catch (Exception ex) {
                TuningFactory.LogError("Connection error: " + ex.ToString());
            }
        }

        /// <summary>
        /// The button is disabled while the dialog and file load run, and re-enabled after the try,
        /// so an exception cannot leave it disabled.
        /// </summary>
        private void fileOpenButton_Click(object sender, RoutedEventArgs e) {
            try {
                fileOpenButton.IsEnabled = false;
                OpenUnitFile();
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured during the file open button click event. Error: " + ex.ToString());
            }
            fileOpenButton.IsEnabled = true;
        }

        /// <summary>
        /// Menu variant of the open action. Unlike the button, it does not disable anything while
        /// opening.
        /// </summary>
        private void menuFileOpen_Click(object sender, RoutedEventArgs e) {
            try {
                OpenUnitFile();
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured during the menu file open click event. Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Pauses the connection thread while the user picks a file. Cancelling or an invalid file
        /// clears the pause. A valid file clears it in OpenFile. LoadCompleted stays false until the
        /// end.
        /// </summary>
        public void OpenUnitFile() {
            this.LoadCompleted = false;
            PauseDeviceConnectionThread = true;

            try {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Select a file";
                // With DeviceManagerFileExtensions set to "*.abc;*.def", the filter becomes "Files
                // (*.abc;*.def)|*.abc;*.def".
                openFileDialog.Filter = "Files (" + ApplicationBranding.DeviceManagerFileExtensions + ")|" + ApplicationBranding.DeviceManagerFileExtensions;
                openFileDialog.RestoreDirectory = true;

                // The last folder is used only when the saved path is non-blank and the directory
                // still exists.
                string latestPath = ConfigurationMethods.RetrieveSettings("MapPath", System.TypeCode.String);

                if (latestPath != null && latestPath.Trim() != "" && Directory.Exists(latestPath)) {
                    openFileDialog.InitialDirectory = latestPath;
                }

                if (openFileDialog.ShowDialog() == true) {
                    var fileExtension = Path.GetExtension(openFileDialog.FileName).ToLower();
                    // The check strips "*" and splits on ";", so "*.abc;*.def" yields ".abc" and
                    // ".def". The chosen file's extension is lowercased before it is compared with
                    // these.
                    if (ApplicationBranding.DeviceManagerFileExtensions.ToLower().Replace("*", "").Split(';').Contains(fileExtension)) {
                        // The folder is saved only for accepted files, so the next dialog opens
                        // where the last valid map came from.
                        ConfigurationMethods.SaveSettings("MapPath", Path.GetDirectoryName(openFileDialog.FileName));
                        OpenFile(openFileDialog.FileName);
                    } else {
                        MessageBox.Show(Application.Current.MainWindow, "Invalid file selected file. Please try again.",
                            "Invalid File", MessageBoxButton.OK, MessageBoxImage.Hand);
                        PauseDeviceConnectionThread = false;
                    }
                } else {
                    PauseDeviceConnectionThread = false;
                }
            } catch (Exception ex) {
                // On an exception the error is logged and shown, and the pause set above is not
                // cleared here.
                TuningFactory.LogError("An error occured opening the selected file. Error: " + ex.ToString());
                MessageBox.Show(Application.Current.MainWindow, "An error occured opening the selected file.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            this.LoadCompleted = true;
        }

        /// <summary>
        /// Records the map path, unpauses the connection thread and tells its loop to break. It
        /// waits 250 ms and clears the status line before OpenMapOfflineOperation loads the file.
        /// Failures are only logged.
        /// </summary>
        public void OpenFile(string path) {
            try {
                this.mapPathDetail = path;
                PauseDeviceConnectionThread = false;
                BreakOutOfConnectionLoop = true;
                Thread.Sleep(250);
                this.statusLabel.Content = "";

                OpenMapOfflineOperation(path);
            } catch (Exception ex) {
                TuningFactory.LogError("An error occured opening file: " + path + ". Error: " + ex.ToString());
            }
        }
    }
}
