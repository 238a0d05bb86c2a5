using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace IxvaNo
{
    /// <summary>
    /// Asks the admin for login and password. A pair saved by HelpAdminWindow.CheckAccess in log.pwd
    /// (login on the first line, password on the second, protected for the current Windows user) is
    /// filled in.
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
            string[] lines;
            try
            {
                lines = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes("log.pwd"), null, DataProtectionScope.CurrentUser)).Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            }
            catch (CryptographicException)
            {
                // A pair saved in plain text, or by another user, is not filled in.
                return;
            }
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
