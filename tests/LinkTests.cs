using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using velteVia;
using static velteVia.DeviceCommunication;

// Find and connect to an analyzer
[Collection("link")]
public class LinkTests
{
    readonly LinkFixture fx;
    public LinkTests(LinkFixture fixture) { fx = fixture; }

    [Fact]
    public void DisconnectsAfterStandInStopsAndConnectsOnlyToPreselectedAddress()
    {
        fx.Use();
        ConnectEventArgs down = null, up = null;
        ConnectEventHandler h = (s, a) => { if (a.State) up = a; else down = a; };
        fx.Dev.RaiseConnectEvent += h;
        try
        {
            fx.StopStandIn();
            DateTime stopped = DateTime.Now;
            Assert.True(LinkFixture.WaitFor(() => down != null, 15));
            Assert.InRange((DateTime.Now - stopped).TotalSeconds, 7.5, 15);   // data come every 2 s
            Assert.False(fx.Dev.IsConnected());

            // another preselected address keeps the stand-in from connecting; it is still listed
            fx.Dev.strSelectedIP = "169.254.10.99";
            fx.StartStandIn("--mac 00:11:22:33:44:55 --version 9.8.7 --name Probe");
            Assert.False(LinkFixture.WaitFor(() => fx.Dev.IsConnected(), 4));
            Assert.Contains(fx.Dev.GetTargetInfoList(), i => i.MacAddress == "00:11:22:33:44:55" && i.DeviceName == "Probe");

            fx.Dev.strSelectedIP = LinkFixture.StandInIp;
            Assert.True(LinkFixture.WaitFor(() => up != null, 10));
            // The MAC 00:11:22:33:44:55 arrives packed into a ulong as 0x001122334455.
            Assert.Equal(0x001122334455UL, up.MacAddress);
            Assert.Equal(LinkFixture.StandInIp, up.Hostname);
            Assert.Equal("9.8.7", up.Version);
        }
        finally
        {
            fx.Dev.RaiseConnectEvent -= h;
        }
    }

    [Fact]
    public void ListsTheLinkLocalInterfaceAndMarksTheChosenOne()
    {
        TDLInterface link = fx.Dev.GetActiveInterfaceList().Single(i => i.m_IpAddressV4 == "169.254.10.1");
        Assert.True(link.m_isActive);
        // The loopback address is never offered as an interface.
        Assert.DoesNotContain(fx.Dev.GetActiveInterfaceList(), i => i.m_IpAddressV4 == "127.0.0.1");
        Assert.True(fx.Dev.SetEthernetDevice(link.m_Id));
        Assert.True(fx.Dev.GetActiveInterfaceList().Single(i => i.m_IpAddressV4 == "169.254.10.1").m_isSelected);

        // an adapter with more than one address: one entry each
        try
        {
            Ip("addr add 169.254.20.1/32 dev lo");
            Ip("addr add 169.254.20.2/32 dev lo");
            Assert.Equal(3, fx.Dev.GetActiveInterfaceList().Length);
        }
        finally
        {
            // The addresses are removed in finally so that later interface listings are not
            // affected.
            Ip("addr del 169.254.20.1/32 dev lo");
            Ip("addr del 169.254.20.2/32 dev lo");
        }
    }

    static void Ip(string args)
    {
        // Ip runs the ip tool and waits for it to finish; its exit code is not checked.
        using (Process p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false })) p.WaitForExit();
    }

    [Fact]
    public void HostProgramEndsWithoutAnAnalyzer()
    {
        fx.StopStandIn();
        var psi = new ProcessStartInfo("mono", LinkFixture.Built("examples/velteViaExample", "velteViaExample.exe") + " 1");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        // TMPDIR points to a dedicated directory, with a trailing slash, for the example program's
        // temporary files.
        psi.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "host-example")).FullName + "/";
        using (Process p = Process.Start(psi))
        {
            // Only the first output line is read, then the program is given 15 seconds to exit.
            Assert.Contains("waiting for an analyzer", p.StandardOutput.ReadLine());
            bool ended = p.WaitForExit(15000);
            // Killing a program that has not ended keeps it from outliving the test run.
            if (!ended) p.Kill();
            Assert.True(ended);
            Assert.Equal(0, p.ExitCode);
        }
    }
}
