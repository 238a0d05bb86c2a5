/*
 * Starts the WPF application: it restores the saved UI language, offers a newer version from the
 * update server, checks that the database answers, and shows the licence before any real window
 * opens. A run without the "elevated" argument sends its own folder and file name to a listener on
 * the local machine, shows any error it reports, and exits. A run with that argument opens the
 * start window. The Language property swaps the merged resource dictionary, and its
 * LanguageChanged event saves the choice.
 */
using IxvaNo.Classes;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;

namespace IxvaNo
{
    public partial class App : Application 
    {
        public static event EventHandler LanguageChanged;
        /// <summary>
        /// Used with m_productName to build both the version-file URL and the installer URL in
        /// CheckUpdates.
        /// </summary>
        private static string m_updateServer = "https://www.updates.example";
        private static string m_productName = "helper";
        /// <summary>
        /// Cleared only by CheckUpdates once an installer has been launched, which makes
        /// Application_Startup shut down.
        /// </summary>
        private static bool m_continueStartup = true;

        public static List<CultureInfo> Languages { get; private set; }
        public static CultureInfo Language
        {
            get
            {
                return System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                // The check compares object references, so a different CultureInfo instance for
                // the same culture still reloads the dictionary and raises LanguageChanged.
                if (value == System.Threading.Thread.CurrentThread.CurrentUICulture) return;
                System.Threading.Thread.CurrentThread.CurrentUICulture = value;
                ResourceDictionary dict = new ResourceDictionary();
                // If the resource file for the culture cannot be loaded, setting Source throws and
                // the en-US dictionary is used instead.
                try
                {
                    dict.Source = new Uri(String.Format("Resources/{0}.xaml", value.Name), UriKind.Relative);
                }
                catch
                {
                    dict.Source = new Uri("Resources/en-US.xaml", UriKind.Relative);
                }

                // Any merged dictionaries are removed before the new one is added, so keys resolve
                // only from the chosen language's file.
                if (Application.Current.Resources.MergedDictionaries.Count > 0)
                {
                    Application.Current.Resources.MergedDictionaries.Clear();
                }
                Application.Current.Resources.MergedDictionaries.Add(dict);

                if (LanguageChanged != null)
                {
                    LanguageChanged(Application.Current, new EventArgs());
                }
            }
        }

        public static App Instance { get; set; }

        public App() : base()
        {
            Instance = this;
            // Each time the language changes after this, the new culture is written to the user
            // settings, including the restore during startup.
            LanguageChanged += App_LanguageChanged;
            Languages = new List<CultureInfo>();
            Languages.Add(new CultureInfo("en-US"));
            Languages.Add(new CultureInfo("ru-RU"));
            Languages.Add(new CultureInfo("es-ES"));
            Languages.Add(new CultureInfo("cs-CZ"));
        }

        private void App_LanguageChanged(Object sender, EventArgs e)
        {
            IxvaNo.Properties.Settings.Default["DefaultLanguage"] = Language;
            IxvaNo.Properties.Settings.Default.Save();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Re-create language
            Language = IxvaNo.Properties.Settings.Default.DefaultLanguage;
            // An empty Name means the saved value is the invariant culture, so a language is
            // chosen by Utils.SetupLanguage.
            if (string.IsNullOrEmpty(Language.Name))
            {
                Language = Utils.SetupLanguage();          
            }

            // Check if we need to be updated
            CheckUpdates();

            // Continue startup
            if (!m_continueStartup)
            {
                Application.Current.Shutdown();
                return;
            }
            if (!CheckDbAccess())
            {
                Application.Current.Shutdown();
                return;
            }
            // During the licence dialog, closing its window would otherwise end the application,
            // because it may be the only or main window.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!Utils.ShowLicence(false))
            {
                Shutdown(0);
                return;
            }
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            bool needHardwareStart = false;

            // The comparison ignores case, so "Elevated" also counts.
            foreach (string str in e.Args)
            {
                if (str.ToLower() == "elevated")
                {
                    needHardwareStart = true;
                    break;
                }
            }

            if (needHardwareStart)
            {
                // Just start
                StartWindow startWindow = new StartWindow();
                startWindow.Show();
            }
            else
            {
                // A non-zero result is shown as a bare number: -1 if the listener closed without
                // replying, -2 after an exception, and 1 after its error text was already shown.
                int result = StartElevated();
                if (result != 0) MessageBox.Show(result.ToString());
                Shutdown(0);
            }
        }

