using System;
using DeviceManager.WPF.Entities.SetupTable;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Reads and writes the device's setup table. Bytes 236, 237 and 238 hold the device lock
    /// (Password1 to Password3).
    /// </summary>
    public static class DeviceMethods
    {
        public const int PasswordOffset = 236;

        public static SetupTable ReadSetupTableFromByte(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            return new SetupTable
            {
                EntireFileData = (byte[])data.Clone(),
                FlashMemory = data.Length,
                Password1 = data[PasswordOffset],
                Password2 = data[PasswordOffset + 1],
                Password3 = data[PasswordOffset + 2]
            };
        }

        // The flag is passed false by its only caller and changes nothing.
        public static byte[] CreateSetupTableByteArray(SetupTable table, bool flag)
        {
            byte[] data = (byte[])table.EntireFileData.Clone();
            data[PasswordOffset] = Convert.ToByte(table.Password1);
            data[PasswordOffset + 1] = Convert.ToByte(table.Password2);
            data[PasswordOffset + 2] = Convert.ToByte(table.Password3);
            return data;
        }
    }
}
