/*
 * Reads and writes named device parameters of each type through the host. It also checks the
 * dedicated calls for path length, beamsplitter ratio, direct analog output and production time.
 */
using System;
using System.Globalization;
using Xunit;
using velteVia;

// Device parameters
[Collection("link")]
public class ParameterTests
{
    readonly LinkFixture fx;
    public ParameterTests(LinkFixture fixture) { fx = fixture; }

    [Fact]
    public void ReadsAndWritesLongFloatBoolAndString()
    {
        fx.Use();
        int n = 4711;
        // The setters take the value by ref and leave the device's read-back value in it, here
        // still 4711.
        Assert.True(fx.Dev.SetTDLParam_long("Scan Counter", ref n, false));
        Assert.Equal(4711, n);
        Assert.True(fx.Dev.GetTDLParam_long("Scan Counter", out n));
        Assert.Equal(4711, n);

        float f;
        Assert.True(fx.Dev.GetTDLParam_float("Temperatur [C]", out f));
        Assert.Equal(26.5f, f);

        bool b = false;
        Assert.True(fx.Dev.SetTDLParam_bool("Purge_Active", ref b, true));
        Assert.False(b);
        Assert.True(fx.Dev.GetTDLParam_bool("Purge_Active", out b));
        Assert.False(b);

        string s = "Kamin 3";   // seven characters: no padding comes back
        Assert.Equal("Kamin 3", fx.Dev.SetTDLParam_string("Location", ref s, false));
        Assert.Equal("Kamin 3", s);

        Assert.False(fx.Dev.GetTDLParam_long("no such parameter", out n));
        // An unknown name makes the getter return false and set the out value to -1.
        Assert.Equal(-1, n);
        Assert.False(fx.Dev.GetTDLParam_float("no such parameter", out f));
        Assert.Equal(-1f, f);
    }

    [Fact]
    public void PathLengthGoesOutInCentimetresAndComesBackInMillimetres()
    {
        fx.Use();
        float mm = 320f;
        try
        {
            Assert.True(fx.Dev.SetPathLength(ref mm, true));
            Assert.Equal(320f, mm);
            // The 320 mm are sent as 32 to O-Laenge [cm] and marked permanent, while mm keeps 320.
            Assert.NotNull(fx.WaitForLine(l => l.Contains("UPDATE_PARAM O-Laenge [cm] (VT_R4, permanent) = 32"), 2));
        }
        finally
        {
            // Restoring 250 mm matters because other tests compute with that path length.
            fx.RestorePathLength();
        }
    }

    [Fact]
    public void BeamsplitterRatioAnalogOutAndProductionPassed()
    {
        fx.Use();
        float ratio = 0.75f;
        Assert.True(fx.Dev.SetBeamsplitterRatio(ref ratio, false));
        Assert.True(fx.Dev.GetBeamsplitterRatio(out ratio));
        Assert.Equal(0.75f, ratio);

        bool analogOut = false;
        Assert.True(fx.Dev.SetDirectAnalogOutFeature(ref analogOut, false));
        Assert.True(fx.Dev.GetDirectAnalogOutFeature(out analogOut));
        Assert.False(analogOut);
        analogOut = true;
        Assert.True(fx.Dev.SetDirectAnalogOutFeature(ref analogOut, false));
        // After the write, the ref value holds the device's answer, here true.
        Assert.True(analogOut);

        Assert.True(fx.Dev.SetProductionPassed());
        int seconds;
        Assert.True(fx.Dev.GetTDLParam_long("Production Time [s]", out seconds));
        double now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        // SetProductionPassed stores the current time in Unix seconds. The check accepts ten
        // seconds before now and one second after.
        Assert.InRange(seconds, now - 10, now + 1);
    }
}
