using IxvaNo.Classes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;

namespace IxvaNo.AdminSide
{
    public partial class AdminListWindow : Window
    {
        public ObservableCollection<UserAdmin> AdminList { get; set; }

        public AdminListWindow(Dictionary<Guid, uint> adminActivityList)
        {
            InitializeComponent();

            AdminList = new ObservableCollection<UserAdmin>();
            this.DataContext = this;

            LoadAdminList(adminActivityList);
        }

        private void LoadAdminList(Dictionary<Guid, uint> adminActivityList)
        {
            if (adminActivityList.Count <= 0) return;

            using (SqlConnection conn = Database.GetConnection())
            {
                SqlCommand cmd = conn.CreateCommand();

                Guid[] ids = adminActivityList.Keys.ToArray();
                string[] paramNames = new string[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    paramNames[i] = "@id" + i;
                    cmd.Parameters.AddWithValue(paramNames[i], ids[i]);
                }

                string id_list = string.Join(",", paramNames);

                cmd.CommandText = string.Format(
                    "SELECT [Id], [Username], [Level] FROM [UserAdmin] WHERE [Id] IN ({0}) ORDER BY [Level], [Username]",
                    id_list);

                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        AdminList.Add(new UserAdmin
                        {
                            Id = reader.GetGuid(0),
                            Username = reader.GetString(1),
                            Level = reader.GetByte(2),
                            LastActivity = TimeSpan.FromSeconds(adminActivityList[reader.GetGuid(0)]),
                        });
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
