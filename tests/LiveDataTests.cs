using System;
using System.Net;
using Xunit;
using velteVia;
using static velteVia.DeviceCommunication;

// Live data from the connected analyzer
[Collection("link")]
public class LiveDataTests
{
    readonly LinkFixture fx;
    public LiveDataTests(LinkFixture fixture) { fx = fixture; }

    [Fact]
    public void DeliversRawDataMeasurementDiagramEnvironmentDiagnosticAndFitt2D()
    {
        fx.Use();
        RawdataEventArgs raw = null; MeasurementEventArgs meas = null; Diagramm2EventArgs diag = null;
        EnvEventArgs2 env = null; DiagnosticEventArgs regs = null; Fitt2DEventArgs fitt = null;
        RawdataEventHandler h1 = (s, a) => raw = a;
        MeasurementEventHandler h2 = (s, a) => meas = a;
        Diagramm2EventHandler h3 = (s, a) => diag = a;
        Environment2EventHandler h4 = (s, a) => env = a;
        DiagnosticEventHandler h5 = (s, a) => regs = a;
        Fitt2DEventHandler h6 = (s, a) => fitt = a;
        fx.Dev.RaiseRawdataEvent += h1; fx.Dev.RaiseMeasurementEvent += h2; fx.Dev.RaiseDiagramm2Event += h3;
        fx.Dev.RaiseEnvironment2Event += h4; fx.Dev.RaiseDiagnosticEvent += h5; fx.Dev.RaiseFitt2DEvent += h6;
        try
        {
            // The wait allows up to 8 seconds for all six event kinds. The assertions come after
            // the handlers are detached, so a newer event cannot replace a captured one during the
            // checks.
            Assert.True(LinkFixture.WaitFor(() => raw != null && meas != null && diag != null && env != null && regs != null && fitt != null, 8));
        }
        finally
        {
            fx.Dev.RaiseRawdataEvent -= h1; fx.Dev.RaiseMeasurementEvent -= h2; fx.Dev.RaiseDiagramm2Event -= h3;
            fx.Dev.RaiseEnvironment2Event -= h4; fx.Dev.RaiseDiagnosticEvent -= h5; fx.Dev.RaiseFitt2DEvent -= h6;
        }
        Assert.Equal(64, raw.Rawdata_Probe.Length);
        Assert.All(raw.Rawdata_Reference, v => Assert.Equal(1000f, v));
        // The probe spectrum dips at its middle point, index 32, below its first point, while
        // every reference value stays at 1000.
        Assert.True(raw.Rawdata_Probe[32] < raw.Rawdata_Probe[0]);
        Assert.Equal(16u, raw.CoaddedScans);

        Assert.Equal(250.0, meas.Gas1_ppm, 3);
        // Worked example: 250 ppm times 25 (the 250 mm path length in centimetres) times 1e-5
        // gives 0.0625. exp(-0.0625) is about 0.9394, so transmission is about 93.94 %.
        double transmission = Math.Exp(-1e-5 * 250 * 25);
        Assert.Equal(transmission * 100, meas.TransmissionPercent, 3);

        Assert.Equal(64, diag.Measurement.Length);
        Assert.True(diag.ScanID > 0);
        Assert.Equal("CO", diag.PeakData[0].name);
        // The intercept 1567 is the default fit axis that the device-data test writes back.
        Assert.Equal(1567.0f, diag.SpectralRange.intercept);
        Assert.True(diag.IsVeriSimilar);

        Assert.Equal("CO", env.GasName);
        Assert.Equal(250.0, env.PathLength, 3);
        Assert.Equal(26.5f, env.ResultParam.Temperature_C);
        Assert.Equal(1013.25f, env.ResultParam.Pressure_hPa);
        Assert.Equal(6, env.ResultParam.FittedParameter.Length);
        Assert.Equal(selector.isgauge, env.selectP);
        Assert.Equal(selector.isfixed, env.selectT);

        Assert.Equal(26.5f, regs.TDL_Diagnostic.T1_Dallas);
        Assert.Equal(250u, regs.TDL_Diagnostic.mpc_status);
        Assert.Equal(0x2800000ABCDEF01UL, regs.TDL_Diagnostic.Dallas_ID);

        // ArrayData is indexed [row, column], and its four columns match the four sample positions
        // and molecule entries checked below.
        Assert.Equal(2, fitt.ArrayData.GetLength(0));
        Assert.Equal(4, fitt.ArrayData.GetLength(1));
        Assert.Equal(32, fitt.StartIndex);
        Assert.Equal(new double[] { 30, 31, 32, 33 }, fitt.GetSamplePos);
        Assert.Equal(new int[] { 1, 2, 1, 2 }, fitt.GetMolPerSamplepos);
        Assert.Equal(2 * fitt.ArrayData[0, 3], fitt.ArrayData[1, 3], 5);

        double path, temp, press; selector selP, selT; uint status;
        // The stored settings hold the same path, temperature, pressure and selectors as the
        // environment event, as doubles.
        Assert.True(fx.Dev.GetEnvironmentSettings(out path, out temp, out press, out selP, out selT, out status));
        Assert.Equal(250.0, path, 3);
        Assert.Equal(26.5, temp, 3);
        Assert.Equal(1013.25, press, 3);
        Assert.Equal(selector.isgauge, selP);
        Assert.Equal(selector.isfixed, selT);
    }

