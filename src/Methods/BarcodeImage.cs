using System.Drawing;

namespace DeviceManager.WPF.Methods
{
    /// <summary>
    /// Draws a module pattern from Encoder as a bitmap: one bar per dark module, moduleWidth
    /// pixels wide, with the text under the bars when showText is true.
    /// </summary>
    public class BarcodeImage
    {
        private const int BarHeight = 60;
        private const int TextHeight = 20;

        public Image CreateImage(string pattern, int moduleWidth, bool showText, string text)
        {
            Bitmap bitmap = new Bitmap(pattern.Length * moduleWidth, BarHeight + (showText ? TextHeight : 0));
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                for (int module = 0; module < pattern.Length; module++)
                {
                    if (pattern[module] == '1')
                    {
                        graphics.FillRectangle(Brushes.Black, module * moduleWidth, 0, moduleWidth, BarHeight);
                    }
                }

                if (showText)
                {
                    using (Font font = new Font("Arial", 10))
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center })
                    {
                        graphics.DrawString(text, font, Brushes.Black, new RectangleF(0, BarHeight, bitmap.Width, TextHeight), format);
                    }
                }
            }
            return bitmap;
        }
    }
}
