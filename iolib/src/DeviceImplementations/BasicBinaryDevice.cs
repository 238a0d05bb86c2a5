/*
 * Implements the serial packet protocol shared by the binary device types. A subclass supplies
 * line settings through SetPortConfig, and Open copies them onto the port. ProcessCommand then
 * sends a packet and reads its reply under one lock, encrypting the payload on request and
 * decrypting encrypted replies. A background worker can poll status until IsPhonesConnected is
 * reported.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.IO.Ports;
using iolib.Cryptography;
using WpfCommonControls;

namespace iolib.DeviceImplementations
{
    internal abstract class BasicBinaryDevice
    {
        /// <summary>
        /// Implementations must set BaudRate, DataBits, StopBits and Parity. Open calls this before
        /// copying those values onto the port.
        /// </summary>
        protected abstract void SetPortConfig();
        protected Random Random { get; set; }

        BackgroundWorker SplashScreenWorker { get; set; }
        SplashImageWarningWindow BioInductorSplashWindow { get; set; }
        public DeviceDescription Description { get; protected set; }
        SerialPort PortHandle { get; set; }

        /// <summary>
        /// ReadLock guards a whole command exchange as well as each read. Monitor locks are
        /// reentrant, so ReadBytes can take ReadLock again inside ProcessCommand.
        /// </summary>
        object ReadLock { get; set; }
        object WriteLock { get; set; }

        public int ReadTimeout { get; protected set; }
        public int WriteTimeout { get; protected set; }
        public int BaudRate { get; protected set; }
        public byte DataBits { get; protected set; }
        public StopBits StopBits { get; protected set; }
        public Parity Parity { get; protected set; }

        public BasicBinaryDevice(DeviceDescription deviceDesc)
        {
            Random = new Random(DateTime.Now.Millisecond);
            Description = deviceDesc;
            PortHandle = new SerialPort();

            ReadLock = new object();
            WriteLock = new object();

            // Both defaults are in milliseconds. Open applies them, while SetTimeout changes only
            // the live port.
            ReadTimeout = 10000;
            WriteTimeout = 10000;

            SplashScreenWorker = new BackgroundWorker();
            SplashScreenWorker.DoWork += SplashScreenWorker_DoWork;
        }

        /// <summary>
        /// Polls every 250 ms until IsPhonesConnected is set. If GetStatus throws, the loop ends
        /// and BackgroundWorker passes the exception to RunWorkerCompleted.
        /// </summary>
        private void SplashScreenWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                var status = GetStatus();
                if (status.IsPhonesConnected)
                {
                    break;
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Does nothing if the port is already open, so new settings take effect only on a fresh
        /// open.
        /// </summary>
        public void Open()
        {
            if (PortHandle.IsOpen)
            {
                return;
            }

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

        /// <summary>
        /// The ReadTimeout and WriteTimeout properties keep their old values, so the next Open
        /// after a Close restores them.
        /// </summary>
        public void SetTimeout(int readTimeout, int writeTimeout)
        {
            PortHandle.ReadTimeout = readTimeout;
            PortHandle.WriteTimeout = writeTimeout;
        }

        public bool IsConnected()
        {
            return PortHandle.IsOpen;
        }

        public void Close()
        {
            if (PortHandle == null)
            {
                return;
            }

            if (!PortHandle.IsOpen)
            {
                return;
            }
            PortHandle.Close();
        }

        public Packet ProcessCommand(byte cmd, byte[] data, bool isEncripted = false)
        {
            // The status worker shares the port: a command and its reply are not split by another.
            lock (ReadLock)
            {
                SendCommand(cmd, data, isEncripted);
                return ReadCommand();
            }
        }

        public virtual DeviceStatus GetStatus()
        {
            var result = ProcessCommand(Packet.CMD_STATUS, null, true);
            if (result.ResultCode != Packet.ERR_OK)
            {
                throw new InvalidOperationException();
            }

            return new DeviceStatus(result.DataBlock);
        }

        /// <summary>
        /// Size and CRC16 describe the plain data and are computed before any encryption. With null
        /// data both are 0 and only the header is sent.
        /// </summary>
        public void SendCommand(byte cmd, byte[] data, bool isEncripted = false)
        {
            Packet packet = new Packet()
            {
                Size = (ushort)(data != null ? data.Length : 0),
                Command = cmd,
                DataBlockCrc = (ushort)(data != null ? Cryptography.CRC16.Calculate(data) : 0),
                DataBlock = data
            };

            if (packet.DataBlock != null && isEncripted)
            {
                packet.IsEncrypted = true;
                packet.DataBlock = CyvotroAes.EncryptDataBlock(packet.DataBlock);
            }

            WriteBytes(packet.GetBytes());
        }

        /// <summary>
        /// Reads the 8-byte header, then Size data bytes. An encrypted reply is followed by padding
        /// up to the next 16-byte boundary: for example, Size 20 reads 12 more bytes for 32 in all.
        /// When Size is already a multiple of 16, a full 16 more bytes are read. The joined buffer
        /// is decrypted and its first Size bytes replace DataBlock.
        /// </summary>
        public Packet ReadCommand()
        {
            Packet result = new Packet();

            result.FillHead(ReadBytes(Packet.HeadSize));
            result.DataBlock = ReadBytes(result.Size);

            if (result.IsEncrypted && result.DataBlock != null)
            {
                byte[] addr = ReadBytes(16 - result.Size % 16);

                byte[] tmp = new byte[result.DataBlock.Length + addr.Length];
                Array.Copy(result.DataBlock, 0, tmp, 0, result.DataBlock.Length);
                Array.Copy(addr, 0, tmp, result.DataBlock.Length, addr.Length);

                byte[] tmp2 = CyvotroAes.DecryptDataBlock(tmp.Length, tmp.Length, tmp);
                Array.Copy(tmp2, 0, result.DataBlock, 0, result.Size);
            }

            return result;
        }

        protected void WriteBytes(byte[] buffer)
        {
            lock (WriteLock)
            {
                foreach (var val in buffer)
                {
                    PortHandle.Write(new byte[] { val }, 0, 1);
                }
            }
        }

        /// <summary>
        /// Returns null for a count of zero, which is how a reply without data gets a null
        /// DataBlock. Otherwise it spins on BytesToRead without sleeping and throws
        /// TimeoutException once the port's ReadTimeout has passed.
        /// </summary>
        protected byte[] ReadBytes(int count)
        {
            if (count == 0)
            {
                return null;
            }

            lock (ReadLock)
            {
                DateTime moment = DateTime.Now;
                while (PortHandle.BytesToRead < count)
                {
                    if ((DateTime.Now - moment).TotalMilliseconds > PortHandle.ReadTimeout)
                    {
                        throw new TimeoutException();
                    }
                }

                byte[] result = new byte[count];
                PortHandle.Read(result, 0, result.Length);
                return result;
            }
        }

        /// <summary>
        /// BackgroundWorker throws InvalidOperationException if a previous run is still busy.
        /// </summary>
        public void ShowBioInductorForm()
        {
            SplashScreenWorker.RunWorkerAsync();
        }
    }
}
