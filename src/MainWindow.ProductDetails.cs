/*
 * Refreshes the connected device's product record from the portal on a background thread and
 * brings the window in line with it: tester tab, connection status, screen access, the active
 * portal device, the loaded configuration and an upload/download prompt.
 * PingServerForProductDetails takes a V4 path when a V4 record with ID of at least 57 is held, and
 * otherwise a V3 path. Both paths run much the same sequence: portal fetch, hardware-release
 * check, register probe, setup-table read, ReadCurrentFiles and configuration load. UI work goes
 * through Dispatcher.Invoke, which blocks the worker, so BreakOutOfConnectionLoop set inside a UI
 * callback is checked right after to end the thread. ReadCurrentFiles and UpdateCurrentDevice fill
 * _swSetting, _device and _deviceInstance, which the later comparisons read.
 */
namespace DeviceManager.WPF
{
	using System;
	using System.Linq;
	using System.Configuration;
	using System.Drawing.Imaging;
	using System.IO.Ports;
	using System.Net.Cache;
	using System.Net.NetworkInformation;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Threading;
	using DeviceManager.WPF.Controls;
	using Microsoft.VisualBasic;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using TuningLibrary.BL;
	using TuningLibrary.BL.Entities.Device;
	using TuningLibrary.BL.Entities.HardwareReleaseType;
	using TuningLibrary.BL.Entities.Product;
	using TuningLibrary.BL.Methods;
	using TuningLibrary.BL.Utility;
	
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow
	{
		// --------------------------------------------------
		// Show Product Details
		// --------------------------------------------------
		public void PingServerForProductDetails(bool showDebugInfo = true, bool showErrorToUser = true, bool showOnlyDeviceInfo = false)
		{
			// The wait cursor is set on the UI thread before the worker starts. Within this method
			// it goes back to Arrow only when the portal returns no product info.
			Cursor = Cursors.Wait;
			// Portal and device I/O run on this new thread so the window stays responsive. Each UI
			// change is marshalled back through the Dispatcher.
			new Thread(() =>
			           {
			           	// The V4 path needs a held V4 record whose ID is 57 or more. Otherwise a
			           	// held V3 record selects the V3 path. With neither record held, the thread
			           	// ends without doing anything.
			           	if (ProductInfoV4 != null && ProductInfoV4.ID >= 57)
			           	{
			           		// --------------------------------------------------
			           		// Version 4
			           		// --------------------------------------------------
			           		var newProductInfo = TuningLibrary.BL.Entities.Product.ProductV4Manager.GetProductInfo(ApiMethods.DevelopmentUrl, ConnectedDeviceId, true);
			           		// A null result from the portal skips the whole sequence and only
			           		// clears the status label and cursor in the else branch.
			           		if (newProductInfo != null)
			           		{
			           			// Invoke is synchronous, so the worker waits here until the UI
			           			// callback, including any message box, has finished.
			           			Dispatcher.Invoke(
			           				new Action(() =>
			           				         {
			           				         	// In device-info-only mode the window shows the
			           				         	// details already held, opens the login, assign and
			           				         	// file-open buttons, and hides the login and file
			           				         	// menus. It then warns about a brand mismatch and
			           				         	// stops the sequence.
			           				         	if (showOnlyDeviceInfo)
			           				         	{
			           				         		testerTabPage.Visibility = Visibility.Collapsed;
			           				         		// This redraws from the stored ProductInfoV4,
			           				         		// falling back to ProductInfoV3, rather than from
			           				         		// the record just fetched.
			           				         		if (ProductInfoV4 != null)
			           				         		{
			           				         			ProcessProductDetailsV4(ProductInfoV4, "");
			           				         		}
			           				         		else
			           				         		{
			           				         			if (ProductInfoV3 != null)
			           				         			{
			           				         				ProcessProductDetailsV3(ProductInfoV3, "");
			           				         			}
			           				         		}
			           				         		SetScreenAccess();
			           				         		loginButton.Visibility = Visibility.Visible;
			           				         		assignDeviceButton.Visibility = Visibility.Visible;
			           				         		fileOpenButton.Visibility = Visibility.Visible;
			           				         		menuLogin.Visibility = Visibility.Collapsed;
			           				         		fileMenu.Visibility = Visibility.Collapsed;
			           				         		statusLabel.Content = "";
			           				         		LoadCompleted = true;
			           				         		// The two warnings differ only in the added
			           				         		// internet-connection hint, which is shown when no
			           				         		// connected device record is held.
			           				         		if (ConnectedDeviceDetails != null)
			           				         		{
			           				         			MessageBox.Show(Application.Current.MainWindow,
			           				         			                "The device brand does not match the device manager brand. Please contact your service provider.", 
			           				         			                "Device not legal", 
			           				         			                MessageBoxButton.OK, 
			           				         			                MessageBoxImage.Exclamation);
			           				         		}
			           				         		else
			           				         		{
			           				         			MessageBox.Show(Application.Current.MainWindow,
			           				         			                "The device brand does not match the device manager brand. Please contact your service provider. Please ensure that there is an internet connection present!", 
			           				         			                "Device not legal", 
			           				         			                MessageBoxButton.OK, 
			           				         			                MessageBoxImage.Exclamation);
			           				         		}
			           				         		
			           				         		// A return inside the callback only leaves the
			           				         		// lambda. Setting the flag is what makes the worker
			           				         		// stop at the check after Invoke returns.
			           				         		BreakOutOfConnectionLoop = true;
			           				         		return;
			           				         	}
			           				         	
			           				         	// The tester tab is shown only for firmware program
			           				         	// numbers 248 and 251. Every other number collapses
			           				         	// it.
			           				         	switch (newProductInfo.FirmwareProgramNo)
			           				         	{
			           				         		case 248:
			           				         			testerTabPage.Visibility = Visibility.Visible;
			           				         			break;
			           				         		case 251:
			           				         			testerTabPage.Visibility = Visibility.Visible;
			           				         			break;
			           				         			
			           				         		default:
			           				         			// product does not require ECU testing
			           				         			testerTabPage.Visibility = Visibility.Collapsed;
			           				         			break;
			           				         	}
			           				         }));
			           			// This reads the flag the callback may have set. Without this
			           			// check the worker would go on to the hardware-release fetch.
			           			if (BreakOutOfConnectionLoop)
			           				return;
			           			
			           			// The hardware-release list is fetched on the worker thread, so
			           			// the UI callback below only looks it up.
			           			var hardwareReleaseTypeList =
			           				HardwareReleaseTypeManager.GetHardwareReleaseTypeList(ApiMethods.DevelopmentUrl,
			           				                                                      true);
			           			Dispatcher.Invoke(
			           				new Action(() =>
			           				         {
			           				         	// An unknown calculated hardware release ID stops
			           				         	// the connection and shows the disconnected image.
			           				         	// Past this check, the Find calls on the same ID
			           				         	// have a match to return.
			           				         	if (!hardwareReleaseTypeList.Exists(h => h.ID == newProductInfo.CalculatedHardwareReleaseID))
			           				         	{
			           				         		MessageBox.Show(Application.Current.MainWindow,
			           				         		                "The hardware release (" + newProductInfo.CalculatedHardwareReleaseID + ") was not detected. Please contact your manufacturer!",
			           				         		                "Invalid Hardware Release", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			           				         		BreakOutOfConnectionLoop = true;
			           				         		SetConnectionImage("disconnected");
			           				         		return;
			           				         	}
			           				         	
			           				         	// The status reads "Device connected: <release
			           				         	// description> on <port name>" for a serial link. A
			           				         	// network link shows a fixed address instead of a
			           				         	// port name.
			           				         	if (connectionFactory.IsSerial)
			           				         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + connectionFactory.SerialPort.PortName;
			           				         	else
			           				         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + "192.168.4.1";
			           				         }));
			           			if (BreakOutOfConnectionLoop)
			           				return;
			           			
			           			Dispatcher.Invoke(
			           				new Action(() =>
			           				         {
			           				         	// At this point ProductInfoV4 still holds the record
			           				         	// from before the fetch. The new record is stored
			           				         	// only later, when the configuration is loaded.
			           				         	SetConnectionImage("connected");
			           				         	
			           				         	if (ProductInfoV4 != null)
			           				         	{
			           				         		ProcessProductDetailsV4(ProductInfoV4, "");
			           				         		SetScreenAccess();
			           				         	}
			           				         }));
			           			
			           			// A null read of the CarTypeLow register ends the thread here,
			           			// before the setup table, file and configuration steps.
			           			if (connectionFactory.ReadDeviceRegister((int)ModbusCmdStructure.CarTypeLow, _deviceInstance.DeviceMode, false) != null)
			           			{
			           				byte[] deviceSetupData = null;
			           				// The setup table is read from the device only when
			           				// useDeviceConfiguration is false. When it is true,
			           				// deviceSetupData stays null and the method ends before the
			           				// final status and prompt.
			           				if (useDeviceConfiguration == false)
			           				{
			           					deviceSetupData = connectionFactory.ReadSetupDataTable();
			           					if (deviceSetupData == null)
			           					{
			           						Dispatcher.Invoke(
			           							new Action(() =>
			           							         {
			           							         	// A failed read is retried only while the device
			           							         	// controller panel is visible. Otherwise the flag is
			           							         	// set and the worker stops.
			           							         	if (deviceControllerPanel.IsVisible)
			           							         	{
			           							         		// The lambda writes to the captured local
			           							         		// deviceSetupData. A successful retry is therefore
			           							         		// seen by the worker after Invoke returns. Each
			           							         		// retry waits 250 ms on the UI thread before reading
			           							         		// again.
			           							         		while (deviceSetupData == null)
			           							         		{
			           							         			if (MessageBox.Show(Application.Current.MainWindow,
			           							         			                    "The setup table data string was not read correctly. Do you want to retry?",
			           							         			                    "Setup Table Error", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
			           							         			{
			           							         				BreakOutOfConnectionLoop = true;
			           							         				return;
			           							         			}
			           							         			Thread.Sleep(250);
			           							         			deviceSetupData = connectionFactory.ReadSetupDataTable();
			           							         		}
			           							         		// A successful retry returns without setting the
			           							         		// flag, so the worker carries on with the data it
			           							         		// just read.
			           							         		return;
			           							         	}
			           							         	BreakOutOfConnectionLoop = true;
			           							         }));
			           						if (BreakOutOfConnectionLoop)
			           							return;
			           					}
			           					// The ECU read follows the setup table only on this V4
			           					// path and only when the table came from the device.
			           					connectionFactory.ReadEcuOtc();
			           				}
			           				// ReadCurrentFiles refreshes _swSetting.ProgramNo, _device and
			           				// _deviceInstance, which the comparisons below read. The
			           				// program number comes from the open map file first when one
			           				// is open.
			           				ReadCurrentFiles(true);
			           				
			           				// When the map's program number differs from the device
			           				// firmware's, any open connection form is closed and the user
			           				// is told. The new record is then stored and the device
			           				// details loaded from the setup data.
			           				if (_swSetting.ProgramNo != newProductInfo.FirmwareProgramNo)
			           				{
			           					Dispatcher.Invoke(
			           						new Action(() =>
			           						         {
			           						         	if (ConnectionForm != null)
			           						         	{
			           						         		ConnectionForm.Close();
			           						         		ConnectionForm = null;
			           						         	}
			           						         	MessageBox.Show(Application.Current.MainWindow,
			           						         	                "The program number differs. The current open map will be auto saved and the new settings be loaded.",
			           						         	                "Program number differs", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			           						         	
			           						         	ProductInfoV4 = newProductInfo;
			           						         	LoadConnectedDeviceDetails(deviceSetupData);
			           						         }));
			           				}
			           				
			           				// ========================================================================================
			           				// Automatically change map to the same number on a new device
			           				// ========================================================================================
			           				if (_device == null || _device.ID != _deviceInstance.DevManDeviceId)
			           				{
			           					// The device is looked up by the formatted serial number
			           					// that ReadCurrentFiles built. A match whose serial equals
			           					// the configured SerialPortShortName goes to the fallback
			           					// lookup instead.
			           					var serialShortName = ConfigurationSettings.AppSettings.Get("SerialPortShortName");
			           					var tempDevice = DevicesManager.GetDeviceBySerialNumber(ApiMethods.DevelopmentUrl,
			           					                                                        _deviceInstance.SerialNumber);
			           					// This block runs only when the current record's ID
			           					// differs from the DevManDeviceId that ReadCurrentFiles
			           					// took from its DeviceID.
			           					if (tempDevice != null && tempDevice.SerialNumber != serialShortName)
			           					{
			           						// Switching to the found device needs the same product
			           						// and brand as the current record. Any difference only
			           						// produces a warning.
			           						if (tempDevice.ProductID == _device.ProductID &&
			           						    tempDevice.BrandID == _device.BrandID)
			           						{
			           							UpdateCurrentDevice(tempDevice.ID);
			           						}
			           						else
			           						{
			           							Dispatcher.Invoke(
			           								new Action(() => MessageBox.Show(Application.Current.MainWindow,
			           								                               "Unable to switch to the selected map. Product/Brand mismatch.", "Warning")));
			           						}
			           					}
			           					else
			           					{
			           						// The fallback lookup uses both the portal device ID
			           						// and the serial number. A result with an empty
			           						// Description is not switched to.
			           						tempDevice = DevicesManager.GetDeviceFromDeviceMultipleSerialNumbers(ApiMethods.DevelopmentUrl,
			           						                                                                     _deviceInstance.DevManDeviceId,
			           						                                                                     _deviceInstance.SerialNumber);
			           						if (tempDevice != null && tempDevice.Description != "")
			           						{
			           							UpdateCurrentDevice(tempDevice.ID);
			           						}
			           					}
			           				}
			           				
			           				// ========================================================================================
			           				// Load the appropriate configuration for this device
			           				// ========================================================================================
			           				
			           				if (_swSetting.ProgramNo == newProductInfo.FirmwareProgramNo && useDeviceConfiguration == false)
			           				{
			           					// Equal program numbers load the configuration here.
			           					// Differing numbers with useDeviceConfiguration false were
			           					// loaded above. With differing numbers and
			           					// useDeviceConfiguration true, both the earlier call and
			           					// the next one run.
			           					Dispatcher.Invoke(
			           						new Action(() =>
			           						         {
			           						         	ProductInfoV4 = newProductInfo;
			           						         	LoadConnectedDeviceDetails(deviceSetupData);
			           						         }));
			           				}
			           				else if (useDeviceConfiguration == true)
			           				{
			           					// With useDeviceConfiguration true the record is stored
			           					// and loaded whatever the program numbers. deviceSetupData
			           					// is still null here because the table was never read.
			           					Dispatcher.Invoke(
			           						new Action(() =>
			           						         {
			           						         	ProductInfoV4 = newProductInfo;
			           						         	LoadConnectedDeviceDetails(deviceSetupData);
			           						         }));
			           				}
			           				
			           				// With no setup table, the offline-map status and the
			           				// upload/download prompt below are skipped.
			           				if (deviceSetupData == null)
			           					return;
			           				
			           				// The first 7 bytes of the setup table are dropped. For
			           				// example, a 19-byte table gives a 12-byte data array holding
			           				// source indices 7 to 18.
			           				var data = new byte[deviceSetupData.Length - 7];
			           				var requiredBytes = 12;
			           				Array.Copy(deviceSetupData, 7, data, 0, deviceSetupData.Length - 7);
			           				
			           				Dispatcher.Invoke(
			           					new Action(() =>
			           					         {
			           					         	// The "(Offline Map Opened)" suffix stays only when
			           					         	// the device controller panel is hidden. When the
			           					         	// panel is visible, the label is rewritten without
			           					         	// it.
			           					         	if (connectionFactory.IsSerial)
			           					         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + connectionFactory.SerialPort.PortName + " (Offline Map Opened)";
			           					         	else
			           					         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + "192.168.4.1" + " (Offline Map Opened)";
			           					         	
			           					         	if (deviceControllerPanel.IsVisible)
			           					         	{
			           					         		ProductInfoV4 = newProductInfo;
			           					         		if (connectionFactory.IsSerial)
			           					         			connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + connectionFactory.SerialPort.PortName;
			           					         		else
			           					         			connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + "192.168.4.1";
			           					         		// The confirm dialog's first flag is true only for
			           					         		// exactly 12 data bytes with data[9], source index
			           					         		// 16, equal to 250. Any other length or value passes
			           					         		// false.
			           					         		if (data.Length == requiredBytes && data[9] == 250)
			           					         			ShowUploadDownloadConfirm(true, false, false);
			           					         		else
			           					         			ShowUploadDownloadConfirm(false, false, false);
			           					         	}
			           					         }));
			           			}
			           		}
			           		else
			           		{
			           			// BeginInvoke queues the reset without waiting, since the worker
			           			// thread ends right after.
			           			Dispatcher.BeginInvoke((Action)(() =>
			           			                               {
			           			                               	statusLabel.Content = "";
			           			                               	Cursor = Cursors.Arrow;
			           			                               }));
			           		}
			           	}
			           	else if (ProductInfoV3 != null)
			           	{
			           		// --------------------------------------------------
			           		// Version 3
			           		// --------------------------------------------------
			           		var newProductInfo = ProductV3Manager.GetProductInfo(ApiMethods.DevelopmentUrl, ConnectedDeviceId);
			           		// The V3 record is fetched by the same ConnectedDeviceId as on the V4
			           		// path, but with the V3 manager.
			           		if (newProductInfo != null)
			           		{
			           			Dispatcher.Invoke(
			           				new Action(() =>
			           				         {
			           				         	// If ProductInfoV3 is null when this callback runs,
			           				         	// only the tester tab is collapsed. The flag stays
			           				         	// clear and the worker carries on.
			           				         	if (showOnlyDeviceInfo)
			           				         	{
			           				         		testerTabPage.Visibility = Visibility.Collapsed;
			           				         		if (ProductInfoV3 != null)
			           				         		{
			           				         			ProcessProductDetailsV3(ProductInfoV3, "");
			           				         			SetScreenAccess();
			           				         			loginButton.Visibility = Visibility.Visible;
			           				         			assignDeviceButton.Visibility = Visibility.Visible;
			           				         			fileOpenButton.Visibility = Visibility.Visible;
			           				         			menuLogin.Visibility = Visibility.Collapsed;
			           				         			fileMenu.Visibility = Visibility.Collapsed;
			           				         			statusLabel.Content = "";
			           				         			LoadCompleted = true;
			           				         			if (ConnectedDeviceDetails != null)
			           				         			{
			           				         				MessageBox.Show(Application.Current.MainWindow,
			           				         				                "The device brand does not match the device manager brand. Please contact your service provider.", 
			           				         				                "Device not legal", 
			           				         				                MessageBoxButton.OK, 
			           				         				                MessageBoxImage.Exclamation);
			           				         			}
			           				         			else
			           				         			{
			           				         				MessageBox.Show(Application.Current.MainWindow,
			           				         				                "The device brand does not match the device manager brand. Please contact your service provider. Please ensure that there is an internet connection present!", 
			           				         				                "Device not legal", 
			           				         				                MessageBoxButton.OK, 
			           				         				                MessageBoxImage.Exclamation);
			           				         			}
			           				         			BreakOutOfConnectionLoop = true;
			           				         			return;
			           				         		}
			           				         	}
			           				         	else
			           				         	{
			           				         		// Program numbers 248 and 251 show the tester tab
			           				         		// and return early. That return skips the collapse
			           				         		// that every other number reaches.
			           				         		switch (newProductInfo.ProgramNumber)
			           				         		{
			           				         			case 248:
			           				         				testerTabPage.Visibility = Visibility.Visible;
			           				         				return;
			           				         			case 251:
			           				         				testerTabPage.Visibility = Visibility.Visible;
			           				         				return;
			           				         		}
			           				         		
			           				         		testerTabPage.Visibility = Visibility.Collapsed;
			           				         	}
			           				         }));
			           			// As on the V4 path, the flag set inside the callback is what
			           			// stops the worker.
			           			if (BreakOutOfConnectionLoop)
			           				return;
			           			
			           			var hardwareReleaseTypeList =
			           				HardwareReleaseTypeManager.GetHardwareReleaseTypeList(ApiMethods.DevelopmentUrl,
			           				                                                      true);
			           			// The hardware-release check and status text match the V4 path,
			           			// using the V3 record's CalculatedHardwareReleaseID.
			           			Dispatcher.Invoke(
			           				new Action(() =>
			           				         {
			           				         	if (!hardwareReleaseTypeList.Exists(h => h.ID == newProductInfo.CalculatedHardwareReleaseID))
			           				         	{
			           				         		MessageBox.Show(Application.Current.MainWindow,
			           				         		                "The hardware release (" + newProductInfo.CalculatedHardwareReleaseID + ") was not detected. Please contact your manufacturer!",
			           				         		                "Invalid Hardware Release", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			           				         		BreakOutOfConnectionLoop = true;
			           				         		SetConnectionImage("disconnected");
			           				         		return;
			           				         	}
			           				         	
			           				         	if (connectionFactory.IsSerial)
			           				         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + connectionFactory.SerialPort.PortName;
			           				         	else
			           				         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + "192.168.4.1";
			           				         }));
			           			if (BreakOutOfConnectionLoop)
			           				return;
			           			
			           			Dispatcher.Invoke(
			           				new Action(() =>
			           				         {
			           				         	// ProductInfoV3 still holds the previous record
			           				         	// here. It is replaced only when the configuration
			           				         	// is loaded below.
			           				         	SetConnectionImage("connected");
			           				         	
			           				         	if (ProductInfoV3 != null)
			           				         	{
			           				         		ProcessProductDetailsV3(ProductInfoV3, "");
			           				         		SetScreenAccess();
			           				         	}
			           				         }));
			           			
			           			// A null CarTypeLow register read ends the V3 sequence, as it does
			           			// for V4.
			           			if (connectionFactory.ReadDeviceRegister((int)ModbusCmdStructure.CarTypeLow, _deviceInstance.DeviceMode, false) != null)
			           			{
			           				byte[] deviceSetupData = null;
			           				if (useDeviceConfiguration == false)
			           				{
			           					deviceSetupData = connectionFactory.ReadSetupDataTable();
			           					if (deviceSetupData == null)
			           					{
			           						// On this V3 path the retry prompt appears whether or
			           						// not the device controller panel is visible. No ECU
			           						// read follows the table.
			           						Dispatcher.Invoke(
			           							new Action(() =>
			           							         {
			           							         	// The retry question is asked again after each
			           							         	// failed re-read, until a read succeeds or the
			           							         	// answer is No.
			           							         	while (deviceSetupData == null)
			           							         	{
			           							         		if (MessageBox.Show(Application.Current.MainWindow, "The setup table data string was not read correctly. Do you want to retry?", "Setup Table Error", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
			           							         		{
			           							         			BreakOutOfConnectionLoop = true;
			           							         			return;
			           							         		}
			           							         		Thread.Sleep(250);
			           							         		deviceSetupData = connectionFactory.ReadSetupDataTable();
			           							         	}
			           							         }));
			           						if (BreakOutOfConnectionLoop)
			           							return;
			           					}
			           				}
			           				
			           				// From here the V3 path goes straight to the program-number
			           				// check, without the serial-number device switch of the V4
			           				// path.
			           				ReadCurrentFiles(true);
			           				
			           				// The device's program number comes from the V3 record's
			           				// ProgramNumber rather than a firmware field.
			           				if (_swSetting.ProgramNo != newProductInfo.ProgramNumber)
			           				{
			           					Dispatcher.Invoke(
			           						new Action(() =>
			           						         {
			           						         	if (ConnectionForm != null)
			           						         	{
			           						         		ConnectionForm.Close();
			           						         		ConnectionForm = null;
			           						         	}
			           						         	MessageBox.Show(Application.Current.MainWindow, 
			           						         	                "The program number differs. The current open map will be auto saved and the new settings be loaded.", 
			           						         	                "Program number differs",
			           						         	                MessageBoxButton.OK, 
			           						         	                MessageBoxImage.Exclamation);
			           						         	
			           						         	ProductInfoV3 = newProductInfo;
			           						         	LoadConnectedDeviceDetails(deviceSetupData);
			           						         }));
			           				}
			           				
			           				// ========================================================================================
			           				// Load the appropriate configuration for this device
			           				// ========================================================================================
			           				
			           				if (_swSetting.ProgramNo == newProductInfo.ProgramNumber && useDeviceConfiguration == false)
			           				{
			           					Dispatcher.Invoke(
			           						new Action(() =>
			           						         {
			           						         	ProductInfoV3 = newProductInfo;
			           						         	LoadConnectedDeviceDetails(deviceSetupData);
			           						         }));
			           				}
			           				else if (useDeviceConfiguration == true)
			           				{
			           					Dispatcher.Invoke(
			           						new Action(() =>
			           						         {
			           						         	ProductInfoV3 = newProductInfo;
			           						         	LoadConnectedDeviceDetails(deviceSetupData);
			           						         }));
			           				}
			           				
			           				// A missing setup table, as when useDeviceConfiguration is
			           				// true, ends the thread before the status and prompt.
			           				if (deviceSetupData == null)
			           					return;
			           				
			           				// The 7-byte header is dropped as on the V4 path. For example,
			           				// a 21-byte table gives the 14 data bytes that the check below
			           				// needs.
			           				var data = new byte[deviceSetupData.Length - 7];
			           				Array.Copy(deviceSetupData, 7, data, 0, deviceSetupData.Length - 7);
			           				
			           				Dispatcher.Invoke(
			           					new Action(() =>
			           					         {
			           					         	if (connectionFactory.IsSerial)
			           					         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + connectionFactory.SerialPort.PortName + " (Offline Map Opened)";
			           					         	else
			           					         		connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + "192.168.4.1" + " (Offline Map Opened)";
			           					         	
			           					         	if (deviceControllerPanel.IsVisible)
			           					         	{
			           					         		ProductInfoV3 = newProductInfo;
			           					         		if (connectionFactory.IsSerial)
			           					         			connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + connectionFactory.SerialPort.PortName;
			           					         		else
			           					         			connectionStatusLabel.Content = "Device connected: " + hardwareReleaseTypeList.Find(h => h.ID == newProductInfo.CalculatedHardwareReleaseID).Description + " on " + "192.168.4.1";
			           					         		// The V3 check needs 14 data bytes where V4 needs
			           					         		// 12, with the same test of data[9] against 250.
			           					         		if (data.Length == 14 && data[9] == 250)
			           					         			ShowUploadDownloadConfirm(true, false, false);
			           					         		else
			           					         			ShowUploadDownloadConfirm(false, false, false);
			           					         	}
			           					         }));
			           			}
			           		}
			           		else
			           		{
			           			// With no V3 record from the portal, only the status label and
			           			// cursor are reset.
			           			Dispatcher.BeginInvoke((Action)(() =>
			           			                               {
			           			                               	statusLabel.Content = "";
			           			                               	Cursor = Cursors.Arrow;
			           			                               }));
			           		}
			           	}
			           }).Start();
		}

		// The portal DeviceID of the connected device's record, 0 without one.
		private int ConnectedDeviceId
		{
			get { return ConnectedDeviceDetails != null ? ConnectedDeviceDetails.DeviceID : 0; }
		}

		/// <summary>
		/// Fills the current map settings with the program number of the open map file when
		/// readMapFile is set and a map is open, else of the product on screen; the current portal
		/// device with the connected device's record; and the device instance with that record's
		/// DeviceID and the connected serial number.
		/// </summary>
		public void ReadCurrentFiles(bool readMapFile)
		{
			// The map file is read only when readMapFile is set and mapPathDetail is not empty.
			// Otherwise both parsers get null.
			byte[] mapProductData = readMapFile && mapPathDetail != "" ? GlobalMethods.ReadProductDataFromFile(mapPathDetail) : null;
			// Both parsers are given the same bytes, and the V4 result wins when both return a
			// record.
			ProductV4 mapProductV4 = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV4(mapProductData);
			ProductV3 mapProductV3 = SharedDeviceMethods.ReadProductInfoDataFromByteArrayV3(mapProductData);

			// The order of precedence is map V4, then map V3, then the V4 record on screen, then
			// the V3 record on screen. If none is available, ProgramNo keeps its earlier value.
			if (mapProductV4 != null)
				_swSetting.ProgramNo = mapProductV4.FirmwareProgramNo;
			else if (mapProductV3 != null)
				_swSetting.ProgramNo = mapProductV3.ProgramNumber;
			else if (ProductInfoV4 != null)
				_swSetting.ProgramNo = ProductInfoV4.FirmwareProgramNo;
			else if (ProductInfoV3 != null)
				_swSetting.ProgramNo = ProductInfoV3.ProgramNumber;

			// Without a connected device record, _device becomes a new Device, so later reads of
			// _device.ProductID and BrandID do not meet null.
			_device = ConnectedDeviceDetails ?? new Device();
			// DevManDeviceId takes the connected record's DeviceID, or 0 when there is none.
			_deviceInstance.DevManDeviceId = ConnectedDeviceId;
			// The V4 serial joins serial bytes 3, 2, 1, 0 in that order, each padded to three
			// digits. For example, 1, 23, 200, 5 gives "001 023 200 005". The V3 serial pads three
			// values to two digits, so 7, 12, 3 gives "07 12 03".
			if (ProductInfoV4 != null)
				_deviceInstance.SerialNumber = string.Join(" ", new[] { ProductInfoV4.DeviceSerialNumber3, ProductInfoV4.DeviceSerialNumber2, ProductInfoV4.DeviceSerialNumber1, ProductInfoV4.DeviceSerialNumber0 }.Select(b => b.ToString().PadLeft(3, '0')));
			else if (ProductInfoV3 != null)
				_deviceInstance.SerialNumber = string.Join(" ", new[] { ProductInfoV3.SerialNumber1, ProductInfoV3.SerialNumber2, ProductInfoV3.SerialNumber3 }.Select(b => b.ToString().PadLeft(2, '0')));
		}

		/// <summary>
		/// Makes the portal device with this ID the current one: the device instance is linked to
		/// it and the current record takes its ID.
		/// </summary>
		public void UpdateCurrentDevice(int id)
		{
			// Both IDs are set together, so the device-switch check, which compares _device.ID
			// with DevManDeviceId, finds them equal afterwards.
			_deviceInstance.DevManDeviceId = id;
			_device.ID = id;
		}
	}
}
