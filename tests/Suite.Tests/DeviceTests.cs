using System;
using System.Linq;
using iolib;
using iolib.Cryptography;
using Xunit;
using Type = iolib.DeviceDescription.InterfaceType;

public class DeviceTests
{
    static ICyvotroDevice Open(Peer peer, Type type, string name = "")
    {
        ICyvotroDevice device = Device.CreateInstance(new DeviceDescription { Type = type, PortName = peer.Port, FriendlyName = name });
        device.Open();
        return device;
    }

    [Fact]
    public void SearchListsNamedDevicePortsWithTheirInterfaceType()
    {
        using (Peer.StandIn("/dev/ttyUSB42", "v11", "FREQ000001"))
        using (Peer.StandIn("/dev/ttyUSB43", "plazma", "PLAZ000001"))
        using (Peer.StandIn("/dev/ttyUSB44", "v10", "SOLO000001"))
        using (Peer.Script("/dev/ttyUSB45", "cat >/dev/null"))
        using (Peer.Script("/dev/ttyUSB4", "cat >/dev/null"))
        {
            // ttyUSB4 is a prefix of ttyUSB42..45: each device is listed once, on its own port.
            Environment.SetEnvironmentVariable("SERIAL_PORT_NAMES",
                "/dev/ttyUSB42=Cyvotro_Lite_FREQ;/dev/ttyUSB43=Cyvotro_Plazmotronic;/dev/ttyUSB44=Cyvotro_SOLO_NLS;/dev/ttyUSB45=Modem;/dev/ttyUSB4=Cyvotro_Ultrasound");
            try
            {
                var list = DeviceSearcher.GetList().OrderBy(d => d.PortName).ToList();

                Assert.Equal(new[] { "/dev/ttyUSB4", "/dev/ttyUSB42", "/dev/ttyUSB43", "/dev/ttyUSB44" }, list.Select(d => d.PortName));
                Assert.Equal(new[] { Type.BinaryUltraSound, Type.BinaryFreq, Type.BinaryPlazma, Type.Text }, list.Select(d => d.Type).ToArray());
                Assert.Equal("Cyvotro_Lite_FREQ (/dev/ttyUSB42)", list[1].FriendlyName);
                Assert.Equal(4, DeviceSearcher.AvailableDeviceCount);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SERIAL_PORT_NAMES", null);
            }
        }
    }

    [Fact]
    public void V11DeviceKeysItsLinkAndRunsTheCodeCycle()
    {
        using (var peer = Peer.StandIn("/tmp/ttyV11", "v11", "LITE000001"))
        {
            ICyvotroDevice device = Open(peer, Type.BinaryFreq, "Cyvotro_Lite-Medical (/tmp/ttyV11)");
            Assert.Equal("LITE000001", device.GetSerial());
            Assert.Equal(Packet.ERR_OK, device.SetAesKey(CyvotroAes.GetAesKey(), CyvotroAes.GetAesDefaultSalt(), device.GetSerialBytes()));
            // The status worker polls the same port while the cycle below runs.
            device.GetType().GetMethod("ShowBioInductorForm").Invoke(device, null);
            for (DateTime start = DateTime.Now; DateTime.Now - start < TimeSpan.FromSeconds(2);)
                Assert.Equal("LITE000001", device.GetSerial());
            Assert.Equal(new Version(11, 0), device.GetProtocolVersion());
            Assert.Equal("v11 1.0", device.GetVersion());
            Assert.True(device.MemoryClean());
            Assert.True(device.InitCodes("LITE000002", new[] { "aaaaaa", "bbbbbb" }, "unblock001"));
            Assert.False(device.GetStatus().IsActive);

            Assert.False(device.Activate("zzzzzz"));
            Assert.True(device.Activate("bbbbbb"));
            ActivationInfo info = device.GetActivationInfo().Single();
            Assert.Equal(1, info.Index);
            Assert.Equal(DateTime.Today, info.Date.Date);
            Assert.True(device.GetStatus().IsActive);

            Assert.True(device.Block(true, null));
            Assert.True(device.GetStatus().IsBlocked);
            Assert.False(device.Block(false, "wrong"));
            Assert.True(device.Block(false, "unblock001"));
            Assert.True(device.Restart());
            device.Close();
            Assert.False(device.IsConnected());
            Assert.True(peer.Logged("serial=LITE000002 codes=aaaaaa,bbbbbb unblock=unblock001"), peer.Log);
        }
    }

