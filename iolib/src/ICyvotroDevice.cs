using System;
using System.Collections.Generic;

namespace iolib
{
    public interface ICyvotroDevice
    {
        DeviceDescription Description { get; }

        void Open();
        void Close();
        bool IsConnected();

        string GetSerial();
        byte[] GetSerialBytes();
        string GetVersion();
        Version GetProtocolVersion();
        DeviceStatus GetStatus();
        IEnumerable<ActivationInfo> GetActivationInfo();

        byte SetAesKey(byte[] key, byte[] defaultSalt, byte[] salt);
        bool MemoryClean();
        bool InitCodes(string serial, string[] activationCodes, string unblockCode);
        bool Activate(string activationCode);
        bool Block(bool block, string unblockCode);
        bool Restart();
    }
}
