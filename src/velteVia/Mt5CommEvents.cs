/*
 * Defines the event-argument types that carry analyzer data to event subscribers: connection
 * changes, configuration IDs, environment values, progress, measurement results, spectra, raw
 * data, diagnostics and found legacy devices. Each type takes its values in the constructor and
 * exposes them through get-only properties, so scalar values cannot change afterwards, while
 * arrays and other reference values are held as passed. A few properties derive values when read,
 * such as percentages, and the environment types store path lengths converted from centimetres to
 * millimetres. The two diagram types share one similarity test against the static
 * Proto.m_similarity_tolerance.
 */
using System;
using System.Linq;
using velteVia;

namespace velteVia {
    // EventArgsClass for ConfigIdChange notification. It just contains the latest configuration ID
    public class ConfigIdEventArgs : EventArgs {
        private ulong m_NewConfID;
        public ConfigIdEventArgs(ulong newID) { m_NewConfID = newID; }

        public ulong ConfigurationID { get { return m_NewConfID; } }
    }

    // EventArgsClass for Connect status change
    public class ConnectEventArgs : EventArgs {
        private ulong m_MacAddress;
        private string m_hostname;
        private string m_version;
        private bool m_state;
        public ConnectEventArgs(ulong MacAddress, string hostname, string version, bool state) {
            m_state = state;
            m_MacAddress = MacAddress;
            m_hostname = hostname;
            m_version = version;
        }
        public ulong MacAddress { get { return m_MacAddress; } }
        public string Hostname { get { return m_hostname; } }
        public string Version { get { return m_version; } }
        public bool State { get { return m_state; } }
    }

    // EventArgsClass for Connect status change 2
    // We Need an additonal boolean that knows if the connected device is Legacy MTU5
    public class ConnectEvent2Args : ConnectEventArgs {
        // field differentiates between legacy and MTU5
        private bool m_isLegacy;
        /// <summary>
        /// Passes the first four values to the base constructor and stores only the legacy flag
        /// itself, so handlers written for ConnectEventArgs can also read instances of this type.
        /// </summary>
        public ConnectEvent2Args(ulong MacAddress, string hostname, string version, bool state, bool isLegacy) :
        base(MacAddress, hostname, version, state) { m_isLegacy = isLegacy; }
        //
        public bool IsLegacy { get { return m_isLegacy; } }
    }

    // Quelle eines Umgebungswerts: fester (manueller) Wert oder Messwert des Gebers
    public enum selector { isfixed, isgauge }

    // EventArgs class for Environmental change notification
    public class EnvEventArgs : EventArgs {
        private double m_path_length_mm;
        private double m_temperature;
        private double m_pressure;
        private selector m_pressureSelector;
        private selector m_tempSelector;
        private uint m_detailedStatus;
        /// <summary>
        /// The path length arrives in centimetres and is stored in millimetres, so PathLength
        /// reports 250 for an input of 25; temperature, pressure, both selectors and the status
        /// word are kept unchanged.
        /// </summary>
        public EnvEventArgs(double PathLength_cm, double Temperature_C,
            double Pressure_hPa, selector selectP, selector selectT, uint status) {
            m_path_length_mm = 10 * PathLength_cm;
            m_temperature = Temperature_C;
            m_pressure = Pressure_hPa;
            // selectP belongs to the pressure value and selectT to the temperature value.
            m_pressureSelector = selectP;
            m_tempSelector = selectT;
            m_detailedStatus = status;
        }
        public uint DetailedStatus { get { return m_detailedStatus; } }
        public double PathLength { get { return m_path_length_mm; } }
        public double Temperature { get { return m_temperature; } }
        public double Pressure { get { return m_pressure; } }
        public selector selectP { get { return m_pressureSelector; } }
        public selector selectT { get { return m_tempSelector; } }
    }

    public class EnvEventArgs2 : EventArgs {
        private double m_path_length_mm;
        private selector m_pressureSelector;
        private selector m_tempSelector;
        private uint m_detailedStatus;
        private string m_gasname;
        private Proto.TResultParam m_ResultParam;
        /// <summary>
        /// Unlike EnvEventArgs, no separate temperature or pressure is taken; the result parameters
        /// are stored as given and the gas name is read from their gasname member once, here in the
        /// constructor.
        /// </summary>
        public EnvEventArgs2(double PathLength_cm,
            selector selectP, selector selectT, uint status, Proto.TResultParam ResultParam) {
            m_ResultParam = ResultParam;
            m_gasname = m_ResultParam.gasname;
            // Same centimetre-to-millimetre conversion as in EnvEventArgs: 12.5 cm becomes 125 mm.
            m_path_length_mm = 10 * PathLength_cm;
            m_pressureSelector = selectP;
            m_tempSelector = selectT;
            m_detailedStatus = status;
        }
        public Proto.TResultParam ResultParam { get { return m_ResultParam; } }
        public string GasName { get { return m_gasname; } }
        public uint DetailedStatus { get { return m_detailedStatus; } }
        public double PathLength { get { return m_path_length_mm; } }
        public selector selectP { get { return m_pressureSelector; } }
        public selector selectT { get { return m_tempSelector; } }
    }

