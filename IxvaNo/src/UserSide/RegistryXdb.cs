using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace IxvaNo.UserSide
{
    /// <summary>The id under which this computer's user is registered, kept in the encrypted local store.</summary>
    class RegistryXdb : XmlDatabase
    {
        protected override string GetDbPath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Data\registry.xdb");
        }

        /// <summary>Guid.Empty while no id is stored.</summary>
        public Guid GetRegistryId()
        {
            if (!File.Exists(GetDbPath())) return Guid.Empty;
            XmlDocument xml = LoadXmlDatabase(GetDbPath());
            XmlAttribute id = xml?.DocumentElement?.Attributes["id"];
            Guid result;
            return id != null && Guid.TryParse(id.Value, out result) ? result : Guid.Empty;
        }

        public void SetRegistryId(Guid id)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetDbPath()));
            var doc = new XmlDocument();
            doc.LoadXml(string.Format(@"<registry id=""{0}"" />", id));
            Save(GetDbPath(), doc);
        }
    }
}
