// Stand-in for WpfAnimatedGif's ImageBehavior (the NuGet package is not served here).
// It shows the source in the image, which displays a GIF's first frame, and keeps the
// repeat behaviour as an attached value; it does not animate.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty RepeatBehaviorProperty =
            DependencyProperty.RegisterAttached("RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(default(RepeatBehavior)));

        public static void SetAnimatedSource(Image image, ImageSource source)
        {
            image.Source = source;
        }

        public static void SetRepeatBehavior(Image image, RepeatBehavior value)
        {
            image.SetValue(RepeatBehaviorProperty, value);
        }
    }
}
