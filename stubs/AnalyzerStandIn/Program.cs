// STAND-IN: this program stands in for an MTU5 TDL gas analyzer (a device, not rebuilt here).
// It answers velteVia's UDP protocol on port 8313 from a small state of its own: parameters,
// ISM data, external mapping, calibration history, fit axis and an AFT spectrum. It encodes with
// its own big-endian helpers, not with velteVia's Proto. Run it only inside the project's own
// network namespaces (stubs/analyzer-link analyzer ...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AnalyzerStandIn
{
    // big-endian writer
    class Wire
    {
        private List<byte> m_bytes = new List<byte>();
        public Wire I32(long v) { for (int s = 24; s >= 0; s -= 8) m_bytes.Add((byte)(v >> s)); return this; }
        public Wire I64(long v) { for (int s = 56; s >= 0; s -= 8) m_bytes.Add((byte)(v >> s)); return this; }
        public Wire F32(double v) { return Swapped(BitConverter.GetBytes((float)v)); }
        public Wire F64(double v) { return Swapped(BitConverter.GetBytes(v)); }
        public Wire Raw(byte[] b) { m_bytes.AddRange(b); return this; }
        public Wire U8(int v) { m_bytes.Add((byte)v); return this; }
        // a string: int32 length and the bytes, NUL-padded to a multiple of 4
        public Wire Str(string s) { return Bytes(Encoding.ASCII.GetBytes(s), true); }
        public Wire Bytes(byte[] b, bool pad)
        {
            int n = pad ? (b.Length + 3) / 4 * 4 : b.Length;
            I32(n).Raw(b);
            for (int ii = b.Length; ii < n; ii++) m_bytes.Add(0);
            return this;
        }
        private Wire Swapped(byte[] b) { if (BitConverter.IsLittleEndian) Array.Reverse(b); return Raw(b); }
        public int Length { get { return m_bytes.Count; } }
        public byte[] ToArray() { return m_bytes.ToArray(); }
    }

    // big-endian reader
    class Reader
    {
        private byte[] m_b;
        public int m_pos;
        public Reader(byte[] b, int pos) { m_b = b; m_pos = pos; }
        public int I32() { int v = (m_b[m_pos] << 24) | (m_b[m_pos + 1] << 16) | (m_b[m_pos + 2] << 8) | m_b[m_pos + 3]; m_pos += 4; return v; }
        public float F32() { return BitConverter.ToSingle(Take(4), 0); }
        public double F64() { return BitConverter.ToDouble(Take(8), 0); }
        public byte[] Bytes() { int n = I32(); byte[] r = new byte[n]; Array.Copy(m_b, m_pos, r, 0, n); m_pos += n; return r; }
        public string Str() { return Encoding.ASCII.GetString(Bytes()).TrimEnd('\0'); }
        public bool More { get { return m_pos < m_b.Length; } }
        private byte[] Take(int n)
        {
            byte[] r = new byte[n];
            Array.Copy(m_b, m_pos, r, 0, n);
            m_pos += n;
            if (BitConverter.IsLittleEndian) Array.Reverse(r);
            return r;
        }
    }

    class Param
    {
        public string m_Type;
        public byte[] m_Value;   // as on the wire
        public Param(string type, byte[] value) { m_Type = type; m_Value = value; }
        public double Number
        {
            get
            {
                Reader r = new Reader(m_Value, 0);
                switch (m_Type)
                {
                    case "VT_R4": return r.F32();
                    case "VT_UI4": return r.I32();
                    case "VT_UI1": return m_Value[0];
                }
                return 0;
            }
        }
    }

    class CalEntry
    {
        public int m_Id, m_Adjust;
        public double m_Time, m_Slope, m_Transmission, m_Pressure, m_Temperature, m_PathMm, m_Reading, m_RefPpm;
    }

    class Analyzer
    {
        const uint MAGIC_OLD = 8313804, MAGIC_ACT = 5814115;
        const int N = 64;                       // spectrum points
        static readonly DateTime s_Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // settings
        bool m_Legacy;
        int m_SensorType = 0x02;
        uint m_Capabilities = 0x54;             // bits 2-7 without "AFT in progress"
        string m_Ip = "169.254.10.2", m_Mac = "00:1A:2B:3C:4D:5E", m_Name = "MTU5-StandIn", m_Version = "5.2.0";
        double m_GasPpm = 250;

        // state
        UdpClient m_udp;
        object m_lock = new object();
        DateTime m_Started = DateTime.UtcNow;
        DateTime m_ClockBase = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);   // no RTC: starts at 2000 until synced
        IPAddress m_Holder = null;              // client that holds the link
        DateTime m_HolderLastRequest;
        long m_ConfigId = 1;
        uint m_ScanId = 0;
        Dictionary<string, Param> m_Params = new Dictionary<string, Param>();
        string[] m_Ism = null;                  // serial, serial shaft, order nr, article; null = new instrument
        int m_PSelect = 0, m_TSelect = 1;
        float[] m_ExtMap = { 800f, 1200f, 0f, 100f };
        float[] m_Axis = { 1567.0f, 0.001f, 0f, 0f };
        List<CalEntry> m_History = new List<CalEntry>();
        double[] m_AftX = null, m_AftY = null;

        Analyzer(string[] args)
        {
            for (int ii = 0; ii < args.Length; ii++)
            {
                switch (args[ii])
                {
                    case "--legacy": m_Legacy = true; break;
                    case "--sensor": m_SensorType = ParseInt(args[++ii]); break;
                    case "--flags": m_Capabilities = (uint)ParseInt(args[++ii]) & 0xDC; break;
                    case "--ip": m_Ip = args[++ii]; break;
                    case "--mac": m_Mac = args[++ii]; break;
                    case "--name": m_Name = args[++ii]; break;
                    case "--version": m_Version = args[++ii]; break;
                    case "--ppm": m_GasPpm = double.Parse(args[++ii], CultureInfo.InvariantCulture); break;
                    default: throw new ArgumentException("unknown option " + args[ii]);
                }
            }
            SetFloat("O-Laenge [cm]", 25.0f);
            SetByte("Pressure_Manual", 0);
            SetByte("Temperature_Manual", 1);
            SetFloat("temp@4mA", 0f);
            SetFloat("temp@20mA", 100f);
            SetFloat("mbar@4mA", 800f);
            SetFloat("mbar@20mA", 1200f);
            SetFloat("Temperatur [C]", 26.5f);
            SetFloat("Druck [mBar]", 1013.25f);
            SetFloat("TRS_weight", 0.5f);
            SetByte("has_analog_out", 1);
            m_Params["Production Time [s]"] = new Param("VT_UI4", new Wire().I32(0).ToArray());
        }

        static int ParseInt(string s)
        {
            return s.StartsWith("0x") ? int.Parse(s.Substring(2), NumberStyles.HexNumber) : int.Parse(s);
        }
        void SetFloat(string name, float v) { m_Params[name] = new Param("VT_R4", new Wire().F32(v).ToArray()); }
        void SetByte(string name, int v) { m_Params[name] = new Param("VT_UI1", new byte[] { (byte)v }); }
        double P(string name) { return m_Params[name].Number; }

        DateTime Clock { get { return m_ClockBase + (DateTime.UtcNow - m_Started); } }
        uint ClockSeconds { get { return (uint)(Clock - s_Epoch).TotalSeconds; } }

        string GasName
        {
            get
            {
                string[] names = { "GAS", "O2", "CO", "H2O", "CO2", "CO2", "GAS", "CO", "H2S", "H2S", "HCl", "HCl", "CH4", "CH4", "NH3", "NH3" };
                return names[m_SensorType & 0x0F];
            }
        }
        double Transmission { get { return Math.Exp(-1e-5 * m_GasPpm * P("O-Laenge [cm]") * P("Druck [mBar]") / 1013.25); } }

        // absorbance line: Lorentz profile in the middle of the spectrum, wider at higher pressure
        double[] Line(double scale)
        {
            double hwhm = 4.0 * P("Druck [mBar]") / 1013.25, depth = 1.0 - Transmission;
            double[] r = new double[N];
            for (int ii = 0; ii < N; ii++)
            {
                double x = (ii - N / 2) / hwhm;
                r[ii] = scale * depth / (1 + x * x);
            }
            return r;
        }

        byte[] Packet(int type, uint timestamp, int cookie, Wire payload)
        {
            Wire w = new Wire().I32(m_Legacy ? MAGIC_OLD : MAGIC_ACT).I32(type).I32(timestamp).I32(cookie).I32(payload.Length);
            return w.Raw(payload.ToArray()).ToArray();
        }

        void Send(IPEndPoint to, int type, int cookie, Wire payload) { Send(to, type, ClockSeconds, cookie, payload); }
        void Send(IPEndPoint to, int type, uint timestamp, int cookie, Wire payload)
        {
            byte[] b = Packet(type, timestamp, cookie, payload);
            m_udp.Send(b, b.Length, to);
        }

        bool HeldByOther(IPAddress from)
        {
            return m_Holder != null && !m_Holder.Equals(from) && (DateTime.UtcNow - m_HolderLastRequest).TotalSeconds < 10;
        }

        public void Run()
        {
            m_udp = new UdpClient(new IPEndPoint(IPAddress.Any, 8313));
            m_udp.EnableBroadcast = true;
            Console.WriteLine("stand-in: {0} analyzer {1} ({2}), sensor type 0x{3:X2}, listening on 0.0.0.0:8313",
                m_Legacy ? "legacy" : "MTU5", m_Name, m_Ip, m_SensorType);
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] b = m_udp.Receive(ref from);
                if (b.Length < 20) continue;
                Reader h = new Reader(b, 0);
                uint magic = (uint)h.I32();
                int type = h.I32();
                h.I32();
                int cookie = h.I32();
                h.I32();
                if (magic != (m_Legacy ? MAGIC_OLD : MAGIC_ACT)) continue;   // the other generation's request
                lock (m_lock)
                {
                    try
                    {
                        Handle(type, cookie, new Reader(b, 20), b.Length - 20, from);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("stand-in: 0x{0:X3} from {1}: bad request ({2})", type, from, e.Message);
                    }
                }
            }
        }

        void Handle(int type, int cookie, Reader r, int load, IPEndPoint from)
        {
            switch (type)
            {
                case 0x200:   // REQUEST_INFO
                    string sync = "";
                    if (8 <= load)
                    {
                        DateTime t = s_Epoch.AddSeconds(r.F64() - 1956700800.0);
                        m_ClockBase = t - (DateTime.UtcNow - m_Started);
                        sync = ", clock set to " + t.ToString("u");
                    }
                    Console.WriteLine("stand-in: REQUEST_INFO from {0}{1}", from, sync);
                    uint flags = 0x02 | m_Capabilities | ((uint)m_SensorType << 24);
                    if (HeldByOther(from.Address)) flags |= 0x01;
                    if (m_AftX != null) flags |= 0x20;
                    Send(from, 0x201, cookie, new Wire().Raw(IPAddress.Parse(m_Ip).GetAddressBytes()).I32(flags).Str(m_Mac).Str(m_Name).Str(m_Version));
                    break;

                case 0x100:   // REQUEST_DATA
                    Console.WriteLine("stand-in: REQUEST_DATA from {0}", from);
                    m_Holder = from.Address;
                    m_HolderLastRequest = DateTime.UtcNow;
                    Send(from, 0x101, cookie, new Wire().I64(m_ConfigId));
                    SendData(from, cookie);
                    SendMeasurement(from, cookie);
                    if (0 != (m_Capabilities & 0x40)) SendFitt2D(from, cookie);
                    break;

                case 0x500:   // READ_PARAM
                case 0x580:   // UPDATE_PARAM
                    {
                        int pflags = r.I32();
                        r.Str();
                        string ptype = r.Str(), name = r.Str();
                        if (0x580 == type)
                        {
                            byte[] value = r.Bytes();
                            m_Params[name] = new Param(ptype, value);
                            m_ConfigId++;
                            Console.WriteLine("stand-in: UPDATE_PARAM {0} ({1}{2}) = {3}", name, ptype, 1 == pflags ? ", permanent" : "", Show(m_Params[name]));
                            if (m_Legacy) break;   // legacy: the client reads the value back
                        }
                        else
                        {
                            Console.WriteLine("stand-in: READ_PARAM {0}", name);
                        }
                        Param p;
                        if (!m_Params.TryGetValue(name, out p))
                        {
                            Send(from, 0xFFFF, cookie, new Wire().I32(2).Str("unknown parameter " + name));
                            break;
                        }
                        Send(from, type + 1, cookie, new Wire().Bytes(p.m_Value, false).Str(name).Str(p.m_Type));
                    }
                    break;

                case 0x700:   // READ_ISM_DATA
                    Console.WriteLine("stand-in: READ_ISM_DATA");
                    if (null == m_Ism) Send(from, 0x701, cookie, new Wire().I32(1));
                    else Send(from, 0x701, cookie, new Wire().I32(0).Str(m_Ism[0]).Str(m_Ism[1]).Str(m_Ism[2]).Str(m_Ism[3]));
                    break;

                case 0x780:   // UPDATE_ISM_DATA
                    m_Ism = new string[] { r.Str(), r.Str(), r.Str(), r.Str() };
                    Console.WriteLine("stand-in: UPDATE_ISM_DATA serial {0}, shaft {1}, order {2}, article {3}", m_Ism[0], m_Ism[1], m_Ism[2], m_Ism[3]);
                    break;

                case 0x900:   // READ_EXT_MAP
                    Console.WriteLine("stand-in: READ_EXT_MAP");
                    Send(from, 0x901, cookie, new Wire().I32(m_PSelect).I32(m_TSelect).F32(m_ExtMap[0]).F32(m_ExtMap[1]).F32(m_ExtMap[2]).F32(m_ExtMap[3]));
                    break;

                case 0x980:   // UPDATE_EXT_MAP
                    m_PSelect = r.I32();
                    m_TSelect = r.I32();
                    for (int ii = 0; ii < 4; ii++) m_ExtMap[ii] = r.F32();
                    Console.WriteLine("stand-in: UPDATE_EXT_MAP P {0} ({1}, {2}), T {3} ({4}, {5})", m_PSelect, m_ExtMap[0], m_ExtMap[1], m_TSelect, m_ExtMap[2], m_ExtMap[3]);
                    break;

                case 0x880:   // UPDATE_FACTCAL
                    Calibrate(r, from, cookie);
                    break;

                case 0xA00:   // READ_CAL_HIST
                    {
                        Console.WriteLine("stand-in: READ_CAL_HIST ({0} entries)", m_History.Count);
                        Wire w = new Wire().I32(m_History.Count).I32(64).I32(0);
                        foreach (CalEntry e in m_History)
                        {
                            DateTime t = s_Epoch.AddSeconds(e.m_Time);
                            w.I32(e.m_Id).I32(e.m_Adjust).F32(e.m_Time).F32(e.m_Slope).F32(e.m_Transmission).F32(e.m_Pressure)
                             .F32(e.m_Temperature).F32(e.m_PathMm).F32(e.m_Reading).F32(e.m_RefPpm)
                             .Str(t.ToString("yyyy-MM-dd")).Str(t.ToString("HH:mm:ss"));
                        }
                        Send(from, 0xA01, cookie, w);
                    }
                    break;

                case 0xB00:   // READ_AXIS
                case 0xB80:   // UPDATE_AXIS
                    {
                        int axis = r.I32();
                        if (0xB80 == type)
                        {
                            int n = r.I32();
                            for (int ii = 0; ii < n && ii < 4; ii++) m_Axis[ii] = r.F32();
                            Console.WriteLine("stand-in: UPDATE_AXIS {0}: {1} {2} {3} {4}", axis, m_Axis[0], m_Axis[1], m_Axis[2], m_Axis[3]);
                        }
                        else Console.WriteLine("stand-in: READ_AXIS {0}", axis);
                        Send(from, type + 1, cookie, new Wire().I32(axis).I32(4).F32(m_Axis[0]).F32(m_Axis[1]).F32(m_Axis[2]).F32(m_Axis[3]));
                    }
                    break;

                case 0xC00:   // AFT_READ_SPECTRUM
                    {
                        int version = r.I32();
                        Console.WriteLine("stand-in: AFT_READ_SPECTRUM version 0x{0:X8}", version);
                        Wire w = new Wire().U8(1).I32(version).I32(N).F64(AxisWz(0)).F64(AxisWz(N - 1));
                        for (int ii = 0; ii < N; ii++) w.F64(AxisWz(ii));
                        Send(from, 0xC01, cookie, w);
                    }
                    break;

                case 0xC80:   // AFT_UPDATE_SPECTRUM
                    if (0 == load)
                    {
                        m_AftX = m_AftY = null;
                        Console.WriteLine("stand-in: AFT_UPDATE_SPECTRUM off");
                        break;
                    }
                    {
                        int mode = r.I32(), xoff = r.I32(), yoff = r.I32(), n = r.I32();
                        double press = r.F64(), temp = r.F64(), opl = r.F64();
                        int aflags = r.I32();
                        double[] x = new double[n], y = new double[n];
                        r.m_pos = 20 + xoff;
                        for (int ii = 0; ii < n; ii++) x[ii] = r.F64();
                        r.m_pos = 20 + yoff;
                        for (int ii = 0; ii < n; ii++) y[ii] = r.F64();
                        m_AftX = x;
                        m_AftY = y;
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                            "stand-in: AFT_UPDATE_SPECTRUM mode {0}, {1} points, x {2}..{3}, y {4}..{5}, P {6} mbar, T {7} C, L {8} cm, flags {9}",
                            mode, n, x[0], x[n - 1], y[0], y[n - 1], press, temp, opl, aflags));
                    }
                    break;

                default:
                    Console.WriteLine("stand-in: packet type 0x{0:X3} not served", type);
                    break;
            }
        }

        static string Show(Param p)
        {
            if ("varchar" == p.m_Type) return "\"" + Encoding.ASCII.GetString(p.m_Value) + "\"";
            return p.Number.ToString(CultureInfo.InvariantCulture);
        }

        double AxisWz(int ii) { return 6380.0 + 0.005 * ii; }

        void SendData(IPEndPoint to, int cookie)
        {
            double[] line = Line(1.0);
            Wire signal = new Wire(), filter = new Wire();
            for (int ii = 0; ii < N; ii++)
            {
                signal.F32(1000.0 * (1.0 - line[ii]));
                filter.F32(1000.0);
            }
            double t = P("Temperatur [C]");
            Wire regs = new Wire().I32(0).I32(0).I32(0).I32(0).I32((long)(DateTime.UtcNow - m_Started).TotalSeconds)
                .I64(0x2800000ABCDEF01L).F32(t).F32(1.2).F32(0.35).F32(5.0).F32(3.3).F32(0.8).F32(2.5)
                .F32(t + 10).F32(24.0).F32(t + 2).F32(t + 10).F32(t).F32(12.0).F32(12.0).F32(t + 5).F32(t + 3).F32(t + 1).F32(t + 4);
            int data = 20 + 32, flt = data + signal.Length, reg = flt + filter.Length;
            Wire w = new Wire().I32(data).I32(signal.Length).I32(reg).I32(regs.Length).I32(flt).I32(filter.Length).I32(0).I32(16);
            w.Raw(signal.ToArray()).Raw(filter.ToArray()).Raw(regs.ToArray());
            Send(to, 0x102, 0, cookie, w);   // timestamp field: detailed status 0
        }

        void SendMeasurement(IPEndPoint to, int cookie)
        {
            m_ScanId++;
            double[] meas = Line(1.0), sim = Line(1.02);
            double hwhm = 4.0 * P("Druck [mBar]") / 1013.25;
            Wire w = new Wire();
            if (m_Legacy)
            {
                w.I32(m_ScanId).I32(1).I32(N).I32(6)
                 .F32(0.01).F32(m_Axis[0]).F32(m_Axis[1]).F32(0.5).F32(m_GasPpm).F32(Transmission).F32(P("Temperatur [C]")).F32(P("Druck [mBar]"));
            }
            else
            {
                w.Str(GasName).I32(m_ScanId).I32(1).I32(N).I32(6).I32(0xFF).I32(0).I32(0).I32(0)
                 .F32(0.01).F32(m_Axis[0]).F32(m_Axis[1]).F32(0.5).F32(m_GasPpm).F32(Transmission).F32(P("Temperatur [C]")).F32(P("Druck [mBar]"))
                 .F32(120.0).F32(0.02).F32(P("Temperatur [C]") + 0.4).F32(0.001);
            }
            w.F32(1.0).F32(Transmission).F32(P("Druck [mBar]")).F32(hwhm).F32(P("Druck [mBar]")).F32(hwhm);
            foreach (double v in meas) w.F32(v);
            foreach (double v in sim) w.F32(v);
            w.Str(GasName).F32(m_Axis[0] + m_Axis[1] * (N / 2)).F32(meas[N / 2]);
            Send(to, 0x103, ClockSeconds, cookie, w);
        }

        void SendFitt2D(IPEndPoint to, int cookie)
        {
            const int rows = 2, cols = 4;
            Wire w = new Wire().I32(20).I32(N / 2).I32(1).I32(rows).I32(cols);
            double[] line = Line(1.0);
            for (int ii = 0; ii < rows * cols; ii++) w.F32(line[N / 2 - cols / 2 + ii % cols] * (ii / cols + 1));
            w.I32(cols).I32(1).I32(1);
            for (int ii = 0; ii < cols; ii++) w.F32(N / 2 - cols / 2 + ii);
            for (int ii = 0; ii < cols; ii++) w.I32(1 + ii % 2);
            Send(to, 0x106, cookie, w);
        }

        void Calibrate(Reader r, IPEndPoint from, int cookie)
        {
            CalEntry e = new CalEntry();
            e.m_Id = r.I32();
            e.m_Adjust = r.I32();
            e.m_RefPpm = r.F32();
            double temp = r.F32(), press = r.F32(), opl = r.F32();
            r.F32();
            r.F32();
            e.m_Time = r.F64();
            e.m_Temperature = 0 != temp ? temp : P("Temperatur [C]");
            e.m_Pressure = 0 != press ? press : P("Druck [mBar]");
            e.m_PathMm = 10.0 * (0 != opl ? opl : P("O-Laenge [cm]"));
            e.m_Reading = m_GasPpm;
            e.m_Slope = e.m_RefPpm / m_GasPpm;
            e.m_Transmission = Transmission;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "stand-in: UPDATE_FACTCAL id {0}, adjust {1}, {2} ppm, {3} C, {4} mbar, {5} mm",
                e.m_Id, e.m_Adjust, e.m_RefPpm, e.m_Temperature, e.m_Pressure, e.m_PathMm));
            string title = 255 == e.m_Id ? "Factory calibration" : "Calibration " + e.m_Id;
            new Thread(() =>
            {
                const int steps = 5;
                for (int act = 1; act <= steps; act++)
                {
                    Thread.Sleep(200);
                    lock (m_lock)
                    {
                        if (steps == act) m_History.Add(e);
                        Send(from, 0x105, cookie, new Wire().I32(act).I32(steps).Str(title));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            new Analyzer(args).Run();
        }
    }
}
