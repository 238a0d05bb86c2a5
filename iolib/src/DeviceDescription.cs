/*
 * Describes a device found on a serial port: its port name, its caption and the protocol class
 * that handles it.
 */
using System;

namespace iolib
{
    public class DeviceDescription
    {
        public enum InterfaceType
        {
            Text,
            BinaryFreq,
            BinaryPlazma,
            BinaryUltraSound,
            BinaryPersonal
        }

        public InterfaceType Type { get; set; }
        public string PortName { get; set; }
        public string FriendlyName { get; set; }
    }
}
