/*
 * Talks to a device over its own SerialPort using an ASCII line protocol: commands start with '$'
 * and end in CR LF, and replies start with '#'. Each reply is collected until both CR and LF have
 * arrived, then matched against a regular expression. Open must run before any command, because it
 * applies the port settings and opens the port. Several operations first ask for the protocol
 * version and pick a command format from it, so one call may take several round trips. Activate,
 * for example, queries the version, reads activation info, sends the command, then restarts the
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Management;
using System.Windows;


namespace iolib.DeviceImplementations
{
    class v10_TextDevice : ICyvotroDevice
    {
        #region STATIC_ATTRIBUTES

        private const byte CMD_SYMBOL = 0x24; // $ =  36 
        private const byte RESP_SYMBOL = 0x23; // # =  35 

        /// <summary>
        /// Commands ending in CR LF are sent as they stand; those without a terminator (activation,
        /// prolongation, init data) have their argument and CR LF appended by the caller.
        /// </summary>
        private const string CMD_SRN = "$SRN\r\n";
        private const string CMD_PROTO = "$PROTO\r\n";
        private const string CMD_VERSION = "$VERSION:\r\n";
        private const string CMD_STATUS = "$STATUS:\r\n";
        private const string CMD_STATUS_1_1 = "$STATUS:\r\n";
        private const string CMD_ACTIVATION = "$ACTIVATE:";
        private const string CMD_ACTIVATIONPROLONG = "$ACT:";
        private const string CMD_ACTIVEINFORM = "$ACTIVINFORM:\r\n";
        private const string CMD_LOCK = "$LOCK:\r\n";
        /// <summary>
        /// {0} is replaced by the unblock code in Block.
        /// </summary>
        private const string CMD_UNLOCK = "$UNLOCK:{0}\r\n";
        private const string CMD_MEMORY_CLEAN = "$EEPROM_CLEAN\r\n";
        private const string CMD_INIT_DATA = "$INIT_DATA:";
        private const string CMD_RESTART = "$RS\r\n";

        public const string RESP_ERROR = "#ERROR:";
        /// <summary>
        /// Group 1 holds the payload, so a reply of "#SRN:12345" followed by CR LF yields "12345".
        /// </summary>
        private const string RESP_SRN = @"#SRN:(.*)\r\n";
        private const string RESP_PROTO = @"#PROTO:([0-9\.]+)\r\n";
        /// <summary>
        /// Matches a name, an underscore, major.minor, another underscore and a three-part number;
        /// GetVersion returns the whole matched text.
        /// </summary>
        private const string RESP_VERSION = @"([\w\s]+)_(\d+)\.(\d+)_(\s*\d+\.\d+\.\d+)";
        /// <summary>
        /// The "#STATUS:" prefix is optional and groups 2 and 3 are single digits, so "#STATUS:1;0"
        /// gives active true and blocked false.
        /// </summary>
        private const string RESP_STATUS = @"^(#STATUS:){0,1}(\d);(\d)";
        private const string RESP_STATUS_1_1 = @"^{0,1}(\d);(\d)\r\n";
        private const string RESP_ACTIVATION = "ACTIVATE";
        /// <summary>
        /// Captures the digits, dots, spaces and semicolons after "#INFORM:"; GetActivationInfo
        /// then splits them into records at each ';'.
        /// </summary>
        private const string RESP_ACTIVEINFORM = @"#INFORM:([\s\.0-9;]*)[\r\n#]{0,2}";
        private const string RESP_LOCK = "#LOCKED";
        private const string RESP_UNLOCK = "#UNLOCKED";
        #endregion
        #region Properties

        public bool IsMedical { get; protected set; }
        public DeviceDescription Description { get; protected set; }
        /// <summary>
        /// Created once in the constructor and reused across Close and Open.
        /// </summary>
        private SerialPort PortHandle { get; set; }
        private object ReadLock { get; set; }
        private object WriteLock { get; set; }
        
        /// <summary>
        /// These settings are filled by SetPortConfig each time Open actually opens the port.
        /// </summary>
        public int ReadTimeout { get; protected set; }
        public int WriteTimeout { get; protected set; }
        public int BaudRate { get; protected set; }
        public byte DataBits { get; protected set; }
        public StopBits StopBits { get; protected set; }
        public Parity Parity { get; protected set; }
        #endregion

        #region Methods

        /// <summary>
        /// The constructor does not touch the port; Open must be called before any command is sent.
        /// </summary>
        public v10_TextDevice(DeviceDescription deviceDesc)
        {
            Description = deviceDesc;
            PortHandle = new SerialPort();
            ReadLock = new object();
            WriteLock = new object();
        }

        /// <summary>
        /// IsMedical is assigned here, so it stays at its default until Open runs. At 9600 baud
        /// with 12-bit frames the link carries about 800 bytes per second, so the 15-byte
        /// "$ACTIVINFORM:" request takes about 19 ms.
        /// </summary>
        protected void SetPortConfig()
        {
            IsMedical = false;
            ReadTimeout = 10000;
            WriteTimeout = 10000;
            DataBits = 8;
            StopBits = System.IO.Ports.StopBits.Two;
            Parity = System.IO.Ports.Parity.Odd;
            BaudRate = 9600;
        }

        /// <summary>
        /// A second call while the port is open does nothing, so changed settings take effect only
        /// after Close and Open.
        /// </summary>
        public void Open()
        {
            if (PortHandle.IsOpen)
                return;
            SetPortConfig();
            PortHandle.BaudRate = BaudRate;
            PortHandle.PortName = Description.PortName;
            PortHandle.ReadTimeout = ReadTimeout;
            PortHandle.WriteTimeout = WriteTimeout;
            PortHandle.DataBits = DataBits;
            PortHandle.StopBits = StopBits;
            PortHandle.Parity = Parity;
            PortHandle.Open();
        }

        public bool IsConnected()
        {
            return PortHandle.IsOpen;
        }

        public byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt)
        {
            return 0;
        }

        /// <summary>
        /// Returns without error when the port is not open.
        /// </summary>
        public void Close()
        {
            if (PortHandle == null)
                return;
            if (!PortHandle.IsOpen)
                return;
            PortHandle.Close();
        }

        /// <summary>
        /// Returns an empty string when neither of ProcessCommand's two attempts matches.
        /// </summary>
        public string GetSerial()
        {
            Match m = ProcessCommand(CMD_SRN, RESP_SRN);
            if (!m.Success) return String.Empty;
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Gives the ASCII bytes of the text serial, or an empty array when GetSerial found none.
        /// </summary>
        public byte[] GetSerialBytes()
        {
            return Encoding.ASCII.GetBytes(GetSerial());
        }

        /// <summary>
        /// The version is queried only for protocol 1.4 or later, with a single attempt limited to
        /// 500 ms. Anything else yields "UNKNOWN", after an extra round trip for the protocol
        /// query.
        /// </summary>
        public string GetVersion()
        {

            if (GetProtocolVersion() >= new Version(1, 4))
            {
                Match m = ProcessCommand(CMD_VERSION, RESP_VERSION, TimeSpan.FromMilliseconds(500));
                if (m.Success)
                {
                    // Groups[0].Captures[0] is the whole matched text, not one of the parts.
                    return m.Groups[0].Captures[0].Value;
                }
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// Only the active and blocked flags are set. When both attempts fail to match, the method
        /// throws IOException.
        /// </summary>
        public DeviceStatus GetStatus()
        {
            //Если обычный режим
            Match m = ProcessCommand(CMD_STATUS, RESP_STATUS);
            if (m.Success)
            {
                return new DeviceStatus(new byte[2])
                {
                    IsActive = m.Groups[2].Value == "1" ? true : false,
                    IsBlocked = m.Groups[3].Value == "1" ? true : false
                };
            }

            throw new IOException();
        }

        /// <summary>
        /// Callers compare the result with two-part versions, so "1.3" equals new Version(1, 3) but
        /// "1.3.0" would not, because the build component differs.
        /// </summary>
        public Version GetProtocolVersion()
        {
            Match m = ProcessCommand(CMD_PROTO, RESP_PROTO);
            if (m.Success)
                return new Version(m.Groups[1].Value);
            //Если не удалось предположим, что протокол работает в версии 1.0
            return new Version(1, 0);
        }

        /// <summary>
        /// The reply content is ignored, so true is returned whenever ReadLine does not throw,
        /// including after a timeout with an empty buffer.
        /// </summary>
        public bool MemoryClean()
        {
            Write(Encoding.ASCII.GetBytes(CMD_MEMORY_CLEAN));
            byte[] buffer;
            ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
            return true;
        }

        /// <summary>
        /// Builds "$INIT_DATA:" followed by the serial, codes and unblock code separated by spaces,
        /// then trims and appends CR LF. For example, serial S, codes A and B and an empty unblock
        /// code give "$INIT_DATA: S A B". The reply is read but not checked.
        /// </summary>
        public bool InitCodes(string serial, string[] activationCodes, string unblockCode)
        {
            string cmd = String.Format("{0} {1} ", CMD_INIT_DATA, serial);
            foreach (string code in activationCodes)
                cmd += code + " ";
            if (!string.IsNullOrEmpty(unblockCode))
                cmd += string.Format("{0}", unblockCode);
            cmd = cmd.Trim();
            cmd += "\r\n";

            Write(Encoding.ASCII.GetBytes(cmd));
            byte[] buffer;
            ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
            return true;
        }

        /// <summary>
        /// As in MemoryClean, the reply is read but not checked and true is returned.
        /// </summary>
        public bool Restart()
        {
            Write(Encoding.ASCII.GetBytes(CMD_RESTART));
            byte[] buffer;
            ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
            return true;
        }

        /// <summary>
        /// The command form depends on the protocol version and on whether the device already
        /// reports activation records. With no records it is a first activation; with records it is
        /// a prolongation through "$ACT:". Versions with no branch leave cmd empty and return false
        /// without sending. Success means the reply contains "ACTIVATE".
        /// </summary>
        public bool Activate(string activationCode)
        {
            bool result = false;
            Version ver = GetProtocolVersion();
            IEnumerable<ActivationInfo> infos = GetActivationInfo();
            string cmd = string.Empty;

            // Protocols 1.0 and 1.1 always get an empty list from GetActivationInfo, so they only
            // ever reach this branch.
            if (infos.Count() == 0)
            {
                if (ver == new Version(1, 0))
                    cmd = activationCode + "\r\n";
                if (ver == new Version(1, 1))
                    cmd = CMD_ACTIVATION + activationCode + "\r\n";
                // Versions 1.2 to 1.4 send the local time as "dd.MM.yyyy HH.mm" and CR LF, then
                // the code on its own line.
                if (ver == new Version(1, 2))
                    cmd = CMD_ACTIVATION + DateTime.Now.ToString("dd.MM.yyyy HH.mm") + "\r\n" + activationCode + "\r\n";
                if (ver == new Version(1, 3))
                    cmd = CMD_ACTIVATION + DateTime.Now.ToString("dd.MM.yyyy HH.mm") + "\r\n" + activationCode + "\r\n";
                if (ver == new Version(1, 4))
                    cmd = CMD_ACTIVATION + DateTime.Now.ToString("dd.MM.yyyy HH.mm") + "\r\n" + activationCode + "\r\n";
                if (ver == new Version(1, 5))
                    cmd = CMD_ACTIVATION + activationCode + "\r\n";
            }
            else
            {
                if (ver == new Version(1, 2))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";
                if (ver == new Version(1, 3))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";
                if (ver == new Version(1, 4))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";
                if (ver == new Version(1, 5))
                    cmd = CMD_ACTIVATIONPROLONG + activationCode + "\r\n";
            }

            if (string.IsNullOrEmpty(cmd))
                return false;

            // Any exception from writing, reading or decoding is swallowed and leaves result
            // false.
            try
            {
                Write(Encoding.ASCII.GetBytes(cmd));
                byte[] buffer;
                ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
                if (Encoding.ASCII.GetString(buffer).Contains(RESP_ACTIVATION))
                    result = true;
                else
                    result = false;
            }
            catch
            {

            }
            // Restart runs after both success and a caught failure, but not when cmd was empty.
            Restart();
            return result;
        }

        //выбираем информацию активации
        public IEnumerable<ActivationInfo> GetActivationInfo()
        {
            // Protocols 1.0 and 1.1 get an empty array after only the version query.
            Version ver = GetProtocolVersion();
            if (ver == new Version(1, 0))
                return new ActivationInfo[0];
            if (ver == new Version(1, 1))
                return new ActivationInfo[0];

            Write(Encoding.ASCII.GetBytes(CMD_ACTIVEINFORM));
            byte[] buffer;
            ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
            string resp = Encoding.ASCII.GetString(buffer);
            var infos = new List<ActivationInfo>();
            try
            {
                var m = Regex.Match(resp, RESP_ACTIVEINFORM);
                if (!m.Success)
                    return infos.ToArray();

                // Each entry must hold a two-digit index directly followed by day.month.year, a
                // space, then hour.minute. Entries that do not match become a record with index 0
                // and DateTime.MinValue, so an empty entry after a final ';' adds one such record.
                var codes = m.Groups[1].Value.Split(new char[] { ';' });
                foreach (string code in codes)
                {
                    var mc = Regex.Match(code, @"(\d{2})(\d{2})\.(\d{2})\.(\d{4})\s(\d{2})\.(\d{2})");
                    if (!mc.Success)
                    { infos.Add(new ActivationInfo() { Index = 0, Date = DateTime.MinValue }); continue; }
                    infos.Add(new ActivationInfo()
                    {
                        Index = int.Parse(mc.Groups[1].Value),
                        Date = new DateTime(
                                int.Parse(mc.Groups[4].Value),
                                int.Parse(mc.Groups[3].Value),
                                int.Parse(mc.Groups[2].Value),
                                int.Parse(mc.Groups[5].Value),
                                int.Parse(mc.Groups[6].Value),
                                0)
                    });
                }
            }
            catch
            {

            }
            // If parsing throws, for example on month 13, the records gathered before that point
            // are still returned.
            return infos.ToArray();
        }

        /// <summary>
        /// Блокировка/разблокировка устройства
        /// </summary>
        public bool Block(bool block, string unblockCode)
        {
            // Success is judged by a substring of the reply; "#UNLOCKED" does not contain
            // "#LOCKED", so an unlock reply is never taken for a lock.
            Version ver = GetProtocolVersion();
            if (block)
            {
                if (ver < new Version(1, 3))
                    //блокировка устройсва поддерживается начиная с версии прошивки md9.1.3
                    throw new InvalidOperationException();
                Write(Encoding.ASCII.GetBytes(CMD_LOCK));
                byte[] buffer;
                ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
                return Encoding.ASCII.GetString(buffer).Contains(RESP_LOCK);
            }
            else
            {
                if (ver < new Version(1, 2))
                    //блокировка устройсва поддерживается начиная с версии прошивки md9.1.2
                    throw new InvalidOperationException();
                Write(Encoding.ASCII.GetBytes(string.Format(CMD_UNLOCK, unblockCode)));
                byte[] buffer;
                ReadLine(out buffer, TimeSpan.FromMilliseconds(ReadTimeout));
                return Encoding.ASCII.GetString(buffer).Contains(RESP_UNLOCK);
            }
        }

        /// <summary>
        /// Sends the command and reads one line, up to two attempts with ReadTimeout each, so about
        /// 20 s at worst. When both fail, the last Match is returned with Success false rather than
        /// null.
        /// </summary>
        public Match ProcessCommand(string command, string response)
        {
            Match retVal = null;
            for (int i = 0; i <= 1; i++)
            {
                byte[] buffer = Encoding.ASCII.GetBytes(command);
                Write(buffer);
                byte[] respBuffer;
                ReadLine(out respBuffer, TimeSpan.FromMilliseconds(ReadTimeout));
                retVal = Regex.Match(Encoding.ASCII.GetString(respBuffer), response);
                if (retVal.Success)
                    return retVal;
            }
            return retVal;
        }

        /// <summary>
        /// Makes a single attempt with the caller's timeout; a zero TimeSpan makes ReadLine wait
        /// without limit.
        /// </summary>
        public Match ProcessCommand(string command, string response, TimeSpan maxTimeout)
        {
            byte[] buffer = Encoding.ASCII.GetBytes(command);
            Write(buffer);
            byte[] respBuffer;
            ReadLine(out respBuffer, maxTimeout);
            Match retVal = Regex.Match(Encoding.ASCII.GetString(respBuffer), response);
            return retVal;
        }

        /// <summary>
        /// Writes one byte per call to the port while holding WriteLock.
        /// </summary>
        public void Write(byte[] buffer)
        {
            lock (WriteLock)
            {
                foreach (byte b in buffer)
                {
                    PortHandle.Write(new byte[]{b},0,1);
                }
            }
        }

        /// <summary>
        /// The caller must ask for at most the number of bytes already available, as ReadLine does.
        /// </summary>
        private int Read(byte[] buffer, int numBytesToRead)
        {
            lock (ReadLock)
            {
                return PortHandle.Read(buffer, 0, numBytesToRead);
            }

        }

        /// <summary>
        /// Polls BytesToRead in a loop and appends whatever has arrived until both a CR and an LF
        /// have been seen, in any order and not necessarily adjacent. For example, chunks "#SRN:1"
        /// and then "2" plus CR LF give one buffer "#SRN:12" plus CR LF. After the timeout the
        /// partial buffer is returned without error.
        /// </summary>
        private void ReadLine(out byte[] buffer, TimeSpan maxTimeout)
        {
            DateTime startTime = DateTime.Now;
            buffer = new byte[0];
            bool isCR = false;
            bool isLF = false;
            while (!(isCR && isLF))
            {
                if (maxTimeout.TotalMilliseconds != 0 && (DateTime.Now - startTime).TotalMilliseconds > maxTimeout.TotalMilliseconds)
                    return;
                int numBytesToRead = PortHandle.BytesToRead;
                byte[] temp = new byte[numBytesToRead];
                int numBytesRead = Read(temp, temp.Length);
                // Receiving fewer bytes than BytesToRead reported throws IOException.
                if (numBytesRead != temp.Length)
                {
                    throw new IOException();
                }
                
                for (int i = 0; i < numBytesRead; i++)
                {
                    if (!isCR)
                        isCR = temp[i] == 13;// CR 
                    if (!isLF)
                        isLF = temp[i] == 10; // LF 
                }
                // A whole chunk is appended, so bytes after the LF in the same chunk remain in the
                // buffer and are seen by the regex.
                var lastIndex = buffer.Length;
                Array.Resize(ref buffer, buffer.Length + temp.Length);
                temp.CopyTo(buffer, lastIndex);
            }
        }
        #endregion

        #region Unimplemented

        /// <summary>
        /// This and every member below throw InvalidOperationException whenever called.
        /// </summary>
        public DateTime GetSystemTime()
        {
            throw new InvalidOperationException();
        }

        public void FinishUrmium()
        {
            throw new InvalidOperationException();
        }

        public void InitUrmium()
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

        public byte WriteMeasureCommand()
        {
            throw new InvalidOperationException();
        }
        #endregion

    }
}
