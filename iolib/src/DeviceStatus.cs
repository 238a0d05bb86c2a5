/*
 * Unpacks a two-byte status reply into flags. All eight bits of the first byte and the low four
 * bits of the second each set one property.
 */
using System;
using System.Collections.Generic;

namespace iolib
{
    public class DeviceStatus
    {
        public byte[] Data { get; private set; }
        public bool IsActive { get; set; }
        public bool IsBlocked { get; set; }
        public bool IsFreqConnected { get; set; }
        public bool IsFreqShortCircuit { get; set; }
        public bool IsPhonesActive { get; set; }
        public bool IsRadioModule { get; set; }
        public bool IsTestMode { get; set; }
        public bool IsUnlimitedMode { get; set; }

        public bool IsRealTimePulseMode { get; set; }
        public bool IsPhonesConnected { get; set; }
        public bool IsFreqRuning { get; set; }
        public bool IsReprinterConnected { get; set; }

        /// <summary>
        /// Needs exactly two bytes: a longer array makes CopyTo throw, and a shorter one fails on
        /// data[1]. For example, 0x03, 0x02 sets IsActive, IsBlocked and IsPhonesConnected.
        /// </summary>
        public DeviceStatus(byte[] data)
        {
            Data = new byte[2];
            data.CopyTo(Data, 0);

            IsActive = (data[0] & 1) > 0;
            IsBlocked = (data[0] & 2) > 0;
            IsFreqConnected = (data[0] & 4) > 0;
            IsFreqShortCircuit = (data[0] & 8) > 0;
            IsPhonesActive = (data[0] & 16) > 0;
            IsRadioModule = (data[0] & 32) > 0;
            IsTestMode = (data[0] & 64) > 0;
            IsUnlimitedMode = (data[0] & 128) > 0;

            IsRealTimePulseMode = (data[1] & 1) > 0;
            IsPhonesConnected = (data[1] & 2) > 0;
            IsFreqRuning = (data[1] & 4) > 0;
            IsReprinterConnected = (data[1] & 8) > 0;
        }
    }
}
