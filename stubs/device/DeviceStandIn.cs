// Stand-in for the device itself, which is not rebuilt. It sits on the far end of a pty pair made
// by socat and talks on its standard input and output:
//   socat pty,raw,echo=0,link=/dev/ttyUSB0 EXEC:"mono device_standin.exe KIND SERIAL"
// KIND is v10 (text protocol) or v11, personal, plazma, ultrasound (binary protocol). It keeps the
// serial, codes, unblock code, key and activations in memory and logs every change on stderr, so
// a run shows what was written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iolib;
using iolib.Cryptography;

class DeviceStandIn
{
    string kind, serial, unblock = "";
    List<string> codes = new List<string>();
    List<byte[]> activations = new List<byte[]>();
    bool blocked, initDataSerialNext = true;
    Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();

    static void Main(string[] args)
    {
        var device = new DeviceStandIn { kind = args[0], serial = args[1] };
        Log("{0} device {1} ready", device.kind, device.serial);
        try
        {
            while (device.kind == "v10" ? device.TextRequest() : device.BinaryRequest()) { }
        }
        catch (EndOfStreamException) { }
    }

    static void Log(string format, params object[] args)
    {
        Console.Error.WriteLine("device: " + format, args);
    }

    byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int n = input.Read(buffer, done, count - done);
            if (n <= 0) throw new EndOfStreamException();
            done += n;
        }
        return buffer;
    }

    void Write(byte[] data)
    {
        output.Write(data, 0, data.Length);
        output.Flush();
    }

    void Clean()
    {
        serial = unblock = "";
        codes.Clear();
        activations.Clear();
        blocked = false;
        initDataSerialNext = true;
        Log("memory cleaned");
    }

    void SetCodes(string newSerial, IEnumerable<string> newCodes, string newUnblock)
    {
        serial = newSerial;
        codes = newCodes.ToList();
        unblock = newUnblock;
        Log("serial={0} codes={1} unblock={2}", serial, string.Join(",", codes), unblock);
    }

    // An unused code activates the device; the record keeps its index and the given time.
    bool Activate(string code, byte[] time)
    {
        if (blocked || !codes.Contains(code)) return false;
        codes.Remove(code);
        activations.Add(new[] { (byte)(activations.Count + 1) }.Concat(time).ToArray());
        Log("activated with {0}", code);
        return true;
    }

    bool Block(bool block, string code)
    {
        if (!block && code != unblock) return false;
        blocked = block;
        Log(block ? "blocked" : "unblocked");
        return true;
    }

    // ---- text protocol (v10) ----

    bool TextRequest()
    {
        var line = new StringBuilder();
        while (!line.ToString().EndsWith("\r\n")) line.Append((char)Read(1)[0]);
        string cmd = line.ToString().TrimEnd('\r', '\n');
        string arg = cmd.Contains(':') ? cmd.Substring(cmd.IndexOf(':') + 1) : "";
        string reply;
        if (cmd == "$SRN") reply = "#SRN:" + serial;
        else if (cmd == "$PROTO") reply = "#PROTO:1.5";
        else if (cmd == "$VERSION:") reply = "#VERSION:NLS_1.5_ 2.0.1";
        else if (cmd == "$STATUS:") reply = string.Format("#STATUS:{0};{1}", activations.Count > 0 ? 1 : 0, blocked ? 1 : 0);
        else if (cmd == "$ACTIVINFORM:")
            reply = "#INFORM:" + string.Join(";", activations.Select(a => string.Format("{0:00}{1:00}.{2:00}.{3:0000} {4:00}.{5:00}",
                a[0], a[1], a[2], BitConverter.ToUInt16(a, 3), a[5], a[6])));
        else if (cmd.StartsWith("$ACTIVATE:") || cmd.StartsWith("$ACT:"))
        {
            DateTime now = DateTime.Now;
            byte[] year = BitConverter.GetBytes((ushort)now.Year);
            reply = Activate(arg, new byte[] { (byte)now.Day, (byte)now.Month, year[0], year[1], (byte)now.Hour, (byte)now.Minute }) ? "#ACTIVATE" : "#ERROR:CODE";
        }
        else if (cmd == "$LOCK:") reply = Block(true, null) ? "#LOCKED" : "#ERROR:LOCK";
        else if (cmd.StartsWith("$UNLOCK:")) reply = Block(false, arg) ? "#UNLOCKED" : "#ERROR:CODE";
        else if (cmd == "$EEPROM_CLEAN") { Clean(); reply = "#EEPROM_CLEAN"; }
        else if (cmd.StartsWith("$INIT_DATA:"))
        {
            string[] fields = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            SetCodes(fields[0], fields.Skip(1).Take(fields.Length - 2), fields[fields.Length - 1]);
            reply = "#INIT_DATA";
        }
        else if (cmd == "$RS") { Log("restart"); reply = "#RS"; }
        else reply = "#ERROR:UNKNOWN";
        Write(Encoding.ASCII.GetBytes(reply + "\r\n"));
        return true;
    }

    // ---- binary protocol (v11 and the Personal, Plazmatronic and UltraSound variants) ----

    bool BinaryRequest()
    {
        var request = new Packet();
        request.FillHead(Read(Packet.HeadSize));
        byte[] data = request.Size > 0 ? Read(request.Size) : new byte[0];
        if (request.IsEncrypted && request.Size > 0)
        {
            byte[] block = data.Concat(Read(16 - request.Size % 16)).ToArray();
            data = CyvotroAes.DecryptDataBlock(request.Size, block.Length, block);
        }
        if (request.Size > 0 && CRC16.Calculate(data) != request.DataBlockCrc)
            Reply(request.Command, Packet.ERR_CRC);
        else
            Handle(request.Command, data);
        return true;
    }

    void Reply(byte command, byte result, byte[] data = null, bool encrypt = false)
    {
        var packet = new Packet { Command = command, ResultCode = result };
        if (data != null && data.Length > 0)
        {
            packet.Size = (ushort)data.Length;
            packet.DataBlockCrc = CRC16.Calculate(data);
            packet.IsEncrypted = encrypt;
            packet.DataBlock = encrypt ? CyvotroAes.EncryptDataBlock(data) : data;
        }
        Write(packet.GetBytes());
    }

    void Reply(byte command, bool ok)
    {
        Reply(command, ok ? Packet.ERR_OK : Packet.ERR_ARGS);
    }

    static List<string> LengthPrefixedFields(byte[] data)
    {
        var fields = new List<string>();
        for (int pos = 0; pos < data.Length; pos += 1 + data[pos])
            fields.Add(Encoding.ASCII.GetString(data, pos + 1, data[pos]));
        return fields;
    }

    static IEnumerable<string> Chunks(string text, int size)
    {
        for (int i = 0; i + size <= text.Length; i += size) yield return text.Substring(i, size);
    }

    void Handle(byte cmd, byte[] data)
    {
        string text = Encoding.ASCII.GetString(data);
        byte[] infos = activations.SelectMany(a => a).ToArray();
        string last = data.Length > 0 ? text.Substring(0, text.Length - 1) : "";
        bool plazma = kind == "plazma", v11 = kind == "v11";

        if (cmd == 0) Reply(cmd, Packet.ERR_OK);
        else if (cmd == 2) Reply(cmd, Packet.ERR_OK, Encoding.ASCII.GetBytes(kind + " 1.0"));
        else if (cmd == 3) Reply(cmd, Packet.ERR_OK, Encoding.ASCII.GetBytes(serial));
        else if (v11 && cmd == Packet.CMD_SETAESKEY)
        {
            bool own = text == serial;
            Reply(cmd, own);
            if (own)
            {
                CyvotroAes.SetKey(CyvotroAes.DeriveKey(CyvotroAes.GetAesKey(), data), CyvotroAes.GetAesDefaultSalt());
                Log("key set from serial {0}", serial);
            }
        }
        else if (v11 && cmd == Packet.CMD_INITCODES)
        {
            List<string> fields = LengthPrefixedFields(data);
            SetCodes(fields[0], fields.Skip(1).Take(fields.Count - 2), fields[fields.Count - 1]);
            Reply(cmd, Packet.ERR_OK);
        }
        else if ((v11 || kind == "ultrasound") && cmd == 5 || plazma && cmd == 23) { Clean(); Reply(cmd, Packet.ERR_OK); }
        else if (kind == "ultrasound" && cmd == 4)
        {
            if (initDataSerialNext) SetCodes(text, codes, unblock);
            else SetCodes(serial, Chunks(text.Substring(0, text.Length - 10), 6), text.Substring(text.Length - 10));
            initDataSerialNext = !initDataSerialNext;
            Reply(cmd, Packet.ERR_OK);
        }
        else if ((kind == "personal" || plazma) && cmd == 4) { SetCodes(text, codes, unblock); Reply(cmd, Packet.ERR_OK); }
        else if (kind == "personal" && cmd == Packet.CMD_PERSONAL_SET_ACTIVATE_CODE) { SetCodes(serial, new[] { text }, unblock); Reply(cmd, Packet.ERR_OK); }
        else if (plazma && cmd == 10) { SetCodes(serial, Chunks(text.Substring(0, text.Length - 10), 6), text.Substring(text.Length - 10)); Reply(cmd, Packet.ERR_OK); }
        else if ((v11 || kind == "ultrasound") && cmd == 6 || (kind == "personal" || plazma) && cmd == 8) { Log("restart"); Reply(cmd, Packet.ERR_OK); }
        else if (v11 && cmd == Packet.CMD_STATUS) Reply(cmd, Packet.ERR_OK, new byte[] { (byte)((activations.Count > 0 ? 1 : 0) | (blocked ? 2 : 0)), 0 }, true);
        else if (plazma && cmd == 14) Reply(cmd, Packet.ERR_OK, new byte[] { 0, (byte)(activations.Count > 0 ? 0x10 : 0), (byte)(blocked ? 0x10 : 0) });
        else if (v11 && cmd == Packet.CMD_ACTIVATE || plazma && cmd == 17) Reply(cmd, Activate(text.Substring(0, text.Length - 6), data.Skip(data.Length - 6).ToArray()));
        else if (v11 && cmd == Packet.CMD_BLOCK || plazma && cmd == 21) Reply(cmd, Block(data[data.Length - 1] == 1, last));
        else if (v11 && cmd == Packet.CMD_ACTIVEINFO || plazma && cmd == 18) Reply(cmd, Packet.ERR_OK, infos, v11);
        else if (kind == "ultrasound" && cmd == 8) { Log("ultrasound work {0}", data[0] == 1 ? "started" : "stopped"); Reply(cmd, Packet.ERR_OK); }
        else Reply(cmd, Packet.ERR_NOT_CMD);
    }
}
