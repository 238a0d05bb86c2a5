// Stand-in for System.Management (WMI), which Mono does not implement. It has only the members
// that iolib's DeviceSearcher calls. Get() builds one Win32_PnPEntity-like row per serial port of
// this machine: Caption is "<name> (<port>)" and Description is the port's device name. The name
// is the USB product string from sysfs, or, for ports without one (such as a pty linked into
// /dev), the name that the SERIAL_PORT_NAMES setting gives it ("port=name;port=name").
// The query text is not parsed: the only query in use selects the serial-port entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows)
        {
            this.rows = rows;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementBaseObject>();
            foreach (string port in SerialPort.GetPortNames().Distinct())
            {
                string name = PortDeviceName(port);
                if (name == null) continue;
                rows.Add(new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "Caption", string.Format("{0} ({1})", name, port) },
                    { "Description", name }
                }));
            }
            return new ManagementObjectCollection(rows);
        }

        static string PortDeviceName(string port)
        {
            string product = Path.Combine("/sys/class/tty", Path.GetFileName(port), "device/../product");
            if (File.Exists(product)) return File.ReadAllText(product).Trim();

            string setting = Environment.GetEnvironmentVariable("SERIAL_PORT_NAMES") ?? string.Empty;
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && entry.Substring(0, eq) == port) return entry.Substring(eq + 1);
            }
            return null;
        }

        public void Dispose()
        {
        }
    }
}
