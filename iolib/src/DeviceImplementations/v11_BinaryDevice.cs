using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using iolib.Cryptography;

namespace iolib.DeviceImplementations
{
    /// <summary>
    /// Binary device of protocol v11 speaking the generic Packet.CMD_* commands. Codes, activation
    /// and unblocking travel in encrypted blocks; SetAesKey switches the link to the key derived
    /// from the device's serial bytes.
    /// </summary>
    internal class v11_BinaryDevice : BasicBinaryDevice, ICyvotroDevice
    {
        public bool IsMedical { get; protected set; }

        public v11_BinaryDevice(DeviceDescription deviceDesc) : base(deviceDesc)
        {
            IsMedical = false;
        }

        protected override void SetPortConfig()
        {
            BaudRate = 1000000;
            DataBits = 8;
            StopBits = StopBits.Two;
            Parity = Parity.Odd;
            IsMedical = Description.FriendlyName != null
                && Description.FriendlyName.ToLower().Contains(DeviceNameDefines.CyvotroLiteMedical.ToLower());
        }

        private Packet Execute(byte cmd, byte[] data, bool isEncrypted = false)
        {
            Packet result = ProcessCommand(cmd, data, isEncrypted);
            if (result.ResultCode != Packet.ERR_OK)
                throw new InvalidOperationException(string.Format("Command {0} failed with code {1}", cmd, result.ResultCode));
            return result;
        }

        public Version GetProtocolVersion()
        {
            return new Version(Execute(Packet.CMD_ECHO, null).Version, 0);
        }

        public string GetVersion()
        {
            return Encoding.ASCII.GetString(Execute(Packet.CMD_VERSION, null).DataBlock ?? new byte[0]);
        }

        public string GetSerial()
        {
            return Encoding.ASCII.GetString(GetSerialBytes());
        }

        public byte[] GetSerialBytes()
        {
            return Execute(Packet.CMD_SERIAL, null).DataBlock ?? new byte[0];
        }

        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            byte result = ProcessCommand(Packet.CMD_SETAESKEY, salt).ResultCode;
            if (result == Packet.ERR_OK)
                CyvotroAes.SetKey(CyvotroAes.DeriveKey(key, salt), defaultSalt);
            return result;
        }

        /// <summary>Records of 7 bytes: index, day, month, year (2 bytes), hour, minute.</summary>
        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            byte[] data = Execute(Packet.CMD_ACTIVEINFO, null, true).DataBlock ?? new byte[0];
            if (data.Length % 7 != 0)
                throw new InvalidDataException();
            return Enumerable.Range(0, data.Length / 7).Select(i => new ActivationInfo
            {
                Index = data[i * 7],
                Date = new DateTime(BitConverter.ToUInt16(data, i * 7 + 3), data[i * 7 + 2], data[i * 7 + 1], data[i * 7 + 5], data[i * 7 + 6], 0)
            }).ToArray();
        }

        public bool MemoryClean()
        {
            return ProcessCommand(Packet.CMD_MEMORY_CLEAN, new byte[] { 0xA5 }).ResultCode == Packet.ERR_OK;
        }

        /// <summary>One encrypted block: the serial, each code and the unblock code, each led by its length.</summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (string field in new[] { serial }.Concat(activationCodes).Concat(new[] { unblockCode ?? string.Empty }))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(field);
                    ms.WriteByte((byte)bytes.Length);
                    ms.Write(bytes, 0, bytes.Length);
                }
                return ProcessCommand(Packet.CMD_INITCODES, ms.ToArray(), true).ResultCode == Packet.ERR_OK;
            }
        }

        /// <summary>The code followed by the current day, month, year (2 bytes), hour and minute.</summary>
        public bool Activate(string activationCode)
        {
            DateTime now = DateTime.Now;
            byte[] year = BitConverter.GetBytes((ushort)now.Year);
            byte[] data = Encoding.ASCII.GetBytes(activationCode ?? string.Empty)
                .Concat(new byte[] { (byte)now.Day, (byte)now.Month, year[0], year[1], (byte)now.Hour, (byte)now.Minute }).ToArray();
            return ProcessCommand(Packet.CMD_ACTIVATE, data, true).ResultCode == Packet.ERR_OK;
        }

        /// <summary>The unblock code followed by 1 to block or 0 to unblock.</summary>
        public bool Block(bool block, string unblockCode)
        {
            byte[] data = Encoding.ASCII.GetBytes(unblockCode ?? string.Empty).Concat(new byte[] { (byte)(block ? 1 : 0) }).ToArray();
            return ProcessCommand(Packet.CMD_BLOCK, data, true).ResultCode == Packet.ERR_OK;
        }

        public bool Restart()
        {
            return ProcessCommand(Packet.CMD_RESTART, new byte[] { 0xA5 }).ResultCode == Packet.ERR_OK;
        }
    }
}
