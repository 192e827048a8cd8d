/*
 * Shows the release notes window; the constructor only loads its XAML, which holds all of its
 * content.
 */
using System.Windows;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Controls.ReleaseNotes
{
    /// <summary>
    /// Interaction logic for ReleaseNotes.xaml
    /// </summary>
    public partial class ReleaseNotes : Window
    {
        public ReleaseNotes()
        {
            this.InitializeComponent();
        }
    }
}
