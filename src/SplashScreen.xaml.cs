/*
 * Startup splash window: sets its title and optional subtitle once, and offers UpdateStatus, which
 * runs on the window's own dispatcher so that callers on any thread can change the status text.
 */
using System.Windows;
using System.Windows.Controls;

namespace dekupeo_desktop
{
    public partial class SplashScreen : Window
    {
        public SplashScreen()
        {
            InitializeComponent();
            SetVariantText();
        }

        private void SetVariantText()
        {
            this.Title = "Dekupeo";
            var subtitleText = this.FindName("subtitleText") as TextBlock;
            if (subtitleText != null)
            {
                subtitleText.Text = "Laser Cutting & Engraving Redefined";
            }
        }

        public void UpdateStatus(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                statusText.Text = message;
            });
        }
    }
}
