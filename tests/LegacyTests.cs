/*
 * Checks the older-analyzer path. The host first reports the analyzer through an event and stays
 * unconnected until AcceptLegacyConnect is set. Once accepted, it links, delivers diagram and
 * environment data, and handles parameter writes and mapping calls differently from a current
 * analyzer.
 */
using Xunit;
using velteVia;
using static velteVia.DeviceCommunication;

// Legacy analyzers
[Collection("link")]
public class LegacyTests
{
    readonly LinkFixture fx;
    public LegacyTests(LinkFixture fixture) { fx = fixture; }

    [Fact]
    public void LegacyAnalyzerIsReportedThenConnectsAndMeasuresWhenAccepted()
    {
        fx.Use();
        LegacyAnalyzerEventArgs found = null; ConnectEvent2Args up = null;
        Diagramm2EventArgs diag = null; EnvEventArgs2 env = null;
        LegacyAnalyzerEventHandler h1 = (s, a) => found = a;
        ConnectEvent2Handler h2 = (s, a) => { if (a.State) up = a; };
        Diagramm2EventHandler h3 = (s, a) => diag = a;
        Environment2EventHandler h4 = (s, a) => env = a;
        fx.Dev.RaiseLegacyAnalyzerEvent += h1; fx.Dev.RaiseConnect2Event += h2;
        fx.Dev.RaiseDiagramm2Event += h3; fx.Dev.RaiseEnvironment2Event += h4;
        try
        {
            fx.StartStandIn("--legacy");
            Assert.True(LinkFixture.WaitFor(() => found != null, 5));
            Assert.Equal(LinkFixture.StandInIp, found.LegacyIP);
            // not accepted: the old link times out and no legacy link comes up
            Assert.True(LinkFixture.WaitFor(() => !fx.Dev.IsConnected(), 15));
            // Use left AcceptLegacyConnect false, so for three more seconds the host must stay
            // unconnected.
            Assert.False(LinkFixture.WaitFor(() => fx.Dev.IsConnected(), 3));

            // Clearing these makes only data from the legacy link count.
            diag = null; env = null;
            fx.Dev.AcceptLegacyConnect = true;
            Assert.True(LinkFixture.WaitFor(() => up != null, 8));
            Assert.True(up.IsLegacy);
            Assert.Equal(0x001A2B3C4D5EUL, up.MacAddress);
            Assert.True(LinkFixture.WaitFor(() => diag != null && env != null, 8));
            Assert.Equal(64, diag.Measurement.Length);
            Assert.Equal("O2", env.GasName);
            Assert.Equal(250f, env.ResultParam.gas_ppm);
            Assert.Equal(26.5f, env.ResultParam.Temperature_C);

            // a legacy analyzer does not answer writes: the value is read back instead
            float ratio = 0.8f;
            // The call returns true, and the value read back into ratio is still 0.8.
            Assert.True(fx.Dev.SetTDLParam_float("TRS_weight", ref ratio, false));
            Assert.Equal(0.8f, ratio);
            byte pSel, tSel; float p1, p2, t1, t2;
            // Both mapping calls fail on a legacy link.
            Assert.False(fx.Dev.Set_ExternalMapping(1, 900f, 1100f, 0, 10f, 90f));
            Assert.False(fx.Dev.Get_ExternalMapping(out pSel, out p1, out p2, out tSel, out t1, out t2));
        }
        finally
        {
            fx.Dev.RaiseLegacyAnalyzerEvent -= h1; fx.Dev.RaiseConnect2Event -= h2;
            fx.Dev.RaiseDiagramm2Event -= h3; fx.Dev.RaiseEnvironment2Event -= h4;
        }
    }
}
