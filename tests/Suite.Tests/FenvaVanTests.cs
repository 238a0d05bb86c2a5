using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class FenvaVanTests
{
    class Service : FenvaVan.FenvaVan
    {
        public void Start() { OnStart(null); }
        public void Stop() { OnStop(); }
    }

    // Sends what App.StartElevated sends and reads the answer the same way.
    static Tuple<int, string> StartElevated(string folder, string command)
    {
        var service = new Service();
        service.Start();
        try
        {
            using (var client = new TcpClient())
            {
                client.Connect(new IPEndPoint(IPAddress.Loopback, 7200));
                NetworkStream stream = client.GetStream();
                foreach (string text in new[] { folder, command })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    stream.Write(bytes, 0, bytes.Length);
                }
                int result = stream.ReadByte();
                if (result != 1) return Tuple.Create(result, "");
                var reader = new BinaryReader(stream);
                return Tuple.Create(result, Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
            }
        }
        finally
        {
            service.Stop();
        }
    }

    [Fact]
    public void StartsTheProgramInItsFolderWithItsArguments()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenvavan-" + Guid.NewGuid())).FullName;
        string program = Path.Combine(folder, "IxvaNo.exe");
        File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > ran.txt\n");
        Process.Start("chmod", "+x " + program).WaitForExit();

        Assert.Equal(0, StartElevated(folder, "IxvaNo.exe elevated").Item1);
        string ran = Path.Combine(folder, "ran.txt");
        for (int i = 0; i < 50 && !File.Exists(ran); i++) Thread.Sleep(100);
        Assert.Equal("elevated", File.ReadAllText(ran).Trim());
    }

    [Fact]
    public void AnswersOneAndTheErrorTextWhenTheProgramIsMissing()
    {
        Tuple<int, string> answer = StartElevated(Path.GetTempPath(), "Missing.exe elevated");
        Assert.Equal(1, answer.Item1);
        Assert.Contains("Missing.exe", answer.Item2);
    }
}
