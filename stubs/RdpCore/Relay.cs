// Stand-in for the maker's remote-desktop libraries (RdpCore.Host, RdpCore.Input,
// RdpCore.Input.Native, core.Host, core.Audio, core.Module.FileTransfer), which are not to be had,
// and for the relay server behind them. It holds only the members the client calls. RdpHost (user
// side), RdpClient and TextClient (admin side) and RdpAdmin pair up inside one process by device
// serial: a command sent by one side raises the other side's event, and the answer comes back the
// same way. There is no network, screen capture, input injection, audio or file transfer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using core.Host;

namespace RdpCore.Host
{
    internal static class Relay
    {
        internal static readonly object Lock = new object();
        internal static readonly Dictionary<string, RdpHost> Hosts = new Dictionary<string, RdpHost>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<RdpClient> Clients = new List<RdpClient>();
        internal static readonly List<TextClient> TextClients = new List<TextClient>();
        internal static readonly Dictionary<string, List<ChatMessage>> History = new Dictionary<string, List<ChatMessage>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<Guid, DateTime> AdminPings = new Dictionary<Guid, DateTime>();

        internal static RdpHost Host(string serial)
        {
            lock (Lock) return serial != null && Hosts.TryGetValue(serial, out var host) ? host : null;
        }

        internal static RdpClient[] ClientsOf(string serial)
        {
            lock (Lock) return Clients.Where(c => string.Equals(c.Serial, serial, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        internal static void Raise(EventHandler handler, object sender, byte[] command, string serial)
        {
            handler?.Invoke(sender, new DeviceEventArgs(command) { Serial = serial });
        }

        internal static ChatMessage Chat(string serial, Guid authorId, string text)
        {
            var message = new ChatMessage { AuthorId = authorId, Message = text, Date = DateTime.Now };
            lock (Lock)
            {
                if (!History.ContainsKey(serial)) History[serial] = new List<ChatMessage>();
                History[serial].Add(message);
            }
            return message;
        }
    }

    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(byte[] command)
        {
            Command = command;
        }

        public byte[] Command { get; private set; }
        public string Serial { get; set; }
    }

    public class ChatMessage
    {
        public Guid AuthorId { get; set; }
        public DateTime Date { get; set; }
        public string Message { get; set; }

        public byte[] ToBytes()
        {
            return AuthorId.ToByteArray().Concat(BitConverter.GetBytes(Date.Ticks)).Concat(Encoding.UTF8.GetBytes(Message ?? "")).ToArray();
        }

        public static ChatMessage FromBytes(byte[] data)
        {
            return new ChatMessage
            {
                AuthorId = new Guid(data.Take(16).ToArray()),
                Date = new DateTime(BitConverter.ToInt64(data, 16)),
                Message = Encoding.UTF8.GetString(data, 24, data.Length - 24)
            };
        }
    }

    /// <summary>The user's side of a session: answers the admin's commands for its device.</summary>
    public class RdpHost
    {
        public event EventHandler ClientConnected, ClientRemoved, DesktopToggle, DeviceToggle, DeviceActivateCommand,
            DeviceBlockCommand, DeviceInitCodesCommand, DeviceRestartCommand, DeviceClearCommand, DeviceAvailable, MessageAvailable;

        public string Serial { get; private set; }
        public ConnectionInfoExtended ExtendedInfo { get; private set; }

        public void InitConnection(string serial, bool isHelpRequest)
        {
            Serial = serial;
            lock (Relay.Lock) Relay.Hosts[serial] = this;
        }

        public void CloseConnection()
        {
            lock (Relay.Lock) Relay.Hosts.Remove(Serial);
            foreach (var client in Relay.ClientsOf(Serial)) client.Raise(client.HostStoppedHandler, null);
        }

        internal void Raise(string name, byte[] command)
        {
            EventHandler handler = name == "connected" ? ClientConnected : name == "removed" ? ClientRemoved
                : name == "desktop" ? DesktopToggle : name == "device" ? DeviceToggle : name == "activate" ? DeviceActivateCommand
                : name == "block" ? DeviceBlockCommand : name == "init" ? DeviceInitCodesCommand : name == "restart" ? DeviceRestartCommand
                : name == "clear" ? DeviceClearCommand : name == "available" ? DeviceAvailable : MessageAvailable;
            Relay.Raise(handler, this, command, Serial);
        }

        void Answer(Func<RdpClient, EventHandler> handler, byte[] data)
        {
            foreach (var client in Relay.ClientsOf(Serial)) client.Raise(handler(client), data);
        }

        public void SendExtendedConnectionInfo(ConnectionInfoExtended info)
        {
            ExtendedInfo = info;
        }

        public void SendActivateResponse(bool result) { Answer(c => c.DeviceActivateResponseHandler, new[] { (byte)(result ? 1 : 0) }); }
        public void SendBlockResponse(bool result) { Answer(c => c.DeviceBlockResponseHandler, new[] { (byte)(result ? 1 : 0) }); }
        public void SendInitCodesResponse(bool result) { Answer(c => c.DeviceInitCodesResponseHandler, new[] { (byte)(result ? 1 : 0) }); }
        public void SendRestartResponse(bool result) { Answer(c => c.DeviceRestartResponseHandler, new[] { (byte)(result ? 1 : 0) }); }
        public void SendDeviceClearResponse(bool result) { Answer(c => c.DeviceClearResponseHandler, new[] { (byte)(result ? 1 : 0) }); }
        public void SendDeviceAvailable(bool available) { Answer(c => c.DeviceAvailableResponceHandler, new[] { (byte)(available ? 1 : 0) }); }

        /// <summary>Connected flag, then serial, protocol and activation info as length-led ASCII fields, the active and blocked bytes and the version field.</summary>
        public void SendDeviceConnectionInfo(bool connected, string serial, string protocol, bool isActive, bool isBlocked, string activationInfo, string version)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte((byte)(connected ? 1 : 0));
                Action<string> field = text =>
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(text ?? "");
                    ms.Write(BitConverter.GetBytes((uint)bytes.Length), 0, 4);
                    ms.Write(bytes, 0, bytes.Length);
                };
                field(serial);
                field(protocol);
                field(activationInfo);
                ms.WriteByte((byte)(isActive ? 1 : 0));
                ms.WriteByte((byte)(isBlocked ? 1 : 0));
                field(version);
                Answer(c => c.DeviceToggleHandler, ms.ToArray());
            }
        }

        public ChatMessage SendTextMessage(Guid authorId, string text)
        {
            ChatMessage message = Relay.Chat(Serial, authorId, text);
            Answer(c => c.MessageAvailableHandler, message.ToBytes());
            TextClient[] chats;
            lock (Relay.Lock) chats = Relay.TextClients.Where(t => string.Equals(t.SessionId, Serial, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var chat in chats) chat.Receive(message);
            return message;
        }
    }
}