    [Fact]
    public void V10TextDeviceRunsTheCodeCycle()
    {
        using (var peer = Peer.StandIn("/tmp/ttyV10", "v10", "SOLO000001"))
        {
            ICyvotroDevice device = Open(peer, Type.Text);
            Assert.Equal("SOLO000001", device.GetSerial());
            Assert.Equal(new Version(1, 5), device.GetProtocolVersion());
            Assert.Equal("NLS_1.5_ 2.0.1", device.GetVersion());
            Assert.True(device.MemoryClean());
            Assert.True(device.InitCodes("SOLO000002", new[] { "cccccc", "dddddd" }, "unblock002"));

            Assert.False(device.Activate("zzzzzz"));
            Assert.True(device.Activate("cccccc"));
            ActivationInfo info = device.GetActivationInfo().Single();
            Assert.Equal(1, info.Index);
            Assert.Equal(DateTime.Today, info.Date.Date);
            Assert.True(device.GetStatus().IsActive);

            Assert.True(device.Block(true, null));
            Assert.True(device.GetStatus().IsBlocked);
            Assert.False(device.Block(false, "wrong"));
            Assert.True(device.Block(false, "unblock002"));
            device.Close();
            Assert.True(peer.Logged("serial=SOLO000002 codes=cccccc,dddddd unblock=unblock002"), peer.Log);
        }
    }

    [Fact]
    public void PersonalDeviceTakesItsSerialAndOneCode()
    {
        using (var peer = Peer.StandIn("/tmp/ttyPersonal", "personal", "PERS000001"))
        {
            ICyvotroDevice device = Open(peer, Type.BinaryPersonal, "Cyvotro_Personal");
            Assert.Equal("PERS000001", device.GetSerial());
            Assert.Equal("personal 1.0", device.GetVersion());
            Assert.True(device.InitCodes("PERS000002", new[] { "eeeeee" }, ""));
            Assert.Throws<InvalidOperationException>(() => device.InitCodes("PERS000002", new[] { "eeeeee", "ffffff" }, ""));
            Assert.True(device.GetStatus().IsActive);
            Assert.True(device.Restart());
            device.Close();
            Assert.True(peer.Logged("serial=PERS000002 codes=eeeeee"), peer.Log);
        }
    }

    [Fact]
    public void PlazmatronicDeviceRunsTheCodeCycle()
    {
        using (var peer = Peer.StandIn("/tmp/ttyPlazma", "plazma", "PLAZ000001"))
        {
            ICyvotroDevice device = Open(peer, Type.BinaryPlazma);
            Assert.Equal("PLAZ000001", device.GetSerial());
            Assert.True(device.MemoryClean());
            Assert.True(device.InitCodes("PLAZ000002", new[] { "gggggg", "hhhhhh" }, "unblock003"));
            Assert.True(device.Activate("hhhhhh"));
            Assert.Equal(DateTime.Today, device.GetActivationInfo().Single().Date.Date);
            Assert.True(device.GetStatus().IsActive);
            Assert.True(device.Block(true, "unblock003"));
            Assert.True(device.GetStatus().IsBlocked);
            Assert.True(device.Block(false, "unblock003"));
            Assert.True(device.Restart());
            device.Close();
            Assert.True(peer.Logged("serial=PLAZ000002 codes=gggggg,hhhhhh unblock=unblock003"), peer.Log);
        }
    }

    [Fact]
    public void UltraSoundDeviceIsCreatedAndInitialised()
    {
        using (var peer = Peer.StandIn("/tmp/ttyUltra", "ultrasound", "ULTR000001"))
        {
            ICyvotroDevice device = Open(peer, Type.BinaryUltraSound);
            Assert.Equal("ULTR000001", device.GetSerial());
            Assert.True(device.MemoryClean());
            Assert.True(device.InitCodes("ULTR000002", new[] { "iiiiii" }, "unblock004"));
            Assert.True(device.Restart());
            Assert.Throws<InvalidOperationException>(() => device.Activate("iiiiii"));
            device.Close();
            Assert.True(peer.Logged("serial=ULTR000002 codes=iiiiii unblock=unblock004"), peer.Log);
        }
    }
}
