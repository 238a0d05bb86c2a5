using System.Windows;
using IxvaNo.UserSide;

namespace IxvaNo
{
    /// <summary>Opens the user side (device list and support session) or the admin side.</summary>
    public partial class StartWindow : Window
    {
        public StartWindow()
        {
            InitializeComponent();
            // The licence dialog may have been the first window; the app ends when this one closes.
            Application.Current.MainWindow = this;
        }

        private void UserSide_Click(object sender, RoutedEventArgs e)
        {
            new DeviceListWindow_v2().Show();
        }

        private void AdminSide_Click(object sender, RoutedEventArgs e)
        {
            new HelpAdminWindow().Show();
        }
    }
}
