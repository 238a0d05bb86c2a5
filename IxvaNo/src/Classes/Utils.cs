using IxvaNo.Properties;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxvaNo.Classes
{
    internal static class Utils
    {

        public static Version GetCurrentVersion()
        {
            var _assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(_assembly.Location);
            return new Version(fileVersionInfo.FileVersion);
        }

        public static unsafe bool UnsafeCompare(byte[] a1, byte[] a2)
        {
            if (a1 == null || a2 == null || a1.Length != a2.Length)
                return false;
            fixed (byte* p1 = a1, p2 = a2)
            {
                byte* x = p1, y = p2;
                int len = a1.Length;
                for (int i = 0; i < len / 8; i++, x += 8, y += 8)
                    if (*((long*)x) != *((long*)y))
                        return false;
                if ((len & 4) != 0) { if (*((int*)x) != *((int*)y)) return false; x += 4; y += 4; }
                if ((len & 2) != 0) { if (*((short*)x) != *((short*)y)) return false; x += 2; y += 2; }
                if ((len & 1) != 0) if (*x != *y) return false;
                return true;
            }
        }

        public static string ToHex(this byte[] bytes, bool upperCase)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static CultureInfo GetDefaultCulture()
        {
            CultureInfo cult = Settings.Default.DefaultLanguage;
            if (cult.Name != "af") return cult;
            cult = CultureInfo.InstalledUICulture;
            string culture = cult.Name;
            return (culture == "ru-RU" || culture == "en-US" || culture == "es-ES" || culture == "cs-CZ") ? cult : new CultureInfo("en-US");
        }

        public static string Localization(string key)
        {
            string locKey = string.Format("Resources/{0}.xaml", App.Language.Name).ToLower();
            int index = -1;
            for (int i = 0; i < Application.Current.Resources.MergedDictionaries.Count; i++)
                if (locKey == Application.Current.Resources.MergedDictionaries[i].Source.OriginalString.ToLower())
                {
                    index = i;
                    break;
                }

            if (index < 0) return null;

            ResourceDictionary resDict = Application.Current.Resources.MergedDictionaries[index];

            return (string)resDict[key];
        }

        public static CultureInfo SetupLanguage()
        {
            CultureInfo cult = CultureInfo.InstalledUICulture;
            string culture = cult.Name;
            return (culture == "ru-RU" || culture == "en-US" || culture == "es-ES" || culture == "cs-CZ") ? cult : new CultureInfo("en-US");
        }

        public static DependencyObject FindChild(this DependencyObject reference, string childName, Type childType, System.Collections.Generic.List<ListView> list)
        //finds a visual child of a type within a reference
        {

            DependencyObject foundChild = null;
            if (reference != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(reference);
                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(reference, i);
                    if (child.GetType() != childType)
                    {
                        // The match deeper down was added to the list where it was found.
                        DependencyObject found = FindChild(child, childName, childType, list);
                        if (found != null) foundChild = found;
                    }
                    else if (!string.IsNullOrEmpty(childName))
                    {
                        var frameworkElement = child as System.Windows.FrameworkElement;
                        // If the child's name is set for search
                        if (frameworkElement != null && frameworkElement.Name == childName)
                        {
                            // if the child's name is of the request name
                            foundChild = child;
                            if (foundChild != null) list.Add(foundChild as ListView);
                            break;
                        }
                    }
                    else
                    {
                        // child element found.
                        foundChild = child;
                        if (foundChild != null) list.Add(foundChild as ListView);
                        break;
                    }

                }
            }
            return foundChild;
        }

        public static string CurrentLicencePidFile { get; set; } = "licence_2018.accepted";

        public static bool ShowLicence(bool viewMode = false)
        {
            string _location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string _pidName = Path.Combine(_location, CurrentLicencePidFile);
            if (!viewMode)
            {
                if (File.Exists(_pidName))
                    return true;
            }

            string _licencePath = Path.Combine(_location, "Licence");
            _licencePath = Path.Combine(_licencePath, string.Format("{0}.rtf", "c20ac947-934d-4eac-86b2-c9483d0b7fa3"));

            if (!File.Exists(_licencePath))
            {
                MessageBox.Show("Licence file not found, reinstall application", "Licence", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var licWindow = new LicenceWindow(viewMode);
            licWindow.LoadText(_licencePath);

            bool? result = licWindow.ShowDialog();
            if (viewMode) return true;

            if (result.HasValue && result.Value)
            {
                File.Create(_pidName);
                return true;
            }

            return false;
        }
    }
}
