/*
 * Dialog that collects a device user's details and an admin choice. Once it loads, it lists every
 * Level 3 admin from the SQL database, lets the user fetch an email check code from a web service,
 * and validates the fields on OK before closing with DialogResult true. A caller then reads Admin
 * and User, which are built from the controls at the moment they are read.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using IxvaNo.Classes;

namespace IxvaNo.UserSide
{
    /// <summary>
    /// Interaction logic for RegisterDeviceWindow_v2.xaml
    /// </summary>
    public partial class RegisterDeviceWindow_v2 : Window
    {
        public UserAdmin Admin { get { return (UserAdmin)cbAdminList.SelectedItem; } }

        public UserDevice User
        {
            get
            {
                int phoneCode;
                // Text that is not a whole number, including an empty field, gives phone code 0. A
                // leading sign is accepted, so "+7" parses as 7.
                if (!int.TryParse(tbPhoneCode.Text, out phoneCode)) { phoneCode = 0; }
                return new UserDevice { Email = tbEmail.Text, PhoneCode = phoneCode, Phone = tbPhone.Text, Username = tbUsername.Text, IsNews = cbIsNews.IsChecked == true };
            }
        }

        public ObservableCollection<UserAdmin> AdminList { get; set; }

        public string EmailVerificationCode { get; set; }

        public RegisterDeviceWindow_v2()
        {
            InitializeComponent();
            Loaded += RegisterDeviceWindow_Loaded;
            AdminList = new ObservableCollection<UserAdmin>();
            // Sets a random local code, so validation has a non-empty expected value before any
            // code is fetched.
            EmailVerificationCode = CreateVerificationCode();


            DataContext = this;
        }

        private static string CreateVerificationCode()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // 10000 plus a remainder in 0..89998 keeps the code at five digits, from 10000 to
            // 99998; a random value of 90000 leaves 1 and yields "10001".
            return (10000 + BitConverter.ToUInt32(bytes, 0) % 89999).ToString();
        }

        private void RegisterDeviceWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadAdminList clears the collection first, so a repeated Loaded event does not
            // duplicate entries.
            LoadAdminList();
        }

        private void LoadAdminList()
        {
            AdminList.Clear();
            using (var con = Database.GetConnection())
            {
                var com = con.CreateCommand();
                // No country filter applies here: every admin at Level 3 is listed, ordered by
                // username.
                com.CommandText = "SELECT DISTINCT ua.[Id], ua.[Username] FROM [UserAdmin] AS ua WHERE ua.[Level]=3 ORDER BY ua.[Username]";
                using (var dr = com.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        AdminList.Add(new UserAdmin
                        {
                            Id = dr.GetGuid(0),
                            Username = dr.GetString(1)
                        });
                    }
                }
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string errMessage;
            if (WrongInputData(out errMessage))
            {
                MessageBox.Show(Utils.Localization("Message_BadInputData") + "\r\n" + errMessage, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Stops at the first failed check, in the order admin, email, phone, username, email code,
        /// licence box, and returns true with a single bulleted line for that field. It returns
        /// false only when every check passes.
        /// </summary>
        private bool WrongInputData(out string message)
        {
            message = string.Empty;
            if (cbAdminList.SelectedItem == null)
            {
                message += string.Format(" * {0}\r\n", Utils.Localization("RegisterDeviceWindow_Admin"));
                return true;
            }
            if (!Utils.IsValidEmail(tbEmail.Text))
            {
                message += string.Format(" * {0}\r\n", Utils.Localization("RegisterDeviceWindow_Email"));
                return true;
            }
            if (tbPhone.Text.Length == 0)
            {
                message += string.Format(" * {0}\r\n", Utils.Localization("RegisterDeviceWindow_Phone"));
                return true;
            }
            if (tbUsername.Text.Length == 0)
            {
                message += string.Format(" * {0}\r\n", Utils.Localization("RegisterDeviceWindow_Username"));
                return true;
            }
            // The entered code must equal the expected one exactly, including case and any
            // surrounding whitespace.
            if (EmailVerificationCode != tbEmailCode.Text)
            {
                message += string.Format(" * {0}\r\n", Utils.Localization("RegisterDeviceWindow_EmailCode"));
                return true;
            }
            if ((cbIsLicence.IsChecked == null) || (!cbIsLicence.IsChecked.Value))
            {
                message += string.Format(" * {0}\r\n", Utils.Localization("RegisterDeviceWindow_IsLicence"));
                return true;
            }

            return false;
        }

        private void SendEmailCodeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Utils.IsValidEmail(tbEmail.Text))
            {
                MessageBox.Show(Utils.Localization("Message_EmailAddressWrong"), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var request = WebRequest.Create(string.Format("http://registration2.example/Helper/EmailVerificationCode?email={0}", Uri.EscapeDataString(tbEmail.Text)));
            try
            {
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    // The full response text becomes the expected code and replaces the local
                    // random one.
                    EmailVerificationCode = reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                // A failed request leaves the earlier expected code unchanged.
                MessageBox.Show(Utils.Localization("Message_NetworkConfigFailed"), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The confirmation names the address the code was requested for.
            MessageBox.Show(Utils.Localization("Message_VerificationCodeSended") + "\r\n" + tbEmail.Text, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
