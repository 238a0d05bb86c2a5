/*
 * Drives a serial-attached device through the binary command/response exchange inherited from
 * BasicBinaryDevice. Each operation builds a payload byte array and passes it with a one-byte
 * command code to ProcessCommand. The Packet that comes back has its ResultCode compared with
 * RESP_OK. Getters throw InvalidOperationException on a non-OK result, while most setters report
 * success as a bool. Multi-byte numbers are written and read with BitConverter, so they follow
 * host byte order. Dates travel as day, month, two-byte year, hour and minute, and interface
 * members the device does not support simply throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace iolib.DeviceImplementations
{
    class PlazmatronicBinaryDevice:BasicBinaryDevice, ICyvotroDevice
    {
        /// <summary>
        /// Result code meaning success; every other value is treated as failure by the methods
        /// below.
        /// </summary>
        private const byte RESP_OK = 0;

        /// <summary>
        /// Command codes passed as the first argument of ProcessCommand; numbers not listed here
        /// are never sent from this class.
        /// </summary>
        private const byte CMD_GET_PROTOCOL_VERSION = 0;
        private const byte CMD_GET_VERSION = 2;
        private const byte CMD_GET_SERIAL = 3;
        private const byte CMD_INIT_SERIAL = 4;
        private const byte CMD_DEVICE_RESTART = 8;
        private const byte CMD_INIT_CODES = 10;
        private const byte CMD_GET_STATUS = 14;
        private const byte CMD_ACTIVATE = 17;
        private const byte CMD_GET_ACTIVATION_INFO = 18;
        private const byte CMD_SET_SYSTEM_TIME = 19;
        private const byte CMD_GET_SYSTEM_TIME = 20;
        private const byte CMD_BLOCK = 21;
        private const byte CMD_MEMORY_CLEAN = 23;
        private const byte CMD_ADD_PLAZMA_TASK_TO_LIST = 24;
        private const byte CMD_CLEAR_PLAZMA_TASK_LIST = 25;
        private const byte CMD_TOGGLE_PLAZMA_WORK = 26;

        /// <summary>
        /// Value placed in the last payload byte of a CMD_BLOCK request.
        /// </summary>
        private const byte DEVICE_BLOCKED = 1;
        private const byte DEVICE_UNBLOCKED = 0;

        /// <summary>
        /// Set to false by the constructor.
        /// </summary>
        public bool IsMedical { get; protected set; }

        public PlazmatronicBinaryDevice(DeviceDescription deviceDesc)
            : base(deviceDesc)
        {
            IsMedical = false;
        }

        /// <summary>
        /// With 8 data bits, odd parity and two stop bits each byte takes 12 bit times on the line,
        /// so 8000000 baud carries at most about 666666 bytes per second.
        /// </summary>
        protected override void SetPortConfig()
        {
            ReadTimeout = 500;
            WriteTimeout = 500;
            DataBits = 8;
            StopBits = System.IO.Ports.StopBits.Two;
            Parity = System.IO.Ports.Parity.Odd;
            BaudRate = 8000000;
        }

        /// <summary>
        /// Sends raw bytes through WriteBytes with no command framing and without reading any
        /// reply.
        /// </summary>
        public void Write(byte[] buffer)
        {
            WriteBytes(buffer);
        }

        /// <summary>
        /// Requires a data block of at least three bytes, because bytes 0 to 2 are indexed; a
        /// non-OK result throws before any decoding.
        /// </summary>
        public DeviceStatus GetStatus()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_STATUS, null);
            if (packetResponse.ResultCode!=RESP_OK)
                throw new InvalidOperationException();

            // Each flag is one bit of the reply: bit 0x04 of byte 0, bit 0x10 of byte 1, and bits
            // 0x08 and 0x10 of byte 2. For example, bytes 0x04, 0x10, 0x18 set all four flags
            // true.
            return new DeviceStatus(new byte[2])
            {
                IsFreqRuning = (packetResponse.DataBlock[0] & 0x04)>0,
                IsActive = (packetResponse.DataBlock[1] & 0x10) > 0,
                IsUnlimitedMode = (packetResponse.DataBlock[2] & 0x08) > 0,
                IsBlocked = (packetResponse.DataBlock[2] & 0x10) > 0
            };
        }

        /// <summary>
        /// The reply is a sequence of 7-byte records: index, day, month, two-byte year, hour,
        /// minute. A missing data block returns null, and a length that is not a multiple of 7
        /// throws, so 14 bytes yield two records.
        /// </summary>
        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_ACTIVATION_INFO, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            if (packetResponse.DataBlock == null)
                return null;
            if (packetResponse.DataBlock.Length%7 != 0)
                throw new InvalidOperationException();
            int nInfos = packetResponse.DataBlock.Length/7;
            ActivationInfo[] infos = new ActivationInfo[nInfos];
            for (int i = 0; i < nInfos; i++)
            {
                byte[] curInfo = new byte[7];
                // Record i is copied from offset 7*i, so record 1 occupies bytes 7 to 13 of the
                // data block.
                Array.Copy(packetResponse.DataBlock, 7*i, curInfo, 0, 7);
                infos[i] = new ActivationInfo()
                {
                    Index = curInfo[0],
                    Date = new DateTime(BitConverter.ToInt16(curInfo, 3), curInfo[2], curInfo[1], curInfo[5], curInfo[6], 0)
                };
            }

            return infos;
        }

        /// <summary>
        /// Codes that are not exactly six characters are rejected before anything is sent. The
        /// 12-byte payload is the six ASCII code bytes followed by the local time in the six-byte
        /// date layout. A device error returns false instead of throwing.
        /// </summary>
        public bool Activate(string activationCode)
        {
            if (string.IsNullOrEmpty(activationCode) || activationCode.Length!=6)
                throw new InvalidOperationException();
            DateTime dt = DateTime.Now;
            byte[] bytes = Encoding.ASCII.GetBytes(activationCode);
            // The year is split into two bytes in host order, low byte first on little-endian
            // machines.
            byte[] year = BitConverter.GetBytes((UInt16)dt.Year);
            byte[] currentTime = new byte[] { (byte)dt.Day, (byte)dt.Month, year[0], year[1], (byte)dt.Hour, (byte)dt.Minute };
            byte[] buffer = new byte[bytes.Length + currentTime.Length];
            bytes.CopyTo(buffer, 0);
            currentTime.CopyTo(buffer, bytes.Length);
            Packet packet = ProcessCommand(CMD_ACTIVATE, buffer);
            return packet.ResultCode == RESP_OK;
        }

        /// <summary>
        /// Only unblocking checks the code, which must then be exactly 10 characters. The payload
        /// is the code bytes plus one flag byte, so an unblock request carries 11 bytes.
        /// </summary>
        public bool Block(bool block, string unblockCode)
        {
            if (!block && (string.IsNullOrEmpty(unblockCode) || unblockCode.Length!=10))
                throw new InvalidOperationException();
            byte[] blockCodeBytes = Encoding.ASCII.GetBytes(unblockCode);
            byte[] buffer = new byte[blockCodeBytes.Length + 1];
            blockCodeBytes.CopyTo(buffer, 0);
            buffer[buffer.Length - 1] = (byte)(block ? DEVICE_BLOCKED : DEVICE_UNBLOCKED);
            Packet packet = ProcessCommand(CMD_BLOCK, buffer);
            return packet.ResultCode == RESP_OK;
        }
        //бессмыссленный метод, не нужен
        public void InitUrmium()
        {
            throw new InvalidOperationException();
        }
        //бессмыссленный метод, не нужен
        public void FinishUrmium(){
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Like the two methods above, the measurement and frequency members throw whenever called
        /// on this device.
        /// </summary>
        public byte WriteMeasureCommand()
        {
            throw new InvalidOperationException();   
        }

        public void FreqStart(byte freqType, int freqStart, int freqEnd, int time)
        {
            throw new InvalidOperationException();   
        }

        public void FreqStop()
        {
            throw new InvalidOperationException();   
        }

        /// <summary>
        /// The version text is the reply's data block decoded as ASCII.
        /// </summary>
        public string GetVersion()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_VERSION, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return Encoding.ASCII.GetString(packetResponse.DataBlock);
        }

        /// <summary>
        /// Decodes the bytes from GetSerialBytes, so each call costs one CMD_GET_SERIAL round trip.
        /// </summary>
        public string GetSerial()
        {
            return Encoding.ASCII.GetString(GetSerialBytes());
        }

        public byte[] GetSerialBytes()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_SERIAL, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return packetResponse.DataBlock;
        }

        /// <summary>
        /// Taken from the packet's Version field rather than its data block; the minor number is
        /// always 0.
        /// </summary>
        public Version GetProtocolVersion()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_PROTOCOL_VERSION, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return new Version(packetResponse.Version, 0);
        }

        /// <summary>
        /// Reads the same six-byte layout SetSystemTime writes, with the year as an unsigned 16-bit
        /// value at offset 2; seconds are always 0.
        /// </summary>
        public DateTime GetSystemTime()
        {
            Packet packetResponse = ProcessCommand(CMD_GET_SYSTEM_TIME, null);
            if (packetResponse.ResultCode != RESP_OK)
                throw new InvalidOperationException();
            return new DateTime(
                (int)BitConverter.ToUInt16(packetResponse.DataBlock, 2),
                (int)packetResponse.DataBlock[1],
                (int)packetResponse.DataBlock[0],
                (int)packetResponse.DataBlock[4],
                (int)packetResponse.DataBlock[5],
                0);
        }

        public bool SetSystemTime(DateTime time)
        {
            // The year is cast to short here but to UInt16 in Activate; for years up to 9999 both
            // casts produce the same two bytes.
            byte[] year = BitConverter.GetBytes((short)time.Year);
            byte[] currentTime = new byte[] { (byte)time.Day, (byte)time.Month, year[0], year[1], (byte)time.Hour, (byte)time.Minute };
            Packet packetResponse = ProcessCommand(CMD_SET_SYSTEM_TIME, currentTime);
            return packetResponse.ResultCode == RESP_OK;
        }


        /// <summary>
        /// The payload is the single fixed byte 0xA5, as also sent by Restart and
        /// ClearPlazmaTaskList.
        /// </summary>
        public bool MemoryClean()
        {
            Packet packetResponse = ProcessCommand(CMD_MEMORY_CLEAN,new byte[] { 0xA5 });
            return packetResponse.ResultCode == RESP_OK;
        }

        /// <summary>
        /// Two commands go out in order: the ASCII serial under CMD_INIT_SERIAL, then every
        /// activation code and the unblock code concatenated with no separators under
        /// CMD_INIT_CODES. The second is sent even if the first failed, and the result is true only
        /// when both replies are OK.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] serialBytes = Encoding.ASCII.GetBytes(serial);
                Packet packetResponse = ProcessCommand(CMD_INIT_SERIAL,serialBytes);
                foreach (string code in activationCodes)
                {
                    byte[] codeBytes =  Encoding.ASCII.GetBytes(code);
                    ms.Write(codeBytes, 0, codeBytes.Length);
                }
                byte[] unblockCodeBytes = Encoding.ASCII.GetBytes(unblockCode);
                ms.Write(unblockCodeBytes, 0, unblockCodeBytes.Length);
                Packet packetResponse2 = ProcessCommand(CMD_INIT_CODES, ms.ToArray());
                return packetResponse.ResultCode == RESP_OK && packetResponse2.ResultCode == RESP_OK;
            }
        }

        public bool Restart()
        {
            Packet packetResponse = ProcessCommand(CMD_DEVICE_RESTART, new byte[] { 0xA5 });
            return packetResponse.ResultCode == RESP_OK;
        }

        /// <summary>
        /// Returns 0 without contacting the device.
        /// </summary>
        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            return 0;
        }


        /// <summary>
        /// The payload is a 4-byte start frequency, 4-byte end frequency, 2-byte time and one
        /// distance byte, 11 bytes in all, followed by the encoded name. For example, a two-letter
        /// name adds 3 bytes for a 14-byte payload, and a non-OK reply throws.
        /// </summary>
        public void SetPlazmaTask(int freqStart, int freqEnd, short time,byte distance,string name)
        {
            byte[] fs = BitConverter.GetBytes(freqStart);
            byte[] fe = BitConverter.GetBytes(freqEnd);
            byte[] t = BitConverter.GetBytes(time);
            byte[] nm = EncodeString(name);
            using (System.IO.MemoryStream ms = new MemoryStream())
            {
                ms.Write(fs, 0, fs.Length);
                ms.Write(fe, 0, fe.Length);
                ms.Write(t, 0, t.Length);
                ms.WriteByte(distance);
                ms.Write(nm, 0, nm.Length);
                Packet packetResponse = ProcessCommand(CMD_ADD_PLAZMA_TASK_TO_LIST, ms.ToArray());
                if (packetResponse.ResultCode!=RESP_OK)
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Converts the name one character at a time, looking each character up in the table first
        /// and falling back to windows-1251 otherwise. The result always ends with a 0x0A byte, so
        /// an empty name yields just that byte.
        /// </summary>
        private byte[] EncodeString(string name)
        {
            Encoding enc = System.Text.Encoding.GetEncoding("windows-1251");
            // The lookup table is rebuilt on every call; its keys are 16-bit character codes.
            Dictionary<Int16, byte> rusengzEncoding = new Dictionary<Int16, byte>{
                {(Int16)'ý',0x7F},
	                {(Int16)'á',0x86},
	                {(Int16)'ó',0x87},
	                {(Int16)'í',0x88},
	                {(Int16)'ú',0x8D},
	                {(Int16)'é',0x8F},
	                {(Int16)'ň',0x90},
	                {(Int16)'č',0x83},
	                {(Int16)'ř',0x91},
	                {(Int16)'š',0x92},
	                {(Int16)'ů',0x98},
	                {(Int16)'ž',0x9D},
	                {(Int16)'ñ',0x95},
	                {(Int16)'ď',0xA5},
	                {(Int16)'ť',0xA6},
	                {(Int16)'ś',0x40},
	                {(Int16)'ć',0x7B},
	                {(Int16)'ł',0x7D},
	                {(Int16)'ą',0x89},
	                {(Int16)'ę',0x8A},
	                {(Int16)'ń',0x8B},
	                {(Int16)'ż',0x93},
	                {(Int16)'ź',0x94},
	                {(Int16)'ě',0x99},
	                {(Int16)'Č',0x81},
	                {(Int16)'Í',0x80},
	                {(Int16)'Ě',0x82},
	                {(Int16)'Ó',0x84},
	                {(Int16)'Á',0x85},
	                {(Int16)'Ž',0x8C},
	                {(Int16)'Š',0x8E},
	                {(Int16)'Ř',0x9A},
	                {(Int16)'É',0x9C},
	                {(Int16)'Ý',0x9E},
	                {(Int16)'Ů',0x9F},
	                {(Int16)'Ł',0x96},
	                {(Int16)'Ú',0x97},
	                {(Int16)'Ż',0xA3},
	                {(Int16)'Ą',0xA7},
	                {(Int16)'Ę',0xA4},
	                {(Int16)'Ś',0x7E},
	                {(Int16)'Ź',0xA9},
	                {(Int16)'Ć',0xA1}
                };
            MemoryStream ms = new MemoryStream();
            foreach (char sumg in name) {
				// The key is the character's UTF-16 little-endian bytes read back as Int16, which
				// equals the character code on little-endian hosts.
				Int16 compSign = BitConverter.ToInt16(System.Text.Encoding.Unicode.GetBytes(new char[] { sumg }),0);
				if (rusengzEncoding.ContainsKey(compSign)){
					ms.WriteByte(rusengzEncoding[compSign]);
				}
				else{
					// Only the first encoded byte is written, which matches windows-1251 giving
					// one byte per character.
					ms.Write(enc.GetBytes(new char[] { sumg }),0,1);
				}
			}
            // A line-feed byte ends the name within the task payload.
            ms.WriteByte((byte)0x0A);
            byte[] data = ms.ToArray();
            return data;
        }

        /// <summary>
        /// The reply's result code is not checked, so a failure is not reported to the caller.
        /// </summary>
        public void ClearPlazmaTaskList()
        {
            ProcessCommand(CMD_CLEAR_PLAZMA_TASK_LIST,new byte[]{0xA5});
        }

        /// <summary>
        /// Sends 0xA5 followed by 1 to start or 0 to stop; the result code is not checked.
        /// </summary>
        public void TogglePlazmaWork(bool start)
        {
            ProcessCommand(CMD_TOGGLE_PLAZMA_WORK, new byte[] { 0xA5, (byte)(start?1:0)});   
        }
    }
}