        /// <summary>
        /// The request has two length-prefixed UTF-8 fields: the executable's folder, then its file
        /// name followed by " elevated". Each length is a 4-byte Int32 in machine byte order. For a
        /// folder of "C:\App", the bytes are 06 00 00 00 on little-endian hardware, followed by the
        /// six bytes of text. The reply is one status byte, where 0 means success.
        /// </summary>
        private int StartElevated()
        {
            int result = -1;
            TcpClient client = new TcpClient();
            try
            {
                // Get current process info
                Process currentProcess = Process.GetCurrentProcess();
                string dir = Path.GetDirectoryName(currentProcess.MainModule.FileName);
                string fileName = Path.GetFileName(currentProcess.MainModule.FileName) + " elevated";
                client.Connect(new System.Net.IPEndPoint(IPAddress.Loopback, 7200));
                NetworkStream stream = client.GetStream();
                byte[] dirBytes = Encoding.UTF8.GetBytes(dir);
                byte[] fileBytes = Encoding.UTF8.GetBytes(fileName);
                stream.Write(BitConverter.GetBytes(dirBytes.Length), 0, 4);
                stream.Write(dirBytes, 0, dirBytes.Length);
                stream.Write(BitConverter.GetBytes(fileBytes.Length), 0, 4);
                stream.Write(fileBytes, 0, fileBytes.Length);
                result = stream.ReadByte();
                if (result == 1)
                {
                    // Status 1 is followed by an Int32 length and a UTF-8 error message of that
                    // many bytes.
                    BinaryReader reader = new BinaryReader(stream);
                    byte[] errBufStr = reader.ReadBytes(reader.ReadInt32());
                    MessageBox.Show(Encoding.UTF8.GetString(errBufStr));
                }
                client.Close();
            }
            catch (Exception ex)
            {
                result = -2;
                MessageBox.Show(ex.Message);
            }
            finally
            {
                client.Close();
            }
            return result;
        }

        /// <summary>
        /// Any failure, whether network, XML, a missing CURRENT-VERSION node or a download error,
        /// is swallowed, and startup carries on.
        /// </summary>
        private static void CheckUpdates()
        {
            try
            {
                Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // The time query value changes between runs, so each request URL differs.
                HttpWebResponse response = (HttpWebResponse)WebRequest.Create(String.Format("{0}/release/{1}/version.xml?time={2}", m_updateServer, m_productName, DateTime.Now.Millisecond)).GetResponse();
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                document.Load(response.GetResponseStream());
                response.Close();
                Version availableVersion = new Version(document.SelectSingleNode("//CURRENT-VERSION").InnerText);
                bool upgradeAvailable = false;
                if (availableVersion > assemblyVersion)
                {
                    upgradeAvailable = true;
                }
                if(upgradeAvailable && MessageBox.Show(Utils.Localization("Message_UpdateAvailable"), Utils.Localization("StartWindow_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The folder is a fixed subfolder on the drive that holds the system
                    // directory, with a new random name added each time, so earlier downloads are
                    // not overwritten.
                    string tempPath = Path.Combine(Path.Combine(Path.GetPathRoot(Environment.GetEnvironmentVariable("SystemRoot") + "\\system32\\"), "Cyvotro corporate\\Common\\"),Path.GetRandomFileName());
                    string updatePath = Path.Combine(tempPath, "update.exe");
                    if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
                    WebClient client = new WebClient();
                    client.DownloadFile(String.Format("{0}/release/{1}/Update_{2}.{3}.exe", m_updateServer, m_productName, availableVersion.Major, availableVersion.Minor), updatePath);
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = updatePath
                    });
                    m_continueStartup = false;
                }
            }
            catch
            {
                return;
            }
        }

        private bool CheckDbAccess()
        {
            try
            {
                using (var connection = Database.GetConnection())
                {
                    var cmd = connection.CreateCommand();
                    cmd.CommandText = "SELECT CURRENT_TIMESTAMP";
                    // A null scalar is routed into the catch block, so it is reported the same way
                    // as a failed connection.
                    if (cmd.ExecuteScalar() == null) throw new IOException();
                    return true;
                }
            }
            catch
            {
                MessageBox.Show(Classes.Utils.Localization("Message_NetworkConfigFailed"), Classes.Utils.Localization("StartWindow_Title"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
    }
}
