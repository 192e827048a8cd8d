// Stand-in for the shared methods of the maker's TuningLibrary.BL library: settings, the
// product tables, classification data, the portal calls, the blacklist decoding and the map
// file reader.
//
// Product table layouts (one byte each, in this order; the order follows the members that
// the program copies from a V3 table into a V4 one):
//   V4, 28 bytes: 0 HardwareReleaseLowID, 1 HardwareReleaseHighID, 2 ProductReleaseID,
//     3 HardwareClassID, 4 FirmwareTypeLocked, 5 FirmwareNumberLocked, 6 FirmwareClassID,
//     7 FirmwareProgramNo, 8 SoftwareVersion, 9 ProtocolVersion, 10 FirmwareVersion,
//     11 CustomerHighByte, 12 CustomerLowByte, 13-16 DeviceSerialNumber3..0,
//     17-19 FlashSerialNumber2..0, 20 SponsorCounter, 21 StartStatus, 22-25 RandomCode3..0,
//     26 DeviceStatus, 27 ID.
//   V3, 17 bytes: 0 HardwareReleaseFirstID, 1 HardwareReleaseSecondID, 2 ProductReleaseID,
//     3 HardwareClassID, 4 ProgramLockNumber, 5 FirmwareClassID, 6 ProgramNumber,
//     7 SoftwareVersion, 8 ProtocolVersion, 9 FirmwareVersionID, 10 CustomerHighByte,
//     11 CustomerLowByte, 12-14 SerialNumber3..1, 15 DeviceStatus, 16 reserved.
//   The customer code is high byte * 256 + low byte; the hardware release is the second
//   (high) ID * 256 + the first (low) ID.
//
// Blacklist encoding of this stand-in: Base64 of the UTF-8 text; text that does not decode
// gives "".
//
// Map file layout of this stand-in: text lines "Product=<hex bytes>", "Setup=<hex bytes>" and
// "SoftwareVersion=<text>".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using TuningLibrary.BL.Entities.Device;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.ConnectionFactory;
using TuningLibrary.BL.Utility;

namespace TuningLibrary.BL.Methods
{
    public static class ConfigurationMethods
    {
        private static readonly object SettingsLock = new object();

        // The settings live in the appSettings of the running executable's .config file.
        public static string RetrieveSettings(string key, TypeCode typeCode)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (value != null)
            {
                return value;
            }

            switch (typeCode)
            {
                case TypeCode.Boolean:
                    return "False";
                case TypeCode.Empty:
                case TypeCode.Object:
                case TypeCode.DBNull:
                case TypeCode.Char:
                case TypeCode.DateTime:
                case TypeCode.String:
                    return "";
                default:
                    return "0";
            }
        }

        public static void SaveSettings(string key, string value)
        {
            lock (SettingsLock)
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (configuration.AppSettings.Settings[key] == null)
                {
                    configuration.AppSettings.Settings.Add(key, value);
                }
                else
                {
                    configuration.AppSettings.Settings[key].Value = value;
                }

                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }

