/*
 * Holds a file's full bytes with a flash memory value, three password values, three serial number
 * values and a fail-safe value; it has no serialisation attributes and no logic.
 */
namespace DeviceManager.WPF.Entities.SetupTable
{
    public class SetupTable
    {
        public byte[] EntireFileData { get; set; }
        public int FlashMemory { get; set; }
        public int Password1 { get; set; }
        public int Password2 { get; set; }
        public int Password3 { get; set; }
        public int SerialNo1 { get; set; }
        public int SerialNo2 { get; set; }
        public int SerialNo3 { get; set; }
        public int failSafeValue { get; set; }
    }
}
