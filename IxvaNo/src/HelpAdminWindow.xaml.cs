/*
 * Runs the help admin console: a login check against the UserAdmin table, then a first tab that
 * lists reachable devices with text chat, plus one remote-control tab per device the admin opens.
 * Two five-second dispatcher timers keep the admin session pinged and re-sync the device list. The
 * list re-sync also fetches extended device info and adds a chat entry for each new device. Mouse
 * and keyboard input on the remote image goes to the selected device tab only while that image has
 * focus. Chat events are moved onto the UI thread, added to the tab's log, and shown as a tray
 * balloon when the window is inactive.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using RdpCore.Host;
using RdpCore.Input;
using Hardcodet.Wpf.TaskbarNotification;
using IxvaNo.AdminSide;
using IxvaNo.Classes;
using IxvaNo.Classes.Tabs;
using System.Collections.Generic;
using core.Module.FileTransfer;
using System.Collections.ObjectModel;
using core.Audio;
using System.Linq;

namespace IxvaNo
{
  /// <summary>
  /// Help Admin UI window
  /// </summary>
  public partial class HelpAdminWindow : Window
  {
    #region Members

    /// <summary>
    /// Set true by the canvas GotFocus handler and false by LostFocus; every canvas input handler
    /// returns early while it is false.
    /// </summary>
    bool m_captureInput;
    /// <summary>
    /// Created and started in Window_Loaded after a successful login; each tick re-runs
    /// FindDevices.
    /// </summary>
    DispatcherTimer m_deviceListCheckTimer;
    /// <summary>
    /// Created and started in Window_Loaded; each tick pings the server with the logged-in admin's
    /// Id.
    /// </summary>
    DispatcherTimer m_adminPintTimer;
    /// <summary>
    /// Open file transfer windows. Entries are added when a file session is created and removed
    /// when their window closes. Entries are also closed when their device tab closes or this
    /// window closes.
    /// </summary>
    List<FileTransferWindow> m_FileTransferWindowList = new List<FileTransferWindow>();

    #endregion

    #region Properties & Events

    /// <summary>
    /// Singleton instance
    /// </summary>
    public static HelpAdminWindow Instance { get; set; }

    /// <summary>
    /// Admin object
    /// </summary>
    public UserAdmin Admin { get; set; }

    /// <summary>
    /// Tab list
    /// </summary>
    public ObservableCollection<TabItemViewModel> TabList { get; set; }

    /// <summary>
    /// Active tab
    /// </summary>
    public TabItemViewModel SelectedTab { get; set; }

    /// <summary>
    /// List above devices on service post
    /// </summary>
    public ObservableCollection<DeviceTabInfo> DeviceList { get; set; }
    
    /// <summary>
    /// Select device
    /// </summary>
    public DeviceTabInfo SelectedDevice { get; set; }

    #endregion

    #region Constructor

    /// <summary>
    /// Public constructor for help admin window
    /// </summary>
    public HelpAdminWindow()
    {
      // The collections exist before DataContext is set to this window, so bindings see them from
      // the start. They are plain auto-properties, so replacing them later would not notify
      // bindings.
      TabList = new ObservableCollection<TabItemViewModel>();
      DeviceList = new ObservableCollection<DeviceTabInfo>();
      
      InitializeComponent();
      DataContext = this;

      // Read by the static ActivateWindow. The most recently constructed window is the one it
      // targets.
      Instance = this;
    }
    #endregion

    #region UI events handlers
    /// <summary>
    /// Window load
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // CheckAccess already calls Close on a cancelled dialog or a bad login, so this return only
      // skips the rest of the setup.
      if (!CheckAccess())
        return;

      // Only Level 1 makes the admin-list button visible; any other level hides it but keeps its
      // layout space.
      bAdminList.Visibility = Admin.Level == 1 ? Visibility.Visible : Visibility.Hidden;

      // The list tab must be the first tab added. ShowTextLog_Click and FindDevices cast
      // TabList[0] to DeviceListAdminTabModel.
      InitTabControl();

      InitAdminPingTimer();
      InitDeviceListTimer();

      // Fills the list at once instead of waiting five seconds for the first timer tick.
      FindDevices();
    }

        /// <summary>
        /// Handler for tray icon "Show" event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyNotifyIcon_TrayBalloonTipClicked(object sender, RoutedEventArgs e)
        {
            ActivateWindow();
            MyNotifyIcon.CloseBalloon();
        }

        public static void ActivateWindow()
        {
            // A minimized window is restored first so that Activate brings it into view. Instance
            // must already be set by the constructor.
            if (Instance.WindowState == WindowState.Minimized)
                Instance.WindowState = WindowState.Normal;

            Instance.Activate();
        }

        /// <summary>
        /// Handler for "Close" events
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Disposing the tray icon removes it from the notification area when the window
            // closes.
            MyNotifyIcon.Dispose();
            base.OnClosing(e);
        }

    /// <summary>
    /// Check admin access
    /// </summary>
    /// <returns>True - if access passed</returns>
    private bool CheckAccess()
    {
            // The dialog is modal. Any result other than true, including closing it, ends the
            // login attempt.
            AccessWindow accessWindow = new AccessWindow(this);

            if (accessWindow.ShowDialog() != true)
      {
        Close();
        return false;
      }

      string passHash = string.Empty;
      // The typed password is MD5-hashed over its UTF-8 bytes and turned into hex, which is the
      // form compared against the stored Pass column.
      using (MD5 md5Hash = MD5.Create())
      {
        passHash = Utils.ToHex(md5Hash.ComputeHash(Encoding.UTF8.GetBytes(accessWindow.Password)), false);
      }

      using (var connection = Database.GetConnection())
      {
        var comm = connection.CreateCommand();
        // Login and hash are both bound as parameters, so a row matches only when the pair
        // matches. Pass is selected but never read back.
        comm.CommandText = "SELECT [Id], [Login], [Pass], [Username], [Level] FROM [UserAdmin] WHERE [Login] = @login AND [Pass] = @hash";
        comm.Parameters.AddWithValue("@login", accessWindow.Login);
        comm.Parameters.AddWithValue("@hash", passHash);
        var queryResult = comm.ExecuteReader();

        // No matching row shows the localized bad-login message and closes the window.
        if (!queryResult.HasRows)
        {
          MessageBox.Show(Utils.Localization("Message_BadLoginPair"));
          Close();
          return false;
        }
        // Only the first row is read; if several rows match, the first one wins.
        queryResult.Read();

        // The ordinals follow the SELECT column order; ordinal 2 (Pass) is skipped. Level is read
        // as a byte, so the column must hold a byte-compatible value.
        Admin = new UserAdmin()
        {
          Id = queryResult.GetGuid(0),
          Login = queryResult.GetString(1),
          Username = queryResult.GetString(3),
          Level = queryResult.GetByte(4),
        };
        queryResult.Close();

        // Level 1 shows the clear-device button; other levels collapse it so it takes no space.
        ClearDeviceButton.Visibility = Admin.Level == 1 ? Visibility.Visible : Visibility.Collapsed;

        // For username X at level 2, the text reads "X [<localized level label> 2]".
        tbUserbar.Text = string.Format("{0} [{1} {2}]", Admin.Username, Utils.Localization("AdminListWindow_Level"),Admin.Level);
      }

      // With the save option, login and password are joined by CR LF, encrypted with DPAPI for the
      // current Windows user, and written to log.pwd in the working directory. Without it, any
      // existing file is deleted.
      if (accessWindow.SavePassword)
        System.IO.File.WriteAllBytes("log.pwd", ProtectedData.Protect(Encoding.UTF8.GetBytes(string.Format("{0}\r\n{1}", accessWindow.Login, accessWindow.Password)), null, DataProtectionScope.CurrentUser));
      else
          if (System.IO.File.Exists("log.pwd"))
            System.IO.File.Delete("log.pwd");

      return true;
    }

    /// <summary>
    /// Switch text log for selected device
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ShowTextLog_Click(object sender, RoutedEventArgs e)
    {
      (TabList[0] as DeviceListAdminTabModel).TextLog = string.Empty;

      // The list tab's text log is cleared before this check, so it is emptied even when no device
      // is selected.
      if (SelectedDevice == null)
        return;

      if (!(SelectedTab is DeviceListAdminTabModel))
        return;

      DeviceListAdminTabModel tab = SelectedTab as DeviceListAdminTabModel;

      // The previous chat connection is closed before one is opened for the selected serial, so
      // only one stays open.
      tab.CloseChatConnection();
      tab.InitChatConnection(SelectedDevice.Serial);
    }

        /// <summary>
        /// Switch device list item handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectDevice_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice == null)
                return;

            // Each device gets at most one tab, matched by exact serial; a second click just
            // switches to the existing tab.
            if (IsDeviceTabExists(SelectedDevice))
            {
                SelectDeviceTab(SelectedDevice);                
                return;
            }

            // Device starts null; the connection is made later by InitDeviceConnection. Level 1
            // enables unlock and device commands.
            DeviceAdminTabModel tab = new DeviceAdminTabModel()
            {
                DeviceInfo = SelectedDevice,
                Device = null,
                IsUnlockAvailable = Admin.Level == 1,
                IsDeviceCommandAvailable = Admin.Level == 1
            };

            tab.AdminExFunstionButtonVisibility = Admin.Level == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            tab.HostStopped += tab_HostStopped;
            tab.MessageAvailable += tab_MessageAvailable;

            // AudioRecorder's event is static. Removing before adding keeps exactly one handler,
            // however many tabs are opened.
            AudioRecorder.OnDataAvailable -= AudioRecorder_OnDataAvailable;
            AudioRecorder.OnDataAvailable += AudioRecorder_OnDataAvailable;

            // The tab is added and selected before it connects, so its view exists while the
            // connection starts.
            TabList.Add(tab);

            DeviceTabControl.SelectedIndex = TabList.Count - 1;
            DeviceTabControl.InvalidateVisual();

            tab.InitDeviceConnection();
            // RdpClient is read only after InitDeviceConnection has run.
            tab.RdpClient.FileSessionCreated += RdpClient_FileSessionCreated;
        }

        /// <summary>
        /// Audio stream
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void AudioRecorder_OnDataAvailable(object sender, BufferDataEventArgs e)
        {
            // Microphone samples go only to the selected device tab, and only while its microphone
            // is on; other tabs receive nothing.
            if (SelectedDevice == null)
                return;

            if (!(SelectedTab is DeviceAdminTabModel))
                return;

            if (!(SelectedTab as DeviceAdminTabModel).MicrophoneStatus)
                return;

            (SelectedTab as DeviceAdminTabModel).RdpClient.SendSamples(e);
        }

        void tab_MessageAvailable(object sender, EventArgs e)
        {
            // The cast requires DeviceEventArgs; any other EventArgs throws InvalidCastException.
            RdpCore.Host.DeviceEventArgs args = (RdpCore.Host.DeviceEventArgs)e;

            if (sender is DeviceAdminTabModel)
            {
                // Invoke runs synchronously on the UI thread, so the raising thread waits until
                // the message is in the bound ChatLog.
                Dispatcher.Invoke(
                    new Action(
                        () =>
                        {
                            DeviceAdminTabModel tab = (DeviceAdminTabModel)sender;
                            ChatMessageModel message = new ChatMessageModel(ChatMessage.FromBytes(args.Command));
                            // A non-empty AuthorId is labelled with the localized "you" text;
                            // Guid.Empty is labelled as the client.
                            message.DisplayName = message.DisplayName = message.AuthorId != Guid.Empty ? 
                                                                            Utils.Localization("Shared_You") : Utils.Localization("Shared_Client");
                            tab.ChatLog.Add(message);
                            ScrollTabChatLog();
                        }
                        ));
            }
            // The balloon is attempted whatever the sender type; ShowBallonMessage itself skips it
            // while the window is active.
            ShowBallonMessage(args);
        }

        private void ScrollTabChatLog()
        {
            List<System.Windows.Controls.ListView> lv = new List<System.Windows.Controls.ListView>();
            // Collects every ListView named ChatHistory under the tab control, so each tab's chat
            // view is scrolled to its newest item.
            Utils.FindChild(DeviceTabControl, "ChatHistory", typeof(System.Windows.Controls.ListView), lv);

            foreach (var v in lv)
            {
                if (v.Items.Count > 0)
                    v.ScrollIntoView(v.Items[v.Items.Count - 1]);
            }

        }

        void ChatClient_MessageAvailable(object sender, EventArgs e)
        {
            RdpCore.Host.DeviceEventArgs args = (RdpCore.Host.DeviceEventArgs)e;
            
            // Same flow as tab_MessageAvailable, but for messages raised by the device-list tab.
            if (sender is DeviceListAdminTabModel)
            {
                Dispatcher.Invoke(
                    new Action(
                        () =>
                        {
                            DeviceListAdminTabModel tab = (DeviceListAdminTabModel)sender;
                            ChatMessageModel message = new ChatMessageModel(ChatMessage.FromBytes(args.Command));
                            message.DisplayName = message.DisplayName = message.AuthorId != Guid.Empty ?
                                                                            Utils.Localization("Shared_You") : Utils.Localization("Shared_Client");
                            tab.ChatLog.Add(message);
                            ScrollTabChatLog();
                        }
                        ));
            }

            ShowBallonMessage(args);
        }

        public void ShowBallonMessage(DeviceEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // No balloon appears while this window is active; the message is only visible in
                // the chat log then.
                if (IsActive) return;
                RdpCore.Host.DeviceEventArgs args = e;
                ChatMessage message = ChatMessage.FromBytes(args.Command);

                MessageBallon messageBallon = new MessageBallon();
                messageBallon.Caption.Text = args.Serial;
                messageBallon.Text.Text = message.Message;
                // The custom balloon slides in and closes after 15000 ms, which is 15 seconds.
                MyNotifyIcon.ShowCustomBalloon(
                       messageBallon,
                       PopupAnimation.Slide,
                       15000);
                // Removing before adding keeps a single click handler, however many balloons have
                // been shown.
                MyNotifyIcon.TrayBalloonTipClicked -= MyNotifyIcon_TrayBalloonTipClicked;
                MyNotifyIcon.TrayBalloonTipClicked += MyNotifyIcon_TrayBalloonTipClicked;
            }));
        }

        void tab_HostStopped(object sender, EventArgs e)
        {
            Dispatcher.Invoke(
                new Action(
                () =>
                {
                    // The stopped tab is passed as sender, so CloseDeviceTab_Click closes that
                    // tab, not whichever tab is selected.
                    CloseDeviceTab_Click(sender, null);
                }
                ));
        }

        private void CloseDeviceTab_Click(object sender, RoutedEventArgs e)
        {
            // A tab whose host stopped closes itself; the close button closes the selected tab.
            DeviceAdminTabModel tab = sender as DeviceAdminTabModel ?? SelectedTab as DeviceAdminTabModel;
            if (tab == null)
                return;

            // Iterates over a copy of the list. Closing a window raises Closed, whose handler
            // removes it from the list synchronously on this UI thread. Serials are compared
            // case-insensitively.
            foreach (FileTransferWindow ftw in m_FileTransferWindowList.ToList())
            {
                if (ftw != null && ftw.Serial.ToLower() == tab.DeviceSerial.ToLower())
                    ftw.Close();
            }

            // int.MinValue marks "not found". In that case the method returns without closing the
            // connection.
            int index = int.MinValue;
            for (int i = 0; i < TabList.Count; ++i)
            {
                if (!(TabList[i] is DeviceAdminTabModel))
                    continue;

                if (((DeviceAdminTabModel)TabList[i]).DeviceInfo.Serial.ToLower() != tab.DeviceInfo.Serial.ToLower())
                    continue;

                index = i;
                break;
            }

            if (index == int.MinValue)
                return;

            // The connection is closed before the tab is removed from the bound list.
            tab.CloseDeviceConnection();
            TabList.RemoveAt(index);
        }

        private void InitTabControl()
        {
            DeviceListAdminTabModel tab = new DeviceListAdminTabModel();
            // The list tab shares this window's DeviceList instance, so FindDevices updates are
            // visible in the tab.
            tab.DeviceList = DeviceList;
            tab.MessageAvailable += ChatClient_MessageAvailable;
            tab.MainWindow = this;
            TabList.Add(tab);

            DeviceTabControl.SelectedIndex = 0;
            DeviceTabControl.InvalidateVisual();
        }

    private void InitAdminPingTimer()
    {
      // Five-second interval on this window's dispatcher, so ticks run on the UI thread.
      m_adminPintTimer = new DispatcherTimer(new TimeSpan(0, 0, 5), DispatcherPriority.Normal, AdminPingTimerTick, Dispatcher);
      m_adminPintTimer.Start();
    }

    private void AdminPingTimerTick(object sender, EventArgs e)
    {
      RdpAdmin.PingAdmin(Admin.Id);
    }

    private void InitDeviceListTimer()
    {
      m_deviceListCheckTimer = new DispatcherTimer(new TimeSpan(0, 0, 5), DispatcherPriority.Normal, DeviceListCheckTimerTick, Dispatcher);
      m_deviceListCheckTimer.Start();
    }

    private void DeviceListCheckTimerTick(object sender, EventArgs e)
    {
      FindDevices();
    }

    private void FindDevices()
    {
      // Admin is null until CheckAccess succeeds; this guards any call made before login.
      if (Admin == null)
        return;

      string[] devices = RdpAdmin.GetDeviceList(Admin.Id);
      List<int> itemToRemove = new List<int>();

      // Each entry whose serial is no longer returned by the server is marked for removal.
      // Matching is exact and case-sensitive.
      for (int i = 0; i < DeviceList.Count; ++i)
      {
        if (devices.Contains(DeviceList[i].Serial))
          continue;

        itemToRemove.Add(i);
      }

      // Removing in descending index order keeps the remaining indexes valid. For [A,B,C,D] with
      // marks 1 and 3, D is removed first, then B.
      for (int i = itemToRemove.Count - 1; i >= 0; --i)
        DeviceList.RemoveAt(itemToRemove[i]);

      List<int> itemToAdd = new List<int>();

      // Server serials not yet in DeviceList are queued for adding.
      for (int i = 0; i < devices.Length; ++i)
        if (DeviceList.Where(p => p.Serial == devices[i]).Count() == 0)
          itemToAdd.Add(i);

      for (int i = 0; i < itemToAdd.Count; ++i)
      {
          // Each newly seen device also gets a text chat on the list tab.
          DeviceList.Add(new DeviceTabInfo() { Serial = devices[itemToAdd[i]] });
          (TabList[0] as DeviceListAdminTabModel).AddTextChat(devices[itemToAdd[i]]);
      }

        // Only entries without ExtendedInfo are queried, so a device is fetched once while it
        // stays in the list.
        UpdateExtendedInfoList();
    }

    /// <summary>
    /// Matches device tabs by exact serial; the list tab is skipped.
    /// </summary>
    private bool IsDeviceTabExists(DeviceTabInfo device)
    {
      foreach(TabItemViewModel model in TabList)
      {
        if (!(model is DeviceAdminTabModel))
          continue;

        if (((DeviceAdminTabModel)model).DeviceInfo.Serial != device.Serial)
          continue;

        return true;
      }
      return false;
    }

    /// <summary>
    /// Does nothing if no device tab with this serial exists.
    /// </summary>
    private void SelectDeviceTab(DeviceTabInfo device)
    {
      for (int i = 0; i < TabList.Count; ++i)
      {
        if (!(TabList[i] is DeviceAdminTabModel))
          continue;

        if (((DeviceAdminTabModel)TabList[i]).DeviceInfo.Serial != device.Serial)
          continue;

        DeviceTabControl.SelectedIndex = i;
        return;
      }
    }

    /// <summary>
    /// This and the following command handlers need a selected device in the list. The command goes
    /// to the selected tab, which need not belong to that device.
    /// </summary>
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      tab.SendActivationCommand();
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      tab.SendUnblockCommand();
    }

    private void InitCodesButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      tab.SendInitCodesCommand();
    }

    private void RestartButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      tab.SendRestartCommand();
    }

    /// <summary>
    /// If the selected tab is not a device tab, nothing is sent, but the chat views are still
    /// scrolled.
    /// </summary>
    private void SendTextMessage_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;

      (SelectedTab as DeviceAdminTabModel)?.SendTextMessage(Admin.Id);
      ScrollTabChatLog();
    }

    /// <summary>
    /// Sends through the device-list tab when it is selected; the other tab type is ignored.
    /// </summary>
    private void SendTextMessageFromList_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;
      
      (SelectedTab as DeviceListAdminTabModel)?.SendTextMessage(Admin.Id);

      ScrollTabChatLog();
    }
    #endregion

    #region Canvas captured inputs

    private void rdpCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      if (!m_captureInput)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      if (!(sender is System.Windows.Controls.Image))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      System.Windows.Controls.Image image = (System.Windows.Controls.Image)sender;
      var point = e.GetPosition((IInputElement)sender);

      // Position is scaled to the range 0–65535. X=200 on an 800-wide image gives 0.25 × 65535 =
      // 16383.75, truncated to 16383.
      int screenX = (int)(((float)(point.X / image.ActualWidth)) * 0xFFFF);
      int screenY = (int)(((float)(point.Y / image.ActualHeight)) * 0xFFFF);
      
      tab.MouseMove(screenX, screenY);
    }
    
    private void rdpCanvas_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
      if (!m_captureInput)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;

      // The raw WPF wheel delta is passed on as is, for example 120 or -120 per notch.
      tab.MouseWheel(e.Delta);
    }

    private void rdpCanvas_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // The image takes focus on any click, so later input on it is captured.
      if (sender is System.Windows.Controls.Image)
        ((System.Windows.Controls.Image)sender).Focus();

      if (!m_captureInput)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;

      // A move is sent first so the press lands at the click position.
      rdpCanvas_MouseMove(sender, e);

      // Only the left, right and middle buttons are forwarded; other buttons are ignored.
      if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        tab.MouseDown(MouseButton.Left);

      if (e.ChangedButton == System.Windows.Input.MouseButton.Right)
        tab.MouseDown(MouseButton.Right);
            
      if (e.ChangedButton == System.Windows.Input.MouseButton.Middle)
        tab.MouseDown(MouseButton.Mid);
    }

    private void rdpCanvas_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (!m_captureInput)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;

      if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        tab.MouseUp(MouseButton.Left);

      if (e.ChangedButton == System.Windows.Input.MouseButton.Right)
              tab.MouseUp(MouseButton.Right);
            
      if (e.ChangedButton == System.Windows.Input.MouseButton.Middle)
        tab.MouseUp(MouseButton.Mid);
    }

    private void rdpCanvas_KeyboardDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (!m_captureInput)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      // The WPF Key is converted to a Win32 virtual-key code, then cast to the RdpCore key enum.
      tab.KeyDown((RdpCore.Input.Native.VirtualKeyCode)System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key));
    }

    private void rdpCanvas_KeyboardUp(object sender, System.Windows.Input.KeyEventArgs e)
    {
      if (!m_captureInput)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      DeviceAdminTabModel tab = (DeviceAdminTabModel)SelectedTab;
      tab.KeyUp((RdpCore.Input.Native.VirtualKeyCode)System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key));
    }

    private void rdpCanvas_GotFocus(object sender, RoutedEventArgs e)
    {
      m_captureInput = true;
    }

    private void rdpCanvas_LostFocus(object sender, RoutedEventArgs e)
    {
      m_captureInput = false;
    }
    #endregion

    private void GeneralTextMessage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      // Enter in the list tab's message box sends like the send button.
      if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Return)
      {
        SendTextMessageFromList_Click(sender, e);
      }
    }

    private void AdminTabTextMessage_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      // Enter in a device tab's message box sends like the send button.
      if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Return)
      {
        SendTextMessage_Click(sender, e);
      }
    }
    
    private void ToggleDescktop_Click(object sender, RoutedEventArgs e)
    {
      // Only a device tab has a desktop view to toggle; other tabs ignore the click.
      if (SelectedTab is DeviceAdminTabModel)
      {
        ((DeviceAdminTabModel)(SelectedTab)).ToggleDesktop();
      }
    }

    private void ToggleDevice_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedTab is DeviceAdminTabModel)
      {
        ((DeviceAdminTabModel)(SelectedTab)).ToggleDevice();
      }
    }

    /// <summary>
    /// Keeps a text box scrolled to its newest text whenever its content changes.
    /// </summary>
    private void AutoScrollTextBox(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      if (!(sender is System.Windows.Controls.TextBox))
        return;

      System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
      tb.ScrollToEnd();
    }

    private void MicButton_Click(object sender, RoutedEventArgs e)
    {
      if (SelectedDevice == null)
        return;

      if (!(SelectedTab is DeviceAdminTabModel))
        return;

      (SelectedTab as DeviceAdminTabModel).MicrophoneStatus = !(SelectedTab as DeviceAdminTabModel).MicrophoneStatus;
    }

    private void MicAplifier_Changed(object sender, RoutedEventArgs e)
    {
      if (!(sender is System.Windows.Controls.ComboBox))
        return;

      if ((sender as System.Windows.Controls.ComboBox).SelectedItem == null)
        return;

      // The selected item's Tag is parsed as an integer; a non-numeric Tag throws FormatException.
      // The amplifier is static, so it applies to all playback.
      AudioPlayer.VolumeAmplifier = Int32.Parse((string)(((sender as System.Windows.Controls.ComboBox).SelectedItem) as System.Windows.Controls.ComboBoxItem).Tag);
    }

    private void FileTransferButton_Click(object sender, RoutedEventArgs e)
    {
      if (!(SelectedTab is DeviceAdminTabModel))
        return;
      (SelectedTab as DeviceAdminTabModel).RdpClient.RequestFileTransferSession();
    }

    private void RdpClient_FileSessionCreated(object sender, FileTransferEventArgs e)
    {
      // The event may arrive off the UI thread, so the window is created through the dispatcher.
      this.Dispatcher.Invoke(
        new Action(
        () =>
        {
          var m_FileTransferWindow = new FileTransferWindow(e.ID);
          // Serial lets CloseDeviceTab_Click find and close this window when its device tab
          // closes.
          m_FileTransferWindow.Serial = e.Serial;
          m_FileTransferWindow.Closed += m_FileTransferWindow_Closed;
          m_FileTransferWindow.Show();
          m_FileTransferWindowList.Add(m_FileTransferWindow);
        }
        ));
    }

    private void m_FileTransferWindow_Closed(object sender, EventArgs e)
    {
      this.Dispatcher.Invoke(
        new Action(
        () =>
        {
          var window = (FileTransferWindow)sender;
          for (int i = 0; i < m_FileTransferWindowList.Count; i++)
          {
            // Windows are matched by session ID; only the first match is removed.
            if (m_FileTransferWindowList[i].Session.ID == window.Session.ID)
            {
              m_FileTransferWindowList.RemoveAt(i);
              break;
            }
          }
        }
        ));
    }

    private void AdminListButton_Click(object sender, RoutedEventArgs e)
    {
      // The admin list is fetched for the logged-in admin's Id and shown as a modal dialog.
      var window = new AdminListWindow(RdpAdmin.GetAdminList(Admin.Id));
      window.ShowDialog();
    }

    private void HelpAdminWindow_OnClosed(object sender, EventArgs e)
    {
      foreach (var window in m_FileTransferWindowList)
      {
        // The Closed handler is detached first, so closing does not remove items from the list
        // while this loop enumerates it.
        window.Closed -= m_FileTransferWindow_Closed;
        window.Close();
      }
    }

    private void ChatHistory_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        var lv = (System.Windows.Controls.ListView)sender;
        // Scrolls to the last item whenever the binding updates the chat view.
        if (lv.Items.Count > 0)
            lv.ScrollIntoView(lv.Items[lv.Items.Count - 1]);
    }

    private void ClearDeviceButton_Click(object sender, RoutedEventArgs e)
    {
      if (!(SelectedTab is DeviceAdminTabModel))
        return;
      

      // A confirmation dialog is shown, and the command is sent only on Yes.
      if (MessageBoxResult.Yes != MessageBox.Show("You are sure to clear device memory? This will erase serial number with TESTDEVICE and set activeation and unlock codes with random strings", "Device clear", MessageBoxButton.YesNo, MessageBoxImage.Question))
        return;

      (SelectedTab as DeviceAdminTabModel).RdpClient.SendDeviceClearCommand();
    }

        private void UpdateExtendedInfoList()
        {
            foreach (var item in DeviceList)
            {
                // The lowercased serial is used for the extended-info lookup.
                string serial = item.Serial.ToLower();
                if (item.ExtendedInfo == null)
                {
                    DeviceExtendedInfo extendedInfo = RdpAdmin.GetDeviceExtendedInfo(serial);
                    item.ExtendedInfo = extendedInfo;
                }
            }
        }
    }
}
