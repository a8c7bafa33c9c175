using Xunit;
using velteVia;

// Sensor information
[Collection("link")]
public class SensorInfoTests
{
    readonly LinkFixture fx;
    public SensorInfoTests(LinkFixture fixture) { fx = fixture; }

    string Gases(Proto.SensorTypes expected)
    {
        string g1 = null, g2 = null;
        Assert.True(LinkFixture.WaitFor(() => expected == fx.Dev.GetSensorType(out g1, out g2), 5));
        return g1 + "/" + g2;
    }

    [Fact]
    public void GasNamesFollowSingleDualAndTripleSensorTypes()
    {
        fx.Use("--sensor 0x0C");
        Assert.Equal("CH4/none", Gases(Proto.SensorTypes.SENSOR_SINGLE_CH4_ppm));
        fx.Use("--sensor 0x84");
        Assert.Equal("HCl/H2O", Gases(Proto.SensorTypes.SENSOR_DUAL_HCL_H2O));
        fx.Use("--sensor 0x48");
        Assert.Equal("H2S/G2", Gases(Proto.SensorTypes.SENSOR_TRIPLE_H2S_G2));
    }

    [Fact]
    public void CapabilitiesAndWriteAccessFollowInfoFlags()
    {
        fx.Use("--flags 0x14");
        // The wait covers the arrival of the first info packet with the new flags. After that, the
        // remaining flags are read directly.
        Assert.True(LinkFixture.WaitFor(() => fx.Dev.supports_aft && !fx.Dev.supports_fitt2D, 5));
        Assert.True(fx.Dev.supports_pw_protection);
        Assert.False(fx.Dev.connection_has_write_access);
        Assert.False(fx.Dev.supports_ana_out_calibration);

        fx.Use("--flags 0xC8");
        Assert.True(LinkFixture.WaitFor(() => fx.Dev.supports_fitt2D && !fx.Dev.supports_aft, 5));
        Assert.False(fx.Dev.supports_pw_protection);
        // With password protection not supported, the link counts as writable.
        Assert.True(fx.Dev.connection_has_write_access);   // no access control: writable
        Assert.True(fx.Dev.supports_ana_out_calibration);
    }

    [Fact]
    public void NamesHitranMolecules()
    {
        Assert.Equal("H2S", fx.Dev.GetMoleculeNameFromHitranMolID(31));
        Assert.Equal("CO2", fx.Dev.GetMoleculeNameFromHitranMolID(2));
        // An id with no name in the lookup gives "not implemented".
        Assert.Equal("not implemented", fx.Dev.GetMoleculeNameFromHitranMolID(50));
    }
}
