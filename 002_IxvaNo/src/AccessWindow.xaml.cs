using System.IO;
using System.Windows;

namespace IxvaNo
{
    /// <summary>
    /// Asks the admin for login and password. A pair saved by HelpAdminWindow.CheckAccess in log.pwd
    /// (login on the first line, password on the second) is filled in.
    /// </summary>
    public partial class AccessWindow : Window
    {
        public string Login { get { return tbLogin.Text; } }
        public string Password { get { return pbPassword.Password; } }
        public bool SavePassword { get { return cbSavePassword.IsChecked == true; } }

        public AccessWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            if (!File.Exists("log.pwd")) return;
            string[] lines = File.ReadAllText("log.pwd").Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            tbLogin.Text = lines[0];
            pbPassword.Password = lines.Length > 1 ? lines[1] : string.Empty;
            cbSavePassword.IsChecked = true;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
