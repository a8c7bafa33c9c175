/*
 * Connects to a gas analyzer through one DeviceCommunication object, prints each connect,
 * measurement, environment and diagnostic event it raises, and serves as a relay for AFT spectra.
 * Main subscribes every handler, waits up to the deadline for a connection, then prints the sensor
 * type and, where supported, the AFT axis info. It keeps running until the same deadline and
 * finally calls exitIPC. OnAftSpectrum sends each arriving spectrum on to the analyzer and answers
 * the simulator with the analyzer's environment settings.
 */
using System;
using System.Threading;
using velteVia;

// Der Teil des Hosts: verbindet sich mit dem Analysator, gibt seine Ereignisse aus und reicht
// AFT-Spektren des Simulators an den Analysator weiter.
// Aufruf: velteViaExample [Sekunden]
class Program
{
    /// <summary>
    /// Static so that the static handler OnAftSpectrum reaches the same connection Main created; it
    /// is assigned before any handler is subscribed.
    /// </summary>
    static DeviceCommunication s_dev;

    static void Main(string[] args)
    {
        // The optional first argument is the whole run time in seconds, for example
        // "velteViaExample 5"; int.Parse throws on text that is not a number.
        int seconds = (0 < args.Length) ? int.Parse(args[0]) : 20;

        s_dev = new DeviceCommunication();
        s_dev.RaiseConnectEvent += (s, a) => Console.WriteLine("connect: {0}, MAC {1:X12}, IP {2}, version {3}", a.State, a.MacAddress, a.Hostname, a.Version);
        s_dev.RaiseMeasurementEvent += (s, a) => Console.WriteLine("measurement: {0} ppm, transmission {1:F1} %", a.Gas1_ppm, a.TransmissionPercent);
        s_dev.RaiseEnvironment2Event += (s, a) => Console.WriteLine("environment: {0}, path {1} mm, {2} C, {3} mbar", a.GasName, a.PathLength, a.ResultParam.Temperature_C, a.ResultParam.Pressure_hPa);
        s_dev.RaiseDiagnosticEvent += (s, a) => Console.WriteLine("diagnostic: uptime {0} s, laser {1} C", a.TDL_Diagnostic.uptime, a.TDL_Diagnostic.T_LaserAct_read);
        s_dev.RaiseAFTNewSpectrumEvent += OnAftSpectrum;

        Console.WriteLine("waiting for an analyzer ...");
        // One deadline covers both the wait for a connection and the rest of the run: if
        // connecting takes 8 of 20 seconds, 12 remain.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!s_dev.IsConnected() && DateTime.Now < end) Thread.Sleep(100);
        if (s_dev.IsConnected())
        {
            string gas1, gas2;
            Proto.SensorTypes type = s_dev.GetSensorType(out gas1, out gas2);
            Console.WriteLine("sensor type {0}: {1}, {2}", type, gas1, gas2);

            // die AFT-Achse des Analysators steht danach auch dem Simulator zur Verfügung
            uint version, samples;
            double start_wz, end_wz;
            bool valid;
            double[] axis;
            // The && skips GetAftInfo when supports_aft is false, and the line is printed only
            // when GetAftInfo returns true.
            if (s_dev.supports_aft && s_dev.GetAftInfo(out version, out samples, out start_wz, out end_wz, out valid, out axis))
                Console.WriteLine("AFT info: version 0x{0:X8}, {1} samples, {2} .. {3} cm-1", version, samples, start_wz, end_wz);
        }
        while (DateTime.Now < end) Thread.Sleep(100);

        // Reached after the deadline, whether or not a connection ever came up.
        s_dev.exitIPC();
    }

    // ein Spektrum des Simulators: an den Analysator senden und das nächste mit den
    // Umgebungswerten des Analysators anfordern
    static void OnAftSpectrum(object sender, AFTNewSpectrumEventArgs a)
    {
        Console.WriteLine("AFT spectrum: {0} points, P {1} mbar, T {2} C, L {3} cm", a.AFTSpectrumX.Length, a.AFTPressure, a.AFTTemperature, a.AFTPathLength);
        // Forwards the spectrum in signal mode with no flags and prints whether the send
        // succeeded.
        Console.WriteLine("AFT sent to the analyzer: {0}", s_dev.SendAFTSpectrum(Proto.E_Gas_Modes.E_GAS_Mode_Signal, 0));

        double path_mm, temperature, pressure;
        selector selP, selT;
        uint status;
        // Parameters go back to the simulator only when the analyzer's environment settings could
        // be read.
        if (s_dev.GetEnvironmentSettings(out path_mm, out temperature, out pressure, out selP, out selT, out status))
        {
            // The path arrives in mm and is divided by 10 (250 mm gives 25 cm). The argument order
            // is path, pressure, temperature, unlike the out order of GetEnvironmentSettings. The
            // gas concentrations are echoed from the spectrum itself.
            bool sent = s_dev.SetNewSpektrumParameter(path_mm / 10.0, pressure, temperature, 0, a.AFTGasesPPM);
            Console.WriteLine("AFT parameters to the simulator: {0} cm, {1} mbar, {2} C: {3}", path_mm / 10.0, pressure, temperature, sent);
        }
    }
}
