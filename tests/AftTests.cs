/*
 * Tests AFT spectra through the shared "link" fixture: the analyzer's axis info, spectra sent to
 * the analyzer and switched off, and the server's raw data counter. Other tests start the
 * simulator's example as a child process and check the lines it prints against the events and
 * return values seen on fx.Dev. Each test that uses the analyzer calls fx.Use first. Handlers and
 * AFT modes are undone in finally blocks because later tests share the same device connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using velteVia;
using SimHitran_IPC;
using static velteVia.DeviceCommunication;

// AFT spectra between the simulator's client, the IPC server and the analyzer
[Collection("link")]
public class AftTests
{
    /// <summary>
    /// Shared by every test in the "link" collection, so anything a test subscribes to or switches
    /// on must be undone before it ends.
    /// </summary>
    readonly LinkFixture fx;
    public AftTests(LinkFixture fixture) { fx = fixture; }

    // the simulator's example as a child process: an IpcChannel registers once per process
    static string RunSimulator(string tempDir = null)
    {
        var psi = new ProcessStartInfo("mono", LinkFixture.Built("examples/SimHitranExample", "SimHitranExample.exe"));
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        if (tempDir != null) psi.EnvironmentVariables["TMPDIR"] = tempDir;
        using (Process p = Process.Start(psi))
        {
            // Reads all output before WaitForExit so a full pipe cannot block the child; the child
            // then has 30 seconds to exit.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000));
            return output;
        }
    }

    [Fact]
    public void ClientSpectrumRaisesEventAndRequestedParametersReachItsCallback()
    {
        fx.Use();
        uint version, samples; double start, end; bool valid; double[] axis;
        Assert.True(fx.Dev.GetAftInfo(out version, out samples, out start, out end, out valid, out axis));
        // With no simulator client connected yet, the call returns false.
        Assert.False(fx.Dev.SetNewSpektrumParameter(22.5, 990, 30, 0.25, new double[] { 120 }));   // no client yet

        AFTNewSpectrumEventArgs spectrum = null;
        bool handedOn = false;
        // Calls SetNewSpektrumParameter from inside the event, while the child is still connected,
        // and records whether the call succeeded.
        AFTNewSpectrumEventHandler h = (s, a) =>
        {
            spectrum = a;
            handedOn = fx.Dev.SetNewSpektrumParameter(22.5, 990, 30, 0.25, new double[] { 120, 3 });
        };
        fx.Dev.RaiseAFTNewSpectrumEvent += h;
        string output;
        try
        {
            output = RunSimulator();
        }
        finally
        {
            // Unsubscribed in finally so the shared Dev does not keep the handler for later tests.
            fx.Dev.RaiseAFTNewSpectrumEvent -= h;
        }
        Assert.Contains("IPC_Init: 0", output);
        Assert.Contains("IPC_SendSpectrum: 0", output);
        Assert.NotNull(spectrum);
        Assert.Equal(64, spectrum.AFTSpectrumX.Length);
        // Index 1 is 6380.0 + 0.005, the step of the analyzer's axis checked in
        // AftInfoGivesTheAnalyzersAxis.
        Assert.Equal(6380.005, spectrum.AFTSpectrumX[1], 9);
        Assert.Equal(0.95, spectrum.AFTSpectrumY[32], 9);
        Assert.Equal(new double[] { 1000, 25, 20, 0.5 }, new[] { spectrum.AFTPressure, spectrum.AFTTemperature, spectrum.AFTPathLength, spectrum.AFTnsl });
        Assert.Equal(new double[] { 100, 5 }, spectrum.AFTGasesPPM);
        Assert.Equal(0, spectrum.AFTsource);

        Assert.True(handedOn);
        // The simulator prints the handler's arguments in the order path, pressure, temperature,
        // NSL.
        Assert.Contains("request: P 990 mbar, T 30 C, L 22.5 cm, NSL 0.25, gases 120 3", output);
        Assert.Contains("callback: True", output);
        // The end value 6380.315 is 6380 + 0.005 × 63 for 64 samples.
        Assert.Contains("target: 64 samples, 6380 .. 6380.315 cm-1, valid True, axis 64 points, sensor SENSOR_SINGLE_CO_ppm", output);
        // Single requires exactly one counter line; Substring(17) skips the 17 characters of "raw
        // data counter:".
        uint counter = uint.Parse(output.Split('\n').Single(l => l.StartsWith("raw data counter:")).Substring(17));
        Assert.True(counter > 0);
        Assert.Contains("IPC_Exit: 0", output);
        // Once the child has exited, the call returns false again.
        Assert.False(fx.Dev.SetNewSpektrumParameter(22.5, 990, 30, 0.25, new double[] { 120 }));   // client gone
    }

    [Fact]
    public void ClientWithoutServerOrConnectionFails()
    {
        string empty = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "no-aft-server")).FullName;
        // An empty TMPDIR directory leaves the child without a server, so IPC_Init reports -1.
        Assert.Contains("IPC_Init: -1", RunSimulator(empty + "/"));
        // A fresh clsIPC that never initialised returns -99.
        Assert.Equal(-99, new clsIPC().IPC_SendSpectrum(new double[] { 1 }, new double[] { 1 }, 1000, 25, 20, 0, new double[0]));
    }

    [Fact]
    public void RawDataCounterCounts()
    {
        fx.Use();
        var server = new clsRemote();
        uint before = server.IPC_RawDataCounter;
        Assert.True(LinkFixture.WaitFor(() => server.IPC_RawDataCounter > before, 5));
    }

    [Fact]
    public void AftInfoGivesTheAnalyzersAxis()
    {
        fx.Use();
        uint version, samples; double start, end; bool valid; double[] axis;
        Assert.True(fx.Dev.GetAftInfo(out version, out samples, out start, out end, out valid, out axis));
        Assert.Equal(Proto.AFT_VERSION_IMPLEMENTED, version);
        Assert.Equal(64u, samples);
        Assert.True(valid);
        Assert.Equal(6380.0, start, 9);
        Assert.Equal(6380.315, end, 9);
        Assert.Equal(64, axis.Length);
        Assert.Equal(6380.005, axis[1], 9);

        // a reply with padding after its axis: the whole doubles are read, the rest is left
        byte[] reply = new byte[Proto.TFIO_Header.Length + 25].Concat(Be(6380.0)).Concat(Be(6380.5)).Concat(new byte[3]).ToArray();
        Assert.Equal(new double[] { 6380.0, 6380.5 }, new Proto.TFIO_AFT_ReadResponse(ref reply, Proto.TFIO_Header.Length).x_axis_wz);
    }

    static byte[] Be(double v) { return BitConverter.GetBytes(v).Reverse().ToArray(); }

    [Fact]
    public void SpectrumReachesAnalyzerIntactTwiceAndOffSwitchesItOff()
    {
        fx.Use();
        double[] x = Enumerable.Range(0, 8).Select(i => 6380.0 + i).ToArray();
        double[] y = Enumerable.Range(0, 8).Select(i => 0.9 + 0.01 * i).ToArray();
        // Stores the 8-point spectrum on the IPC server, and the SendAFTSpectrum calls below
        // forward it; x runs 6380..6387 and y 0.9..0.97, as in the expected text.
        Assert.Equal(0, new clsRemote().IPC_SendSpectrum(x, y, 1000, 25, 20, 0, new double[] { 100 }));
        // Clears the lines seen so far, so that older log lines cannot satisfy the waits below.
        fx.ForgetLines();
        const string sent = "8 points, x 6380..6387, y 0.9..0.97, P 1000 mbar, T 25 C, L 20 cm";
        try
        {
            Assert.True(fx.Dev.SendAFTSpectrum(Proto.E_Gas_Modes.E_GAS_Mode_Reference, 0));
            // The reference mode shows up as mode 1 in the analyzer's log, and signal mode as mode
            // 2 in the next check.
            Assert.NotNull(fx.WaitForLine(l => l.Contains("mode 1, " + sent), 3));
            Assert.True(fx.Dev.SendAFTSpectrum(Proto.E_Gas_Modes.E_GAS_Mode_Signal, Proto.E_Gas_Flags.E_GAS_FLAG_Use_Sensor_Environment));
            // E_GAS_FLAG_Use_Sensor_Environment arrives as flags 1.
            Assert.NotNull(fx.WaitForLine(l => l.Contains("mode 2, " + sent + ", flags 1"), 3));
            Assert.True(LinkFixture.WaitFor(() => fx.Dev.EGAS_InProgress, 5));
        }
        finally
        {
            // Done in finally so that a failed assertion does not leave a spectrum active on the
            // analyzer for the other tests.
            Assert.True(fx.Dev.SendAFTSpectrum(Proto.E_Gas_Modes.E_GAS_Mode_Off, 0));
        }
        Assert.NotNull(fx.WaitForLine(l => l.Contains("AFT_UPDATE_SPECTRUM off"), 3));
        Assert.True(LinkFixture.WaitFor(() => !fx.Dev.EGAS_InProgress, 5));
    }
}
