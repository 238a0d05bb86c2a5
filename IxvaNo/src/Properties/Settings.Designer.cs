using System.Configuration;
using System.Globalization;

namespace IxvaNo.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>The user's language; empty (the invariant culture) until one is chosen.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public CultureInfo DefaultLanguage
        {
            get { return (CultureInfo)this["DefaultLanguage"]; }
            set { this["DefaultLanguage"] = value; }
        }

        [ApplicationScopedSetting]
        [SpecialSetting(SpecialSetting.ConnectionString)]
        [DefaultSettingValue("Data Source=localhost;Initial Catalog=Cyvotro;Integrated Security=True")]
        public string ConnectionString
        {
            get { return (string)this["ConnectionString"]; }
        }
    }
}
