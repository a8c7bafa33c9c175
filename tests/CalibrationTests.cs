using System.Collections.Generic;
using System.Threading;
using Xunit;
using velteVia;
using static velteVia.DeviceCommunication;

// Calibration
[Collection("link")]
public class CalibrationTests
{
    readonly LinkFixture fx;
    public CalibrationTests(LinkFixture fixture) { fx = fixture; }

    [Fact]
    public void CalibrationsUseActiveChannelReportProgressAndEnterHistory()
    {
        fx.StartStandIn("--sensor 0x4A");
        fx.Use("--sensor 0x4A");
        var progress = new List<ProgressEventArgs>();
        ProgressEventHandler h = (s, a) => { lock (progress) progress.Add(a); };
        fx.Dev.RaiseProgressEvent += h;
        try
        {
            Assert.True(fx.Dev.StartFactoryCalibration(500f, 25f, 1013f));
            Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_FACTCAL id 1,"), 3));
            // Progress events arrive on another thread, so the handler and this check both lock
            // the list. The wait ends when a final event arrives, and that event must report 100
            // %.
            Assert.True(LinkFixture.WaitFor(() => { lock (progress) return progress.Exists(p => p.IsFinal); }, 5));
            Assert.Equal(100.0, progress[progress.Count - 1].ProgressPercent);

            // the chosen channel outlives the info packets that come about once a second
            fx.Dev.ActiveCalibrationChannel = Proto.SensorChannels.SENSOR_CHANNEL_G2;
            // Three seconds lets several info packets arrive, and none of them may reset the
            // chosen channel.
            Thread.Sleep(3000);
            Assert.Equal(Proto.SensorChannels.SENSOR_CHANNEL_G2, fx.Dev.ActiveCalibrationChannel);
            lock (progress) progress.Clear();
            Assert.True(fx.Dev.StartFactoryCalibration(450f, 25f, 1013f));
            Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_FACTCAL id 17,"), 3));
            Assert.True(fx.Dev.StartProcessCalibration(1, 400f));
            Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_FACTCAL id 18, adjust 1, 400 ppm"), 3));
            Assert.True(fx.Dev.StartOnePointCalibration(2, 300f, 24f, 1000f, 20f));
            Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_FACTCAL id 19, adjust 2, 300 ppm, 24 C, 1000 mbar, 200 mm"), 3));

            Proto.TCalHistElement[] history = null;
            // The history is polled because the host may not have read it yet. Four entries match
            // the four calibration ids printed above: 1, 17, 18 and 19.
            Assert.True(LinkFixture.WaitFor(() => fx.Dev.GetCalibrationHistory(out history) && 4 == history.Length, 8));
            Assert.Equal(new byte[] { 1, 17, 18, 19 }, System.Array.ConvertAll(history, e => e.cal_selector));
            Assert.Equal(300f, history[3].cal_ref_ppm);
            Assert.Equal(250f, history[3].gas_reading_ppm);
            Assert.Equal(200f, history[3].pathlength_mm);
            Assert.Equal(10, history[3].date.Length);
        }
        finally
        {
            fx.Dev.RaiseProgressEvent -= h;
            fx.Dev.ActiveCalibrationChannel = Proto.SensorChannels.SENSOR_CHANNEL_G1;
        }
    }

    [Fact]
    public void BeforeAnyInfoPacketTheChannelIsG1TheSensorUnknownAndNoCalibrationStarts()
    {
        Assert.Equal(Proto.SensorChannels.SENSOR_CHANNEL_G1, fx.ChannelBeforeInfo);
        Assert.Equal(Proto.SensorTypes.SENSOR_SINGLE_unknown, fx.TypeBeforeInfo);
        Assert.False(fx.CalibrationBeforeInfo);
    }
}
