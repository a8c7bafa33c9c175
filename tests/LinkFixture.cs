using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using velteVia;

// One DeviceCommunication per test process (its constructor registers the "ipc" channel), and
// the analyzer stand-in on the analyzer side of stubs/analyzer-link.
public class LinkFixture : IDisposable
{
    public const string StandInIp = "169.254.10.2";
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    static readonly string s_Config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

    public DeviceCommunication Dev;
    Process m_standIn;
    string m_args;
    readonly List<string> m_lines = new List<string>();
    bool m_connected, m_linkLegacy;
    DateTime m_started;
    // read before the stand-in runs, while no info packet has come
    public readonly Proto.SensorTypes TypeBeforeInfo;
    public readonly Proto.SensorChannels ChannelBeforeInfo;
    public readonly bool CalibrationBeforeInfo;

    public LinkFixture()
    {
        Dev = new DeviceCommunication();
        string gas1, gas2;
        TypeBeforeInfo = Dev.GetSensorType(out gas1, out gas2);
        ChannelBeforeInfo = Dev.ActiveCalibrationChannel;
        CalibrationBeforeInfo = Dev.StartFactoryCalibration(500f, 25f, 1013f);
        Dev.RaiseConnectEvent += (s, a) => { m_connected = a.State; m_linkLegacy = false; };
        Dev.RaiseConnect2Event += (s, a) => { m_connected = a.State; m_linkLegacy = a.IsLegacy; };
    }

    public static string Built(string project, string exe)
    {
        return Path.Combine(Root, project, "bin", s_Config, "net48", exe);
    }

    // the stand-in runs with these arguments and the host is connected to it
    public void Use(string args = "", bool legacy = false)
    {
        Dev.AcceptLegacyConnect = legacy;
        if (m_standIn == null || m_args != args) StartStandIn(args);
        Assert.True(WaitFor(() => m_connected && Dev.IsConnected() && m_linkLegacy == legacy, 40), "no link to the stand-in " + args);
        // the host has taken this stand-in's info packet
        Assert.True(WaitFor(() => Array.Exists(Dev.GetTargetInfoList(), i => i.LastContact > m_started), 10));
    }

    public void StartStandIn(string args)
    {
        StopStandIn();
        var psi = new ProcessStartInfo(Path.Combine(Root, "stubs", "analyzer-link"),
            "analyzer mono " + Built("stubs/AnalyzerStandIn", "AnalyzerStandIn.exe") + " " + args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        m_standIn = Process.Start(psi);
        m_started = DateTime.Now;
        m_args = args;
        m_standIn.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
        m_standIn.BeginOutputReadLine();
        Assert.NotNull(WaitForLine(l => l.Contains("listening"), 10));
    }

    public void StopStandIn()
    {
        if (m_standIn == null) return;
        try { m_standIn.Kill(); m_standIn.WaitForExit(); } catch (InvalidOperationException) { }
        m_standIn = null;
        lock (m_lines) m_lines.Clear();
    }

    // waits for a line the stand-in printed (from its start on)
    public string WaitForLine(Func<string, bool> match, int seconds)
    {
        string found = null;
        WaitFor(() => { lock (m_lines) found = m_lines.Find(l => match(l)); return found != null; }, seconds);
        return found;
    }

    // puts the stand-in's path length back to 250 mm and waits until the host has read it again
    public void RestorePathLength()
    {
        float mm = 250f;
        Dev.SetPathLength(ref mm, false);
        double path = 0, t, p; selector sp, st; uint status;
        WaitFor(() => Dev.GetEnvironmentSettings(out path, out t, out p, out sp, out st, out status) && path == 250, 8);
    }

    public void ForgetLines() { lock (m_lines) m_lines.Clear(); }

    public static bool WaitFor(Func<bool> condition, double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose()
    {
        StopStandIn();
        Dev.exitIPC();
    }
}

[CollectionDefinition("link")]
public class LinkCollection : ICollectionFixture<LinkFixture> { }
