// Stand-in (see Relay.cs): the admin side's session, chat and relay queries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using core.Audio;
using core.Host;
using core.Module.FileTransfer;
using RdpCore.Input;
using RdpCore.Input.Native;

namespace RdpCore.Host
{
    public class RdpClient
    {
        public event EventHandler RdpImageChanged, DataAvailable, MessageAvailable, HostStopped, DeviceToggle, DeviceAvailableResponce,
            DeviceActivateResponse, DeviceBlockResponse, DeviceInitCodesResponse, DeviceRestartResponse, DeviceClearResponse;
        public event EventHandler<BufferDataEventArgs> OnAudioDataAvailable;
        public event EventHandler<FileTransferEventArgs> FileSessionCreated;

        public string Serial { get; private set; }

        internal EventHandler HostStoppedHandler { get { return HostStopped; } }
        internal EventHandler MessageAvailableHandler { get { return MessageAvailable; } }
        internal EventHandler DeviceToggleHandler { get { return DeviceToggle; } }
        internal EventHandler DeviceAvailableResponceHandler { get { return DeviceAvailableResponce; } }
        internal EventHandler DeviceActivateResponseHandler { get { return DeviceActivateResponse; } }
        internal EventHandler DeviceBlockResponseHandler { get { return DeviceBlockResponse; } }
        internal EventHandler DeviceInitCodesResponseHandler { get { return DeviceInitCodesResponse; } }
        internal EventHandler DeviceRestartResponseHandler { get { return DeviceRestartResponse; } }
        internal EventHandler DeviceClearResponseHandler { get { return DeviceClearResponse; } }

        internal void Raise(EventHandler handler, byte[] data)
        {
            Relay.Raise(handler, this, data, Serial);
        }

        void ToHost(string name, byte[] command)
        {
            Relay.Host(Serial)?.Raise(name, command);
        }

        public void InitConnection(string serial)
        {
            Serial = serial;
            lock (Relay.Lock) Relay.Clients.Add(this);
            ToHost("connected", null);
            ToHost("available", null);
        }

        public void CloseConnection()
        {
            lock (Relay.Lock) Relay.Clients.Remove(this);
            ToHost("removed", null);
        }

        public void ChatHistory()
        {
            List<ChatMessage> history;
            lock (Relay.Lock) history = Relay.History.TryGetValue(Serial, out var list) ? list.ToList() : new List<ChatMessage>();
            foreach (var message in history) Raise(MessageAvailable, message.ToBytes());
        }

        public ChatMessage SendTextMessage(Guid authorId, string text)
        {
            ChatMessage message = Relay.Chat(Serial, authorId, text);
            ToHost("message", message.ToBytes());
            return message;
        }

        public void ToggleDesktop(bool show) { ToHost("desktop", new[] { (byte)(show ? 1 : 0) }); }
        public void ToggleDevice(bool connect) { ToHost("device", new[] { (byte)(connect ? 1 : 0) }); }
        public void SendActivateCommand(string code) { ToHost("activate", Encoding.ASCII.GetBytes(code ?? "")); }
        public void SendUnlockCommand(string code) { ToHost("block", new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(code ?? "")).ToArray()); }
        public void SendInitCodesCommand(string codes) { ToHost("init", Encoding.ASCII.GetBytes(codes ?? "")); }
        public void SendRestartCommand() { ToHost("restart", new byte[0]); }
        public void SendDeviceClearCommand() { ToHost("clear", new byte[0]); }

        public void RequestFileTransferSession()
        {
            FileSessionCreated?.Invoke(this, new FileTransferEventArgs { ID = Guid.NewGuid(), Serial = Serial });
        }

