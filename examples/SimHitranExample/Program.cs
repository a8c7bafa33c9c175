/*
 * Plays the simulator side of an IPC exchange. It initialises clsIPC, sends a synthetic 64-point
 * spectrum, and waits up to five seconds for the host's request callback. It then prints the raw
 * data counter and target information and closes the channel.
 */
using System;
using System.Globalization;
using System.Threading;
using SimHitran_IPC;
using velteVia;

// The simulator's part: sends a synthetic spectrum to the host over the AFT IPC channel and
// prints the parameters the host asks for in return.
class Program
{
    static int Main()
    {
        // Invariant culture makes the printed numbers use a dot as decimal separator whatever the
        // machine's locale.
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        clsIPC ipc = new clsIPC();
        ManualResetEvent called = new ManualResetEvent(false);
        // Runs when the host delivers data: prints the request fields and releases the wait below.
        ipc.m_cbNewDataCallBack += sender =>
        {
            TServerRequestArgs r = ipc.IPC_RequestInfo;
            Console.WriteLine("request: P {0} mbar, T {1} C, L {2} cm, NSL {3}, gases {4}", r.P_mBar, r.T_degC, r.OPL_cm, r.NSL, string.Join(" ", r.Gases));
            called.Set();
        };

        int init = ipc.IPC_Init();
        Console.WriteLine("IPC_Init: {0}", init);
        // A nonzero init result ends the program with exit code 1 before anything is sent.
        if (0 != init) return 1;

        // a CO line at 6380.16 cm-1 on 64 points
        double[] x = new double[64], y = new double[64];
        for (int ii = 0; ii < x.Length; ii++)
        {
            x[ii] = 6380.0 + 0.005 * ii;
            // Dip of depth 0.05 centred on index 32, half width 4 points: ii=32 gives 0.95, ii=36
            // gives 0.975.
            y[ii] = 1.0 - 0.05 / (1.0 + Math.Pow((ii - 32) / 4.0, 2));
        }
        Console.WriteLine("IPC_SendSpectrum: {0}", ipc.IPC_SendSpectrum(x, y, 1000.0, 25.0, 20.0, 0.5, new double[] { 100.0, 5.0 }));
        // WaitOne prints false if no callback arrived within 5000 ms.
        Console.WriteLine("callback: {0}", called.WaitOne(5000));

        Console.WriteLine("raw data counter: {0}", ipc.IPC_RawDataCounter);
        TTargetInfo t = ipc.IPC_TargetInfo;
        Console.WriteLine("target: {0} samples, {1} .. {2} cm-1, valid {3}, axis {4} points, sensor {5}",
            t.m_SampleNr, t.m_start_x_wz, t.m_end_x_wz, t.m_x_is_valid, t.m_axis_wz.Length, t.m_SensorType);
        Console.WriteLine("IPC_Exit: {0}", ipc.IPC_Exit());
        return 0;
    }
}
