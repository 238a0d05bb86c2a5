/*
 * Keeps a list of device serial numbers in the encrypted XML store that XmlDatabase reads and
 * writes, in a Data folder beside the running assembly. Each change reads the whole list with
 * GetList, edits it in memory and rewrites the whole file through SetList, so no state is held
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using IxvaNo.Classes;

namespace IxvaNo.UserSide
{
    class DeviceListXdb : XmlDatabase
    {
        protected override string GetDbPath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Data\data.xdb");
        }

        /// <summary>
        /// Returns an empty list when the file is absent, cannot be opened on this machine, or has
        /// no device nodes. Each entry gets only its serial, from the SN attribute, and is flagged
        /// as locally added.
        /// </summary>
        public List<DeviceDecriptionExtended> GetList()
        {
            var list = new List<DeviceDecriptionExtended>();
            if (!File.Exists(GetDbPath()))
            {
                return list;
            }

            var xml = LoadXmlDatabase(GetDbPath());
            if (xml == null)
            {
                return list;
            }

            var nodes = xml.SelectNodes("//devicelist/device");
            if (nodes == null)
            {
                return list;
            }

            list.AddRange(
                from XmlNode node in nodes
                where node.Attributes != null
                select new DeviceDecriptionExtended
                {
                    Serial = node.Attributes["SN"].Value,
                    IsLocalAdded = true
                });

            return list;
        }

        public void SetDevice(DeviceDecriptionExtended device)
        {
            var devices = GetList();
            // Serials match case-insensitively under the current culture, so adding "ab12" when
            // "AB12" is stored leaves the file untouched.
            if (devices.Any(d => string.Equals(d.Serial, device.Serial, StringComparison.CurrentCultureIgnoreCase)))
            {
                return;
            }

            devices.Add(device);
            SetList(devices);
        }

        /// <summary>
        /// Only the first matching serial is removed, and the file is rewritten even when nothing
        /// matched.
        /// </summary>
        public void RemoveDevice(string serial)
        {
            var list = GetList();
            for (int i = 0; i < list.Count; i++)
            {
                if (!string.Equals(list[i].Serial, serial, StringComparison.CurrentCultureIgnoreCase)) { continue; }
                list.RemoveAt(i);
                break;
            }
            SetList(list);
        }

        private void SetList(IEnumerable<DeviceDecriptionExtended> list)
        {
            var path = GetDbPath();
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            var doc = new XmlDocument();
            doc.LoadXml(ConvertListToXml(list));

            Save(path, doc);
        }

        /// <summary>
        /// Builds the document text by hand and writes only Serial, so any other property of a
        /// device is dropped and comes back with IsLocalAdded true on the next read.
        /// </summary>
        private static string ConvertListToXml(IEnumerable<DeviceDecriptionExtended> list)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
            sb.AppendLine(@"<devicelist>");
            foreach (var device in list)
            {
                sb.AppendLine(string.Format(@"<device SN=""{0}"" />", device.Serial));
            }
            sb.AppendLine(@"</devicelist>");

            return sb.ToString();
        }
    }
}
