using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The far end of a serial port: socat links a pty at Port and runs a program on its other end,
/// either the device stand-in or a short shell script with canned replies.
/// </summary>
sealed class Peer : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public string Port { get; }
    readonly Process socat;
    readonly StringBuilder log = new StringBuilder();

    public Peer(string port, string program)
    {
        Port = port;
        File.Delete(port);
        socat = new Process { StartInfo = new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} EXEC:\"{1}\"", port, program))
        {
            UseShellExecute = false,
            RedirectStandardError = true
        } };
        socat.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
        socat.Start();
        socat.BeginErrorReadLine();
        for (int i = 0; i < 100 && !(File.Exists(port) && (!program.StartsWith("mono") || Log.Contains("ready"))); i++)
            Thread.Sleep(100);
    }

    public static Peer StandIn(string port, string kind, string serial)
    {
        return new Peer(port, string.Format("mono {0} {1} {2}", Path.Combine(Bin, "device_standin.exe"), kind, serial));
    }

    public static Peer Script(string port, string shell)
    {
        string script = Path.Combine(Path.GetTempPath(), Path.GetFileName(port) + ".sh");
        File.WriteAllText(script, shell);
        return new Peer(port, "sh " + script);
    }

    public string Log
    {
        get { lock (log) return log.ToString(); }
    }

    /// <summary>Waits up to the timeout for the text to reach the peer's log.</summary>
    public bool Logged(string text, int timeout = 5000)
    {
        return Wait(() => Log.Contains(text), timeout);
    }

    /// <summary>Waits up to the timeout for the text to reach the peer's log the given number of times, and no more.</summary>
    public bool Logged(int times, string text, int timeout = 5000)
    {
        return Wait(() => Count(text) >= times, timeout) && Count(text) == times;
    }

    int Count(string text)
    {
        return Log.Split(new[] { text }, StringSplitOptions.None).Length - 1;
    }

    static bool Wait(Func<bool> done, int timeout)
    {
        for (int waited = 0; !done(); waited += 100)
        {
            if (waited >= timeout) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    public void Dispose()
    {
        try { socat.Kill(); socat.WaitForExit(5000); } catch (InvalidOperationException) { }
        Thread.Sleep(300);
        File.Delete(Port);
    }
}
