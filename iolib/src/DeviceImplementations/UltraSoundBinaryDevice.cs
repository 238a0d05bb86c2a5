/*
 * Drives an ultrasound unit over the same binary command exchange as BasicBinaryDevice, but with
 * its own command numbering and a smaller command set. It supports version, serial, protocol
 * version, memory clean, code initialisation, restart, and starting or stopping output. Getters
 * throw InvalidOperationException on a non-OK result and the other commands return a bool. All
 * remaining interface members throw when called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace iolib.DeviceImplementations
{
    class UltraSoundBinaryDevice : BasicBinaryDevice, ICyvotroDevice
    {
        /// <summary>
        /// These numbers differ from the plasma device's, where for example memory clean is 23
        /// rather than 5, so the constants cannot be shared between the two classes.
        /// </summary>
        private const byte RESP_OK = 0;

        private const byte CMD_GET_PROTOCOL_VERSION = 0;
        private const byte CMD_GET_VERSION = 2;
        private const byte CMD_GET_SERIAL = 3;
        private const byte CMD_INIT_DATA = 4;
        private const byte CMD_MEMORY_CLEAN = 5;
        private const byte CMD_DEVICE_RESTART = 6;
        private const byte CMD_TOGGLE_ULTRASOUND_WORK = 8;

        public bool IsMedical { get; protected set; }

        public UltraSoundBinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc)
        {
            IsMedical = false;
        }

        /// <summary>
        /// Timeouts are not set here, so whatever values the base class holds apply. At 12 bit
        /// times per byte, 1000000 baud carries about 83333 bytes per second.
        /// </summary>
        protected override void SetPortConfig()
        {
            DataBits = 8;
            StopBits = System.IO.Ports.StopBits.Two;
            Parity = System.IO.Ports.Parity.Odd;
            BaudRate = 1000000;
        }

        public void Write(byte[] buffer)
        {
            WriteBytes(buffer);
        }

        public string GetVersion()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_VERSION, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return Encoding.ASCII.GetString(packetResponse.DataBlock);
        }

        /// <summary>
        /// GetSerial and GetSerialBytes each make their own CMD_GET_SERIAL round trip.
        /// </summary>
        public string GetSerial()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_SERIAL, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return Encoding.ASCII.GetString(packetResponse.DataBlock);
        }

        public byte[] GetSerialBytes()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_SERIAL, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return packetResponse.DataBlock;
        }

        public Version GetProtocolVersion()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_PROTOCOL_VERSION, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return new Version(packetResponse.Version, 0);
        }


        public bool MemoryClean()
        {
            Packet packetResponse = ProcessCommand(CMD_MEMORY_CLEAN, new byte[] { 0xA5 });
            return packetResponse.ResultCode == RESP_OK;
        }

        /// <summary>
        /// Both steps use the same CMD_INIT_DATA number: first the ASCII serial, then the
        /// activation codes and unblock code concatenated without separators. The second is sent
        /// even if the first failed, and the result is true only when both replies are OK.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] serialBytes = Encoding.ASCII.GetBytes(serial);
                Packet packetResponse = ProcessCommand(CMD_INIT_DATA, serialBytes);
                foreach (string code in activationCodes)
                {
                    byte[] codeBytes = Encoding.ASCII.GetBytes(code);
                    ms.Write(codeBytes, 0, codeBytes.Length);
                }
                byte[] unblockCodeBytes = Encoding.ASCII.GetBytes(unblockCode);
                ms.Write(unblockCodeBytes, 0, unblockCodeBytes.Length);
                Packet packetResponse2 = ProcessCommand(CMD_INIT_DATA, ms.ToArray());
                return packetResponse.ResultCode == RESP_OK && packetResponse2.ResultCode == RESP_OK;
            }
        }

        public bool Restart()
        {
            // Unlike MemoryClean, the restart request carries no payload.
            Packet packetResponse = ProcessCommand(CMD_DEVICE_RESTART, null);
            return packetResponse.ResultCode == RESP_OK;
        }

        /// <summary>
        /// The 7-byte payload is a state byte (1 start, 0 stop), the frequency as 4-byte unsigned
        /// and the cycle as 2-byte unsigned, in host byte order. Negative inputs are reinterpreted,
        /// so a cycle of -1 is sent as 0xFFFF; frequency and cycle are also sent when stopping.
        /// </summary>
        public void ToggleUltraSoundWork(bool start,int freq,short cycle)
        {
            byte   st = start ? (byte)1 : (byte)0;
            byte[] fr = BitConverter.GetBytes((uint)(freq));
            byte[] cl = BitConverter.GetBytes((ushort)(cycle));
            using (System.IO.MemoryStream ms = new MemoryStream())
            {
                ms.WriteByte(st);
                ms.Write(fr, 0, fr.Length);
                ms.Write(cl, 0, cl.Length);
                Packet packetResponse = ProcessCommand((byte)CMD_TOGGLE_ULTRASOUND_WORK, ms.ToArray());
                if (packetResponse.ResultCode != RESP_OK)
                {
                    // The modal message box showing the numeric result code waits for the user
                    // before the exception is thrown.
                    System.Windows.MessageBox.Show(packetResponse.ResultCode.ToString());
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// This and every member below throw InvalidOperationException whenever called.
        /// </summary>
        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            throw new InvalidOperationException();
        }

        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            throw new InvalidOperationException();
        }

        public bool Activate(string activationCode)
        {
            throw new InvalidOperationException();
        }

        public bool Block(bool block, string unblockCode)
        {
            throw new InvalidOperationException();
        }

        public DateTime GetSystemTime()
        {
            throw new InvalidOperationException();
        }

        public bool SetSystemTime(DateTime time)
        {
            throw new InvalidOperationException();
        }

        public void ShowBioInductorForm()
        {
            throw new InvalidOperationException();
        }

        public void InitUrmium()
        {
            throw new InvalidOperationException();
        }

        public void FinishUrmium()
        {
            throw new InvalidOperationException();
        }

        public byte WriteMeasureCommand()
        {
            throw new InvalidOperationException();
        }

        public void SetPlazmaTask(int freqStart, int freqEnd, short time, byte distance, string name)
        {
            throw new InvalidOperationException();

        }

        public void ClearPlazmaTaskList()
        {
            throw new InvalidOperationException();
        }

        public void TogglePlazmaWork(bool start)
        {
            throw new InvalidOperationException();
        }
    }
}