    [Fact]
    public void WrittenConfigurationRaisesNewIdAndIsReadAgain()
    {
        fx.Use();
        ConfigIdEventArgs id = null; EnvEventArgs2 env = null;
        ConfigurationIdEventHandler h1 = (s, a) => id = a;
        // Events still carrying the old 250 mm are skipped. Only an event above 299 mm, sent after
        // the write, counts.
        Environment2EventHandler h2 = (s, a) => { if (a.PathLength > 299) env = a; };
        fx.Dev.RaiseConfigurationIdEvent += h1; fx.Dev.RaiseEnvironment2Event += h2;
        float length = 30f;
        try
        {
            // This parameter is in centimetres, so 30 comes back as a path length of 300 mm.
            Assert.True(fx.Dev.SetTDLParam_float("O-Laenge [cm]", ref length, false));
            Assert.True(LinkFixture.WaitFor(() => id != null && env != null, 8));
            Assert.Equal(300.0, env.PathLength, 3);
        }
        finally
        {
            fx.Dev.RaiseConfigurationIdEvent -= h1; fx.Dev.RaiseEnvironment2Event -= h2;
            // RestorePathLength waits until the host has read 250 mm again, so the next test
            // starts from the default.
            fx.RestorePathLength();
        }
    }

    [Fact]
    public void AutosyncTimeBringsDeviceTimeToHostClock()
    {
        fx.StartStandIn("");
        fx.Use();
        Assert.True(LinkFixture.WaitFor(() => fx.Dev.utcTargetTime.Year == 2000, 5));
        fx.Dev.AutosyncTime = true;
        try
        {
            Assert.True(LinkFixture.WaitFor(() => Math.Abs((fx.Dev.utcTargetTime - DateTime.UtcNow).TotalSeconds) < 5, 8));
        }
        finally
        {
            fx.Dev.AutosyncTime = false;
        }

        // every request's header carries the host's clock in Unix seconds
        byte[] head = new Proto.TFIO_Header(1, 2, false).GetNetworkBuffer();
        // Offset 8 holds the seconds as a big-endian word. After converting to host order, the
        // cast to uint reads the word as unsigned.
        double sent = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head, 8));
        Assert.InRange(sent - (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, -5, 5);
    }

    [Fact]
    public void SimilarityToleranceDecidesVerisimilarSpectra()
    {
        fx.Use();
        // Both tolerances are refused.
        Assert.False(fx.Dev.SetSimilarityTolerance(1.5));
        Assert.False(fx.Dev.SetSimilarityTolerance(0.005));
        Diagramm2EventArgs diag = null;
        Diagramm2EventHandler h = (s, a) => diag = a;
        fx.Dev.RaiseDiagramm2Event += h;
        try
        {
            // the stand-in's simulation peak is 2 % above the measurement
            Assert.True(fx.Dev.SetSimilarityTolerance(0.01));
            // With the simulation peak 2 % off, 0.01 is too tight and 0.03 is wide enough. diag is
            // cleared each time so that only an event after the new tolerance counts.
            diag = null;
            Assert.True(LinkFixture.WaitFor(() => diag != null, 5));
            Assert.False(diag.IsVeriSimilar);
            Assert.True(fx.Dev.SetSimilarityTolerance(0.03));
            diag = null;
            Assert.True(LinkFixture.WaitFor(() => diag != null, 5));
            Assert.True(diag.IsVeriSimilar);
        }
        finally
        {
            fx.Dev.RaiseDiagramm2Event -= h;
            // Restoring 0.15, which is above the 2 % deviation, keeps spectra verisimilar, as the
            // first test expects.
            fx.Dev.SetSimilarityTolerance(0.15);
        }
    }
}