        public byte[] GetRdpImage() { return new byte[0]; }
        public void SendSamples(BufferDataEventArgs samples) { }
        public void MouseMove(int x, int y) { }
        public void MouseWheel(int delta) { }
        public void MouseDown(MouseButton button) { }
        public void MouseUp(MouseButton button) { }
        public void KeyDown(VirtualKeyCode key) { }
        public void KeyUp(VirtualKeyCode key) { }
    }

    /// <summary>The admin's chat with one device's user.</summary>
    public class TextClient
    {
        public event EventHandler MessageAvailable;
        public string SessionId { get; private set; }

        public void InitConnection(string serial)
        {
            SessionId = serial;
            lock (Relay.Lock) Relay.TextClients.Add(this);
        }

        public void CloseConnection()
        {
            lock (Relay.Lock) Relay.TextClients.Remove(this);
        }

        internal void Receive(ChatMessage message)
        {
            Relay.Raise(MessageAvailable, this, message.ToBytes(), SessionId);
        }

        public ChatMessage SendTextMessage(Guid authorId, string text)
        {
            ChatMessage message = Relay.Chat(SessionId, authorId, text);
            Relay.Host(SessionId)?.Raise("message", message.ToBytes());
            return message;
        }
    }

    public static class RdpAdmin
    {
        public static void PingAdmin(Guid adminId)
        {
            lock (Relay.Lock) Relay.AdminPings[adminId] = DateTime.Now;
        }

        /// <summary>Serials of the hosts that name this admin, or name none.</summary>
        public static string[] GetDeviceList(Guid adminId)
        {
            lock (Relay.Lock)
                return Relay.Hosts.Values.Where(h => h.ExtendedInfo?.User == null
                    || h.ExtendedInfo.User.AdminId == adminId || h.ExtendedInfo.Device?.AdminId == adminId).Select(h => h.Serial).ToArray();
        }

        /// <summary>Each admin that has pinged, with the seconds since its last ping.</summary>
        public static Dictionary<Guid, uint> GetAdminList(Guid adminId)
        {
            lock (Relay.Lock)
                return Relay.AdminPings.ToDictionary(p => p.Key, p => (uint)(DateTime.Now - p.Value).TotalSeconds);
        }

        public static DeviceExtendedInfo GetDeviceExtendedInfo(string serial)
        {
            return Relay.Host(serial)?.ExtendedInfo;
        }
    }

    public class DeviceExtendedInfo
    {
        public ConnectionUserInfo User { get; set; }
        public ConnectionAdminInfo Admin { get; set; }
        public ConnectionDeviceInfo Device { get; set; }
    }
}

namespace core.Host
{
    public class ConnectionInfoExtended : RdpCore.Host.DeviceExtendedInfo { }

    public class ConnectionUserInfo
    {
        public Guid Id { get; set; }
        public Guid AdminId { get; set; }
        public string Email { get; set; }
        public string PhoneCode { get; set; }
        public string Phone { get; set; }
        public DateTime Date { get; set; }
        public string Username { get; set; }
    }

    public class ConnectionAdminInfo
    {
        public Guid Id { get; set; }
        public Guid CountryId { get; set; }
        public string Login { get; set; }
        public string Username { get; set; }
        public byte Level { get; set; }
        public string Email { get; set; }
    }

    public class ConnectionDeviceInfo
    {
        public Guid Id { get; set; }
        public string Serial { get; set; }
        public Guid UserId { get; set; }
        public Guid AdminId { get; set; }
        public string Email { get; set; }
        public string PhoneCode { get; set; }
        public string Phone { get; set; }
        public DateTime Date { get; set; }
        public string Username { get; set; }
    }
}

namespace RdpCore.Input
{
    public enum MouseButton { Left, Right, Mid }
}

namespace RdpCore.Input.Native
{
    public enum VirtualKeyCode : ushort { }
}

namespace core.Audio
{
    public class BufferDataEventArgs : EventArgs
    {
        public byte[] Data { get; set; }
        public int DataLength { get; set; }
    }

    public static class AudioRecorder
    {
        public static event EventHandler<BufferDataEventArgs> OnDataAvailable;
    }

    public static class AudioPlayer
    {
        public static int VolumeAmplifier { get; set; }
        public static void AddSamples(byte[] data, int length) { }
    }
}

namespace core.Module.FileTransfer
{
    public class FileTransferEventArgs : EventArgs
    {
        public Guid ID { get; set; }
        public string Serial { get; set; }
    }

    public class FileTransferSession
    {
        public FileTransferSession(Guid id)
        {
            ID = id;
        }

        public Guid ID { get; private set; }
    }
}
