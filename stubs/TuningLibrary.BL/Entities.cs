// Stand-in for the entities of the maker's TuningLibrary.BL library: the device's product
// tables, the link commands, the portal's records and the lookup types, with the members
// that DeviceManager.WPF uses.
using System;
using System.Runtime.Serialization;

namespace TuningLibrary.BL
{
    public enum ModbusCmdStructure
    {
        CarTypeLow = 0
    }
}

namespace TuningLibrary.BL.Enum.Shared
{
    // The value of each command is the command code sent on the link (see ConnectionFactory).
    public enum CommandType : byte
    {
        FlashWrite = 1,
        DeviceClassification = 2,
        CloneWrite = 3,
        DeviceSerialisation = 4
    }
}

namespace TuningLibrary.BL.Entities.Command
{
    using TuningLibrary.BL.Enum.Shared;

    public class Command
    {
        public Command(CommandType type, byte[] commandData)
        {
            Type = type;
            CommandData = commandData;
        }

        public CommandType Type { get; set; }
        public byte[] CommandData { get; set; }
        public int Tries { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.Product
{
    // The 17-byte product table of a V3 device (layout in SharedDeviceMethods).
    public class ProductV3
    {
        public byte HardwareReleaseFirstID { get; set; }
        public byte HardwareReleaseSecondID { get; set; }
        public byte ProductReleaseID { get; set; }
        public byte HardwareClassID { get; set; }
        public byte ProgramLockNumber { get; set; }
        public byte FirmwareClassID { get; set; }
        public byte ProgramNumber { get; set; }
        public byte SoftwareVersion { get; set; }
        public byte ProtocolVersion { get; set; }
        public byte FirmwareVersionID { get; set; }
        public byte CustomerHighByte { get; set; }
        public byte CustomerLowByte { get; set; }
        public byte SerialNumber3 { get; set; }
        public byte SerialNumber2 { get; set; }
        public byte SerialNumber1 { get; set; }
        public byte DeviceStatus { get; set; }
        public int CalculatedCustomerCode { get; set; }
        public int CalculatedHardwareReleaseID { get; set; }
    }

    // The 28-byte product table of a V4 device (layout in SharedDeviceMethods).
    public class ProductV4
    {
        public int ID { get; set; }
        public byte HardwareReleaseLowID { get; set; }
        public byte HardwareReleaseHighID { get; set; }
        public byte ProductReleaseID { get; set; }
        public byte HardwareClassID { get; set; }
        public byte FirmwareTypeLocked { get; set; }
        public byte FirmwareNumberLocked { get; set; }
        public byte FirmwareClassID { get; set; }
        public byte FirmwareProgramNo { get; set; }
        public byte SoftwareVersion { get; set; }
        public byte ProtocolVersion { get; set; }
        public byte FirmwareVersion { get; set; }
        public byte CustomerHighByte { get; set; }
        public byte CustomerLowByte { get; set; }
        public byte DeviceSerialNumber3 { get; set; }
        public byte DeviceSerialNumber2 { get; set; }
        public byte DeviceSerialNumber1 { get; set; }
        public byte DeviceSerialNumber0 { get; set; }
        public byte FlashSerialNumber2 { get; set; }
        public byte FlashSerialNumber1 { get; set; }
        public byte FlashSerialNumber0 { get; set; }
        public byte SponsorCounter { get; set; }
        public byte StartStatus { get; set; }
        public byte RandomCode3 { get; set; }
        public byte RandomCode2 { get; set; }
        public byte RandomCode1 { get; set; }
        public byte RandomCode0 { get; set; }
        public byte DeviceStatus { get; set; }
        public int CalculatedCustomerCode { get; set; }
        public int CalculatedHardwareReleaseID { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.Device
{
    // The portal's record of a device, read from its JSON answers.
    public class Device
    {
        public int ID { get; set; }
        public int DeviceID { get; set; }
        public int ProductID { get; set; }
        public int BrandID { get; set; }
        public string SerialNo { get; set; }
        public string SerialNumber { get; set; }
        public string Description { get; set; }
        public short CustomerCode { get; set; }
        public int HardwareReleaseTypeID { get; set; }
        public int HardwareClassTypeID { get; set; }
        public int FirmwareTypeLocked { get; set; }
        public int FirmwareNumberLocked { get; set; }
        public bool MobileCapable { get; set; }
        public bool ForceAllowClassification { get; set; }
        public bool Blacklisted { get; set; }
        public bool Classified { get; set; }
        public bool TestOneCompleted { get; set; }
        public bool TestTwoCompleted { get; set; }
    }
}

namespace TuningLibrary.BL.Devices
{
    // The device instance the program is connected to, linked to a portal device.
    public class Device
    {
        public int DeviceMode { get; set; }
        public int DevManDeviceId { get; set; }
        public string SerialNumber { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.Branding
{
    // The branding of the application. Only customer code 1 has a branding.
    public class Branding
    {
        public Branding(short customerCode)
        {
            CustomerCode = customerCode;
            if (customerCode == 1)
            {
                TunerName = "Tuner";
                PromptTermsAndConditions = true;
                CanRebrand = false;
                DeviceManagerFileExtensions = "*.dmap";
            }
        }

        public short CustomerCode { get; private set; }
        public string TunerName { get; private set; }
        public bool PromptTermsAndConditions { get; private set; }
        public bool CanRebrand { get; private set; }
        public string DeviceManagerFileExtensions { get; private set; }
    }
}

namespace TuningLibrary.BL.Entities
{
    // A lookup type: an ID and its description.
    public abstract class LookupType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.ProductReleaseType
{
    public class ProductReleaseType : LookupType { }
}

namespace TuningLibrary.BL.Entities.HardwareClassType
{
    public class HardwareClassType : LookupType { }
}

namespace TuningLibrary.BL.Entities.FirmwareClassType
{
    public class FirmwareClassType : LookupType { }
}

namespace TuningLibrary.BL.Entities.FirmwareVersionType
{
    public class FirmwareVersionType : LookupType { }
}

namespace TuningLibrary.BL.Entities.HardwareReleaseType
{
    public class HardwareReleaseType : LookupType { }
}

namespace TuningLibrary.BL.Entities.Security
{
    [DataContract]
    [Serializable]
    public class SecurityResponse
    {
    }

    // The portal's answer to a V4 classification.
    public class IntResponse
    {
        public bool Success { get; set; }
        public int Value { get; set; }
    }
}
