using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    public class SetupTableTests
    {
        private static byte[] Table()
        {
            byte[] table = new byte[2048];
            for (int i = 0; i < table.Length; i++)
            {
                // Multiplying by 7 wraps past 255 and gives varied bytes, so a shifted or skipped
                // byte breaks the round trip.
                table[i] = (byte)(i * 7);
            }
            return table;
        }

        [Fact]
        public void TableReadAndWrittenBackGivesTheSameBytes()
        {
            byte[] table = Table();

            var setupTable = DeviceMethods.ReadSetupTableFromByte(table);

            Assert.Equal(2048, setupTable.FlashMemory);
            Assert.Equal(table, DeviceMethods.CreateSetupTableByteArray(setupTable, false));
        }

        [Fact]
        public void ChangedLockComesBackAtBytes236To238()
        {
            var setupTable = DeviceMethods.ReadSetupTableFromByte(Table());
            setupTable.Password1 = 0;
            setupTable.Password2 = 12;
            setupTable.Password3 = 0;

            byte[] written = DeviceMethods.CreateSetupTableByteArray(setupTable, false);

            Assert.Equal(new byte[] { 0, 12, 0 }, new[] { written[236], written[237], written[238] });
            // The untouched neighbours show that the three password bytes occupy exactly 236 to
            // 238.
            Assert.Equal(Table()[235], written[235]);
            Assert.Equal(Table()[239], written[239]);
        }

        [Fact]
        public void EmptyOrMissingTableReadsAsNull()
        {
            // Empty and null input both give null rather than throwing.
            Assert.Null(DeviceMethods.ReadSetupTableFromByte(new byte[0]));
            Assert.Null(DeviceMethods.ReadSetupTableFromByte(null));
        }
    }
}
