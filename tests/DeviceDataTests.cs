using Xunit;
using velteVia;

// ISM production data, external mapping, fit axis
[Collection("link")]
public class DeviceDataTests
{
    readonly LinkFixture fx;
    public DeviceDataTests(LinkFixture fixture) { fx = fixture; }

    [Fact]
    public void NewInstrumentGetsIsmDataWrittenAndReadBack()
    {
        fx.StartStandIn("");
        fx.Use();
        string serial, shaft, order, article; bool isNew; uint state;
        Assert.True(fx.Dev.GetISMData(out serial, out shaft, out order, out article, out isNew, out state));
        Assert.True(isNew);

        Assert.True(fx.Dev.SetISMData("SN-1001", "SH-22", "ORD-7", "ART-3"));
        Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_ISM_DATA"), 3));
        Assert.True(fx.Dev.GetISMData(out serial, out shaft, out order, out article, out isNew, out state));
        Assert.False(isNew);
        Assert.Equal("SN-1001", serial);
        Assert.Equal("SH-22", shaft);
        Assert.Equal("ORD-7", order);
        Assert.Equal("ART-3", article);
    }

    [Fact]
    public void ExternalMappingIsWrittenAndReadBack()
    {
        fx.Use();
        // Clearing earlier output stops an UPDATE_EXT_MAP line left by a previous test from
        // satisfying the wait.
        fx.ForgetLines();
        Assert.True(fx.Dev.Set_ExternalMapping(1, 900f, 1100f, 0, 10f, 90f));
        Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_EXT_MAP"), 3));
        byte pSel, tSel; float p1, p2, t1, t2;
        Assert.True(fx.Dev.Get_ExternalMapping(out pSel, out p1, out p2, out tSel, out t1, out t2));
        Assert.Equal(new object[] { (byte)1, 900f, 1100f, (byte)0, 10f, 90f }, new object[] { pSel, p1, p2, tSel, t1, t2 });
    }

    [Fact]
    public void FitAxisTakesFourCoefficients()
    {
        fx.Use();
        float[] axis;
        try
        {
            Assert.True(fx.Dev.SetFittAxis(new float[] { 1570f, 0.002f, 1e-6f, 0f }));
            Assert.True(fx.Dev.GetFittAxis(out axis));
            Assert.Equal(new float[] { 1570f, 0.002f, 1e-6f, 0f }, axis);
            // Only an array of four coefficients is accepted; the two-element array is refused.
            Assert.False(fx.Dev.SetFittAxis(new float[] { 1f, 2f }));
        }
        finally
        {
            // The default axis is written back because the live-data test expects its intercept of
            // 1567.
            fx.Dev.SetFittAxis(new float[] { 1567f, 0.001f, 0f, 0f });
        }
    }
}