    // EventArgsClass for Progress notification
    public class ProgressEventArgs : EventArgs {
        private string m_title;
        private uint m_setValue;
        private uint m_actValue;
        /// <summary>
        /// The actual value comes before the set value in the parameter list, the reverse of the
        /// field order.
        /// </summary>
        public ProgressEventArgs(string title, uint act, uint set) {
            m_title = title;
            m_setValue = set;
            m_actValue = act;
        }
        /// <summary>
        /// Progress counts as final once the actual value reaches or passes the set value, for
        /// example 120 of 120 or 130 of 120.
        /// </summary>
        public bool IsFinal { get { return m_actValue >= m_setValue; } }
        /// <summary>
        /// The cast to double keeps fractions: 30 of 120 gives 25.0 and 1 of 3 gives 33.33 rather
        /// than 33. With a set value of 0 the result is infinity, or NaN when the actual value is 0
        /// as well.
        /// </summary>
        public double ProgressPercent { get { return ((double)m_actValue * 100.0) / m_setValue; } }
        public string Title { get { return m_title; } }
    }

    // EventArgsClass for Measurement notification
    public class MeasurementEventArgs : EventArgs {
        private double m_concentration_ppm;
        private double m_transmission;
        public MeasurementEventArgs(double concentration_ppm, double transmission) {
            m_concentration_ppm = concentration_ppm;
            m_transmission = transmission;
        }
        public double Gas1_ppm { get { return m_concentration_ppm; } }
        /// <summary>
        /// One percent is 10000 ppm, so 2500 ppm gives 0.25.
        /// </summary>
        public double Gas1_percent { get { return (m_concentration_ppm / 10000.0); } }
        /// <summary>
        /// The transmission is held as a fraction; 0.87 is reported as 87.
        /// </summary>
        public double TransmissionPercent { get { return (m_transmission * 100.0); } }
    }

    // EventArgsClass for Measurement diagramm
    public class DiagrammEventArgs : EventArgs {
        private float[] m_measurement;
        private float[] m_simulation;
        private bool m_IsVerisimilar;
        private Proto.TPeakData[] m_peakdata;
        /// <summary>
        /// Enumerable.Max throws InvalidOperationException when meas or sim is empty, so callers
        /// must pass non-empty arrays; Diagramm2EventArgs checks for that case instead.
        /// </summary>
        public DiagrammEventArgs(float[] meas, float[] sim, Proto.TPeakData[] peakdata) {
            m_measurement = meas;
            m_simulation = sim;
            m_peakdata = peakdata;
            // The spectra count as similar when the simulation peak deviates from the measurement
            // peak by at most the tolerance, taken as a ratio: peaks 1.05 and 1.0 give |1.05 / 1.0
            // - 1| = 0.05.
            m_IsVerisimilar = (Proto.m_similarity_tolerance >= Math.Abs(sim.Max() / meas.Max() - 1.0));
        }
        public float[] Measurement { get { return m_measurement; } }
        public float[] Simulation { get { return m_simulation; } }
        public bool IsVeriSimilar { get { return m_IsVerisimilar; } }
        public Proto.TPeakData[] PeakData { get { return m_peakdata; } }
    }
    /// <summary>
    /// Carries a two-dimensional array with a start index and three one-dimensional arrays; the
    /// constructor stores each reference as passed without copying or checking lengths.
    /// </summary>
    public class Fitt2DEventArgs : EventArgs {

        // Fields
        private double[,] m_ArrayData;
        private int m_nStartIndex;
        private double[] m_sample_pos;
        private int[] m_mol_per_samplepos;
        private int[] m_mol_per_row;

        // properties
        public double[,] ArrayData { get { return m_ArrayData; } }
        public int StartIndex { get { return m_nStartIndex; } }
        public double[] GetSamplePos { get { return m_sample_pos; } }
        public int[] GetMolPerSamplepos { get { return m_mol_per_samplepos; } }
        public int[] GetMolPerRow { get { return m_mol_per_row; } }

