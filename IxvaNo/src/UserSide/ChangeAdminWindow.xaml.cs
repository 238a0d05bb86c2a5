/*
 * Loads the top-level administrators and the current device user's administrator from the
 * database, preselects that administrator, and then binds the window to itself. The constructor's
 * order matters: selection needs both the list and the user, and DataContext is set last so the
 * bindings first read a filled list and a chosen item. OK and Cancel report the dialog result, and
 * each selection change toggles OK.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using IxvaNo.Annotations;
using IxvaNo.Classes;

namespace IxvaNo.UserSide
{
    /// <summary>
    ///     Interaction logic for ChangeAdminWindow.xaml
    /// </summary>
    public partial class ChangeAdminWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// These plain auto-properties raise no change events, so they work with the bindings only
        /// because the constructor fills them before DataContext is set.
        /// </summary>
        public ObservableCollection<UserAdmin> AdminList { get; set; }
        public UserAdmin SelectedAdmin { get; set; }
        public UserDevice CurrentUser { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public ChangeAdminWindow()
        {
            InitializeComponent();

            LoadAdminList();
            LoadCurrentUser();
            SelectCurrentAdmin();

            DataContext = this;
        }

        private void LoadAdminList()
        {
            AdminList = new ObservableCollection<UserAdmin>();

            using (var connection = Database.GetConnection())
            {
                var cmd = connection.CreateCommand();
                // Only Level 3 rows are listed, sorted by Username so the combo box shows them
                // alphabetically.
                cmd.CommandText =
                    "SELECT DISTINCT ua.[Id], ua.[Username] FROM [UserAdmin] AS ua WHERE ua.[Level]=3 ORDER BY ua.[Username]";
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        AdminList.Add(new UserAdmin
                        {
                            Id = reader.GetGuid(0),
                            Username = reader.GetString(1),
                        });
                }
            }
        }

        private void LoadCurrentUser()
        {
            var currentId = new RegistryXdb().GetRegistryId();
            using (var connection = Database.GetConnection())
            {
                var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT [AdminId],[Email],[PhoneCode],[Phone],[Username],[NewsAccepted] " +
                                  "FROM [UserDevice] WHERE [Id]=@userid";
                cmd.Parameters.AddWithValue("@userid", currentId);

                using (var reader = cmd.ExecuteReader())
                {
                    // When no device row matches, this exception escapes the constructor, so no
                    // window is created.
                    if (!reader.Read()) throw new InvalidOperationException("Current user is unknown");
                    // The Id comes from the registry value and not the row; AdminId must be a
                    // non-null uniqueidentifier, or GetGuid throws.
                    CurrentUser = new UserDevice
                    {
                        Id = currentId,
                        AdminId = reader.GetGuid(0),
                    };
                }
            }
        }

        private void SelectCurrentAdmin()
        {
            foreach (var admin in AdminList)
            {
                // The match is by Id, so an administrator who is not Level 3 is missing from the
                // list, and SelectedAdmin then stays null.
                if (admin.Id != CurrentUser.AdminId) continue;
                SelectedAdmin = admin;
                OnPropertyChanged(nameof(SelectedAdmin));
                break;
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SelectedAdminChanged(object sender, SelectionChangedEventArgs e)
        {
            // The two-way binding has already copied the combo box's new selection into
            // SelectedAdmin, so clearing the selection disables OK.
            OkButton.IsEnabled = SelectedAdmin != null;
        }
    }
}
