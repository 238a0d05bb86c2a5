/*
 * Picks and builds the protocol object for a described device, and keeps one shared current
 * instance. SetInstance replaces that instance and closes the previous one first. CreateInstance
 * builds a separate object that the caller owns. CheckDeviceInterfaceType sends the binary echo
 * command over a port to tell a binary device from a text one, and DeviceSearcher calls it while
 * classifying ports.
 */
using System;
using System.Management;
using System.IO.Ports;
using iolib.DeviceImplementations;

namespace iolib
{
    public static class Device
    {
        public static ICyvotroDevice Instance { get; private set; }
        public static DeviceDescription DeviceDescription { get; private set; }

        /// <summary>
        /// The description is recorded before anything is built, so DeviceDescription changes even
        /// if no branch matches and Instance stays null. The new instance is not opened here.
        /// </summary>
        public static void SetInstance(DeviceDescription deviceDesc)
        {
            DeviceDescription = deviceDesc;

            // Closing the old object releases its serial port before the replacement is created.
            if (Instance != null)
            {
                Instance.Close();
                Instance = null;
            }

            if (deviceDesc.Type == DeviceDescription.InterfaceType.Text)
            {
                Instance = new v10_TextDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryFreq)
            {
                Instance = new v11_BinaryDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryPlazma)
            {
                Instance = new PlazmatronicBinaryDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryPersonal)
            {
                Instance = new PersonalBinaryDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryUltraSound)
            {
                Instance = new UltraSoundBinaryDevice(deviceDesc);
            }
        }

        /// <summary>
        /// Leaves Instance and DeviceDescription untouched. It returns an unopened object, or null
        /// for a type that no branch matches.
        /// </summary>
        public static ICyvotroDevice CreateInstance(DeviceDescription deviceDesc)
        {
            if (deviceDesc.Type == DeviceDescription.InterfaceType.Text)
            {
                return new v10_TextDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryFreq)
            {
                return new v11_BinaryDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryPlazma)
            {
                return new PlazmatronicBinaryDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryPersonal)
            {
                return new PersonalBinaryDevice(deviceDesc);
            }
            if (deviceDesc.Type == DeviceDescription.InterfaceType.BinaryUltraSound)
            {
                return new UltraSoundBinaryDevice(deviceDesc);
            }
            return null;
        }

        /// <summary>
        /// Open is outside the try, so a port that cannot be opened throws to the caller. Once the
        /// port is open, an OK echo reply means BinaryFreq. Any other reply code, or any exception
        /// during the exchange, falls through to Text. The finally block closes the port in every
        /// case.
        /// </summary>
        public static DeviceDescription.InterfaceType CheckDeviceInterfaceType(DeviceDescription deviceDescription)
        {
            v11_BinaryDevice device = new v11_BinaryDevice(deviceDescription);
            device.Open();

            try
            {
                byte result = device.ProcessCommand(Packet.CMD_ECHO, null).ResultCode;
                if (result == Packet.ERR_OK)
                {
                    return DeviceDescription.InterfaceType.BinaryFreq;
                }
            }
            catch { }
            finally
            {
                device.Close();
            }

            return DeviceDescription.InterfaceType.Text;
        }
    }
}
