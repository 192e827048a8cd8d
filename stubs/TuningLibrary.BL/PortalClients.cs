// Stand-in for the maker's portal and API clients in TuningLibrary.BL. Each lookup is a plain
// HTTP GET of the URL it is given, with its arguments in the query string, and reads the JSON
// answer. Any failure gives null (an empty list for list lookups). The portal and the API
// server themselves are hosts and are not part of this stand-in.
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using TuningLibrary.BL.Methods;

namespace TuningLibrary.BL.Utility
{
    public static class ApiMethods
    {
        // The API address is a setting of the program ("DevelopmentUrl").
        public static string DevelopmentUrl
        {
            get { return ConfigurationMethods.RetrieveSettings("DevelopmentUrl", TypeCode.String); }
        }

        internal static T GetJson<T>(string url) where T : class
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return JsonConvert.DeserializeObject<T>(client.DownloadString(url));
                }
            }
            catch
            {
                return null;
            }
        }

        internal static string Query(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
    }
}

namespace TuningLibrary.BL.Entities.Product
{
    using TuningLibrary.BL.Utility;

    public static class ProductV4Manager
    {
        public static ProductV4 GetProductInfo(string url, int deviceID, bool flag)
        {
            return ApiMethods.GetJson<ProductV4>(url + "/products/v4?deviceID=" + deviceID + "&flag=" + flag);
        }
    }

    public static class ProductV3Manager
    {
        public static ProductV3 GetProductInfo(string url, int deviceID)
        {
            return ApiMethods.GetJson<ProductV3>(url + "/products/v3?deviceID=" + deviceID);
        }
    }
}

namespace TuningLibrary.BL.Entities.Device
{
    using TuningLibrary.BL.Utility;

    public static class DevicesManager
    {
        public static Device GetDeviceBySerialNumber(string url, string serialNumber)
        {
            return ApiMethods.GetJson<Device>(url + "/devices?serialNumber=" + ApiMethods.Query(serialNumber));
        }

        public static Device GetDeviceFromDeviceMultipleSerialNumbers(string url, int devManDeviceId, string serialNumber)
        {
            return ApiMethods.GetJson<Device>(url + "/devices/multipleSerialNumbers?deviceID=" + devManDeviceId + "&serialNumber=" + ApiMethods.Query(serialNumber));
        }
    }
}

namespace TuningLibrary.BL.Entities.HardwareReleaseType
{
    using TuningLibrary.BL.Utility;

    public static class HardwareReleaseTypeManager
    {
        public static List<HardwareReleaseType> GetHardwareReleaseTypeList(string url, bool flag)
        {
            return ApiMethods.GetJson<List<HardwareReleaseType>>(url + "/hardwareReleaseTypes?flag=" + flag) ?? new List<HardwareReleaseType>();
        }
    }
}
