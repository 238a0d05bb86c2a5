using Hardcodet.Wpf.TaskbarNotification;
using iolib;
using iolib.Cryptography;
using RdpCore.Host;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;
using IxvaNo.Classes;
using core.Host;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace IxvaNo.UserSide
{
    public partial class ConnectedDeviceWindow : Window
    {
        #region Properties

        private static ConnectedDeviceWindow Instance { get; set; }

        public DeviceDecriptionExtended DeviceDescription { get; set; }
        private ICyvotroDevice Device { get; set; }
        private BackgroundWorker DeviceReadWorker { get; set; }
        private RdpHost RdpHost { get; set; }
        public ObservableCollection<ChatMessageModel> ChatLog { get; set; }

        #endregion

        #region Constructor

        public ConnectedDeviceWindow(ICyvotroDevice device, DeviceDecriptionExtended deviceDescription)
        {
            InitializeComponent();

            ChatLog = new ObservableCollection<ChatMessageModel>();

            Device = device;
            DeviceDescription = deviceDescription;
            Closing += ConnectedDeviceWindow_Closing;

            InitDeviceConnection();

            var version = Utils.GetCurrentVersion();
            Title = string.Format("{0} v{1}.{2}", Utils.Localization("ConnectedDeviceWindow_Title"), version.Major, version.Minor);

            ConnectedDeviceSerial.Text = DeviceDescription.Serial;

            Instance = this;
            DataContext = this;
        }

        private void ConnectedDeviceWindow_Closing(object sender, CancelEventArgs e)
        {
            if(System.Windows.MessageBoxResult.Yes !=  System.Windows.MessageBox.Show(Utils.Localization("ConnectedDeviceWindow_Closing"), Utils.Localization("ConnectedDeviceWindow_Title"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question))
            {
                e.Cancel = true;
                return;
            }
            CloseDeviceConnection();
            
        }

        #endregion

        #region Host Methods
        public void InitDeviceConnection()
        {
            RdpHost = new RdpHost();
            RdpHost.ClientConnected += RdpHost_ClientConnected;
            RdpHost.ClientRemoved += RdpHost_ClientRemoved;
            RdpHost.DesktopToggle += RdpHost_DesktopToggle;
            RdpHost.DeviceToggle += RdpHost_DeviceToggle;
            RdpHost.DeviceActivateCommand += RdpHost_DeviceActivateCommand;
            RdpHost.DeviceBlockCommand += RdpHost_DeviceBlockCommand;
            RdpHost.DeviceInitCodesCommand += RdpHost_DeviceInitCodesCommand;
            RdpHost.DeviceRestartCommand += RdpHost_DeviceRestartCommand;
            RdpHost.DeviceClearCommand += RdpHost_DeviceClearCommand;
            RdpHost.DeviceAvailable += RdpHost_DeviceAvailable;
            RdpHost.MessageAvailable += RdpHost_MessageAvailable;
            RdpHost.InitConnection(DeviceDescription.Serial, true);

            SendConnectionExtendedInfo();
        }

        private void SendConnectionExtendedInfo()
        {
            var userId = new RegistryXdb().GetRegistryId();

            ConnectionInfoExtended connectionInfo = new ConnectionInfoExtended();

            // @begin user
            using (SqlConnection cnn = Database.GetConnection())
            {
                SqlCommand cmd = cnn.CreateCommand();
                cmd.Parameters.AddWithValue("@userId", userId);

                cmd.CommandText = "SELECT [AdminId], [Email], [PhoneCode], [Phone], [Date], [Username] FROM [UserDevice] WHERE [Id]=@userId";
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        connectionInfo.User = new ConnectionUserInfo()
                        {
                            Id = userId,
                            AdminId = rdr.GetGuid(0),
                            Email = rdr.GetString(1),
                            PhoneCode = rdr.GetString(2),
                            Phone = rdr.GetString(3),
                            Date = rdr.GetDateTime(4),
                            Username = rdr.GetString(5)
                        };
                    }
                }

                if (connectionInfo.User != null)
                {
                    // @begin admin
                    cmd.Parameters.AddWithValue("@adminId", connectionInfo.User.AdminId);
                    cmd.CommandText = "SELECT [CountryId], [Login], [Username], [Level], [email] FROM [UserAdmin] WHERE [Id]=@adminId";
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            connectionInfo.Admin = new ConnectionAdminInfo()
                            {
                                Id = connectionInfo.User.AdminId,
                                CountryId = !rdr.IsDBNull(0) ? rdr.GetGuid(0) : Guid.Empty,
                                Login = rdr.GetString(1),
                                Username = rdr.GetString(2),
                                Level = rdr.GetByte(3),
                                Email = rdr.GetString(4)
                            };
                        }
                    }// @end admin
                }

                // @begin device
                cmd.Parameters.AddWithValue("@serial", DeviceDescription.Serial);
                cmd.CommandText = "SELECT [Id],[Serial],[UserId],[Admin],[Email],[PhoneCode],[Phone],[Date],[Username] FROM [Device] WHERE [Serial]=LOWER(@serial) AND [Active]>0 ORDER BY [Date] DESC";
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        connectionInfo.Device = new ConnectionDeviceInfo()
                        {
                            Id = rdr.GetGuid(0),
                            Serial = rdr.GetString(1).ToUpper(),
                            UserId = rdr.GetGuid(2),
                            AdminId = !rdr.IsDBNull(3) ? rdr.GetGuid(3) : Guid.Empty,
                            Email = rdr.GetString(4),
                            PhoneCode = rdr.GetInt32(5).ToString(),
                            Phone = rdr.GetString(6),
                            Date = rdr.GetDateTime(7),
                            Username = rdr.GetString(8)
                        };
                    }
                }// @end device
            }// @end user

            RdpHost.SendExtendedConnectionInfo(connectionInfo);
        }

        void RdpHost_ClientRemoved(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ConnectedUsersTextBlock.Text = Utils.Localization("ConnectedDeviceWindow_ConnectedUsers_None");
            });
        }

        private void RdpHost_ClientConnected(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ConnectedUsersTextBlock.Text = Utils.Localization("ConnectedDeviceWindow_ConnectedUsers_Connected");
            });
        }

        public void CloseDeviceConnection()
        {
            RdpHost.ClientConnected -= RdpHost_ClientConnected;
            RdpHost.ClientRemoved -= RdpHost_ClientRemoved;
            RdpHost.DesktopToggle -= RdpHost_DesktopToggle;
            RdpHost.DeviceToggle -= RdpHost_DeviceToggle;
            RdpHost.DeviceActivateCommand -= RdpHost_DeviceActivateCommand;
            RdpHost.DeviceBlockCommand -= RdpHost_DeviceBlockCommand;
            RdpHost.DeviceInitCodesCommand -= RdpHost_DeviceInitCodesCommand;
            RdpHost.DeviceRestartCommand -= RdpHost_DeviceRestartCommand;
            RdpHost.DeviceAvailable -= RdpHost_DeviceAvailable;
            RdpHost.MessageAvailable -= RdpHost_MessageAvailable;

            if (DeviceDescription.CabelConnected)
            {
                Device.Close();
            }
            RdpHost.CloseConnection();
        }
        #endregion

        #region Event Handlers

        private void CloseConnection_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RdpHost_DesktopToggle(object sender, EventArgs e)
        {
        }

        private void RdpHost_DeviceActivateCommand(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs))
                return;

            if (!DeviceDescription.CabelConnected)
                return;

            try
            {
                string activationCode = Encoding.ASCII.GetString(((DeviceEventArgs)e).Command);
                RdpHost.SendActivateResponse(Device.Activate(activationCode));
            }
            catch
            {
                RdpHost.SendActivateResponse(false);
            }
        }

        private void RdpHost_DeviceBlockCommand(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs))
                return;

            if (!DeviceDescription.CabelConnected)
                return;

            byte[] command = ((DeviceEventArgs)e).Command;

            if (command == null || command.Length < 1)
            {
                RdpHost.SendBlockResponse(false);
                return;
            }

            byte[] pass = new byte[command.Length - 1];
            Array.Copy(command, 1, pass, 0, pass.Length);

            bool block = command[0] == 1;
            string password = Encoding.ASCII.GetString(pass);

            try
            {
                RdpHost.SendBlockResponse(Device.Block(block, password));
            }
            catch
            {
                RdpHost.SendBlockResponse(false);
            }
        }

        private void RdpHost_DeviceInitCodesCommand(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs))
                return;

            if (!DeviceDescription.CabelConnected)
                return;

            string cmd = Encoding.ASCII.GetString(((DeviceEventArgs)e).Command);
            Regex rgx = new Regex(@"([\w\d]+)");

            MatchCollection collection = rgx.Matches(cmd);

            if (collection.Count < 2)
                return;

            string password = collection[0].Groups[0].Value;

            string[] activationCodes = new string[collection.Count - 2];
            for (int i = 0; i < collection.Count - 2; i++)
            {
                activationCodes[i] = collection[i + 1].Groups[0].Value;
            }

            string secretCode = collection[collection.Count - 1].Value;

            if(activationCodes.Length == 0)
            {
                activationCodes = new[] { secretCode };
                secretCode = string.Empty;
            }

            Device.MemoryClean();
            RdpHost.SendInitCodesResponse(Device.InitCodes(password, activationCodes, secretCode));
        }

        private void RdpHost_DeviceRestartCommand(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs))
                return;

            if (!DeviceDescription.CabelConnected)
                return;

            try
            {
                RdpHost.SendRestartResponse(Device.Restart());
            }
            catch
            {
                RdpHost.SendRestartResponse(false);
            }
        }

        private void RdpHost_DeviceClearCommand(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs))
                return;

            if (!DeviceDescription.CabelConnected)
                return;

            try
            {
                var processInfo = new ProcessStartInfo
                {
                    FileName               = "device_clear.exe",
                    Arguments              = "WKzAGWSb37",
                    WorkingDirectory       = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    CreateNoWindow         = true,
                    UseShellExecute        = false,
                    RedirectStandardOutput = true
                };

                using (var process = Process.Start(processInfo))
                {
                    if (!process.WaitForExit(25000))
                    {
                        RdpHost.SendDeviceClearResponse(false);
                        return;
                    }

                    RdpHost.SendDeviceClearResponse(true);
                }
            }
            catch
            {
                RdpHost.SendDeviceClearResponse(false);
            }
        }

        private void RdpHost_DeviceToggle(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs))
                return;

            byte[] toggleCommand = ((DeviceEventArgs)e).Command;
            if (toggleCommand == null || toggleCommand.Length < 1)
                return;

            if(DeviceDescription.CabelConnected)
            {
                if (((DeviceEventArgs)e).Command[0] == 1)
                {
                    try
                    {
                        Device.Open();

                        Device.SetAesKey(CyvotroAes.GetAesKey(), CyvotroAes.GetAesDefaultSalt(), Encoding.ASCII.GetBytes(DeviceDescription.Serial));

                        DeviceDescription.Version = Device.GetVersion();
                        DeviceDescription.Protocol = Device.GetProtocolVersion();
                        DeviceDescription.ActivationInfo = Device.GetActivationInfo();
                        DeviceStatus status = Device.GetStatus();
                        DeviceDescription.IsActive = status.IsActive;
                        DeviceDescription.IsBlocked = status.IsBlocked;
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message);
                    }
                    
                }
                else
                {
                    Device.Close();
                }

                RdpHost.SendDeviceConnectionInfo(
                    Device.IsConnected(),
                    DeviceDescription.Serial,
                    DeviceDescription.Protocol.ToString(2),
                    DeviceDescription.IsActive,
                    DeviceDescription.IsBlocked,
                    DeviceDescription.ActivationInfoString,
                    DeviceDescription.Version);
            }
            else
            {
                RdpHost.SendDeviceConnectionInfo(false, DeviceDescription.Serial, "Unknown", false, false, "Unknown", "Unknown");
            }
        }

        void RdpHost_MessageAvailable(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ChatMessageModel message = new ChatMessageModel(RdpCore.Host.ChatMessage.FromBytes(((DeviceEventArgs)e).Command));
                message.DisplayName = message.AuthorId == Guid.Empty ? Utils.Localization("Shared_You") : Utils.Localization("Shared_Admin");
                ChatLog.Add(message);
                ScrollChatLog();


                if (IsActive)
                    return;

                MessageBallon messageBallon = new MessageBallon();
                messageBallon.Caption.Text = Utils.Localization("Shared_Admin");
                messageBallon.Text.Text = message.Message;
                this.MyNotifyIcon.ShowCustomBalloon(messageBallon, System.Windows.Controls.Primitives.PopupAnimation.Slide, 15*1000);
                MyNotifyIcon.TrayBalloonTipClicked -= MyNotifyIcon_TrayBalloonTipClicked;
                MyNotifyIcon.TrayBalloonTipClicked += MyNotifyIcon_TrayBalloonTipClicked;
            });
        }

        void MyNotifyIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            ActivateWindow();
            MyNotifyIcon.CloseBalloon();
        }

        public static void ActivateWindow()
        {
            if (Instance.WindowState == WindowState.Minimized)
            {
                Instance.WindowState = WindowState.Normal;
            }

            Instance.Activate();
        }

        private void SendMessage_Click(object sender, RoutedEventArgs e)
        {
            if (RdpHost == null)
                return;

            if (tbMessageText.Text.Length <= 0)
                return;

            ChatMessageModel message = new ChatMessageModel(RdpHost.SendTextMessage(Guid.Empty, tbMessageText.Text));
            message.DisplayName = message.AuthorId == Guid.Empty ? Utils.Localization("Shared_You") : Utils.Localization("Shared_Admin");
            ChatLog.Add(message);
            ScrollChatLog();

            tbMessageText.Text = string.Empty;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                SendMessage_Click(sender, e);
        }

        private void AutoScrollTextBox(object sender, TextChangedEventArgs e)
        {
            if (!(sender is TextBox))
                return;

            ((TextBox)sender).ScrollToEnd();
        }

        private void RdpHost_DeviceAvailable(object sender, EventArgs e)
        {
            RdpHost.SendDeviceAvailable(DeviceDescription.CabelConnected);
        }

        private void ScrollChatLog()
        {
            var g = ChatHistory.Items[ChatHistory.Items.Count - 1];
            ChatHistory.ScrollIntoView(g);
        }

        #endregion
    }

    class __Device
    {
        public string Serial { get; set; }

        public override string ToString()
        {
            return Serial;
        }
    }
}