        // methods
        // Constructor
        public Fitt2DEventArgs(double[,] dblArrayData, int startindex, double[] sample_pos,
            int[] mol_per_samplepos, int[] mol_per_row) {
            // Arrays are reference types, so changes the sender makes to them after raising the
            // event are visible to handlers.
            m_ArrayData = dblArrayData;
            m_nStartIndex = startindex;
            m_sample_pos = sample_pos;
            m_mol_per_row = mol_per_row;
            m_mol_per_samplepos = mol_per_samplepos;
        }

    }
    public class Diagramm2EventArgs : EventArgs {
        private float[] m_measurement;
        private float[] m_simulation;
        private bool m_IsVerySimilar;
        private bool m_IsVerisimilar;
        private Proto.TPeakData[] m_peakdata;
        private Proto.TSpecRange m_SpecRange;
        private uint m_ScanID;
        /// <summary>
        /// Unlike DiagrammEventArgs, this accepts empty arrays, and it also stores the spectral
        /// range and scan ID as given.
        /// </summary>
        public Diagramm2EventArgs(float[] meas, float[] sim, Proto.TPeakData[] peakdata,
                                Proto.TSpecRange specrange, uint ScanID) {
            m_measurement = meas;
            m_simulation = sim;
            m_peakdata = peakdata;
            m_IsVerySimilar = false;
            m_IsVerisimilar = false;
            m_SpecRange = specrange;
            m_ScanID = ScanID;
            // Both flags stay false when either array is empty, which keeps Enumerable.Max from
            // throwing.
            if (meas.Length != 0 && sim.Length != 0) {
                // Both flags are set from the same peak-ratio test as in DiagrammEventArgs.
                m_IsVerySimilar = (Proto.m_similarity_tolerance >= Math.Abs(sim.Max() / meas.Max() - 1.0));
                m_IsVerisimilar = (Proto.m_similarity_tolerance >= Math.Abs(sim.Max() / meas.Max() - 1.0));
            }
        }
        public float[] Measurement { get { return m_measurement; } }
        public float[] Simulation { get { return m_simulation; } }
        public bool IsVerySimilar { get { return m_IsVerySimilar; } }
        public bool IsVeriSimilar { get { return m_IsVerisimilar; } }
        public uint ScanID { get { return m_ScanID; } }
        public Proto.TSpecRange SpectralRange { get { return m_SpecRange; } }
        public Proto.TPeakData[] PeakData { get { return m_peakdata; } }
    }

    // EventArgsClass for Raw data notification
    public class RawdataEventArgs : EventArgs {
        private float[] m_rawdata;
        private float[] m_baseline;
        private uint m_Coadded_Scans;
        /// <summary>
        /// The rawdata array is exposed as Rawdata_Probe and the baseline array as
        /// Rawdata_Reference; coadded_scans is passed through unchanged.
        /// </summary>
        public RawdataEventArgs(float[] rawdata, float[] baseline, uint coadded_scans) {
            m_rawdata = rawdata;
            m_baseline = baseline;
            m_Coadded_Scans = coadded_scans;
        }
        public float[] Rawdata_Probe { get { return m_rawdata; } }
        public float[] Rawdata_Reference { get { return m_baseline; } }
        public uint CoaddedScans { get { return m_Coadded_Scans; } }
    }
    // EventArgsClass for Diagnostic notification
    public class DiagnosticEventArgs : EventArgs {
        private Proto.TRegisters m_registers;
        public DiagnosticEventArgs(Proto.TRegisters regs) { m_registers = regs; }
        public Proto.TRegisters TDL_Diagnostic { get { return m_registers; } }
    }

    // Event Args class for the legacy MTU5 found event
    public class LegacyAnalyzerEventArgs : EventArgs {
        private string m_IpAddressString;
        public LegacyAnalyzerEventArgs(string IpAddressString) {
            m_IpAddressString = IpAddressString;
        }
        public string LegacyIP { get { return m_IpAddressString; } }
    }

    // eventargs class for AFT spectrum
    public class AFTNewSpectrumEventArgs : EventArgs {
        double[] m_dblArrX;
        double[] m_dblArrY;
        double[] m_GasesPPM;
        double m_dblNSL;
        double m_dblPressure;
        double m_dblTemperature;
        double m_dblPathLength;
        /// <summary>
        /// Starts at 0, but the constructor always overwrites it with its source argument, which
        /// itself defaults to 0 when omitted.
        /// </summary>
        int m_AFT_source = 0;

        /// <summary>
        /// Several parameters share type double, so callers must keep the order X, Y, pressure,
        /// temperature, path length, NSL, gas concentrations; every value is stored unchanged.
        /// </summary>
        public AFTNewSpectrumEventArgs(double[] dblArrX, double[] dblArrY, double dblPressure,
            double dblTemperature, double dblPathLength, double dblNSL,
            double[] dblGasesPPM, int source = 0) {
            m_dblArrX = dblArrX;
            m_dblArrY = dblArrY;
            m_dblPressure = dblPressure;
            m_dblTemperature = dblTemperature;
            m_dblPathLength = dblPathLength;
            m_dblNSL = dblNSL;
            m_GasesPPM = dblGasesPPM;
            m_AFT_source = source;
        }
        public double[] AFTSpectrumX { get { return m_dblArrX; } }
        public double[] AFTSpectrumY { get { return m_dblArrY; } }
        public double AFTPressure { get { return m_dblPressure; } }
        public double AFTTemperature { get { return m_dblTemperature; } }
        public double AFTPathLength { get { return m_dblPathLength; } }
        public double AFTnsl { get { return m_dblNSL; } }
        public double[] AFTGasesPPM { get { return m_GasesPPM; } }
        public int AFTsource { get { return m_AFT_source; } }
    }
}
