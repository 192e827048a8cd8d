using System;
using DeviceManager.WPF.Methods;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    public class PrintBarcodeTests
    {
        private const string StartB = "11010010000";
        private const string StopPattern = "1100011101011";

        [Fact]
        public void DeviceCodeAndSerialEncodeWithStartChecksumAndStop()
        {
            // Checksum by hand: 104 + the sum of position * (character - 32) over
            // "VE001002003004" is 1974, and 1974 mod 103 = 17, whose pattern is 10011100110.
            string pattern = new Encoder().Encode("VE001002003004");

            // Fourteen characters plus start and checksum make 16 symbols of 11 modules each, and
            // the stop pattern adds 13: 189 modules.
            Assert.Equal(11 * 16 + 13, pattern.Length);
            Assert.StartsWith(StartB, pattern);
            Assert.EndsWith("10011100110" + StopPattern, pattern);
        }

        [Fact]
        public void ImageIsOneModuleWidthPerPatternModule()
        {
            string pattern = new Encoder().Encode("PX001002003004");

            using (var image = new BarcodeImage().CreateImage(pattern, 2, true, "PX001002003004"))
            {
                // With a module width of 2, each pattern module becomes 2 pixels, and the caption
                // must not widen the image.
                Assert.Equal(pattern.Length * 2, image.Width);
            }
        }

        [Fact]
        public void CharacterOutsideCodeSetBIsRejected()
        {
            // Code set B covers only character codes 32 to 127, so an accented letter must throw
            // rather than encode.
            Assert.Throws<ArgumentException>(() => new Encoder().Encode("VE\u00e9"));
        }
    }
}
