using System;
using System.IO;
using System.Linq;
using System.Text;
using iolib;
using iolib.Cryptography;
using Xunit;
using Type = iolib.DeviceDescription.InterfaceType;

public class ProtocolRuleTests
{
    [Fact]
    public void PacketFramesAHeadOfEightBytesBeforeTheData()
    {
        var packet = new Packet { Size = 0x0102, Command = 7, DataBlockCrc = 0xA1B2, ResultCode = Packet.ERR_CRC, IsEncrypted = true, DataBlock = new byte[] { 9, 8 } };
        byte[] bytes = packet.GetBytes();
        Assert.Equal(new byte[] { 0x02, 0x01, 11, 7, 0xB2, 0xA1, 3, 1, 9, 8 }, bytes);

        var head = new Packet();
        head.FillHead(bytes);
        Assert.Equal(new object[] { (ushort)0x0102, (byte)11, (byte)7, (ushort)0xA1B2, Packet.ERR_CRC, true },
            new object[] { head.Size, head.Version, head.Command, head.DataBlockCrc, head.ResultCode, head.IsEncrypted });

        byte[] framed = new byte[] { 0xFF }.Concat(new Packet { Size = 2, Command = 3, DataBlock = new byte[] { 5, 6 } }.GetBytes()).ToArray();
        Packet parsed = Packet.FromBytes(framed, 1, framed.Length - 1);
        Assert.Equal(3, parsed.Command);
        Assert.Equal(new byte[] { 5, 6 }, parsed.DataBlock);
    }

    [Fact]
    public void Crc16IsTheModbusCheckValue()
    {
        Assert.Equal(0x4B37, CRC16.Calculate(Encoding.ASCII.GetBytes("123456789")));
    }

    [Fact]
    public void EncryptedBlocksArePaddedAsReadCommandReadsThemAndNeedTheDeviceKey()
    {
        byte[] key = CyvotroAes.GetAesKey(), salt = CyvotroAes.GetAesDefaultSalt();
        CyvotroAes.SetKey(CyvotroAes.DeriveKey(key, Encoding.ASCII.GetBytes("LITE000001")), salt);
        foreach (int size in new[] { 5, 16 })
        {
            byte[] data = Enumerable.Range(1, size).Select(i => (byte)i).ToArray();
            byte[] block = CyvotroAes.EncryptDataBlock(data);
            Assert.Equal(size + 16 - size % 16, block.Length);
            Assert.Equal(data, CyvotroAes.DecryptDataBlock(size, block.Length, block));
        }

        byte[] secret = Encoding.ASCII.GetBytes("unblock001");
        byte[] encrypted = CyvotroAes.EncryptDataBlock(secret);
        CyvotroAes.SetKey(CyvotroAes.DeriveKey(key, Encoding.ASCII.GetBytes("LITE000002")), salt);
        Assert.NotEqual(secret, CyvotroAes.DecryptDataBlock(secret.Length, encrypted.Length, encrypted));
        CyvotroAes.SetKey(key, salt);
    }

    [Fact]
    public void DeviceStatusReadsOneFlagPerBit()
    {
        var status = new DeviceStatus(new byte[] { 0x85, 0x0A });
        Assert.Equal(new[] { true, false, true, false, false, false, false, true },
            new[] { status.IsActive, status.IsBlocked, status.IsFreqConnected, status.IsFreqShortCircuit, status.IsPhonesActive, status.IsRadioModule, status.IsTestMode, status.IsUnlimitedMode });
        Assert.Equal(new[] { false, true, false, true },
            new[] { status.IsRealTimePulseMode, status.IsPhonesConnected, status.IsFreqRuning, status.IsReprinterConnected });
    }

    [Fact]
    public void V10RepliesAreParsedAndOlderProtocolsCannotBlock()
    {
        using (var peer = Peer.Script("/tmp/ttyScript10",
            "read l; printf '#PROTO:1.5\\r\\n'; read l; printf '#INFORM:0118.12.2026 12.30;99;0219.12.2026 10.05\\r\\n';" +
            "read l; printf '#STATUS:1;1\\r\\n'; read l; printf '#PROTO:1.2\\r\\n'; cat >/dev/null"))
        {
            ICyvotroDevice device = Device.CreateInstance(new DeviceDescription { Type = Type.Text, PortName = peer.Port });
            device.Open();
            ActivationInfo[] infos = device.GetActivationInfo().ToArray();
            Assert.Equal(new[] { 1, 0, 2 }, infos.Select(i => i.Index));
            Assert.Equal(new DateTime(2026, 12, 18, 12, 30, 0), infos[0].Date);
            Assert.Equal(DateTime.MinValue, infos[1].Date);
            Assert.Equal(new DateTime(2026, 12, 19, 10, 5, 0), infos[2].Date);

            DeviceStatus status = device.GetStatus();
            Assert.True(status.IsActive && status.IsBlocked);
            Assert.Throws<InvalidOperationException>(() => device.Block(true, null));
            device.Close();
        }
    }

    [Fact]
    public void BinaryActivationInfoNeedsWholeRecordsAndAnOkResult()
    {
        using (var peer = Peer.Script("/tmp/ttyScript11",
            "head -c 8 >/dev/null; printf '\\005\\000\\013\\012\\000\\000\\000\\000\\001\\002\\003\\004\\005';" +
            "head -c 8 >/dev/null; printf '\\000\\000\\013\\012\\000\\000\\005\\000'; cat >/dev/null"))
        {
            ICyvotroDevice device = Device.CreateInstance(new DeviceDescription { Type = Type.BinaryFreq, PortName = peer.Port, FriendlyName = "" });
            device.Open();
            Assert.Throws<InvalidDataException>(() => device.GetActivationInfo());
            Assert.Throws<InvalidOperationException>(() => device.GetActivationInfo());
            device.Close();
        }
    }
}
