using core.Audio;
using iolib;
using RdpCore.Host;
using RdpCore.Input;
using RdpCore.Input.Native;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IxvaNo.Classes.Tabs
{
    public class ContentTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is DeviceListTabModel)
                return DeviceListTabModel;
            else if (item is DeviceListAdminTabModel)
                return DeviceListAdminTabModel;
            else if (item is DeviceAdminTabModel)
                return DeviceAdminTabModel;
            else return null;
        }

        public DataTemplate DeviceListTabModel { get; set; }
        public DataTemplate DeviceInfoTabModel { get; set; }
        public DataTemplate DeviceListAdminTabModel { get; set; }
        public DataTemplate DeviceAdminTabModel { get; set; }
    }

    public class DeviceAdminTabModel : TabItemViewModel
    {
        private BitmapImage m_RdpImage;
        private string m_textLog;

        public DeviceTabInfo DeviceInfo { get; set; }
        public ImageSource RdpCanvas { get; set; }

        public RdpClient RdpClient { get; set; }
        public BitmapImage RdpImage
        {
            get { return m_RdpImage; }
            set { m_RdpImage = value; RaisePropertyChanged("RdpImage"); }
        }

        public string TextLog
        {
            get
            {
                if (m_textLog == null) return string.Empty;
                return m_textLog;
            }
            set
            {
                m_textLog = value;
                RaisePropertyChanged("TextLog");
            }
        }

        public ObservableCollection<ChatMessageModel> ChatLog { get; set; }

        private string m_deviceCommand;
        public string DeviceCommand
        {
            get { return m_deviceCommand; }
            set { m_deviceCommand = value; RaisePropertyChanged("DeviceCommand"); }
        }

        private bool m_IsUnlockAvailable;
        public bool IsUnlockAvailable
        {
            get { return m_IsUnlockAvailable; }
            set { m_IsUnlockAvailable = value; RaisePropertyChanged("IsUnlockAvailable"); }
        }

        private bool m_IsDeviceCommandAvailable;
        public bool IsDeviceCommandAvailable
        {
            get { return m_IsDeviceCommandAvailable; }
            set { m_IsDeviceCommandAvailable = value; RaisePropertyChanged("IsDeviceCommandAvailable"); }
        }

        public ICyvotroDevice Device { get; set; }

        public event EventHandler MessageAvailable;
        public event EventHandler HostStopped;

        public DeviceAdminTabModel() : base()
        {
            ChatLog = new ObservableCollection<ChatMessageModel>();
        }

        private string m_textMessage;
        public string TextMessage
        {
            get { return m_textMessage; }
            set { m_textMessage = value; RaisePropertyChanged("TextMessage"); }
        }


        private bool m_microphoneEnabled;
        public bool MicrophoneStatus
        {
            get
            {
                return m_microphoneEnabled;
            }
            set
            {
                m_microphoneEnabled = value;
                RaisePropertyChanged("MicrophoneStatus");
                RaisePropertyChanged("MicrophoneStatusImage");
            }
        }

        public string MicrophoneStatusImage
        {
            get
            {
                if (MicrophoneStatus)
                    return "Images/mic.png";
                else
                    return "Images/mic_w.png";
            }
        }

        private Visibility m_adminExFunstionButtonVisibility;
        public Visibility AdminExFunstionButtonVisibility
        {
            get
            {
                return m_adminExFunstionButtonVisibility;
            }
            set
            {
                m_adminExFunstionButtonVisibility = value;
                RaisePropertyChanged("AdminExFunstionButtonVisibility");
            }
        }

        #region технологическая информация

        private bool m_deviceAvailable;
        public bool DeviceAvailable
        {
            get { return m_deviceAvailable; }
            set { m_deviceAvailable = value; RaisePropertyChanged("DeviceAvailable"); }
        }

        private string m_DeviceVersion;
        public string DeviceVersion
        {
            get
            {
                if (string.IsNullOrEmpty(m_DeviceVersion)) return "Version unknown";
                return string.Format("Version: {0}", m_DeviceVersion);
            }
            private set { m_DeviceVersion = value; RaisePropertyChanged("DeviceVersion"); }
        }

        private string m_DeviceSerial;
        public string DeviceSerial
        {
            get
            {
                if (m_DeviceSerial == null || m_DeviceSerial == string.Empty) return "Serial unknown";
                return string.Format("Serial: {0}", m_DeviceSerial);
            }
            private set { m_DeviceSerial = value; RaisePropertyChanged("DeviceSerial"); }
        }

        private string m_DeviceProto;
        public string DeviceProto
        {
            get
            {
                if (m_DeviceProto == null || m_DeviceProto == string.Empty) return "Proto unknown";
                return string.Format("Proto: {0}", m_DeviceProto);
            }
            private set { m_DeviceProto = value; RaisePropertyChanged("DeviceProto"); }
        }

        private string m_ActiveInfo;
        public string ActiveInfo
        {
            get
            {
                if (m_ActiveInfo == null || m_ActiveInfo == string.Empty) return string.Empty;
                return m_ActiveInfo;
            }
            private set { m_ActiveInfo = value; RaisePropertyChanged("ActiveInfo"); }
        }

        private byte[] m_DeviceStatus;
        public string DeviceStatus
        {
            get
            {
                if (m_DeviceStatus == null) return "Status unknown";
                string strIsActive = m_DeviceStatus[0] == 1 ? "Active" : "Not active";
                string strIsBlocked = m_DeviceStatus[1] == 1 ? "Blocked" : "Not blocked";
                return string.Format("Status {0} | {1}", strIsActive, strIsBlocked);
            }
            private set
            {

                if (value.Length != 2)
                    m_DeviceStatus = null;
                else
                    m_DeviceStatus = new byte[] { byte.Parse(value[0].ToString()), byte.Parse(value[1].ToString()) };
                RaisePropertyChanged("DeviceStatus");
            }
        }

        public string DeviceActivationInfo
        {
            get
            {
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"#PROTO:(\d.\d)");
                var _matches = reg.Matches(TextLog);
                if (_matches.Count <= 0) return "Unknown";
                return _matches[_matches.Count - 1].Groups[1].Value;
            }
        }

        public string[] DeviceResponseLines
        {
            get
            {
                List<string> response = new List<string>();

                string[] lines = TextLog.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    if (line.StartsWith("#"))
                        response.Add(line);
                }

                return response.ToArray();
            }
        }

        #endregion

        #region переопределение методов и событий

        public override string ToString()
        {
            if (DeviceInfo == null) return "No data available";
            return DeviceInfo.Serial;
        }

        public override void InitDeviceConnection()
        {
            this.RdpClient = new RdpClient();

            this.RdpClient.InitConnection(DeviceInfo.Serial);
            this.RdpClient.RdpImageChanged += RdpClient_RdpImageChanged;
            this.RdpClient.DataAvailable += RdpClient_DataAvailable;

            this.RdpClient.MessageAvailable += RdpClient_MessageAvailable;

            this.RdpClient.HostStopped += RdpClient_HostStopped;

            this.RdpClient.DeviceToggle += RdpClient_DeviceToggle;
            this.RdpClient.DeviceAvailableResponce += RdpClient_DeviceAvailableResponce;

            this.RdpClient.OnAudioDataAvailable += RdpClient_OnAudioDataAvailable;

            this.RdpClient.DeviceActivateResponse += RdpClient_DeviceActivateResponse;
            this.RdpClient.DeviceBlockResponse += RdpClient_DeviceBlockResponse;
            this.RdpClient.DeviceInitCodesResponse += RdpClient_DeviceInitCodesResponse;
            this.RdpClient.DeviceRestartResponse += RdpClient_DeviceRestartResponse;
            this.RdpClient.DeviceClearResponse += RdpClient_DeviceClearResponse;

            this.RdpImage = new BitmapImage();

            this.RdpClient.ChatHistory();
        }

        private void RdpClient_OnAudioDataAvailable(object sender, BufferDataEventArgs e)
        {
            AudioPlayer.AddSamples(e.Data, e.DataLength);
        }

        private void RdpClient_DeviceToggle(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;

            var data = (e as DeviceEventArgs).Command;
            if (data == null || data.Length < 1) return;
            int pos = 0;

            // 1
            RemoteDeviceConnected = data[pos++] == 1;

            // 2
            string field;
            if (!TryReadAsciiField(data, ref pos, out field)) return;
            DeviceSerial = field;

            // 3
            if (!TryReadAsciiField(data, ref pos, out field)) return;
            DeviceProto = field;

            // 4
            if (!TryReadAsciiField(data, ref pos, out field)) return;
            ActiveInfo = field;

            // 5
            if (data.Length - pos < 2) return;
            byte active = data[pos++];
            byte blocked = data[pos++];

            DeviceStatus = string.Format("{0}{1}", active.ToString(), blocked.ToString());

            try
            {
                DeviceVersion = "Unknown";
                // 6
                if (TryReadAsciiField(data, ref pos, out field))
                    DeviceVersion = field;
            }
            catch { }
        }

        private static bool TryReadAsciiField(byte[] data, ref int pos, out string value)
        {
            value = null;
            if (data == null || pos < 0 || data.Length - pos < 4) return false;
            uint length = BitConverter.ToUInt32(data, pos);
            if (length > (uint)(data.Length - pos - 4)) return false;
            value = Encoding.ASCII.GetString(data, pos + 4, (int)length);
            pos += 4 + (int)length;
            return true;
        }

        private void RdpClient_DeviceAvailableResponce(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            byte[] data = (e as DeviceEventArgs).Command;
            DeviceAvailable = data[0] != 0;
        }

        public void ToggleDesktop()
        {
            ShowRemoteDesktop = !ShowRemoteDesktop;
            RdpClient.ToggleDesktop(ShowRemoteDesktop);
        }

        private bool ShowRemoteDesktop = false;
        private bool RemoteDeviceConnected = false;
        public void ToggleDevice()
        {
            RdpClient.ToggleDevice(!RemoteDeviceConnected);
        }

        private void RdpClient_HostStopped(object sender, EventArgs e)
        {
            if (HostStopped != null)
                HostStopped(this, e);
        }

        private void RdpClient_MessageAvailable(object sender, EventArgs e)
        {
            var args = ((DeviceEventArgs)e);
            args.Serial = this.DeviceInfo.Serial;
            MessageAvailable?.Invoke(this, args);
        }

        private void RdpClient_DataAvailable(object sender, EventArgs e)
        {
            TextLog += Encoding.ASCII.GetString(((DeviceEventArgs)e).Command);
            RaisePropertyChanged("DeviceProto");
            RaisePropertyChanged("DeviceStatus");
            RaisePropertyChanged("DeviceActivationInfo");
        }

        public override void CloseDeviceConnection()
        {
            this.RdpClient.OnAudioDataAvailable -= RdpClient_OnAudioDataAvailable;
            this.RdpClient.CloseConnection();
        }

        public void SendUnblockCommand()
        {
            RdpClient.SendUnlockCommand(DeviceCommand);
            DeviceCommand = string.Empty;
        }

        public void SendActivationCommand()
        {
            RdpClient.SendActivateCommand(DeviceCommand);
            DeviceCommand = string.Empty;
        }

        public void SendInitCodesCommand()
        {
            RdpClient.SendInitCodesCommand(DeviceCommand);
            DeviceCommand = string.Empty;
        }

        public void SendRestartCommand()
        {
            RdpClient.SendRestartCommand();
            DeviceCommand = string.Empty;
        }

        private void RdpClient_DeviceActivateResponse(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            if ((e as DeviceEventArgs).Command[0] != 0)
                MessageBox.Show("Device activate success", "Activation", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Activation failed", "Activation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RdpClient_DeviceBlockResponse(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            if ((e as DeviceEventArgs).Command[0] != 0)
                MessageBox.Show("Device unlock success", "Unlock", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Unlock failed", "Unlock", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RdpClient_DeviceInitCodesResponse(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            if ((e as DeviceEventArgs).Command[0] != 0)
                MessageBox.Show("Device init success", "Init codes", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Init failed", "Init codes", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RdpClient_DeviceRestartResponse(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            if ((e as DeviceEventArgs).Command[0] != 0)
                MessageBox.Show("Device restart success", "Restart", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Restart failed", "Restart", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void RdpClient_DeviceClearResponse(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            if ((e as DeviceEventArgs).Command[0] != 0)
                MessageBox.Show("Device clear success", "Device clear", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show("Device clear failed", "Device clear", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void SendDeviceCommand()
        {

        }

        public void SendTextMessage(Guid authorId)
        {
            if (string.IsNullOrEmpty(TextMessage)) return;
            ChatMessageModel model = new ChatMessageModel(RdpClient.SendTextMessage(authorId, TextMessage));
            model.DisplayName = model.AuthorId != Guid.Empty
                ? Utils.Localization("Shared_You")
                : Utils.Localization("Shared_Client");
            ChatLog.Add(model);
            TextMessage = string.Empty;
        }

        private void RdpClient_RdpImageChanged(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                RdpImage = GetImageSource(RdpClient.GetRdpImage());
            });
        }

        private BitmapImage GetImageSource(byte[] buffer)
        {
            if (!this.ShowRemoteDesktop) return null;
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(buffer);
            bitmap.EndInit();
            return bitmap;
        }

        public void MouseMove(int x, int y)
        {
            RdpClient.MouseMove(x, y);
        }

        public void MouseWheel(int delta)
        {
            RdpClient.MouseWheel(delta);
        }

        public void MouseDown(MouseButton button)
        {
            RdpClient.MouseDown(button);
        }

        public void MouseUp(MouseButton button)
        {
            RdpClient.MouseUp(button);
        }

        public void KeyDown(VirtualKeyCode key)
        {
            RdpClient.KeyDown(key);
        }

        public void KeyUp(VirtualKeyCode key)
        {
            RdpClient.KeyUp(key);
        }
        #endregion
    }

    public class DeviceListAdminTabModel : TabItemViewModel
    {
        private ObservableCollection<DeviceTabInfo> m_deviceList;
        public ObservableCollection<DeviceTabInfo> DeviceList { get; set; }

        public TextClient TextClient;

        private string m_TextLog;
        public ObservableCollection<ChatMessageModel> ChatLog { get; set; }

        public event EventHandler MessageAvailable;


        //----------- многодиалоговое управление

        /// <summary>кэширует экземпляры чат-серверов</summary>
        private List<TextClient> m_textClientList = new List<TextClient>();


        public DeviceListAdminTabModel() : base()
        {
            ChatLog = new ObservableCollection<ChatMessageModel>();
        }

        /// <summary>инициализатор</summary>
        public void AddTextChat(string serial)
        {
            TextClient client = new TextClient();
            client.InitConnection(serial);
            client.MessageAvailable += client_MessageAvailable;
            m_textClientList.Add(client);
        }

        private void client_MessageAvailable(object sender, EventArgs e)
        {
            if (MainWindow == null) return;

            DeviceEventArgs args = (DeviceEventArgs)e;
            args.Serial = ((TextClient)sender).SessionId;

            MainWindow.ShowBallonMessage(args);
        }
        

        public HelpAdminWindow MainWindow { get; set; }
        
        public string TextLog
        {
            get { return m_TextLog; }
            set { m_TextLog = value; RaisePropertyChanged("TextLog"); }
        }

        public override string ToString()
        {
            return "Device list";
        }

        public void InitChatConnection(string id)
        {
            TextClient = new TextClient();
            TextClient.InitConnection(id);
            TextClient.MessageAvailable += TextClient_MessageAvailable;
        }

        public void CloseChatConnection()
        {
            if (TextClient == null) return;
            TextClient.CloseConnection();
            TextClient = null;
            TextLog = string.Empty;
            ChatLog.Clear();
        }

        private string m_textMessage;
        public string TextMessage
        {
            get { return m_textMessage; }
            set { m_textMessage = value; RaisePropertyChanged("TextMessage"); }
        }

        public void SendTextMessage(Guid authorId)
        {
            if (string.IsNullOrEmpty(TextMessage)) return;
            ChatMessageModel model = new ChatMessageModel(TextClient.SendTextMessage(authorId, TextMessage));
            model.DisplayName = model.AuthorId != Guid.Empty
                ? Utils.Localization("Shared_You")
                : Utils.Localization("Shared_Client");
            ChatLog.Add(model);
            TextMessage = string.Empty;
        }

        private void TextClient_MessageAvailable(object sender, EventArgs e)
        {
            if (!(e is DeviceEventArgs)) return;
            MessageAvailable?.Invoke(this, e);
        }
    }

    public class DeviceListTabModel : TabItemViewModel
    {
        public ObservableCollection<DeviceTabInfo> DeviceList { get; set; }

        public DeviceListTabModel() : base() { }

        public override string ToString()
        {
            return "Device list";
        }
    }
}
