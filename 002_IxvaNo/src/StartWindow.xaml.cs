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