    public static class EncryptionMethods
    {
        public static string DecryptString(string encoded)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }
            catch
            {
                return "";
            }
        }
    }

    public static class GlobalMethods
    {
        public static byte[] ReadProductDataFromFile(string path)
        {
            return HexToBytes(ReadMapValue(path, "Product"));
        }

        public static byte[] ReadSetupDataFromFile(string path)
        {
            return HexToBytes(ReadMapValue(path, "Setup"));
        }

        public static string ReadMapOtherDataFromFile(string path)
        {
            return ReadMapValue(path, "SoftwareVersion");
        }

        private static string ReadMapValue(string path, string name)
        {
            try
            {
                string line = File.ReadLines(path).FirstOrDefault(l => l.StartsWith(name + "="));
                return line == null ? null : line.Substring(name.Length + 1).Trim();
            }
            catch
            {
                return null;
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            try
            {
                hex = hex.Replace(" ", "");
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return hex.Length % 2 == 0 ? bytes : null;
            }
            catch
            {
                return null;
            }
        }
    }

    public static class SharedDeviceMethods
    {
        public static ProductV4 ReadProductInfoDataFromByteArrayV4(byte[] data)
        {
            if (data == null || data.Length != 28)
            {
                return null;
            }

            return new ProductV4
            {
                HardwareReleaseLowID = data[0],
                HardwareReleaseHighID = data[1],
                ProductReleaseID = data[2],
                HardwareClassID = data[3],
                FirmwareTypeLocked = data[4],
                FirmwareNumberLocked = data[5],
                FirmwareClassID = data[6],
                FirmwareProgramNo = data[7],
                SoftwareVersion = data[8],
                ProtocolVersion = data[9],
                FirmwareVersion = data[10],
                CustomerHighByte = data[11],
                CustomerLowByte = data[12],
                DeviceSerialNumber3 = data[13],
                DeviceSerialNumber2 = data[14],
                DeviceSerialNumber1 = data[15],
                DeviceSerialNumber0 = data[16],
                FlashSerialNumber2 = data[17],
                FlashSerialNumber1 = data[18],
                FlashSerialNumber0 = data[19],
                SponsorCounter = data[20],
                StartStatus = data[21],
                RandomCode3 = data[22],
                RandomCode2 = data[23],
                RandomCode1 = data[24],
                RandomCode0 = data[25],
                DeviceStatus = data[26],
                ID = data[27],
                CalculatedCustomerCode = data[11] * 256 + data[12],
                CalculatedHardwareReleaseID = data[1] * 256 + data[0]
            };
        }

        public static byte[] CreateProductByteArrayV4(ProductV4 product)
        {
            return new byte[]
            {
                product.HardwareReleaseLowID, product.HardwareReleaseHighID, product.ProductReleaseID, product.HardwareClassID,
                product.FirmwareTypeLocked, product.FirmwareNumberLocked, product.FirmwareClassID, product.FirmwareProgramNo,
                product.SoftwareVersion, product.ProtocolVersion, product.FirmwareVersion, product.CustomerHighByte, product.CustomerLowByte,
                product.DeviceSerialNumber3, product.DeviceSerialNumber2, product.DeviceSerialNumber1, product.DeviceSerialNumber0,
                product.FlashSerialNumber2, product.FlashSerialNumber1, product.FlashSerialNumber0, product.SponsorCounter, product.StartStatus,
                product.RandomCode3, product.RandomCode2, product.RandomCode1, product.RandomCode0, product.DeviceStatus, (byte)product.ID
            };
        }

        public static ProductV3 ReadProductInfoDataFromByteArrayV3(byte[] data)
        {
            if (data == null || data.Length != 17)
            {
                return null;
            }

            return new ProductV3
            {
                HardwareReleaseFirstID = data[0],
                HardwareReleaseSecondID = data[1],
                ProductReleaseID = data[2],
                HardwareClassID = data[3],
                ProgramLockNumber = data[4],
                FirmwareClassID = data[5],
                ProgramNumber = data[6],
                SoftwareVersion = data[7],
                ProtocolVersion = data[8],
                FirmwareVersionID = data[9],
                CustomerHighByte = data[10],
                CustomerLowByte = data[11],
                SerialNumber3 = data[12],
                SerialNumber2 = data[13],
                SerialNumber1 = data[14],
                DeviceStatus = data[15],
                CalculatedCustomerCode = data[10] * 256 + data[11],
                CalculatedHardwareReleaseID = data[1] * 256 + data[0]
            };
        }

        // The device answers with its own table (17 bytes for V3, 28 for V4), so the flag
        // does not change the request.
        public static byte[] ReadProductInfoData(ConnectionFactory connection, bool isV3)
        {
            return connection.ReadProductTable();
        }

        public static int GetBit(int value, int bit)
        {
            return (value >> bit) & 1;
        }

        public static bool IsDeviceAllowedForCustomerCode(int customerCode, short brandingCustomerCode)
        {
            return customerCode == brandingCustomerCode;
        }

        public static bool IsDeviceBlacklisted(string serialNumber, int hardwareReleaseID, List<string> blacklistedDevices)
        {
            return blacklistedDevices != null && blacklistedDevices.Contains(serialNumber);
        }

        // Classification data: customer code high and low byte, hardware class, firmware type
        // locked, firmware number locked and mobile capable (1 or 0).
        public static byte[] BuildClassificationV4(Device device, ProductV4 product)
        {
            if (device == null || product == null)
            {
                return null;
            }

            return new byte[] { (byte)(device.CustomerCode >> 8), (byte)device.CustomerCode, (byte)device.HardwareClassTypeID, (byte)device.FirmwareTypeLocked, (byte)device.FirmwareNumberLocked, (byte)(device.MobileCapable ? 1 : 0) };
        }

        // V3 devices have no firmware type lock, so that byte is left out.
        public static byte[] BuildClassificationV3(Device device, ProductV3 product)
        {
            if (device == null || product == null)
            {
                return null;
            }

            return new byte[] { (byte)(device.CustomerCode >> 8), (byte)device.CustomerCode, (byte)device.HardwareClassTypeID, (byte)device.FirmwareNumberLocked, (byte)(device.MobileCapable ? 1 : 0) };
        }

        public static Device GetPortalDetails(string url, string serialNumber, bool threeDigitSerial, int hardwareReleaseID, bool flag)
        {
            return ApiMethods.GetJson<Device>(url + "/getDeviceDetails?serialNumber=" + ApiMethods.Query(serialNumber) + "&threeDigitSerial=" + threeDigitSerial + "&hardwareReleaseID=" + hardwareReleaseID + "&flag=" + flag);
        }

        public static void LogLoadedFirmware(string url, Device device, string firmwareFileName, string application)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadString(url + "/logLoadedFirmware?deviceID=" + device.DeviceID + "&firmwareFileName=" + ApiMethods.Query(Path.GetFileName(firmwareFileName)) + "&application=" + ApiMethods.Query(application));
                }
            }
            catch
            {
            }
        }

        // The names that a directory listing links to, or null when it cannot be read.
        public static List<string> ListDirectoryFolders(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    string page = client.DownloadString(url);
                    return Regex.Matches(page, "href\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase).Cast<Match>().Select(m => Uri.UnescapeDataString(m.Groups[1].Value)).ToList();
                }
            }
            catch
            {
                return null;
            }
        }

        public static void OpenCorrectApplication(string tunerName, int applicationType, string version, SolidColorBrush color)
        {
            string fileName = AppDomain.CurrentDomain.BaseDirectory + tunerName + " Device Manager V" + version + ".exe";
            if (File.Exists(fileName))
            {
                Process.Start(fileName);
            }
        }

        // No branding art ships with the stand-in.
        public static ImageSource GetTunerImage(short customerCode)
        {
            return null;
        }

        public static ImageSource GetTunerIcon(short customerCode)
        {
            return null;
        }

        public static void SetDeviceImage(short customerCode, string hardwareRelease, Image target)
        {
        }
    }
}
