using System.Diagnostics;
using System.IO;
using Xunit;

public class DeviceClearTests
{
    static string Run(string portNames, params string[] args)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(Peer.Bin, "device_clear.exe") + " " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        info.EnvironmentVariables["SERIAL_PORT_NAMES"] = portNames;
        using (var process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }
    }

    [Theory]
    [InlineData("v11", "Cyvotro_Lite-Medical", "Device protocol: 11.0")]
    [InlineData("v11", "Cyvotro_Lite_FREQ", "Device protocol: 11.0")]
    [InlineData("v10", "Cyvotro_SOLO_NLS", "Device protocol: 1.5")]
    public void WithStartCodeClearsAndInitialisesTheFirstDeviceEachRun(string kind, string name, string protocol)
    {
        using (var device = Peer.StandIn("/dev/ttyUSB40", kind, "OLDSERIAL1"))
        {
            for (int run = 1; run <= 2; run++)
            {
                string output = Run("/dev/ttyUSB40=" + name, "WKzAGWSb37");

                Assert.Contains("Device found: /dev/ttyUSB40", output);
                Assert.Contains(protocol, output);
                Assert.Contains("Clear memory\nInit memory\nDone", output.Replace("\r", ""));
                Assert.True(device.Logged(run, "memory cleaned"), device.Log);
                Assert.True(device.Logged(run, "serial=CSGGE23WM0 codes=6h3eu4,9o14d1,"), device.Log);
                Assert.True(device.Logged(run, "unblock=222s0l61t9ji"), device.Log);
            }
            if (kind == "v11") Assert.True(device.Logged("key set from serial OLDSERIAL1"), device.Log);
        }
    }

    [Fact]
    public void WithoutStartCodeOrWithoutDeviceNothingIsWritten()
    {
        using (var device = Peer.StandIn("/dev/ttyUSB41", "v11", "OLDSERIAL1"))
        {
            Assert.Equal("", Run("/dev/ttyUSB41=Cyvotro_Lite-Medical", "wkzagwsb37"));
            Assert.False(device.Logged("serial=", 1000), device.Log);
            Assert.False(device.Logged("memory cleaned", 1000), device.Log);
        }
        Assert.Equal("", Run("", "WKzAGWSb37"));
    }
}
