/*
 * A binary device that uses the port only for version, serial, echo, code setup and restart. All
 * other ICyvotroDevice calls return fixed values without any port traffic, including a fixed
 * status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace iolib.DeviceImplementations
{
    internal class PersonalBinaryDevice : BasicBinaryDevice, ICyvotroDevice
    {
        public bool IsMedical { get; protected set; }

        public PersonalBinaryDevice(DeviceDescription deviceDesc) : base(deviceDesc)
        {
            IsMedical = false;
        }

        /// <summary>
        /// IsMedical becomes true when the friendly name contains the medical device name, compared
        /// case-insensitively. The baud rate stays the same in either case.
        /// </summary>
        protected override void SetPortConfig()
        {
            IsMedical = false;
            BaudRate = 1000000;
            DataBits = 8;
            StopBits = StopBits.Two;
            Parity = Parity.Odd;

            if (Description.FriendlyName.ToLower().Contains(DeviceNameDefines.CyvotroLiteMedical.ToLower()))
            {
                IsMedical = true;
                BaudRate = 1000000;
            }
        }

        public void Write(byte[] buffer)
        {
            WriteBytes(buffer);
        }

        #region IDevice
        /// <summary>
        /// From here through WriteMeasureCommand, every member does no I/O and returns a fixed
        /// value.
        /// </summary>
        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            return new ActivationInfo[] { };
        }

        public bool Activate(string activationCode)
        {
            return false;
        }

        public bool Block(bool block, string unblockCode)
        {
            return false;
        }

        public void InitUrmium()
        {
            return;
        }

        public void FinishUrmium()
        {
            return;
        }

        public byte WriteMeasureCommand()
        {
            return 0x00;
        }

        /// <summary>
        /// An empty reply leaves DataBlock null, and Encoding.GetString throws
        /// ArgumentNullException on null.
        /// </summary>
        public string GetVersion()
        {
            Packet result = ProcessCommand(Packet.CMD_VERSION, null);
            if (result.ResultCode != Packet.ERR_OK)
            {
                throw new InvalidOperationException();
            }
            return Encoding.UTF8.GetString(result.DataBlock);
        }

        public string GetSerial()
        {
            return Encoding.ASCII.GetString(GetSerialBytes());
        }

        public byte[] GetSerialBytes()
        {
            Packet result = ProcessCommand(Packet.CMD_SERIAL, null);

            if (result.ResultCode != Packet.ERR_OK)
            {
                throw new InvalidOperationException();
            }

            return result.DataBlock;
        }

        /// <summary>
        /// The version byte comes from the echo reply's header, not its data, so a header value of
        /// 11 gives 11.0.
        /// </summary>
        public Version GetProtocolVersion()
        {
            Packet result = ProcessCommand(Packet.CMD_ECHO, null);
            if (result.ResultCode != Packet.ERR_OK)
            {
                throw new InvalidOperationException();
            }
            return new Version(result.Version, 0);
        }

        /// <summary>
        /// Returns the host clock. SetSystemTime and MemoryClean report success without contacting
        /// the device.
        /// </summary>
        public DateTime GetSystemTime()
        {
            return DateTime.Now;
        }

        public bool SetSystemTime(DateTime time)
        {
            return true;
        }

        public bool MemoryClean()
        {
            return true;
        }

        /// <summary>
        /// Requires exactly one activation code and ignores unblockCode. It sends the serial and
        /// then the code as ASCII, and throws on any non-OK reply, so it returns true or throws.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            if (activationCodes.Length != 1) // Заглуша
                throw new InvalidOperationException();

            if (ProcessCommand(Packet.CMD_INITCODES, Encoding.ASCII.GetBytes(serial)).ResultCode != Packet.ERR_OK)
                throw new InvalidOperationException();

            if (ProcessCommand(Packet.CMD_PERSONAL_SET_ACTIVATE_CODE, Encoding.ASCII.GetBytes(activationCodes[0])).ResultCode != Packet.ERR_OK)
                throw new InvalidOperationException();

            return true;
        }

        /// <summary>
        /// Unlike the calls above, a failed reply returns false instead of throwing.
        /// </summary>
        public bool Restart()
        {
            return ProcessCommand(Packet.CMD_PERSONAL_RESTART, new byte[] { 0xA5 }).ResultCode == Packet.ERR_OK;
        }

        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            return 0x00;
        }

        /// <summary>
        /// Built from two zero bytes, so every flag except IsActive is false.
        /// </summary>
        public override DeviceStatus GetStatus()
        {
            return new DeviceStatus(new byte[2])
            {
                IsActive = true,
                IsBlocked = false
            };
        }
        #endregion
    }
}
