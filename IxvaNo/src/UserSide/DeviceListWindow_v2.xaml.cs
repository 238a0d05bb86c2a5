/*
 * Shows the user's diagnostic modules and keeps their cable state current. Once the window has
 * rendered, it makes sure the user has an id, either from the registry or from a registration
 * dialog whose data is inserted into UserDevice. It then drops local entries whose serials the
 * server no longer lists as active, binds the remaining local list to the view, and starts a
 * background scan loop. Each scan reads the serial of every connected module, appends new modules
 * and sets or clears CabelConnected on existing rows through the Dispatcher. WorkerActiveState
 * pauses that loop while a session window is open or the window is closing. On closing, listed
 * modules missing from the local registry can be registered in the Device table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using IxvaNo.Annotations;
using IxvaNo.Classes;
using iolib;
using System.Diagnostics;

namespace IxvaNo.UserSide
{
	/// <summary>
	/// Interaction logic for DeviceListWindow_v2.xaml
	/// </summary>
	public partial class DeviceListWindow_v2 : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Guid.Empty until CheckUserRegistration succeeds, and OnContentRendered runs its setup
		/// sequence only while the value is still empty.
		/// </summary>
		private Guid UserId { get; set; }

		/// <summary>
		/// Bound through DataContext = this. It is replaced as a whole by LoadRegisteredDeviceList,
		/// and the scan loop changes it only from inside Dispatcher.Invoke.
		/// </summary>
		public ObservableCollection<DeviceDecriptionExtended> DeviceList { get; set; }
		private BackgroundWorker DeviceCheckWorker { get; set; }
		/// <summary>
		/// When set, the scan loop runs a cycle. When reset, WaitOne times out and the loop idles.
		/// It stays null until InitDeviceCheckThread runs.
		/// </summary>
		private ManualResetEvent WorkerActiveState { get; set; }

		public DeviceListWindow_v2()
		{
			InitializeComponent();
			DataContext = this;

			Closing += OnClosing;
			ContentRendered += OnContentRendered;

			Version version = Utils.GetCurrentVersion();
			Title = string.Format("{0} v{1}", Utils.Localization("DeviceListWindow_Title"), version.ToString(2));

			// Ограниччиваем возможность эмуляции модулей
			this.ConnectWithHangDeviceButton.Visibility = Visibility.Hidden;
		}

		void OnContentRendered(object sender, EventArgs e)
		{
			// Skips setup when an id is already known, so registration and list loading happen
			// once.
			if (this.UserId != Guid.Empty)
				return;
			// Order matters: UserId must exist before SynchronizeDeviceList queries by it, the
			// list is loaded only after pruning, and the worker starts last because it reads
			// DeviceList.
			CheckUserRegistration();
			// A cancelled registration closed the window: nothing else is set up.
			if (this.UserId == Guid.Empty)
				return;
			SynchronizeDeviceList();
			LoadRegisteredDeviceList();
			InitDeviceCheckThread();
		}

		private void CheckUserRegistration()
		{
			// A result of Guid.Empty means no id is stored yet, so the registration dialog
			// follows.
			this.UserId = new RegistryXdb().GetRegistryId();
			if (this.UserId != Guid.Empty)
				return;
			RegisterDeviceWindow_v2 window = new RegisterDeviceWindow_v2();
			bool? dialogResult = window.ShowDialog();
			// A cancelled or closed dialog gives null or false, and the window closes without
			// registering.
			if (dialogResult == null || !dialogResult.Value)
			{
				Close();
				return;
			}
			// The new id is written to the registry only after the INSERT succeeds. If the insert
			// throws, the registry stays empty and registration runs again on the next start.
			this.UserId = Guid.NewGuid();
			using (var sqlConnection = Database.GetConnection())
			{
				var sqlCommand = sqlConnection.CreateCommand();
				sqlCommand.Parameters.AddWithValue("@userid", this.UserId);
				sqlCommand.Parameters.AddWithValue("@admin", window.Admin.Id);
				sqlCommand.Parameters.AddWithValue("@email", window.User.Email);
				sqlCommand.Parameters.AddWithValue("@phoneCode", window.User.PhoneCode);
				sqlCommand.Parameters.AddWithValue("@phone", window.User.Phone);
				sqlCommand.Parameters.AddWithValue("@username", window.User.Username);
				sqlCommand.Parameters.AddWithValue("@news", window.User.IsNews ? 1 : 0);
				sqlCommand.CommandText = "INSERT INTO [UserDevice] ([Id], [AdminId], [Email], [PhoneCode], [Phone], [Username], [NewsAccepted]) VALUES (@userid, @admin, @email, @phoneCode, @phone, @username, @news)";
				sqlCommand.ExecuteNonQuery();
				new RegistryXdb().SetRegistryId(UserId);
			}
		}


		private void SynchronizeDeviceList()
		{
			// Entries are only ever removed here: serials known to the server but absent locally
			// are not added.
			List<string> serverDeviceList = new List<string>();
			List<DeviceDecriptionExtended> localDeviceList = new DeviceListXdb().GetList();

			using (var sqlConnection = Database.GetConnection())
			{
				var sqlCommand = sqlConnection.CreateCommand();
				// Only rows with a nonzero Active flag count as still belonging to this user.
				sqlCommand.CommandText = "SELECT [Serial] FROM [Device] WHERE [UserId]=@id AND [Active]<>0";
				sqlCommand.Parameters.AddWithValue("@id", this.UserId);
				using (var sqlReader = sqlCommand.ExecuteReader())
				{
					while (sqlReader.Read())
					{
						serverDeviceList.Add(sqlReader.GetString(0));
					}
				}
			}
			foreach (DeviceDecriptionExtended localDevice in localDeviceList)
			{
				// Serials are compared without regard to case: the server stores them lowercased,
				// so a local "Abc" stays when the server holds "abc".
				if (serverDeviceList.Contains(localDevice.Serial, StringComparer.OrdinalIgnoreCase))
					continue;

				new DeviceListXdb().RemoveDevice(localDevice.Serial);
			}
		}

		protected void LoadRegisteredDeviceList()
		{
			this.DeviceList = new ObservableCollection<DeviceDecriptionExtended>(new DeviceListXdb().GetList());
			// DeviceList is an auto-property, so the view learns of the new collection only
			// through this notification.
			OnPropertyChanged("DeviceList");
		}

		private void ConnectDevice(object sender, RoutedEventArgs e)
		{
			if (DeviceListView.SelectedItem == null)
				return;
			try
			{
				// The scan is paused before the window hides, and the finally block always resumes
				// it and shows the window again, even if creating the device or the dialog throws.
				WorkerActiveState.Reset();
				Hide();

				var deviceDescription = (DeviceDecriptionExtended)DeviceListView.SelectedItem;
				ConnectedDeviceWindow window = new ConnectedDeviceWindow(Device.CreateInstance(deviceDescription), deviceDescription);
				window.ShowDialog();
			}
			finally
			{
				WorkerActiveState.Set();
				Show();
			}
		}

		private void ConnectWithHangDevice(object sender, RoutedEventArgs e)
		{
			// Opens a session with no device object and a made-up serial whose number is 100 to
			// 998 (Next's upper bound is exclusive), for example the prefix followed by 457. The
			// button is shown only when a scan finds more available modules than listed ones.
			Random r = new Random(DateTime.Now.Millisecond);
			try
			{
				WorkerActiveState.Reset();
				Hide();
				DeviceDecriptionExtended deviceDescription = new DeviceDecriptionExtended()
				{
					Serial = string.Format("CYVOTRO_{0}", r.Next(100, 999)),
					CabelConnected = false
				};
				ConnectedDeviceWindow window = new ConnectedDeviceWindow(null, deviceDescription);
				window.ShowDialog();
			}
			finally
			{
				WorkerActiveState.Set();
				Show();
			}
			
		}

		private void InitDeviceCheckThread()
		{
			// Starts in the signalled state, so the first scan runs at once.
			this.WorkerActiveState = new ManualResetEvent(true);
			this.DeviceCheckWorker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			this.DeviceCheckWorker.DoWork += DeviceCheckWorker_DoWork;
			this.DeviceCheckWorker.RunWorkerAsync();
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			// Pauses scanning so DeviceList stops changing while it is compared. The null check
			// covers a Close() during registration, before the worker existed, when DeviceList is
			// also null and the check below returns at once.
			if (WorkerActiveState != null)
				WorkerActiveState.Reset();
			// The scan loop ends with the window.
			DeviceCheckWorker?.CancelAsync();

			CheckNotRegisteredDevices();
		}

		private void CheckNotRegisteredDevices()
		{
			// Compares the shown list with the local registered list using ordinal equality of
			// serials. If the user agrees, each unregistered module is registered on the server
			// and locally.
			if (DeviceList == null)
				return;

			List<DeviceDecriptionExtended> registeredList = new DeviceListXdb().GetList();
			List<DeviceDecriptionExtended> notRegisteredList = new List<DeviceDecriptionExtended>();
			foreach (var connectedDevice in this.DeviceList)
			{
				if (!registeredList.Any(
					registeredDevice => string.Equals(registeredDevice.Serial, connectedDevice.Serial)))
				{
					notRegisteredList.Add(connectedDevice);
				}
			}
			if (!notRegisteredList.Any())
				return;

			if (MessageBox.Show(Utils.Localization("DeviceListWindow_NotRegisteredDevicesFound"), Utils.Localization("DeviceListWindow_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;

			using (var sqlConnection = Database.GetConnection())
			{
				var sqlCommand = sqlConnection.CreateCommand();
				// Created with a placeholder so that one command object can be reused in the loop,
				// with only this parameter's value replaced per module.
				sqlCommand.Parameters.AddWithValue("@serial", string.Empty);
				sqlCommand.Parameters.AddWithValue("@userid", this.UserId);

				sqlCommand.CommandText = "SELECT [AdminId],[Email],[PhoneCode],[Phone],[Username],[NewsAccepted] FROM [UserDevice] WHERE [Id]=@userid";
				using (var sqlReader = sqlCommand.ExecuteReader())
				{
					// With no UserDevice row for this id, registration stops with an exception
					// before any Device row is touched.
					if (!sqlReader.Read())
						throw new InvalidOperationException("Can't read user info");

					// The user's stored contact details become parameters of every Device insert
					// below.
					sqlCommand.Parameters.AddWithValue("@admin", sqlReader.GetGuid(0));
					sqlCommand.Parameters.AddWithValue("@email", sqlReader.GetString(1));
					sqlCommand.Parameters.AddWithValue("@phoneCode", sqlReader.GetString(2));
					sqlCommand.Parameters.AddWithValue("@phone", sqlReader.GetString(3));
					sqlCommand.Parameters.AddWithValue("@username", sqlReader.GetString(4));
					sqlCommand.Parameters.AddWithValue("@news", sqlReader.GetByte(5));
				}

				foreach (var notRegisteredDevice in notRegisteredList)
				{
					sqlCommand.Parameters["@serial"].Value = notRegisteredDevice.Serial;

				
					// Any existing rows for this serial are marked inactive first. LOWER matches
					// the lowercase form in which serials are inserted.
					sqlCommand.CommandText = "UPDATE [Device] SET [Active]=0 WHERE [Serial]=LOWER(@serial)";
					sqlCommand.ExecuteNonQuery();

					sqlCommand.CommandText =
						"INSERT INTO [Device] ([Serial], [UserId], [Admin], [Email], [PhoneCode], [Phone], [Username], [NewsAcceped]) VALUES (LOWER(@serial), @userid, @admin, @email, @phoneCode, @phone, @username, @news)";
					sqlCommand.ExecuteNonQuery();
					// The module is added to the local list after its server rows are written.
					new DeviceListXdb().SetDevice(notRegisteredDevice);
				}
			}
		}

		private void DeviceCheckWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var bw = (BackgroundWorker)sender;
			while (!bw.CancellationPending)
			{
				// A false result means the loop is paused: cancellation is rechecked every 100 ms
				// without scanning.
				if (WorkerActiveState.WaitOne(100))
				{
					List<DeviceDecriptionExtended> currentList = new List<DeviceDecriptionExtended>();
					// The snapshot is taken on the UI thread, which owns DeviceList. Only
					// references are copied, so flag changes on snapshot items reach the bound
					// rows.
					Dispatcher.Invoke(new Action(() =>
					{
						currentList.AddRange(DeviceList.ToArray());
					}));
					// отображаемые устройства скопировали


					try
					{
						// получили список устройств через старый способ
						var connectedDeviceList = DeviceSearcher.GetList();

						Dispatcher.Invoke(new Action(() =>
						{
							// More available modules than listed ones reveals the cable-less
							// session button.
							if(DeviceSearcher.AvailableDeviceCount > connectedDeviceList.Count())
							{
								ConnectWithHangDeviceButton.Visibility = Visibility.Visible;
							} else
							{
								ConnectWithHangDeviceButton.Visibility = Visibility.Hidden;
							}
						}));

                        List<DeviceDecriptionExtended> temp = new List<DeviceDecriptionExtended>();
                        foreach (var device in connectedDeviceList)
                        {
                            {
								// получили данные о подключенном устройстве, добавили это в лог
                                using (FileStream fs = new FileStream("log.txt", FileMode.Append))
                                {
                                    // One log line is appended for every module found, on every
                                    // scan cycle.
                                    byte[] data = Encoding.UTF8.GetBytes(string.Format("{0}: Found [{1}] {2} ({3})\r\n", DateTime.Now, device.PortName, device.FriendlyName, device.Type));
                                    fs.Write(data, 0, data.Length);
                                    fs.Close();
                                }
								// читаем серийник
                                var dev = Device.CreateInstance(device);
                                // Reading a serial needs the port open. Any exception here closes the
                                // port, goes to the catch and ends the whole cycle, so no row is
                                // updated that round.
                                dev.Open();
                                string serial;
                                try
                                {
                                    serial = dev.GetSerial();
                                }
                                finally
                                {
                                    dev.Close();
                                }
								// добавляем во временный список
                                temp.Add(new DeviceDecriptionExtended
                                {
                                    Type = device.Type,
                                    PortName = device.PortName,
                                    FriendlyName = device.FriendlyName,
                                    Serial = serial,
                                    IsLocalAdded = false,
                                    CabelConnected = true
                                });
                            }
                        }
						// сформировали временный список, dataGrid его пока не трогал

                        AddNewConnectedDevices(temp, currentList);	// добавляем в DeviceList только новые поключения (в конец), остальное пока не трогаем
						// Runs after the additions, so new rows, which are not in the snapshot,
						// are not touched here. They are already created with CabelConnected set.
						CheckAgainConnectedDevices(currentList, temp);	// для каждой строки из виджета, которая есть в подключенных, задаём галочку
						CheckDisconnectedDevices(currentList, temp);	// каждой строке виджета, которая осутствует в списке подключенных, убираем галочку
					}
					catch (Exception ex)
					{
						using (FileStream fs = new FileStream("log.txt", FileMode.Append))
						{
							byte[] data = Encoding.UTF8.GetBytes(string.Format("{0}: Exception {1}\r\nStack:\r\n{2}", DateTime.Now, ex.Message, ex.StackTrace));
							fs.Write(data, 0, data.Length);
							fs.Close();
						}
					}
					// Cycles are therefore about 500 ms apart plus the scan time.
					System.Threading.Thread.Sleep(500);
				}
			}
		}

		private void AddNewConnectedDevices(IEnumerable<DeviceDecriptionExtended> connectedDeviceList, List<DeviceDecriptionExtended> currentList)
		{
			// A scanned module that matches a snapshot serial without regard to case is marked
			// connected on the shared row object. Otherwise a copy is appended to the end of
			// DeviceList. For example, a scanned "ABC1" matches a listed "abc1" and is not added.
			foreach (var device in connectedDeviceList)
			{
				bool deviceFoundInRegisteredList = false; // просто чекбокс
				foreach (var registeredDevice in currentList)
				{
					if (string.Equals(registeredDevice.Serial, device.Serial, StringComparison.CurrentCultureIgnoreCase))
					{
						registeredDevice.CabelConnected = true;
						// Rows from the local registry hold only the serial: the session opens the
						// port that the scan found.
						registeredDevice.PortName = device.PortName;
						registeredDevice.Type = device.Type;
						registeredDevice.FriendlyName = device.FriendlyName;
						deviceFoundInRegisteredList = true;
						break;
					}
					registeredDevice.OnPropertyChanged("CabelConnected");
					registeredDevice.OnPropertyChanged("CabelConnectedString");
				}
				if (!deviceFoundInRegisteredList)
				{
					var currentDevice = device;
					Dispatcher.Invoke(new Action(() =>
					{	// все новые подключения добавляем в конец
						DeviceList.Add(new DeviceDecriptionExtended()
						{
							IsLocalAdded = currentDevice.IsLocalAdded,
							CabelConnected = currentDevice.CabelConnected,
							FriendlyName = currentDevice.FriendlyName,
							Serial = currentDevice.Serial,
							PortName = currentDevice.PortName,
							Type = currentDevice.Type
						});
					}));
				}
			}
		} 

		private void CheckAgainConnectedDevices(IEnumerable<DeviceDecriptionExtended> currentList, IEnumerable<DeviceDecriptionExtended> connectedDeviceList)
		{
			foreach (var device in currentList)
			{
				// The check ignores case, but the later lookup compares ordinally with the
				// snapshot item's own serial, so it finds that same row.
				if (connectedDeviceList.Any(deviceInfo => string.Equals(device.Serial, deviceInfo.Serial, StringComparison.CurrentCultureIgnoreCase)))
				{
					var deviceSerial = device.Serial;
					Dispatcher.Invoke(new Action(() =>
					{
						var items = DeviceList.Where(currentDevice => string.Equals(deviceSerial, currentDevice.Serial));
						foreach (var item in items)
						{
							item.CabelConnected = true;
							item.OnPropertyChanged("CabelConnected");
							item.OnPropertyChanged("CabelConnectedString");
							// Re-evaluates the Connect button after the flag change. The handler
							// reads only DeviceListView, so null arguments are enough.
							DeviceListView_OnSelectionChanged(DeviceListView, null);
						}
					}));
				}
			}
		}

		private void CheckDisconnectedDevices(IEnumerable<DeviceDecriptionExtended> currentList, IEnumerable<DeviceDecriptionExtended> connectedDeviceList)
		{
			foreach (var device in currentList)
			{
				// Snapshot rows absent from this scan are cleared. With rows "A" and "B" and a
				// scan finding only "A", only "B" becomes disconnected.
				if (!connectedDeviceList.Any(deviceInfo => string.Equals(device.Serial, deviceInfo.Serial, StringComparison.CurrentCultureIgnoreCase)))
				{
					string deviceSerial = device.Serial;
					Dispatcher.Invoke(new Action(() =>
						{
							var items = DeviceList.Where(currentDevice => string.Equals(deviceSerial, currentDevice.Serial));
							foreach (var item in items)
							{
								item.CabelConnected = false;
								item.OnPropertyChanged("CabelConnected");
								item.OnPropertyChanged("CabelConnectedString");
								DeviceListView_OnSelectionChanged(DeviceListView, null);
							}
						}));
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			// The handler is copied to a local first, so a subscriber removed between the null
			// check and the call cannot cause a null invocation.
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		private void DeviceListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var selectedItem = DeviceListView.SelectedItems.Count > 0 ? (DeviceDecriptionExtended)DeviceListView.SelectedItems[0] : null;
			// A module can be opened only when its cable is connected or it was added locally.
			ConnectDeviceButton.IsEnabled = selectedItem != null && (selectedItem.CabelConnected || selectedItem.IsLocalAdded);
		}

		private void ChangeAdmin(object sender, RoutedEventArgs e)
		{
			ChangeAdminWindow window = new ChangeAdminWindow();
			bool? dialogResult = window.ShowDialog();
			if (dialogResult == null || !dialogResult.Value)
				return;

			// Nothing is written when the dialog is cancelled or the chosen admin is the current
			// one.
			if (window.CurrentUser.AdminId == window.SelectedAdmin.Id)
				return;

			using (var sqlConnection = Database.GetConnection())
			{
				var sqlCommand = sqlConnection.CreateCommand();
				sqlCommand.CommandText = "UPDATE [UserDevice] SET [AdminId]=@adminid WHERE [Id]=@userid";
				sqlCommand.Parameters.AddWithValue("@userid", window.CurrentUser.Id);
				sqlCommand.Parameters.AddWithValue("@adminid", window.SelectedAdmin.Id);
				sqlCommand.ExecuteNonQuery();
				// Only Device rows with Active=1 follow the new admin, and inactive rows keep the
				// old one.
				sqlCommand.CommandText = "UPDATE [Device] SET [Admin]=@adminid WHERE [UserId]=@userid AND [Active]=1";
				sqlCommand.ExecuteNonQuery();
			}
		}
	}
}
