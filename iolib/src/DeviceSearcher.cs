/*
 * Finds supported devices on serial ports through WMI. A Win32_PnPEntity whose caption contains
 * "(COM" is paired with a port from SerialPort.GetPortNames when the caption names that port in
 * parentheses and its Description contains a known device name. AvailableDeviceCount only counts
 * these pairs. GetList also sets each pair's interface type and sends an echo over the port for
 * some devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.IO.Ports;

namespace iolib
{
    public static class DeviceSearcher
    {
        /// <summary>
        /// Enumerable.Contains passes a list entry as x and the Description as y, so a match means
        /// the Description contains that entry, ignoring case. GetHashCode returns 0 for all
        /// strings.
        /// </summary>
        class FriendlyNameComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return y.ToLower().Contains(x.ToLower());
            }

            public int GetHashCode(string obj)
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs a fresh WMI query on every get and opens no port. A caption such as "X (COM3)"
        /// matches only COM3, not COM30, because the closing parenthesis is part of the test.
        /// </summary>
        public static int AvailableDeviceCount
        {
            get
            {
                int DeviceCount = 0;
                string[] ports = SerialPort.GetPortNames().Distinct().ToArray();

                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
                {
                    foreach (var device in searcher.Get())
                    {
                        string caption = (string)device["Caption"];
                        string name = (string)device["Description"];

                        foreach (string port in ports)
                        {
                            if (caption.Contains("(" + port + ")") && DeviceNameDefines.ValidDeviceNames.Contains(name, new FriendlyNameComparer()))
                            {
                                DeviceCount++;
                            }
                        }
                    }
                }
                return DeviceCount;
            }
        }

        /// <summary>
        /// Every entry starts as Text and is refined afterwards. All type checks run in order, so
        /// the last matching name wins. They test the caption with case-sensitive Contains, unlike
        /// the earlier Description filter, so a caption holding none of the names stays Text.
        /// </summary>
        public static IEnumerable<DeviceDescription> GetList()
        {
            List<DeviceDescription> result = new List<DeviceDescription>();
            List<DeviceDescription> finalResult = new List<DeviceDescription>();

            string[] ports = SerialPort.GetPortNames().Distinct().ToArray();

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                foreach (var device in searcher.Get())
                {
                    string caption = (string)device["Caption"];
                    string name = (string)device["Description"];

                    foreach (string port in ports)
                    {
                        if (caption.Contains("(" + port + ")") && DeviceNameDefines.ValidDeviceNames.Contains(name, new FriendlyNameComparer()))
                        {
                            // FriendlyName holds the caption, which the checks below and
                            // PersonalBinaryDevice.SetPortConfig read.
                            result.Add(new DeviceDescription
                            {
                                Type = DeviceDescription.InterfaceType.Text,
                                PortName = port,
                                FriendlyName = caption
                            });
                        }
                    }
                }
            }

            foreach (var deviceInstance in result)
            {
                // Any exception while classifying, such as a port that cannot be opened for the
                // echo, leaves that entry out of the result.
                try
                {
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.CyvotroLiteFreq))
                    {
                        deviceInstance.Type = Device.CheckDeviceInterfaceType(deviceInstance);
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.CyvotroLiteMedical))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.BinaryFreq;
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.CyvotroSoloNLS))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.Text;
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.CyvotroSoloFreq))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.Text;
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.Meditronic))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.BinaryFreq;
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.Plazmatronic))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.BinaryPlazma;
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.UltraSound))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.BinaryUltraSound;
                    }
                    if (deviceInstance.FriendlyName.Contains(DeviceNameDefines.CyvotroPersonal))
                    {
                        deviceInstance.Type = DeviceDescription.InterfaceType.BinaryPersonal;
                    }
                    finalResult.Add(deviceInstance);
                }
                catch { }
            }
            return finalResult.ToArray();
        }
    }
}
