/*
 * Runs a background loop that finds a device on the serial ports or at a fixed Wi-Fi address and
 * identifies its generation from the length of its product-info reply. It then decides how to open
 * the device from its customer code, portal details and a blacklist. Once a map load has
 * completed, the loop polls the real-time table and works through a queue of write commands. It
 * shares state with the rest of MainWindow through fields such as connectionFactory,
 * PauseDeviceConnectionThread, BreakOutOfConnectionLoop, ClosingApplication, LoadCompleted,
 * PollCounter and commands, and reaches controls only through Dispatcher calls because it runs off
 * the UI thread. An exception inside a pass disconnects the current connection and waits 200 ms
 * before the next pass, and the loop ends after a stop flag is seen and the connection is torn
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Threading;
using Microsoft.Win32;
using DeviceManager.WPF.Controls;
using System.Windows.Threading;
using System.Timers;
using System.IO.Ports;
using System.Media;
using DeviceManager.WPF.Entities.ProductSettings;
using System.Collections.Concurrent;
using System.Windows.Media.Effects;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Controls.Primitives;
using TuningLibrary.BL.Entities.Command;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Blocks in an endless loop, so it has to run on its own thread. Each pass does one of
        /// four things: sleep while paused, tear down and return when asked to stop, scan candidate
        /// ports when no connection exists, or poll the device when LoadCompleted is set. When a
        /// connection exists and LoadCompleted is false, the pass does nothing and the loop repeats
        /// at once.
        /// </summary>
        public void ConnectionDoWork()
        {
            // Catches anything that escapes the per-pass handler, for example an exception thrown
            // from Disconnect inside the inner catch, so the method returns quietly and the
            // exception does not propagate out of the thread.
            try
            {
                Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
               
                    // Ends only through the break in the stop branch, an exception reaching the
                    // outer catch, or Environment.Exit in a version hand-off.
                    while (true)
                    {
                        // Any exception thrown during a pass is handled by the catch below, which
                        // disconnects and sleeps 200 ms before the loop continues.
                        try
                        {
                            // While paused, the pass only sleeps 200 ms. The stop flags are not
                            // checked until the pause is lifted.
                            if (!PauseDeviceConnectionThread)
                            {
                            //If form is closing
                            if (BreakOutOfConnectionLoop || ClosingApplication)
                            {
                                // A scan that was interrupted may never have assigned the field,
                                // so the null check keeps teardown from dereferencing null.
                                if (connectionFactory != null)
                                {
                                    // Disconnect runs before the field is cleared, so the open
                                    // port or socket is released before the reference is dropped.
                                    connectionFactory.Disconnect();
                                    // Clearing the field makes a later run of this method start
                                    // with a fresh scan instead of polling.
                                    connectionFactory = null;

                                    // Stamps the moment of disconnection. The lock-release check
                                    // in the scan compares against this value plus 5 seconds.
                                    this.lastActiveConnectionTime = DateTime.Now;
                                }

                                // Clears the connection status and device details so the rest of
                                // the window no longer treats a device as present.
                                DeviceConnectionLive = false;
                                ConnectedDeviceDetails = null;
                                // Resets the request so that a later run of this method scans
                                // instead of stopping on its first pass.
                                BreakOutOfConnectionLoop = false;
                                // Real-time readouts are reset and the connection icon shows
                                // disconnected before the thread exits.
                                ResetRealtimeValues();
                                SetConnectionImage("disconnected");
                                // BeginInvoke at ApplicationIdle queues the label change without
                                // blocking this thread. It runs after higher-priority work already
                                // pending on the UI thread.
                                statusLabel.Dispatcher.BeginInvoke(new Action(() => statusLabel.Content = "No device connected"), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                                // Leaves the while loop, so the method returns and this thread
                                // ends.
                                break;
                            }

                            //Connect to tuner
                            if (connectionFactory == null)
                            {
                                //Info
                                TuningLibrary.BL.Entities.Product.ProductV4 productInfoV4 = null;
                                // Declared before the port loop and filled only by the probe of a
                                // port. A 28-byte reply sets the V4 record and clears V3; a
                                // 17-byte reply does the reverse.
                                TuningLibrary.BL.Entities.Product.ProductV3 productInfoV3 = null;


                                //Get list of ports
                                List<string> portNames = SerialPort.GetPortNames().ToList();
                                // The access-point address becomes one more candidate. A candidate
                                // without "COM" in its name is opened later as a TCP connection to
                                // this fixed address.
                                portNames.Add("192.168.4.1");

                                // Ordered list of candidates for this pass, built from the saved
                                // port, the lock setting and the system list.
                                List<string> ports = new List<string>();

                                //Is saved port one of the ports?
                                string savedPort = TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("DefaultComPortName", TypeCode.String);
                                // Read into a local so the lock can be released or set during this
                                // pass. The ordering check below reads the stored setting again
                                // instead of using this local.
                                bool LockCOMPort = Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean));
                                // A null or empty saved port means there is no preference, so
                                // every candidate is tried.
                                if (savedPort != null && savedPort != "")
                                {
                                    // A stale lock is released only when all three conditions
                                    // hold: the lock is set, resetComs is true, and more than 5
                                    // seconds have passed since the last activity. For example, if
                                    // the last activity was 6 s ago, 6 > 5 and the lock is
                                    // cleared. resetComs is set to false on the 28-byte
                                    // force-classification path.
                                    if (LockCOMPort && DateTime.Now > this.lastActiveConnectionTime.AddSeconds(5) && resetComs)
                                    {
                                        LockCOMPort = false;
                                        // The release is saved to the settings store because the
                                        // ordering check just below reads the stored value, not
                                        // the local one.
                                        TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("LockCOMPort", "false");
                                    }

                                    // The saved port goes first, but only if the system still
                                    // lists it.
                                    if (portNames.Contains(savedPort))
                                        ports.Add(savedPort);

                                    // While the lock is set, only the saved port is tried. If that
                                    // port is absent from the system list, the pass tries nothing
                                    // and waits 200 ms. Unlocked, with COM1, COM3 and COM5 present
                                    // and COM3 saved, the order is COM3, COM1, COM5, 192.168.4.1.
                                    if (!(Convert.ToBoolean(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("LockCOMPort", TypeCode.Boolean))))
                                    {
                                        // Appends the other candidates in system order, including
                                        // the Wi-Fi address. Skipping the saved port keeps it from
                                        // being tried twice in one pass.
                                        foreach (string port in portNames)
                                        {
                                            // A case-sensitive comparison. The saved name is
                                            // stored in upper case, so it matches names the system
                                            // reports in upper case.
                                            if (port != savedPort)
                                                ports.Add(port);
                                        }
                                    }
                                }
                                else
                                {
                                    // With no saved port, every port is tried in the order
                                    // GetPortNames returns them, then the Wi-Fi address.
                                    ports = portNames;
                                }

                                //Await for device
                                foreach (string comportName in ports)
                                {
                                    //If form is closing
                                    if (BreakOutOfConnectionLoop)
                                        break;

                                    //Show selected port
                                    statusLabel.Dispatcher.BeginInvoke(new Action(() => statusLabel.Content = "Searching for device " + comportName), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                                    //Try and connect
                                    TuningLibrary.BL.Factories.ConnectionFactory.ConnectionFactory newConnectionFactory = null;
                                    // The name is upper-cased first, so "com3" and "COM3" both
                                    // take the serial path. Every other candidate, in practice the
                                    // Wi-Fi address, takes the TCP path.
                                    if (comportName.ToUpper().Contains("COM"))
                                    {
                                        // Creating the factory does not prove that the port
                                        // opened, so the SerialPort state is checked straight
                                        // away.
                                        newConnectionFactory = new TuningLibrary.BL.Factories.ConnectionFactory.ConnectionFactory(comportName);
                                        // A missing or closed port means the open failed. The
                                        // partial factory is disconnected and set to null, so the
                                        // null check below skips this candidate.
                                        if (newConnectionFactory.SerialPort == null || newConnectionFactory.SerialPort.IsOpen == false)
                                        {
                                            SetConnectionImage("disconnected");
                                            if (newConnectionFactory != null)
                                            {
                                                newConnectionFactory.Disconnect();
                                                newConnectionFactory = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Connects to the fixed address on TCP port 8882 rather
                                        // than to the candidate's own name. The Socket state then
                                        // shows whether the connection succeeded.
                                        newConnectionFactory = new TuningLibrary.BL.Factories.ConnectionFactory.ConnectionFactory("192.168.4.1", 8882);
                                        // A missing or unconnected socket is treated like a serial
                                        // port that failed to open: the factory is disconnected
                                        // and set to null.
                                        if (newConnectionFactory.Socket == null || newConnectionFactory.Socket.Connected == false)
                                        {
                                            SetConnectionImage("disconnected");
                                            if (newConnectionFactory != null)
                                            {
                                                newConnectionFactory.Disconnect();
                                                newConnectionFactory = null;
                                            }
                                        }
                                    }

                                    //Port could not be opened
                                    if (newConnectionFactory == null)
                                    {
                                        SetConnectionImage("disconnected");
                                        // Waits 200 ms after a candidate that failed to open
                                        // before trying the next one.
                                        System.Threading.Thread.Sleep(200);
                                        continue;
                                    }

                                    //Yes it is so found a new port
                                    //Test device
                                    byte[] productInfoData = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoData(newConnectionFactory, true);

                                    //Determine if its a m3 or m4 and get product data
                                    if (productInfoData != null && productInfoData.Length == 28)
                                    {
                                        // A 28-byte reply marks the newer product record. A
                                        // 17-byte reply, handled next, marks the older one. A null
                                        // reply or any other length leaves both records as they
                                        // were, so the device falls through to the disconnect at
                                        // the end of the loop body.
                                        productInfoV3 = null;
                                        productInfoV4 = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(productInfoData);
                                    }
                                    else if (productInfoData != null && productInfoData.Length == 17)
                                    {
                                        // The 17-byte reply is parsed into the V3 record, and the
                                        // V4 record is cleared so only one generation path runs.
                                        productInfoV3 = TuningLibrary.BL.Methods.SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(productInfoData);
                                        productInfoV4 = null;
                                    }
                                    // Invoke blocks until the UI thread has cleared the "Searching
                                    // for device" label.
                                    this.Dispatcher.Invoke(new Action(() => statusLabel.Content = ""));
                                    // A recognised device makes its port the saved default and
                                    // sets the lock. Later scans then try only this port until the
                                    // lock is released.
                                    if (productInfoV3 != null || productInfoV4 != null)
                                    {
                                        //Save as default device or not
                                        if (newConnectionFactory.IsSerial)
                                        {
                                            // The name is upper-cased before comparing and saving,
                                            // so the stored value matches the upper-case form
                                            // compared on later passes.
                                            if (savedPort != newConnectionFactory.SerialPort.PortName.ToUpper())
                                            {
                                                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("DefaultComPortName", newConnectionFactory.SerialPort.PortName.ToUpper());
                                                savedPort = newConnectionFactory.SerialPort.PortName.ToUpper();
                                            }
                                        }
                                        else
                                        {
                                            // The Wi-Fi connection is remembered under the same
                                            // setting key as a serial port name.
                                            if (savedPort != "192.168.4.1")
                                            {
                                                TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("DefaultComPortName", "192.168.4.1");
                                                savedPort = "192.168.4.1";
                                            }
                                        }

                                        // Setting the lock after the first recognised device means
                                        // that, while the lock holds, later scans skip every other
                                        // port.
                                        if (LockCOMPort == false)
                                        {
                                            TuningLibrary.BL.Methods.ConfigurationMethods.SaveSettings("LockCOMPort", "true");
                                            LockCOMPort = true;
                                        }
                                    }

                                    //No information available for this device
                                    ConnectedDeviceDetails = null;

                                    #region V4

                                    //Found device is a m4
                                    if (productInfoV4 != null)
                                    {
                                        // Joins the two version numbers as text and parses the
                                        // result. For example, software 4 and protocol 2 give
                                        // "4.2", which is 4.2.
                                        double ConnectedDeviceVersion = Convert.ToDouble(productInfoV4.SoftwareVersion.ToString() + "." + productInfoV4.ProtocolVersion.ToString());
                                        // A 28-byte device reporting 4.0 or higher is handed off.
                                        // On the UI thread, OpenCorrectApplication is called with
                                        // the version text, a message names the version, and the
                                        // process exits.
                                        if (ConnectedDeviceVersion >= 4)
                                        {
                                            this.Dispatcher.Invoke(new Action(delegate
                                            {
                                                // Receives the tuner name, 9, the joined version
                                                // text and a green brush. Invoke is synchronous, so
                                                // this thread waits until the call and the message
                                                // have finished.
                                                TuningLibrary.BL.Methods.SharedDeviceMethods.OpenCorrectApplication(ApplicationBranding.TunerName, 9, productInfoV4.SoftwareVersion.ToString() + "." + productInfoV4.ProtocolVersion.ToString(), new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0)));
                                                MessageBox.Show(Application.Current.MainWindow, "The device is not compatible with Device Manager software. Please open the Device Manager V" + ConnectedDeviceVersion.ToString("N1") + " software package after the application closes.", "Device Manager", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                                                // Ends the whole process with exit code 1, so
                                                // nothing after this point runs for such a device.
                                                Environment.Exit(1);
                                            }));
                                        }

                                        #region Get Details

                                        // Any failure while building the serial or querying the
                                        // portal is swallowed, and the device is then treated as
                                        // having no web data.
                                        try
                                        {
                                            //Get WCF details
                                            string productInfoSerial = productInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " +
                                                       productInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " +
                                                       productInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " +
                                                       productInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                                            // The four serial bytes are padded to three digits
                                            // each, highest byte first. Bytes 12, 5, 200 and 7
                                            // give "012 005 200 007". All four bytes at 255 skip
                                            // the lookup, which leaves ConnectedDeviceDetails
                                            // null.
                                            if (productInfoSerial != "255 255 255 255")
                                            {
                                                //Send device details to wcf service
                                                ConnectedDeviceDetails = TuningLibrary.BL.Methods.SharedDeviceMethods.GetPortalDetails(
                                                                            PortalWCFUrl,
                                                                            productInfoSerial,
                                                                            false,
                                                                            productInfoV4.CalculatedHardwareReleaseID,
                                                                            true);
                                            }
                                        }
                                        catch
                                        {
                                            // Clearing the details after a failure makes every
                                            // later check take the no-web-data branches.
                                            ConnectedDeviceDetails = null;
                                        }

                                        #endregion

                                        //Force allow install/ect
                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                        {
                                            // Portal details with ForceAllowClassification win
                                            // over every customer-code check. resetComs set to
                                            // false keeps the saved-port lock from being released
                                            // on later scans.
                                            resetComs = false;
                                            // Keeping the probe connection as the live one makes
                                            // later passes poll instead of scan. The break below
                                            // skips the disconnect at the end of the loop body, so
                                            // this connection stays open.
                                            connectionFactory = newConnectionFactory;
                                            // Stores the product record on the window so the
                                            // classification and the real-time read size can use
                                            // it.
                                            ProductInfoV4 = productInfoV4;
                                            DeviceConnectionLive = true;

                                            // Passes the session user's ID, or 1 when nobody is
                                            // signed in.
                                            if (SessionUser != null)
                                                StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                            else
                                                StartDeviceClassification(1, 2, false, true);
                                            // Ends the port scan. The 200 ms sleep after the loop
                                            // runs next, and then the following pass.
                                            break;
                                        }

                                        //Device is allowed for branding
                                        if (TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(productInfoV4.CalculatedCustomerCode, ApplicationBranding.CustomerCode))
                                        {
                                            //Device doesnt have web data
                                            if (ConnectedDeviceDetails == null)
                                            {
                                                // The device's own customer code matches the
                                                // branding and the portal returned nothing, so the
                                                // device opens normally on this connection.
                                                connectionFactory = newConnectionFactory;

                                                // ProductInfoV4 is not assigned on this path. The
                                                // record is passed directly to
                                                // ContinueDeviceManagerOpenV4.
                                                ContinueDeviceManagerOpenV4(productInfoV4);
                                                break;
                                            }

                                            //Web customer code allows for operation
                                            if (TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.CustomerCode, ApplicationBranding.CustomerCode))
                                            {
                                                //Check for device locked
                                                string deviceSerial = productInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " +
                                                                        productInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " +
                                                                        productInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " +
                                                                        productInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                                                // The blacklist is checked only for HardwareClassID
                                                // above 1. It uses the same spaced three-digit
                                                // serial that was sent to the portal.
                                                if (productInfoV4.HardwareClassID > 1 && TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceBlacklisted(deviceSerial, productInfoV4.CalculatedHardwareReleaseID, BlacklistedDevices))
                                                {
                                                    // The probe connection is passed in, so the
                                                    // blacklist step works on the same open link the
                                                    // device was identified on.
                                                    BlacklistConnectedDeviceV4(productInfoV4, newConnectionFactory);
                                                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The current device is locked and will not be accessable. Please contact your dealer for more information.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                                    // Sets the stop flag and moves on. At the top of the
                                                    // next iteration the flag ends the scan, and the
                                                    // next loop pass tears down and returns. If this was
                                                    // the last candidate, the foreach ends and the same
                                                    // teardown follows after the sleep.
                                                    BreakOutOfConnectionLoop = true;
                                                    continue;
                                                }

                                                // Both the device code and the web customer code
                                                // pass, so this connection becomes the live one
                                                // before the normal open.
                                                connectionFactory = newConnectionFactory;

                                                //Force allow install/ect
                                                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                {
                                                    ProductInfoV4 = productInfoV4;

                                                    if (SessionUser != null)
                                                        StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                                    else
                                                        StartDeviceClassification(1, 2, false, true);
                                                    break;
                                                }

                                                // Normal open, without the extra flag that the other
                                                // branches pass.
                                                ContinueDeviceManagerOpenV4(productInfoV4);
                                                break;
                                            }
                                            //webdata customer cant be used
                                            else
                                            {
                                                // The device code matches but the web customer code
                                                // does not. The device still opens, but
                                                // ContinueDeviceManagerOpenV4 gets true as its
                                                // second argument.
                                                connectionFactory = newConnectionFactory;
                                                ProductInfoV4 = productInfoV4;

                                                ContinueDeviceManagerOpenV4(productInfoV4, true);
                                                // Every branch for a recognised 28-byte device ends
                                                // in break, continue or process exit, so none of
                                                // them reaches the disconnect at the end of the loop
                                                // body.
                                                break;
                                            }
                                        }
                                        //Software can rebrand and its nit branded
                                        else if (ApplicationBranding.CanRebrand == true && productInfoV4.CustomerLowByte == 255 && productInfoV4.CustomerHighByte == 255)
                                        {
                                            //Web data and is allowed on web
                                            if (ConnectedDeviceDetails != null && TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.CustomerCode, ApplicationBranding.CustomerCode))
                                            {
                                                //Check for device locked
                                                string deviceSerial = productInfoV4.DeviceSerialNumber3.ToString().PadLeft(3, '0') + " " +
                                                                        productInfoV4.DeviceSerialNumber2.ToString().PadLeft(3, '0') + " " +
                                                                        productInfoV4.DeviceSerialNumber1.ToString().PadLeft(3, '0') + " " +
                                                                        productInfoV4.DeviceSerialNumber0.ToString().PadLeft(3, '0');

                                                // In the rebrand branch, taken only when CanRebrand
                                                // is true and both customer bytes are 255, the
                                                // blacklist is checked just as in the branch above.
                                                if (productInfoV4.HardwareClassID > 1 && TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceBlacklisted(deviceSerial, productInfoV4.CalculatedHardwareReleaseID, BlacklistedDevices))
                                                {
                                                    // Same lock handling as in the branded branch:
                                                    // blacklist the device, show the message, stop the
                                                    // scan.
                                                    BlacklistConnectedDeviceV4(productInfoV4, newConnectionFactory);
                                                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The current device is locked and will not be accessable. Please contact your dealer for more information.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                                    BreakOutOfConnectionLoop = true;
                                                    continue;
                                                }

                                                // The web customer code allows the branding, so this
                                                // device opens normally.
                                                connectionFactory = newConnectionFactory;

                                                //Force allow install/ect
                                                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                {
                                                    ProductInfoV4 = productInfoV4;

                                                    if (SessionUser != null)
                                                        StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                                    else
                                                        StartDeviceClassification(1, 2, false, true);
                                                    break;
                                                }

                                                // Normal open for an unbranded device whose portal
                                                // record matches this branding.
                                                ContinueDeviceManagerOpenV4(productInfoV4);
                                                break;
                                            }
                                            //No web data or not allowed
                                            else
                                            {
                                                // Reached when there is no web data or the web code
                                                // does not match. The device still opens, with the
                                                // extra flag.
                                                connectionFactory = newConnectionFactory;
                                                ProductInfoV4 = productInfoV4;

                                                ContinueDeviceManagerOpenV4(productInfoV4, true);
                                                break;
                                            }
                                        }
                                        //Software cant rebrand and its not branded
                                        else
                                        {
                                            //Web data and is allowed on web
                                            if (ConnectedDeviceDetails != null)
                                            {
                                                // In the last branch, taken when the device's own
                                                // code fails and rebranding does not apply, only the
                                                // web customer code can allow a normal open. No
                                                // blacklist check is made here.
                                                if ((TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.CustomerCode, ApplicationBranding.CustomerCode)))
                                                {
                                                    connectionFactory = newConnectionFactory;

                                                    //Force allow install/ect
                                                    if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                    {
                                                        ProductInfoV4 = productInfoV4;

                                                        if (SessionUser != null)
                                                            StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                                        else
                                                            StartDeviceClassification(1, 2, false, true);
                                                        break;
                                                    }

                                                    // Normal open, allowed by the web customer code
                                                    // alone.
                                                    ContinueDeviceManagerOpenV4(productInfoV4);
                                                    break;
                                                }
                                                //Not allowed
                                                else
                                                {
                                                    // Web data exists but rejects the branding, so the
                                                    // device opens with the extra flag.
                                                    connectionFactory = newConnectionFactory;
                                                    ProductInfoV4 = productInfoV4;

                                                    ContinueDeviceManagerOpenV4(productInfoV4, true);
                                                    break;
                                                }
                                            }
                                            //No web data
                                            else
                                            {
                                                // No web data and no matching device code, so the
                                                // device opens with the extra flag.
                                                connectionFactory = newConnectionFactory;
                                                ProductInfoV4 = productInfoV4;

                                                ContinueDeviceManagerOpenV4(productInfoV4, true);
                                                break;
                                            }
                                        }
                                    }

                                    #endregion
                                    #region V3

                                    //Found device is a m3
                                    if (productInfoV3 != null)
                                    {
                                        // Same version formula as for the 28-byte record. For
                                        // example, software 3 and protocol 5 give 3.5.
                                        double ConnectedDeviceVersion = Convert.ToDouble(productInfoV3.SoftwareVersion.ToString() + "." + productInfoV3.ProtocolVersion.ToString());
                                        // A 17-byte device reporting 4.0 or higher is handed off
                                        // in the same way and the process exits.
                                        if (ConnectedDeviceVersion >= 4)
                                        {
                                            this.Dispatcher.Invoke(new Action(() =>
                                            {
                                                // The version text here comes from string
                                                // concatenation without ToString calls. The result
                                                // is the same joined "software.protocol" text.
                                                TuningLibrary.BL.Methods.SharedDeviceMethods.OpenCorrectApplication(ApplicationBranding.TunerName, 9, productInfoV3.SoftwareVersion + "." + productInfoV3.ProtocolVersion,
                                                    new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0)));
                                                MessageBox.Show(Application.Current.MainWindow, "The device is not compatible with Device Manager software. Please open the Device Manager V" + ConnectedDeviceVersion.ToString("N1") + " software package after the application closes.", "Device Manager", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                                                // Ends the process with exit code 1. Invoke is
                                                // synchronous, so the loop does not go on
                                                // afterwards.
                                                Environment.Exit(1);
                                            }));
                                        }

                                        //Checking compatible firmware
                                        if (ConnectedDeviceVersion < 3)
                                        {
                                            // Firmware below 3.0 is rejected. For example, 2.9
                                            // shows the incompatibility message, which includes
                                            // ReleaseVersion.
                                            this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The software V" + ReleaseVersion + " is not compatible with the firmware V" + ConnectedDeviceVersion.ToString("N1") + ". Please open the correct software version. The version can be downloaded from our website.", "Software/Device versions incompatible", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                            // The stop flag, the disconnected icon, the closed
                                            // probe connection and the continue together make the
                                            // next iteration end the scan, and the next pass tear
                                            // down and return.
                                            BreakOutOfConnectionLoop = true;
                                            SetConnectionImage("disconnected");
                                            // This probe connection is closed here because
                                            // continue skips the disconnect at the end of the loop
                                            // body.
                                            newConnectionFactory.Disconnect();
                                            continue;
                                        }

                                        #region Get Details

                                        //No information available for this device
                                        ConnectedDeviceDetails = null;

                                        //Get details based off long serial
                                        try
                                        {
                                            // The first lookup uses two-digit padding in order
                                            // SerialNumber1, 2, 3, with false as the third
                                            // argument. Bytes 5, 17 and 200 give "05 17 200".
                                            // Values above 99 keep all three digits.
                                            string productInfoSerial = productInfoV3.SerialNumber1.ToString().PadLeft(2, '0') + " " +
                                                       productInfoV3.SerialNumber2.ToString().PadLeft(2, '0') + " " +
                                                       productInfoV3.SerialNumber3.ToString().PadLeft(2, '0');

                                            // Three bytes of 255 produce "255 255 255" under
                                            // either padding, so the lookup is skipped for that
                                            // serial.
                                            if (productInfoSerial != "255 255 255")
                                            {
                                                //Send device details to wcf service
                                                ConnectedDeviceDetails = TuningLibrary.BL.Methods.SharedDeviceMethods.GetPortalDetails(
                                                                            PortalWCFUrl,
                                                                            productInfoSerial,
                                                                            false,
                                                                            productInfoV3.CalculatedHardwareReleaseID,
                                                                            true);
                                            }
                                        }
                                        catch
                                        {
                                            // A failed first lookup leaves the details null, which
                                            // triggers the second lookup below.
                                            ConnectedDeviceDetails = null;
                                        }

                                        //Device is a m3 so look for old short serial
                                        if (ConnectedDeviceDetails == null)
                                        {
                                            // Runs only when the first lookup returned nothing or
                                            // failed. It retries with three-digit padding and true
                                            // as the third argument, so bytes 5, 17 and 200 give
                                            // "005 017 200".
                                            try
                                            {
                                                ConnectedDeviceDetails = null;
                                                string productInfoSerial = productInfoV3.SerialNumber1.ToString().PadLeft(3, '0') + " " +
                                                           productInfoV3.SerialNumber2.ToString().PadLeft(3, '0') + " " +
                                                           productInfoV3.SerialNumber3.ToString().PadLeft(3, '0');

                                                if (productInfoSerial != "255 255 255")
                                                {
                                                    //Send device details to wcf service
                                                    ConnectedDeviceDetails = TuningLibrary.BL.Methods.SharedDeviceMethods.GetPortalDetails(
                                                                                PortalWCFUrl,
                                                                                productInfoSerial,
                                                                                true,
                                                                                productInfoV3.CalculatedHardwareReleaseID,
                                                                                true);
                                                }
                                            }
                                            catch
                                            {
                                                // If both lookups fail, the device goes on without
                                                // web data.
                                                ConnectedDeviceDetails = null;
                                            }
                                        }

                                        #endregion

                                        //Force allow install/ect
                                        if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                        {
                                            // The 17-byte force path makes the connection live and
                                            // starts classification like the 28-byte path, but it
                                            // leaves resetComs unchanged.
                                            connectionFactory = newConnectionFactory;
                                            ProductInfoV3 = productInfoV3;

                                            // DeviceConnectionLive is set directly only on the two
                                            // top-level force paths. Every other path goes through
                                            // ContinueDeviceManagerOpenV3 or
                                            // ContinueDeviceManagerOpenV4.
                                            DeviceConnectionLive = true;

                                            if (SessionUser != null)
                                                StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                            else
                                                StartDeviceClassification(1, 2, false, true);
                                            // Ends the scan with this connection kept open as the
                                            // live one.
                                            break;
                                        }

                                        //Device is allowed for branding
                                        if (TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(productInfoV3.CalculatedCustomerCode, ApplicationBranding.CustomerCode))
                                        {
                                            //Device doesnt have web data
                                            if (ConnectedDeviceDetails == null)
                                            {
                                                // The device code matches and no web data was found,
                                                // so the device opens normally on this connection.
                                                connectionFactory = newConnectionFactory;

                                                // The record goes straight to
                                                // ContinueDeviceManagerOpenV3. ProductInfoV3 is not
                                                // assigned on this path.
                                                ContinueDeviceManagerOpenV3(productInfoV3);
                                                break;
                                            }

                                            //Web customer code allows for operation
                                            if (TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.CustomerCode, ApplicationBranding.CustomerCode))
                                            {
                                                //Check for device locked
                                                string deviceSerial = productInfoV3.SerialNumber1.ToString().PadLeft(2, '0') +
                                                                        productInfoV3.SerialNumber2.ToString().PadLeft(2, '0') +
                                                                        productInfoV3.SerialNumber3.ToString().PadLeft(2, '0');

                                                // The blacklist serial for 17-byte devices has no
                                                // separators. Bytes 5, 17 and 200 give "0517200",
                                                // which differs from both portal serial formats. The
                                                // check still applies only for HardwareClassID above
                                                // 1.
                                                if (productInfoV3.HardwareClassID > 1 && TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceBlacklisted(deviceSerial, productInfoV3.CalculatedHardwareReleaseID, BlacklistedDevices))
                                                {
                                                    // Blacklists the device through the probe
                                                    // connection, then the message and the stop flag end
                                                    // the scan.
                                                    BlacklistConnectedDeviceV3(productInfoV3, newConnectionFactory);
                                                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The current device is locked and will not be accessable. Please contact your dealer for more information.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                                    BreakOutOfConnectionLoop = true;
                                                    continue;
                                                }

                                                // Device code and web code both pass, so the probe
                                                // connection becomes the live one.
                                                connectionFactory = newConnectionFactory;

                                                //Force allow install/ect
                                                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                {
                                                    ProductInfoV3 = productInfoV3;

                                                    if (SessionUser != null)
                                                        StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                                    else
                                                        StartDeviceClassification(1, 2, false, true);
                                                    break;
                                                }

                                                // Normal open for a 17-byte device allowed by both
                                                // codes.
                                                ContinueDeviceManagerOpenV3(productInfoV3);
                                                break;
                                            }
                                            //webdata customer cant be used
                                            else
                                            {
                                                // The device code matches but the web code does not,
                                                // so the device opens with the extra flag.
                                                connectionFactory = newConnectionFactory;
                                                ProductInfoV3 = productInfoV3;

                                                ContinueDeviceManagerOpenV3(productInfoV3, true);
                                                break;
                                            }
                                        }
                                        //Software can rebrand and its nit branded
                                        else if (ApplicationBranding.CanRebrand == true && productInfoV3.CustomerLowByte == 255 && productInfoV3.CustomerHighByte == 255)
                                        {
                                            //Web data and is allowed on web
                                            if (ConnectedDeviceDetails != null && TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.CustomerCode, ApplicationBranding.CustomerCode))
                                            {
                                                //Check for device locked
                                                string deviceSerial = productInfoV3.SerialNumber1.ToString().PadLeft(2, '0') +
                                                                        productInfoV3.SerialNumber2.ToString().PadLeft(2, '0') +
                                                                        productInfoV3.SerialNumber3.ToString().PadLeft(2, '0');

                                                // An unbranded 17-byte device is checked against the
                                                // blacklist only in the rebrand case where the web
                                                // code matches.
                                                if (productInfoV3.HardwareClassID > 1 && TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceBlacklisted(deviceSerial, productInfoV3.CalculatedHardwareReleaseID, BlacklistedDevices))
                                                {
                                                    // Same lock handling as in the branded branch:
                                                    // blacklist the device, show the message, stop the
                                                    // scan.
                                                    BlacklistConnectedDeviceV3(productInfoV3, newConnectionFactory);
                                                    this.Dispatcher.Invoke(new Action(() => MessageBox.Show(Application.Current.MainWindow, "The current device is locked and will not be accessable. Please contact your dealer for more information.", "Device Locked", MessageBoxButton.OK, MessageBoxImage.Exclamation)));
                                                    BreakOutOfConnectionLoop = true;
                                                    continue;
                                                }

                                                // The web code allows the branding, so the device
                                                // opens normally.
                                                connectionFactory = newConnectionFactory;

                                                //Force allow install/ect
                                                if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                {
                                                    ProductInfoV3 = productInfoV3;

                                                    if (SessionUser != null)
                                                        StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                                    else
                                                        StartDeviceClassification(1, 2, false, true);
                                                    break;
                                                }

                                                // Normal open for an unbranded 17-byte device whose
                                                // portal record matches.
                                                ContinueDeviceManagerOpenV3(productInfoV3);
                                                break;
                                            }
                                            //No web data or not allowed
                                            else
                                            {
                                                // Rebranding is possible but the web data is missing
                                                // or does not match, so the device opens with the
                                                // extra flag.
                                                connectionFactory = newConnectionFactory;
                                                ProductInfoV3 = productInfoV3;

                                                ContinueDeviceManagerOpenV3(productInfoV3, true);
                                                break;
                                            }
                                        }
                                        //Software cant rebrand and its not branded
                                        else
                                        {
                                            //Web data and is allowed on web
                                            if (ConnectedDeviceDetails != null)
                                            {
                                                // When the device code fails and rebranding does not
                                                // apply, only a matching web code allows a normal
                                                // open.
                                                if ((TuningLibrary.BL.Methods.SharedDeviceMethods.IsDeviceAllowedForCustomerCode(ConnectedDeviceDetails.CustomerCode, ApplicationBranding.CustomerCode)))
                                                {
                                                    connectionFactory = newConnectionFactory;

                                                    //Force allow install/ect
                                                    if (ConnectedDeviceDetails != null && ConnectedDeviceDetails.ForceAllowClassification == true)
                                                    {
                                                        ProductInfoV3 = productInfoV3;

                                                        if (SessionUser != null)
                                                            StartDeviceClassification(SessionUser.UserID, 2, false, true);
                                                        else
                                                            StartDeviceClassification(1, 2, false, true);
                                                        break;
                                                    }

                                                    // Normal open, allowed by the web customer code.
                                                    ContinueDeviceManagerOpenV3(productInfoV3);
                                                    break;
                                                }
                                                //Not allowed
                                                else
                                                {
                                                    // The web data rejects the branding, so the device
                                                    // opens with the extra flag.
                                                    connectionFactory = newConnectionFactory;
                                                    ProductInfoV3 = productInfoV3;

                                                    ContinueDeviceManagerOpenV3(productInfoV3, true);
                                                    break;
                                                }
                                            }
                                            //No web data
                                            else
                                            {
                                                // No web data and no matching device code, so the
                                                // device opens with the extra flag.
                                                connectionFactory = newConnectionFactory;
                                                ProductInfoV3 = productInfoV3;

                                                ContinueDeviceManagerOpenV3(productInfoV3, true);
                                                break;
                                            }
                                        }
                                    }

                                    #endregion

                                    // Reached only for a candidate whose reply was not recognised.
                                    // The connection is closed so the next candidate can be probed
                                    // on a fresh one.
                                    if (newConnectionFactory != null)
                                    {
                                        newConnectionFactory.Disconnect();

                                    }
                                }

                                // Waits 200 ms after the scan, whether it ended with a device or
                                // with no candidate accepted, before the next pass.
                                System.Threading.Thread.Sleep(200);
                            }
                            #region Map connection

                            //Connected with map selected so poll continuously
                            else if (LoadCompleted)
                            {
                                // Fifteen real-time bytes, one per readout, are read by default and
                                // 19 for hardware release ID 40, whichever generation is connected.
                                int realTimeByteCount = 15;
                                // Release ID 40 is checked on whichever product record is set, so
                                // either generation gets the 19-byte read.
                                if ((ProductInfoV3 != null && ProductInfoV3.CalculatedHardwareReleaseID == 40) || (ProductInfoV4 != null && ProductInfoV4.CalculatedHardwareReleaseID == 40))
                                    realTimeByteCount = 19;

                                //Device found so read realtime table
                                byte[] realTimeData = connectionFactory.ReadRealTimeTable(realTimeByteCount);

                                //Did the read fail
                                if (realTimeData == null || realTimeData.Length == 0)
                                {
                                    // PollCounter is the remaining retry budget. For example,
                                    // starting at 3, three failed reads each reopen the connection
                                    // and count down to 0, and the fourth consecutive failure
                                    // calls LostConnection on the UI thread.
                                    if (PollCounter <= 0) //Check if device is alive
                                    {
                                        //Device not found
                                        this.Dispatcher.Invoke(new Action(LostConnection));
                                    }
                                    else
                                    {
                                    //Close and reopen connection
                                    PollCounter--;
                                        // A 1 ms pause before Reopen. Exceptions from Reopen are
                                        // ignored, so the next pass simply tries the read again.
                                        System.Threading.Thread.Sleep(1);
                                        if (connectionFactory != null)
                                        {
                                            try
                                            {
                                                // Reopens the existing factory in place.
                                                // connectionFactory keeps the same object, so
                                                // polling continues on the next pass.
                                                connectionFactory.Reopen();
                                            }
                                            catch
                                            {

                                            }
                                        }
                                    }
                                }
                                //Process readtime data
                                else
                                {
                                    // With a map opened offline, a successful read changes
                                    // nothing: no timestamp, no command traffic and no real-time
                                    // update.
                                    if (!isMapOpenedOffline)
                                    {
                                        //Update time
                                        this.lastActiveConnectionTime = DateTime.Now;

                                        // Reads the tab's visibility synchronously on the UI
                                        // thread. Refilling the retry budget, sending commands and
                                        // processing real-time data all happen only while the
                                        // tester tab is visible.
                                        if (this.Dispatcher.Invoke(() => testerTabPage.Visibility) == System.Windows.Visibility.Visible)
                                        {
                                            // Each good read refills the retry budget from
                                            // MaxPollErrorCount, so only consecutive failures
                                            // count toward LostConnection.
                                            PollCounter = Convert.ToInt32(TuningLibrary.BL.Methods.ConfigurationMethods.RetrieveSettings("MaxPollErrorCount", TypeCode.Int32));

                                            // Creates the queue on first use so the Count check
                                            // below can run safely.
                                            if (commands == null)
                                                commands = new List<TuningLibrary.BL.Entities.Command.Command>();

                                            //Check for command in queue
                                            if (commands.Count > 0)
                                            {
                                                // Only the head of the queue is handled. A pass
                                                // either sends one command or processes real-time
                                                // data, never both, so queued writes hold back the
                                                // readouts until the queue is empty.
                                                TuningLibrary.BL.Entities.Command.Command command = commands[0];

                                                //Update subtitle
                                                if (command.Type == TuningLibrary.BL.Enum.Shared.CommandType.FlashWrite)
                                                    this.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Saving..."));

                                                //Write packet
                                                byte[] result = connectionFactory.WriteToSerial(command, ApplicationDataViewModel.BluetoothDevice, ApplicationDataViewModel.BluetoothDeviceDelay);

                                                // A write counts as successful when the reply is
                                                // non-empty and its first byte echoes the first byte
                                                // of the command's data.
                                                if (result != null && result.Length != 0 && result[0] == commands[0].CommandData[0])
                                                {
                                                    //Successful
                                                    if (command.Type == TuningLibrary.BL.Enum.Shared.CommandType.FlashWrite)
                                                    {
                                                        this.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Save was successful!"));
                                                        // A successful flash write shows connected, and any
                                                        // other successful write shows pending. The command
                                                        // is then removed from the head of the queue.
                                                        SetConnectionImage("connected");
                                                    }
                                                    else
                                                        SetConnectionImage("pending");

                                                    //Remove from queue
                                                    commands.RemoveAt(0);
                                                }
                                                else
                                                {
                                                    //Flash write failed!!
                                                    if (command.Type == TuningLibrary.BL.Enum.Shared.CommandType.FlashWrite)
                                                    {
                                                        // A failed flash write is dropped, not retried, and
                                                        // the user is told to try again.
                                                        commands.RemoveAt(0);
                                                        this.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Save was not successful. Please try again."));
                                                    }
                                                    else
                                                    {
                                                        //Update status
                                                        SetConnectionImage("connected");
                                                        this.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Write was not successful. Retrying..."));

                                                        // A failed command of any other type is removed from
                                                        // the head and its try count is incremented before
                                                        // the retry limit is checked.
                                                        commands.RemoveAt(0);
                                                        command.Tries++;

                                                        // The limit is checked after the increment. For
                                                        // example, a command at 10 tries fails again,
                                                        // reaches 11, and triggers the disconnect.
                                                        if (command.Tries > 10)
                                                        {
                                                            // Throws away every queued command, not just the one
                                                            // that failed, and sets the stop flag so the next
                                                            // pass tears down and returns.
                                                            commands = new List<Command>();
                                                            BreakOutOfConnectionLoop = true;
                                                            ResetRealtimeValues();
                                                            SetConnectionImage("disconnected");

                                                            // Shows the warning synchronously through the
                                                            // application dispatcher before this pass ends.
                                                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                                                            {
                                                                MessageBox.Show(Application.Current.MainWindow, "The write operation to the device was not successful after 10 tries. The device will now be disconnected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                                            }));
                                                        }
                                                        else
                                                        {
                                                            //Retry write
                                                            System.Threading.Thread.Sleep(200);
                                                            // After a 200 ms pause the command goes back on at
                                                            // the tail, so any other queued commands are sent
                                                            // before it is tried again.
                                                            commands.Add(command);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                //Update real time data if connected
                                                ProcessRealTimeData(realTimeData);
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            // While paused, the loop wakes every 200 ms to check the flag again.
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                    catch
                    {

                        // Disconnects but leaves the field set, so when LoadCompleted is true the
                        // next pass takes the polling branch on this object instead of scanning
                        // again.
                        if (connectionFactory != null)
                            connectionFactory.Disconnect();

                        // Waits 200 ms after a failed pass so that a repeating exception does not
                        // spin the thread.
                        System.Threading.Thread.Sleep(200);
                    }
                    }
            }
            catch
            {

            }
        }
    }
}
