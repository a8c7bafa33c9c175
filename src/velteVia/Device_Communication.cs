/*
 * Connects a host program to analyzers over UDP. A background detection thread broadcasts info
 * requests, sends queued packets and passes each received datagram to OnDataReceived, which
 * filters by sender, picks and tracks one target device, and turns packets into events or queued
 * answers. Public getters and setters build request packets with Proto, each tagged with a cookie,
 * and CollectAsyncData blocks the caller until OnDataReceived queues an answer with that cookie or
 * the retries run out. The connection starts when the chosen device acknowledges a data request,
 * and OnProbeDisconnect drops it when the device stays silent too long, resetting target selection
 * through SetConnectionState.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Collections;
using System.Linq;
using velteVia;
using System.Diagnostics;
using static velteVia.Proto;

namespace velteVia
{
     /// <summary>
    /// Kommunikationsklasse für die Kommunikation mit tdltools über UDP
    /// </summary>
    public class DeviceCommunication
{
    /// <summary>
    /// Helfer-Objekt für die Verwaltung des UDP-Servers.
    /// </summary>
    private DetectionThread m_detThread;
    /// <summary>
    /// Background thread that runs m_detThread.ThreadProcedure. The finalizer sets the stop flag
    /// and waits at most 500 ms for the procedure to end.
    /// </summary>
    private Thread m_tSearch;
    /// <summary>
    /// Serializes synchronous request/answer exchanges in CollectAsyncData, so only one caller at a
    /// time owns the receive queue and its cookie matching.
    /// </summary>
    private object m_lockThis;

    /// <summary>
    /// Null until an info packet selects a device. While set, OnDataReceived drops every non-info
    /// packet whose sender address differs from it; the port is not compared.
    /// </summary>
    private IPEndPoint m_target;                    // Netzwerkadresse des verbundenen Geräts
    /// <summary>
    /// Assigned together with m_target and replaced on each info refresh while connected. Getters
    /// that may run before the first info packet check it for null.
    /// </summary>
    private TFIO_InfoPacket m_targetInfo;           // aktuelle Gerätedaten des verbundenen Geräts
    /// <summary>
    /// OnProbeDisconnect compares its age with TIMEOUT_MAX_SECONDS_CONNECT. Every non-info packet
    /// from the target refreshes it, but only while connected.
    /// </summary>
    private DateTime m_targetLastContact;           // Zeitstemple für letzten Kontakt

    /// <summary>
    /// Changes only in SetConnectionState: true on the first REQUEST_DATA_ACK from the target,
    /// false on timeout.
    /// </summary>
    private bool m_IsConnected = false;             // Aktueller Verbindungsstatus

    /// <summary>
    /// Synchronized queue of RcvQueueElement. The detection thread adds to it only while
    /// m_AsyncReceiverActive is set, CollectAsyncData drains it, and SetConnectionState clears it
    /// on every connection change.
    /// </summary>
    private Queue m_ReceiveElements = null;             // Verwaltung der eingehenden Antwortpakete
    /// <summary>
    /// Manual-reset, so the waiting caller resets it itself after each wakeup before draining the
    /// queue.
    /// </summary>
    private ManualResetEvent m_RcvEvent = null;         // Aktiviert, wenn ein Antwortpaket ankommt
    /// <summary>
    /// While false, response packets are still parsed but their answers are discarded. A
    /// REQUEST_DATA_ACK configuration ID is evaluated only while this is false.
    /// </summary>
    private bool m_AsyncReceiverActive = false;         // Empfangsdaten sammeln

    /// <summary>
    /// Last sender together with its header magic word. A new AnalyzerDevice replaces it whenever
    /// either changes, so the legacy report state starts fresh for each new sender.
    /// </summary>
    private AnalyzerDevice m_lastAnalyzer;

    /// <summary>
    /// Chooses the request layout passed to every Proto builder and the write path in SetTDLParam.
    /// SetConnectionState takes it from the header of the acknowledging packet.
    /// </summary>
    private bool m_IsLegacyConnect = false;             // Verbindung zu einem Legacy-Gerät
    /// <summary>
    /// Event-Behandlung für Statusänderungen beim Verbindungsstatus
    /// </summary>
    /// <remarks>
    /// wird vor allem genutzt, wenn eine Verbindung erfolgreich aufgebaut wurde, um diverse
    /// Einstellungen für die weitere Verbindung vorzunehmen 
    /// </remarks>
    public event ConnectEventHandler RaiseConnectEvent = null;
    /// <summary>
    /// Raised instead of RaiseConnectEvent when legacy devices are accepted; its arguments also
    /// carry the legacy flag.
    /// </summary>
    public event ConnectEvent2Handler RaiseConnect2Event = null;
    /// <summary>
    /// Packet-driven events are raised from OnDataReceived, which runs on the detection thread, not
    /// on the thread that subscribed.
    /// </summary>
    public event DiagrammEventHandler RaiseDiagrammEvent = null;
    public event Diagramm2EventHandler RaiseDiagramm2Event = null;
    public event Fitt2DEventHandler RaiseFitt2DEvent = null;
    public event DiagnosticEventHandler RaiseDiagnosticEvent = null;
    public event RawdataEventHandler RaiseRawdataEvent = null;
    public event MeasurementEventHandler RaiseMeasurementEvent = null;
    public event EnvironmentEventHandler RaiseEnvironmentEvent = null;
    public event Environment2EventHandler RaiseEnvironment2Event = null;
    public event ProgressEventHandler RaiseProgressEvent = null;
    public event LegacyAnalyzerEventHandler RaiseLegacyAnalyzerEvent = null;
    public event ConfigurationIdEventHandler RaiseConfigurationIdEvent = null;
    public event AFTNewSpectrumEventHandler RaiseAFTNewSpectrumEvent = null;
    /// <summary>
    /// Created in init; the request builders used in this class are reached statically through
    /// Proto.
    /// </summary>
    private Proto m_proto = null;                                                       // Protokollinformationen
    /// <summary>
    /// Analyzers heard from within the last 10 seconds, keyed by MAC address. Each info packet from
    /// any sender refreshes it, and GetTargetInfoList exports it.
    /// </summary>
    private TargetInfoList m_targetInfoList = new TargetInfoList();                     // Informationen über erreichbare Geräte
    /// <summary>
    /// Stays at the Unix epoch until a measurement packet arrives, and returns to it on disconnect.
    /// </summary>
    private DateTime m_target_UTC_timestamp = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);      // UTC Timestamp of last known target time

    /// <summary>
    /// Cached configuration readings, filled from READ_PARAM_RESPONSE packets whether or not a
    /// caller is waiting. GetEnvironmentSettings and the environment events read it.
    /// </summary>
    private DeviceConfiguration m_Config = null;                                        // Konfigurations- und Mess-Informationen

    /// <summary>
    /// IPAddress.None means no preselection. Otherwise OnDataReceived takes only info packets from
    /// other senders, and SetConnectionState turns the preselected address into the next target
    /// after a loss.
    /// </summary>
    private IPAddress m_ipPreselectedAddress = IPAddress.None ;                        // Voreinstellung für IP Adresse

    /// <summary>
    /// IPC channel opened in init and closed by exitIPC, which the finalizer also calls.
    /// </summary>
    private AFT_IPC m_aftIPC = new AFT_IPC();
    /// <summary>
    /// Source ID that currently owns the spectrum output; 0 means no owner. SendAFTSpectrum sets
    /// and releases it.
    /// </summary>
    private int m_AFT_source = 0;
    #pragma warning disable CS0618 // Typ oder Element ist veraltet
    /// <summary>
    /// Static, so the chosen adapter ID is shared by every instance and read by the detection
    /// thread. Empty lets getActiveIPAddress pick an adapter with a link-local address while
    /// disconnected.
    /// </summary>
    private static string m_EthernetDeviceId = "";
#pragma warning restore CS0618 // Typ oder Element ist veraltet
    /// <summary>
    /// Adapter ID last used for sending. ThreadProcedure sets it after each send, and init and
    /// disconnect clear it, so getActiveIPAddress resolves the adapter again only when the two IDs
    /// differ.
    /// </summary>
    private static string m_ActiveEthernetDeviceId = "";

    /// <summary>
    /// When false, packets with a legacy header are dropped in OnDataReceived after the legacy
    /// report. It also selects which connect event and which measurement events are raised.
    /// </summary>
    private bool m_acceptLegacy = false;

    private bool m_fAutoConnect = false;            // UDP server wird automatisch initialisieren

    /// <summary>
    /// Device time from the header of the last measurement packet; the Unix epoch means none has
    /// arrived since start or since the last disconnect.
    /// </summary>
    public DateTime utcTargetTime { get { return m_target_UTC_timestamp; } }

    public bool AcceptLegacyConnect
    {
        get { return m_acceptLegacy; }
        set { m_acceptLegacy = value; }
    }

    /// <summary>
    /// Read by the detection thread each time it builds an info broadcast; time info is added only
    /// while connected.
    /// </summary>
    public bool AutosyncTime
    {
        get { return (m_detThread.m_bSyncTimeInfo); }
        set { m_detThread.m_bSyncTimeInfo = value; }
    }


    /// <summary>
    /// An empty string stands for no preselection, matching what the setter accepts.
    /// </summary>
    public string strSelectedIP
    {
        get
        {
           
                if (IPAddress.None == m_ipPreselectedAddress)
                    return "";
                return m_ipPreselectedAddress.ToString();
            
        }
        // An empty value leaves the current preselection unchanged. Text that does not parse as an
        // address resets it to IPAddress.None instead of throwing.
        set
        {
            
                try
                {
                    if ("" != value)
                    {
                        m_ipPreselectedAddress = IPAddress.Parse(value);
                        // Only a switch to a different address than the current target forces the
                        // change below; the same address keeps the connection.
                        if (m_target != null && !m_target.Address.Equals(m_ipPreselectedAddress))
                        {
                            // Backdates the last contact by 11 seconds, so the next
                            // OnProbeDisconnect measures that age against
                            // TIMEOUT_MAX_SECONDS_CONNECT and can drop the old target, after which
                            // SetConnectionState aims at the preselected address.
                            m_targetLastContact = DateTime.Now.Subtract(TimeSpan.FromSeconds(11));
                        }
                    }
                }
                catch
                {
                    m_ipPreselectedAddress = IPAddress.None;
                }

            
        }
    }

    /// <summary>
    /// Channel chosen on the host side; OnDataReceived copies it into every refreshed info packet,
    /// so the device's own report never overwrites it.
    /// </summary>
    public SensorChannels ActiveCalibrationChannel {
        get {
            // before the first info packet the default channel G1 applies
            if (null == m_targetInfo) return SensorChannels.SENSOR_CHANNEL_G1;
            return m_targetInfo.eActiveChannel;
        }
        set {
            // validity is checked from dev_com
            // check valid commands
            if (IsConnected())
            {
                // The channel is changed only in the local copy of the target info, and only while
                // connected; it is kept when the target info is refreshed.
                m_targetInfo.eActiveChannel = value;
            }
        }
    }

    /// <summary>
    /// This and the following feature flags read the last info packet and report false while
    /// disconnected, so callers need no separate IsConnected check.
    /// </summary>
    public bool supports_pw_protection
    {
        get
        {
            if (!IsConnected()) return false;

            return (m_targetInfo.Supports_PW_Protection);
        }
    }


    public bool EGAS_InProgress
    {
        get
        {
            if (!IsConnected()) return false;

            return (m_targetInfo.EGAS_InProgress);
        }
    }

    public bool supports_aft
    {
        get
        {
            if (!IsConnected()) return false;

            return (m_targetInfo.Supports_AFT);
        }
    }

    public bool supports_fitt2D
    {
        get
        {
            if (!IsConnected()) return false;

            return (m_targetInfo.Supports_FITT2D);
        }
    }

    public bool supports_ana_out_calibration
    {
        get
        {
            if (!IsConnected()) return false;

            return (m_targetInfo.Supports_AnaOutCal);
        }
    }

    public bool connection_has_write_access
    {
        get
        {
            if (!IsConnected()) return false;

            return (m_targetInfo.HasWriteAccess);
        }
    }

    /// <summary>
    /// Maps numeric molecule IDs 1 to 49 to formula strings. Any other value, including 0 or a
    /// negative number, yields "not implemented" rather than an exception.
    /// </summary>
    public string GetMoleculeNameFromHitranMolID(int hitran_mol_id)
    {
        string molname;
        switch (hitran_mol_id)
        {
            case 1:
                molname = "H2O";
                break;
            case 2:
                molname = "CO2";
                break;
            case 3:
                molname = "O3";
                break;
            case 4:
                molname = "N2O";
                break;
            case 5:
                molname = "CO";
                break;
            case 6:
                molname = "CH4";
                break;
            case 7:
                molname = "O2";
                break;
            case 8:
                molname = "NO";
                break;
            case 9:
                molname = "SO2";
                break;
            case 10:
                molname = "NO2";
                break;
            case 11:
                molname = "NH3";
                break;
            case 12:
                molname = "HNO3";
                break;
            case 13:
                molname = "OH";
                break;
            case 14:
                molname = "HF";
                break;
            case 15:
                molname = "HCl";
                break;
            case 16:
                molname = "HBr";
                break;
            case 17:
                molname = "HI";
                break;
            case 18:
                molname = "CIO";
                break;
            case 19:
                molname = "OCS";
                break;
            case 20:
                molname = "H2CO";
                break;
            case 21:
                molname = "HOCl";
                break;
            case 22:
                molname = "N2";
                break;
            case 23:
                molname = "HCN";
                break;
            case 24:
                molname = "CH3Cl";
                break;
            case 25:
                molname = "H2O2";
                break;
            case 26:
                molname = "C2H2";
                break;
            case 27:
                molname = "C2H6";
                break;
            case 28:
                molname = "PH3";
                break;
            case 29:
                molname = "COF2";
                break;
            case 30:
                molname = "SF6";
                break;
            case 31:
                molname = "H2S";
                break;
            case 32:
                molname = "HCOOH";
                break;
            case 33:
                molname = "HO2";
                break;
            case 34:
                molname = "O";
                break;
            case 35:
                molname = "CIONO2";
                break;
            case 36:
                molname = "NO+";
                break;
            case 37:
                molname = "HOBr";
                break;
            case 38:
                molname = "C2H4";
                break;
            case 39:
                molname = "CH3OH";
                break;
            case 40:
                molname = "CH3Br";
                break;
            case 41:
                molname = "CH3CN";
                break;
            case 42:
                molname = "CF4";
                break;
            case 43:
                molname = "HNO2";
                break;
            case 44:
                molname = "CCl2F2";
                break;
            case 45:
                molname = "CCl3F";
                break;
            case 46:
                molname = "CH3CCl3";
                break;
            case 47:
                molname = "CCI4";
                break;
            case 48:
                molname = "CFCIO";
                break;
            case 49:
                molname = "CHCIF2";
                break;
            default:
                molname = "not implemented";
                break;
        }

        return molname;
    }

    /// <summary>
    /// Lists non-loopback IPv4 addresses of all adapters, running or not, for interface selection.
    /// Selected marks the adapter whose ID is in the static m_EthernetDeviceId, set by
    /// SetEthernetDevice or picked automatically by the detection thread.
    /// </summary>
    public TDLInterface[] GetActiveInterfaceList()
    {
        NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

        // The array is sized for one address per adapter, grows for an adapter with more, and is
        // trimmed afterwards. Every IPv4 address becomes its own entry. The ID is compared before
        // it is checked for emptiness, so an empty chosen ID selects nothing.
        TDLInterface[] if_list = new TDLInterface[adapters.Length];
        uint nInterfaceCount = 0;
        foreach (NetworkInterface adapter in adapters)
        {
            foreach (UnicastIPAddressInformation add in adapter.GetIPProperties().UnicastAddresses)
            {
                if (add.Address.AddressFamily.Equals(AddressFamily.InterNetwork))
                {
                    if (System.Net.IPAddress.IsLoopback(add.Address)) continue;

                    bool bSelected = (m_EthernetDeviceId == adapter.Id && "" != m_EthernetDeviceId);
                    if (nInterfaceCount == if_list.Length) Array.Resize(ref if_list, if_list.Length + 1);
                    if_list[nInterfaceCount++] = new TDLInterface(adapter.Name, adapter.Id, adapter.OperationalStatus.Equals(OperationalStatus.Up), bSelected, add.Address.ToString());
                }
            }
        }

        Array.Resize(ref if_list, (int)nInterfaceCount);

        return if_list;
    }

    /// <summary>
    /// Synchronous read through CollectAsyncData. On success PolynomData holds the coefficients
    /// from the response; on failure it is an empty array. The 1 is the same value SetFittAxis
    /// passes.
    /// </summary>
    public bool GetFittAxis(out float[] PolynomData)
    {

        UInt32 cookie;

        byte[] message = Proto.BuildFittAxisReadRequest(1, out cookie);

        bool answer = false;
        ReceiveElement received_element = null;

        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            PolynomData = ((ReceiveFittAxis)received_element).m_fPolynomData;
            return true;
        }
        else
        {
            PolynomData = new float[0];
            return false;
        }
    }

  
    /// <summary>
    /// Synchronous read of the device's spectrum axis. When the response arrives, OnDataReceived
    /// also copies it into clsRemote.s_AftData.m_targetinfo. On failure every output is zero, false
    /// or an empty array.
    /// </summary>
    public bool GetAftInfo(out UInt32 TargetAftVersion, out UInt32 SampleNr, out double start_wz, out double end_wz, out bool bAxisValid, out double[] x_axis_wz)
    {

        UInt32 cookie;

        byte[] message = Proto.BuildAftReadRequest(m_IsLegacyConnect, out cookie);

        bool answer = false;
        ReceiveElement received_element = null;

        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            TargetAftVersion = ((ReceiveAftReadResponse)received_element).m_u32AftVersion;
            SampleNr = ((ReceiveAftReadResponse)received_element).m_u32SampleNr;
            start_wz = ((ReceiveAftReadResponse)received_element).m_fStartWZ;
            end_wz = ((ReceiveAftReadResponse)received_element).m_fEndWZ;
            bAxisValid = ((ReceiveAftReadResponse)received_element).m_bAxisValid;
            x_axis_wz = ((ReceiveAftReadResponse)received_element).m_axis_wz;
            return true;
        }
        else
        {
            TargetAftVersion = 0;
            SampleNr = 0;
            start_wz = 0;
            end_wz = 0;
            bAxisValid = false;
            x_axis_wz = new double[0];
            return false;
        }
    }

    /// <summary>
    /// Derives gas labels from the sensor type of the last info packet. gasname2 stays "none" for
    /// single-gas types, and an unknown or unmatched type, or no info packet yet, yields "GAS".
    /// </summary>
    public SensorTypes GetSensorType(out string gasname1, out string gasname2)
    {
        gasname2 = "none";
        // before the first info packet the sensor type is unknown
        SensorTypes sensorType = (null == m_targetInfo) ? SensorTypes.SENSOR_SINGLE_unknown : m_targetInfo.SensorType;

        switch (sensorType)
        {
            // Dual types list gases in the order written here, which is not always the order in
            // the enum name: SENSOR_DUAL_CO_CO2 gives CO2 first and CO second.
            case SensorTypes.SENSOR_DUAL_CO_CO2: gasname1 = "CO2"; gasname2 = "CO"; break;
            case SensorTypes.SENSOR_DUAL_HCN_NH3: gasname1 = "HCN"; gasname2 = "NH3"; break;
            case SensorTypes.SENSOR_DUAL_NH3_H2O: gasname1 = "H2O"; gasname2 = "NH3"; break;
            case SensorTypes.SENSOR_DUAL_HCL_H2O: gasname1 = "HCl"; gasname2 = "H2O"; break;
            case SensorTypes.SENSOR_DUAL_CH4_CO: gasname1 = "CH4"; gasname2 = "CO"; break;
            case SensorTypes.SENSOR_DUAL_CH4_H2O: gasname1 = "CH4"; gasname2 = "H2O"; break;
            case SensorTypes.SENSOR_DUAL_H2S_CO2: gasname1 = "H2S"; gasname2 = "CO2"; break;
            
            case SensorTypes.SENSOR_SINGLE_CH4_ppm:
            case SensorTypes.SENSOR_SINGLE_CH4_percent: gasname1 = "CH4"; break;
            case SensorTypes.SENSOR_TRIPLE_CO_G2: gasname1 = "CO"; gasname2 = "G2"; break;

            case SensorTypes.SENSOR_SINGLE_CO_ppm:
            case SensorTypes.SENSOR_SINGLE_CO_percent: gasname1 = "CO"; break;

            case SensorTypes.SENSOR_SINGLE_CO2_ppm:
            case SensorTypes.SENSOR_SINGLE_CO2_percent: gasname1 = "CO2"; break;
            case SensorTypes.SENSOR_SINGLE_H2O_ppm: gasname1 = "H2O"; break;
            case SensorTypes.SENSOR_TRIPLE_H2S_G2: gasname1 = "H2S"; gasname2 = "G2"; break;
            case SensorTypes.SENSOR_SINGLE_H2S_ppm:
            case SensorTypes.SENSOR_SINGLE_H2S_percent: gasname1 = "H2S"; break;
            case SensorTypes.SENSOR_TRIPLE_HCL_G2:
            case SensorTypes.SENSOR_TRIPLE_HCL_PEW: gasname1 = "HCL"; gasname2 = "G2"; break;
            case SensorTypes.SENSOR_SINGLE_HCL_ppm:
            case SensorTypes.SENSOR_SINGLE_HCL_percent: gasname1 = "HCL"; break;
            case SensorTypes.SENSOR_SINGLE_NH3_ppm:
            case SensorTypes.SENSOR_SINGLE_NH3_percent: gasname1 = "NH3"; break;
            case SensorTypes.SENSOR_SINGLE_unknown:
            default: gasname1 = "GAS"; break;


        }

        return sensorType;
    }

    /// <summary>
    /// Reads a named parameter with the VT_UI4 tag. The -1 written on failure cannot be told apart
    /// from a real -1, so callers must check the return value.
    /// </summary>
    public bool GetTDLParam_long(string ParamName, out Int32 ParamValue)
    {
        UInt32 cookie;
        bool answer = false;
        ReceiveElement received_element = null;

        byte[] message = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "VT_UI4", out cookie);
        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            // The answer object is cast to TFIO_Int32 first. If the device answers with another
            // type, the cast throws InvalidCastException in the caller.
            ParamValue = (Int32)(TFIO_Int32)((ReceiveParamResponse)received_element).Value;
            return true;
        }
        else
        {
            ParamValue = -1;
            return false;
        }
    }

    /// <summary>
    /// Same pattern with the VT_R4 tag; failure writes -1 to ParamValue.
    /// </summary>
    public bool GetTDLParam_float(string ParamName, out float ParamValue)
    {
        UInt32 cookie;
        bool answer = false;
        ReceiveElement received_element = null;

        byte[] message = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "VT_R4",out cookie);
        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            ParamValue = (TFIO_Float32)((ReceiveParamResponse)received_element).Value;
            return true;
        }
        else
        {
            ParamValue = -1;
            return false;
        }
    }

    /// <summary>
    /// Forces a full collection and waits until queued finalizers have run, including
    /// ~DeviceCommunication for any instance that is no longer reachable.
    /// </summary>
    public void callGarbageCollection()
    {
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
    }
    /// <summary>
    /// Reads a one-byte parameter; any value above zero counts as true.
    /// </summary>
    public bool GetTDLParam_bool(string ParamName, out bool ParamValue)
    {
        UInt32 cookie;
        bool answer = false;
        ReceiveElement received_element = null;

        byte[] message = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "VT_UI1", out cookie);
        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            ParamValue = 0 < (int)(TFIO_Int8)((ReceiveParamResponse)received_element).Value;
            return true;
        }
        else
        {
            ParamValue = false;
            return false;
        }
    }

    /// <summary>
    /// On failure the history is null, not an empty array, so callers must check the result before
    /// using it.
    /// </summary>
    public bool GetCalibrationHistory(out TCalHistElement[] calibration_history)
    {


        UInt32 cookie;

        byte[] message = Proto.BuildGetCalHistRequest(m_IsLegacyConnect, out cookie);

        ReceiveElement received_element = null;
        bool answer = false;

        answer = CollectAsyncData(message, cookie, out received_element);
        
        if (answer == true && received_element != null)
        {
            ReceiveCalHistData data = (ReceiveCalHistData)received_element;
            calibration_history = data.m_history;
            return true;
        }
        else
        {
            calibration_history = null;
            return false;
        }
    }

    /// <summary>
    /// Synchronous read of identification data. ReceiveISMData's constructor takes the article
    /// before the order number, and the assignments here map both back to their named outputs.
    /// </summary>
    public bool GetISMData(out string serial, out string serial_shaft, out string order_nr, out string article_nr, out bool isNewInstrument, out UInt32 ProductionState)
    {

        UInt32 cookie;

        byte[] message = Proto.BuildGetISMRequest(m_IsLegacyConnect, out cookie);

        ReceiveElement received_element = null;
        bool answer = false;

        answer = CollectAsyncData(message, cookie, out received_element);

        if (answer == true && received_element != null)
        {
            ReceiveISMData data = (ReceiveISMData)received_element;
            serial = data.m_serial;
            serial_shaft = data.m_serial_shaft;
            order_nr = data.m_ordernr;
            article_nr = data.m_article;
            isNewInstrument = data.m_isNew;
            ProductionState = data.m_production_state;
            return true;
        }
        else
        {
            serial = "";
            serial_shaft = "";
            order_nr = "";
            article_nr = "";
            isNewInstrument = false;
            ProductionState = 32;
            return false;
        }
    }

    /// <summary>
    /// Answers from the cached m_Config without network traffic. It succeeds once a temperature,
    /// pressure or mbar@20mA reading has arrived and never turns back to false.
    /// </summary>
    public bool GetEnvironmentSettings(out double PathLength_mm,
                                       out double Temperature_C,
                                       out double Pressure_hPA,
                                       out selector selectP,
                                       out selector selectT,
                                       out UInt32 DetailedStatus)
    {
        if (m_Config.IsInitialized)
        {

            // Path length is cached in centimetres; times 10 gives millimetres, e.g. 2.5 cm
            // becomes 25 mm.
            PathLength_mm = 10 * m_Config.m_PathLength;
            Temperature_C = m_Config.m_Temperature;
            Pressure_hPA = m_Config.m_Pressure;
            selectP = m_Config.m_PressureSelector;
            selectT = m_Config.m_TemperatureSelector;
            DetailedStatus = m_Config.Status;
            return true;
        }
        else
        {
            PathLength_mm = 0;
            Temperature_C = 0;
            Pressure_hPA = 0;
            selectP = selector.isfixed;
            selectT = selector.isfixed;
            DetailedStatus = 0;
            return false;
        }
    }

    /// <summary>
    /// Reads the has_analog_out byte with the same tag that SetDirectAnalogOutFeature writes.
    /// </summary>
    public bool GetDirectAnalogOutFeature(out bool hasAnalogOut)
    {

        string PropName = "has_analog_out";

        UInt32 cookie;
        bool answer = false;
        ReceiveElement received_element = null;

        byte[] message = Proto.BuildParamReadRequest(m_IsLegacyConnect, PropName, "VT_UI1", out cookie);
        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            hasAnalogOut = ((bool)((TFIO_Int8)((ReceiveParamResponse)received_element).Value));
            return true;
        }
        else
        {
            hasAnalogOut = false;
            return false;
        }
    }

    /// <summary>
    /// Failure yields 1.0 here, unlike the -1 written by GetTDLParam_float.
    /// </summary>
    public bool GetBeamsplitterRatio(out float bs_ratio)
    {

        bool answer = false;

        string PropName = "TRS_weight";
        UInt32 cookie;
        ReceiveElement received_element = null;
        byte[] message = Proto.BuildParamReadRequest(m_IsLegacyConnect, PropName, "VT_R4", out cookie);
        answer = CollectAsyncData(message, cookie, out received_element);
        if (answer == true && received_element != null)
        {
            bs_ratio = (TFIO_Float32)((ReceiveParamResponse)received_element).Value;
            return true;
        }
        else
        {
            bs_ratio = 1.0f;
            return false;
        }
    }

    /// <summary>
    /// Refused for legacy connects or while disconnected, without sending anything. Otherwise a
    /// synchronous read; pressure values come from indices 0 and 1 and temperature values from 2
    /// and 3 of the response.
    /// </summary>
    public bool Get_ExternalMapping(out byte PressureSelector, out float PressureValue1, out float PressureValue2, out byte TmSelector, out float TmValue1, out float TmValue2)
    {
        if (m_IsLegacyConnect || !m_IsConnected)
        {
            PressureSelector = 0;
            PressureValue1 = 0;
            PressureValue2 = 0;
            TmSelector = 0;
            TmValue1 = 0;
            TmValue2 = 0;

            return false;
        }

        UInt32 cookie;

        byte[] message = Proto.BuildGetExtMapRequest(m_IsLegacyConnect, out cookie);

        ReceiveElement received_element = null;
        bool answer = false;

        answer = CollectAsyncData(message, cookie, out received_element);
        
        if (answer == true && received_element != null)
        {
            ReceiveExtMapData data = (ReceiveExtMapData)received_element;
            PressureSelector = data.m_P_Select;
            TmSelector = data.m_T_Select;
            PressureValue1 = data.m_Pressure1;
            PressureValue2 = data.m_Pressure2;
            TmValue1 = data.m_Temp1;
            TmValue2 = data.m_Temp2;
            return true;
        }
        else
        {
            PressureSelector = 0;
            PressureValue1 = 0;
            PressureValue2 = 0;
            TmSelector = 0;
            TmValue1 = 0;
            TmValue2 = 0;

            return false;
        }
    }

    public Proto.TFIO_InfoPacket[] GetTargetInfoList()
    {
        return m_targetInfoList.ExportList();
    }
    #region public set methods

    /// <summary>
    /// Runs a write and returns the device's answer in element. cookies[0] belongs to message_set
    /// and cookies[1] to message_get. Non-legacy devices answer the write itself with a response
    /// that carries the stored value. On legacy connects OnDataReceived ignores that response, so
    /// the write is only queued and the value is read back with message_get.
    /// </summary>
    private bool SetTDLParam(byte[] message_set, byte[] message_get, UInt32[] cookies, out ReceiveElement element)
    {
        bool answer = false;

        if (m_IsLegacyConnect)
        {
            // EnqueuePacket refuses while disconnected or with 50 packets pending; then no
            // read-back is attempted.
            if (!m_detThread.EnqueuePacket(message_set))
            {
                element = null;
                return false;
            }
            answer = CollectAsyncData(message_get, cookies[1], out element);
        }
        else
        {
            answer = CollectAsyncData(message_set, cookies[0], out element);
        }

        // An error packet makes CollectAsyncData return true with a null element, which also
        // counts as failure here.
        if (answer == false || element == null) return false;

        return true;
    }
    /// <summary>
    /// On success ParamValue is replaced by the value the device reports back, which may differ
    /// from the value written. On failure it becomes -17.
    /// </summary>
    public bool SetTDLParam_long(string ParamName, ref Int32 ParamValue, bool IsPermanent)
    {
        Type storageType = typeof(UInt32);
        UInt32[] cookies = new UInt32[2];
        ReceiveElement element = null;
        byte[] message_set = null;
        byte[] message_get = null;

        message_set = Proto.BuildParamWriteRequest(m_IsLegacyConnect, ParamName, storageType, ParamValue, IsPermanent, out cookies[0]);
        message_get = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "VT_UI4", out cookies[1]);


        if (SetTDLParam(message_set,message_get, cookies, out element))
        {
            ParamValue = (Int32)((TFIO_Int32)((ReceiveParamResponse)element).Value);
            return true;
        }
        else
        {
            ParamValue = -17;
            return false;
        }
    }

    public bool SetTDLParam_float(string ParamName, ref float ParamValue, bool IsPermanent)
    {
        Type storageType = typeof(float);
        UInt32[] cookies = new UInt32[2];
        ReceiveElement element = null;
        byte[] message_set = null;
        byte[] message_get = null;

        message_set = Proto.BuildParamWriteRequest(m_IsLegacyConnect, ParamName, storageType, ParamValue, IsPermanent, out cookies[0]);
        message_get = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "VT_R4", out cookies[1]);

        if (SetTDLParam(message_set, message_get, cookies, out element))
        {
            ParamValue = (TFIO_Float32)((ReceiveParamResponse)element).Value;
            return true;
        }
        else
        {
            ParamValue = -17f;
            return false;
        }
    }

    /// <summary>
    /// Returns the same string it leaves in ParamValue: the device's value, or "" on failure, so an
    /// empty stored value and a failure look alike.
    /// </summary>
    public string SetTDLParam_string(string ParamName, ref string ParamValue, bool IsPermanent)
    {
        Type storageType = typeof(string);
        UInt32[] cookies = new UInt32[2];
        string NewValue = ParamValue;
        ReceiveElement element = null;
        byte[] message_set = null;
        byte[] message_get = null;

        message_set = Proto.BuildParamWriteRequest(m_IsLegacyConnect, ParamName, storageType, NewValue, IsPermanent, out cookies[0]);
        message_get = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "varchar", out cookies[1]);

        if (SetTDLParam(message_set, message_get, cookies, out element))
        {
            ParamValue = (string)((ReceiveParamResponse)element).Value;
            return ParamValue;
        }
        else
        {
            ParamValue = "";
            return ParamValue;
        }
    }

    /// <summary>
    /// The bool travels as one byte, 1 or 0, and is read back with the VT_UI1 tag; any value above
    /// zero counts as true.
    /// </summary>
    public bool SetTDLParam_bool(string ParamName, ref bool ParamValue, bool IsPermanent)
    {
        Type storageType = typeof(byte);
        UInt32[] cookies = new UInt32[2];
        byte bNewValue = ((ParamValue) ? (byte)1 : (byte)0);
        ReceiveElement element = null;
        byte[] message_set = null;
        byte[] message_get = null;

        message_set = Proto.BuildParamWriteRequest(m_IsLegacyConnect, ParamName, storageType, bNewValue, IsPermanent, out cookies[0]);
        message_get = Proto.BuildParamReadRequest(m_IsLegacyConnect, ParamName, "VT_UI1", out cookies[1]);

        if (SetTDLParam(message_set, message_get, cookies, out element))
        {
            ParamValue = 0 < (int)(TFIO_Int8)((ReceiveParamResponse)element).Value;
            return true;
        }
        else
        {
            ParamValue = false;
            return false;
        }
    }

    /// <summary>
    /// Writes the current UTC time as whole seconds since the Unix epoch, truncated to Int32,
    /// permanently under "Production Time [s]"; e.g. 90.9 seconds after the epoch is stored as 90.
    /// </summary>
    public bool SetProductionPassed()
    {
        System.DateTime nowUTC = System.DateTime.UtcNow;
        System.DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        double secondes = (nowUTC - epoch).TotalSeconds;
        Int32 nTime = (Int32)secondes;

        string strKey = "Production Time [s]";

        return this.SetTDLParam_long(strKey, ref nTime, true);
    }

    /// <summary>
    /// Needs exactly four coefficients; any other length returns false without sending anything.
    /// </summary>
    public bool SetFittAxis(float[] fPolynomParam)
    {

        if (4 != fPolynomParam.Length) return false;

        UInt32 cookie;

        byte[] message = Proto.BuildFittAxisUpdateRequest(1, fPolynomParam, out cookie);

        bool answer = false;
        ReceiveElement received_element;

        answer = CollectAsyncData(message, cookie, out received_element);

        // True once an answer carrying the cookie arrives within the retries.
        return answer;
    }

    /// <summary>
    /// Accepts 0.01 to 0.99 inclusive. It writes a static field on Proto, so the setting applies to
    /// every instance.
    /// </summary>
    public bool SetSimilarityTolerance(double tolerance)
    {
        if (0.01 <= tolerance && 0.99 >= tolerance)
        {
            Proto.m_similarity_tolerance = tolerance;
            return true;
        }
        else return false;
    }

    /// <summary>
    /// Only queued, never awaited, and OnDataReceived ignores UPDATE_ISM_DATA_RESPONSE, so true
    /// means only that the packet entered the send queue.
    /// </summary>
    public bool SetISMData(string serial, string serial_shaft, string order_nr, string article_nr)
    {

        UInt32 cookie;

        byte[] message = Proto.BuildSetISMRequest(m_IsLegacyConnect, serial, serial_shaft, article_nr, order_nr, out cookie);

        return (m_detThread.EnqueuePacket(message));

    }

    /// <summary>
    /// Queued without waiting for an answer, like the other calibration starts. The current target
    /// info is passed to the builder, which is why a missing info packet returns false.
    /// </summary>
    public bool StartFactoryCalibration(float gas_ppm, float cal_temperature_c, float cal_pressure_hPa)
    {

        UInt32 cookie;

        // without a device info packet there is no target to calibrate
        if (null == m_targetInfo) return false;

        byte[] message = Proto.BuildFactCalRequest(m_IsLegacyConnect, gas_ppm, cal_temperature_c, cal_pressure_hPa,m_targetInfo, out cookie);

        return (m_detThread.EnqueuePacket(message));

    }

    public bool StartProcessCalibration(int adj_cal_select, float gas_ppm)
    {


        UInt32 cookie;

        // without a device info packet there is no target to calibrate
        if (null == m_targetInfo) return false;

        byte[] message = Proto.BuildProcCalRequest(m_IsLegacyConnect, adj_cal_select, gas_ppm, m_targetInfo, out cookie);

        return (m_detThread.EnqueuePacket(message));

    }

    public bool StartOnePointCalibration(int adj_cal_select, float gas_ppm, float cal_temperature_c, float cal_pressure_hPa, float cal_pathlen_cm)
    {

        UInt32 cookie;

        // without a device info packet there is no target to calibrate
        if (null == m_targetInfo) return false;

        byte[] message = Proto.BuildOnePointCalRequest(m_IsLegacyConnect, adj_cal_select, gas_ppm, cal_temperature_c, cal_pressure_hPa, cal_pathlen_cm, m_targetInfo, out cookie);

        return (m_detThread.EnqueuePacket(message));

    }

    /// <summary>
    /// Writes TRS_weight through SetTDLParam_float; ratio receives the read-back value, or -17 on
    /// failure.
    /// </summary>
    public bool SetBeamsplitterRatio(ref float ratio, bool isPermanent)
    {
        string PropName;

        PropName = "TRS_weight";

        bool answer = false;

        answer = SetTDLParam_float(PropName, ref ratio, isPermanent);

        return answer;
    }

    /// <summary>
    /// Values are packed as pressure 1, pressure 2, temperature 1, temperature 2, the same order
    /// Get_ExternalMapping reads back. Only queued; the result says nothing about the device
    /// accepting it.
    /// </summary>
    public bool Set_ExternalMapping(byte bPressureSelector, float fltPressureValue1, float fltPressureValue2, byte bTmSelector, float fltTmValue1, float fltTmValue2)
    {
        if (m_IsLegacyConnect || !m_IsConnected) return false;

        UInt32 cookie;

        float[] values = new float[4] {fltPressureValue1, fltPressureValue2, fltTmValue1, fltTmValue2 };

        byte[] message = Proto.BuildSetExtMapRequest(m_IsLegacyConnect, bPressureSelector, bTmSelector, values, out cookie);

        return (m_detThread.EnqueuePacket(message));
    }

    /// <summary>
    /// Converts millimetres to the device's centimetre parameter and back. 25 mm is written as 2.5,
    /// and a read-back of 2.5 returns 25 mm. On failure the -17 from SetTDLParam_float becomes -170
    /// mm.
    /// </summary>
    public bool SetPathLength(ref float pathlength_mm, bool isPermanent)
    {
        bool answer = false;
        float value = pathlength_mm / 10.0f;

        string PropName;

        PropName = "O-Laenge [cm]";

        answer = SetTDLParam_float(PropName, ref value, isPermanent);

        pathlength_mm = value * 10.0f;

        return answer;
    }

    public bool SetDirectAnalogOutFeature(ref bool hasAnalogOut, bool isPermanent)
    {
        bool answer = false;
        string PropName;

        PropName = "has_analog_out";

        answer = SetTDLParam_bool(PropName, ref hasAnalogOut, isPermanent);

        return answer;
    }

    
    /// <summary>
    /// Only stores the static ID. The detection thread notices that it differs from
    /// m_ActiveEthernetDeviceId, resolves that adapter's IPv4 address and rebinds the socket if the
    /// address changed. An empty ID returns to automatic selection while disconnected.
    /// </summary>
    public bool SetEthernetDevice(string deviceId)
    {
        m_EthernetDeviceId = deviceId;
        return true;
    }

    /// <summary>
    /// Returns false only when no remote client callback is registered. Exceptions from building
    /// the request or from the callback are swallowed, so true means only that the call was
    /// attempted.
    /// </summary>
    public bool SetNewSpektrumParameter(double OPL_cm, double P_mBar, double T_degC, double NSL, double[] GasesPPM)
    {
        if (null == clsRemote.s_AftData.cbClientRemote)
        {
            return false;
        }
        else
        {
            try
            {
                clsRemote.s_AftData.m_ServerRequest = new TServerRequestArgs(P_mBar, T_degC, OPL_cm, NSL, GasesPPM);
                clsRemote.s_AftData.cbClientRemote.IPC_DataCallBack();

            }
            catch (Exception)
            {

            }

            return true;
        }
    }



   
    /// <summary>
    /// Arbitrates between spectrum sources through m_AFT_source and the shared clsRemote source.
    /// With no owner, a remote source below 10 is adopted and the request sent. With an owner, only
    /// the matching source may send a mode other than off, and remote source 10 releases ownership
    /// and switches output off. Example: owner 3 and remote 3 with signal mode sends; remote 5
    /// returns false; remote 10 resets both to 0 and sends off.
    /// </summary>
    public bool SendAFTSpectrum(E_Gas_Modes e_gas_mode, E_Gas_Flags e_gas_flags)
    {
        // in case a gui or the remote requested mode off
        // Remote must also reset its source variable   


        if (m_AFT_source == 0)
        {
            // this is the only chance to set the source: None or Remote will not set it

            if (clsRemote.s_AftData.m_AFT_source < 10)
            {
                m_AFT_source = clsRemote.s_AftData.m_AFT_source;
            }

            return SendAFTSpectrum_excecute(e_gas_mode, e_gas_flags);
        }
        else
        {
            if (m_AFT_source == clsRemote.s_AftData.m_AFT_source && 0 < (byte)e_gas_mode)
            {
                return SendAFTSpectrum_excecute(e_gas_mode, e_gas_flags);
            }
            else if (10 == clsRemote.s_AftData.m_AFT_source)
            {
                // reset source and turn signal/background off

                m_AFT_source = 0;
                clsRemote.s_AftData.m_AFT_source = 0;
                return SendAFTSpectrum_excecute(E_Gas_Modes.E_GAS_Mode_Off, 0);
            }
            else
            {
                return false;
            }
        }
        
    }
        /// <summary>
        /// Setzt die Spektrumdaten im Gerät bzw. schaltet die Spektrumvorgabe ab
        /// </summary>
    public bool SendAFTSpectrum_excecute(E_Gas_Modes e_gas_mode, E_Gas_Flags e_gas_flags)
    {
        
            UInt32 cookie;

            byte[] message;

            if (e_gas_mode == E_Gas_Modes.E_GAS_Mode_Off)
            {
                message = Proto.BuildAFTSpectrumUpdateRequest(m_IsLegacyConnect, out cookie);
            }
            else
            {
                // check if values are valid

                if (null == clsRemote.s_AftData.m_arrDbl_X ||
                    null == clsRemote.s_AftData.m_arrDbl_Y)
                {
                    return false;
                }

                if (clsRemote.s_AftData.m_arrDbl_X.Length != clsRemote.s_AftData.m_arrDbl_Y.Length)
                {
                    return false;
                }

                message = Proto.BuildAFTSpectrumUpdateRequest(m_IsLegacyConnect, e_gas_mode, e_gas_flags, clsRemote.s_AftData.m_arrDbl_X, clsRemote.s_AftData.m_arrDbl_Y, clsRemote.s_AftData.m_P_Reading, clsRemote.s_AftData.m_T_Reading, clsRemote.s_AftData.m_OPL_Reading, out cookie);
            }

            return (m_detThread.EnqueuePacket(message));
        
    }

    #endregion

    #region internal

    /*
     * 
     * this function is called by the connection watchdog to 
     * check target is active
     * 
     */
    protected virtual void OnProbeDisconnect()
    {
        if (!m_IsConnected) return;

        // Runs on the detection thread, and only in loop passes where nothing waits to be sent.
        TimeSpan ts = DateTime.Now - m_targetLastContact;

        // A negative age means the clock went back; it is treated like a timeout so that the
        // connection cannot stay open indefinitely.
        if ((TIMEOUT_MAX_SECONDS_CONNECT <= ts.TotalSeconds) || (0 > ts.TotalSeconds)) // changed nach jahreswechsel in norwegen
        {
            SetConnectionState(false, false);
            // Also drops analyzers not heard from for 10 seconds or more.
            m_targetInfoList.TargetInfoClean();
        }
    }

    /// <summary>
    /// This and the following On... methods return early without subscribers and otherwise pass the
    /// invocation list to HandleRaiseEvent.
    /// </summary>
    protected virtual void OnEnvironmentReceived(object sender, EnvEventArgs a)
    {
        if (RaiseEnvironmentEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseEnvironmentEvent.GetInvocationList());
    }

    protected virtual void OnEnvironment2Received(object sender, EnvEventArgs2 a)
    {
        if (RaiseEnvironment2Event == null) return;
        HandleRaiseEvent(sender, a, RaiseEnvironment2Event.GetInvocationList());
    }

    protected virtual void OnMeasurementReceived(object sender, MeasurementEventArgs a)
    {
        if (RaiseMeasurementEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseMeasurementEvent.GetInvocationList());
    }

    protected virtual void OnDiagrammdata2Received(object sender, Diagramm2EventArgs a)
    {
        if (RaiseDiagramm2Event == null) return;
        HandleRaiseEvent(sender, a, RaiseDiagramm2Event.GetInvocationList());
    }

    protected virtual void OnFitt2DdataReceived(object sender, Fitt2DEventArgs a)
    {
        if (RaiseFitt2DEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseFitt2DEvent.GetInvocationList());
    }

    protected virtual void OnDiagrammdataReceived(object sender, DiagrammEventArgs a)
    {
        if (RaiseDiagrammEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseDiagrammEvent.GetInvocationList());
    }

    protected virtual void OnRawdataReceived(object sender, RawdataEventArgs a)
    {
        if (RaiseRawdataEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseRawdataEvent.GetInvocationList());
    }

    protected virtual void OnDiagnosticReceived(object sender, DiagnosticEventArgs a)
    {
        if (RaiseDiagnosticEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseDiagnosticEvent.GetInvocationList());
    }

    protected virtual void OnProgressReceived(object sender, ProgressEventArgs a)
    {
        if (RaiseProgressEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseProgressEvent.GetInvocationList());
    }

    protected virtual void OnNewConfigId(object sender, ConfigIdEventArgs a)
    {
        if (RaiseConfigurationIdEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseConfigurationIdEvent.GetInvocationList());
    }


    protected virtual void OnLegacyAnalyzer(object sender, LegacyAnalyzerEventArgs a)
    {
        if (RaiseLegacyAnalyzerEvent == null) return;
        HandleRaiseEvent(sender, a, RaiseLegacyAnalyzerEvent.GetInvocationList());
    }


    protected virtual void OnRaiseConnect2Event(object sender, ConnectEvent2Args a)
    {
       
            if (RaiseConnect2Event == null) return;
            HandleRaiseEvent(sender, a, RaiseConnect2Event.GetInvocationList());
        
    }

    protected virtual void OnRaiseConnectEvent(object sender, ConnectEventArgs a)
    {
        
            if (RaiseConnectEvent == null) return;
            HandleRaiseEvent(sender, a, RaiseConnectEvent.GetInvocationList());
        
    }

    protected virtual void OnRaiseAFTNewSpectrum(object sender, AFTNewSpectrumEventArgs a)
    {

        if (RaiseAFTNewSpectrumEvent == null) return;

        HandleRaiseEvent(sender, a, RaiseAFTNewSpectrumEvent.GetInvocationList());

    }

    /// <summary>
    /// Calls each subscriber separately through DynamicInvoke, so a throwing subscriber is skipped
    /// and the rest still run. Handlers run on the calling thread, which for packet events is the
    /// detection thread.
    /// </summary>
    protected virtual void HandleRaiseEvent(object sender, EventArgs a, Delegate[] list)
    {
        object[] p = new object[2]; p[0] = sender; p[1] = a;

        if (list != null)
        {
            foreach (Delegate d in list)
            {
                try
                {
                    d.DynamicInvoke(p);
                }
                catch (System.Exception)
                {
                    // subscriber did something wrong -> discard event
                }
            }
        }
    }

    /// <summary>
    /// Writes the cached status and path length into the register snapshot before it is published.
    /// The path length goes in as an integer of the value times 10, truncated, e.g. 2.5 cm gives
    /// 25.
    /// </summary>
    void helper_PatchRegisters()
    {
        m_Config.m_Registers.rtdp_status = m_Config.Status;
        m_Config.m_Registers.mpc_status = (uint)(m_Config.m_PathLength * 10);
    }

    /// <summary>
    /// Kernmethode zur Verarbeitung der Antworten vom TDLwintel via UDP
    /// </summary>
    /// <remarks>
    /// repräsentiert den Behandlungsprozess für die übergebenen Datenpakete
    /// </remarks>
    /// <param name="buffer">the buffer to be processed</param>
    /// <param name="fromEP">the sender endpoint</param>
    protected virtual int OnDataReceived(byte[] buffer, IPEndPoint fromEP)
    {
        // Parses the header from the start of the datagram; every check below reads from it.
        TFIO_Header header = new TFIO_Header(ref buffer);

        // A new AnalyzerDevice is created whenever sender or magic word differs from the last
        // packet, so its report state starts over for each change.
        if (!m_lastAnalyzer.IsEqualTo(fromEP, header.MagicWord))
            m_lastAnalyzer = new AnalyzerDevice(fromEP, header.IsLegacy(), header.MagicWord);

        // Legacy packets are dropped unless accepted; the legacy event fires only when
        // AnalyzerDevice.Report returns true for this sender.
        if (header.IsLegacy() && !m_acceptLegacy)
        {
            if (m_lastAnalyzer.Report()) OnLegacyAnalyzer(this, new LegacyAnalyzerEventArgs(m_lastAnalyzer.m_EndPoint.Address.ToString()));
            return -1;
        }

        if (!header.IsValid()) return -1;   // not a valid header 


        // With a preselected address, only info packets are taken from other senders, so the
        // analyzer list keeps filling.
        if (!m_ipPreselectedAddress.Equals(IPAddress.None) && !m_ipPreselectedAddress.Equals(fromEP.Address))
            if (header.PacketType != PacketTypes.FIO_PACKET_TYPE_DELIVER_INFO)
                return -1;

        // Without a target only info packets can select one, so every data packet is dropped until
        // then.
        if (m_target == null && (header.PacketType != PacketTypes.FIO_PACKET_TYPE_DELIVER_INFO))
        {
            // none selected target: ignore every packet except target info...
            return -1;
        }


        // if it is data accept without checking id
        if (header.PacketType != PacketTypes.FIO_PACKET_TYPE_DELIVER_INFO && m_target != null)
        {
            // Only packets from the target's address count as contact, and only while connected;
            // packets from other addresses end here.
            if (fromEP.Address.Equals(m_target.Address))
            {
                if (m_IsConnected == true)
                {
                    m_targetLastContact = DateTime.Now;
                }
            }
            else
            {
                return -1;
            }
        }

        switch (header.PacketType)
        {

            #region REQUEST_DATA_ACK

            // This acknowledgement is what establishes the connection; the legacy flag comes from
            // its header.
            case PacketTypes.FIO_PACKET_TYPE_REQUEST_DATA_ACK:
                if (m_IsConnected == false)
                {
                    SetConnectionState(true, header.IsLegacy());
                }
                // An 8-byte payload is a configuration ID. While no synchronous request is
                // running, a changed ID triggers a read of all configuration parameters, whose
                // answers reach m_Config as READ_PARAM_RESPONSE. The stored ID starts at 0, so the
                // first ack with any nonzero ID counts as a change.
                if (sizeof(UInt64) == header.LoadSize)
                {
                    if (!m_AsyncReceiverActive)
                    {
                        UInt64 value = (UInt64)new TFIO_Int64(ref buffer, TFIO_Header.Length);
                        if (m_Config.UpdateConfigurationID(value))
                        {
                            ReadParamList(m_Config.ConfigurationIDs, m_Config.ConfigurationTypes);
                            OnNewConfigId(this, new ConfigIdEventArgs(value));
                        }
                    }
                }
                // real data will follow
                break;

            #endregion

            #region DELIVER_DATA


        case PacketTypes.FIO_PACKET_TYPE_DELIVER_DATA:
                // Raw data packets refresh the register snapshot and the status, but not the
                // connection.
                TFIO_DataPacket dataPacket = new TFIO_DataPacket(ref buffer, TFIO_Header.Length);

                clsRemote.s_AftData.m_RawDataCounter++;

                

                OnRawdataReceived(this, new RawdataEventArgs(dataPacket.m_signal, dataPacket.m_filter, dataPacket.m_CoaddedScans));

                // needed when legacy devices change to sensor pcb
                m_Config.m_Registers = dataPacket.m_registers.registers;
                // For legacy headers bit 21 (mask 0xffdfffff) is cleared from the status; other
                // headers keep all bits.
                m_Config.Status = (!header.IsLegacy()) ? (header.DetailedStatus) : (header.DetailedStatus & 0xffdfffffU);

                break;
            #endregion
            #region DELIVER_MEASUREMENT

            case PacketTypes.FIO_PACKET_TYPE_DELIVER_MEASUREMENT:

                // Taken from every measurement header, before the packet body is parsed.
                m_target_UTC_timestamp = header.utcLinuxTimeStamp;



                // Legacy connects use the older packet layout. With legacy accepted the newer
                // event set is raised; otherwise the older diagram, measurement and environment
                // events.
                if (m_IsLegacyConnect)
                {

                    // Any parse or handler exception ends this branch quietly, and events not yet
                    // raised for this packet are skipped.
                    try
                    {

                        var lMeasurementPacket = new TFIO_MeasurementPacket(ref buffer, TFIO_Header.Length);

                        if (m_acceptLegacy)
                        {
                            OnDiagrammdata2Received(this, new Diagramm2EventArgs(lMeasurementPacket.m_measurement,
                                                                                  lMeasurementPacket.m_simulation,
                                                                                  lMeasurementPacket.m_peakdata,
                                                                                  lMeasurementPacket.SpecRange,
                                                                                  lMeasurementPacket.ScanID));

                            // TargetInfoPacket and config pkts (503,504) are not available here


                            if (m_Config.IsInitialized)
                            {
                                OnEnvironment2Received(this, new EnvEventArgs2(m_Config.m_PathLength,
                                                                               m_Config.m_PressureSelector,
                                                                               m_Config.m_TemperatureSelector,
                                                                               m_Config.Status,
                                                                               lMeasurementPacket.ResultParam(m_Config.Status & 0xffdfffffU)));
                            }

                            // Patched before the diagnostic event, so subscribers see the current
                            // status and path length in the registers.
                            helper_PatchRegisters();

                            OnDiagnosticReceived(this, new DiagnosticEventArgs(m_Config.m_Registers));

                        }
                        else
                        {
                            OnDiagrammdataReceived(this, new DiagrammEventArgs(lMeasurementPacket.m_measurement,
                                                                            lMeasurementPacket.m_simulation,
                                                                            lMeasurementPacket.m_peakdata));
                            OnMeasurementReceived(this, new MeasurementEventArgs(lMeasurementPacket.gas_ppm,
                                                                                 lMeasurementPacket.transmission));
                            if (m_Config.IsInitialized)
                            {
                                OnEnvironmentReceived(this, new EnvEventArgs(m_Config.m_PathLength,
                                                                             lMeasurementPacket.temperature,
                                                                             lMeasurementPacket.pressure,
                                                                             m_Config.m_PressureSelector,
                                                                             m_Config.m_TemperatureSelector,
                                                                             m_Config.Status));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        // Non-legacy devices send the newer layout, which carries the result
                        // parameters directly.
                        var lMeasurementPacket = new TFIO_MeasurementPacket2(ref buffer, TFIO_Header.Length);

                        // Diagram data is published only when both measurement and simulation
                        // arrays have samples.
                        if (0 != lMeasurementPacket.m_measurement.Length && 0 != lMeasurementPacket.m_simulation.Length)
                        {
                            OnDiagrammdata2Received(this, new Diagramm2EventArgs(lMeasurementPacket.m_measurement,
                                                                                 lMeasurementPacket.m_simulation,
                                                                                 lMeasurementPacket.m_peakdata,
                                                                                 lMeasurementPacket.SpecRange,
                                                                                 lMeasurementPacket.ScanID));
                        }
                        // Environment data needs the configuration cache to be valid; before that,
                        // only diagnostic and measurement events follow.
                        if (m_Config.IsInitialized)
                        {
                            OnEnvironment2Received(this, new EnvEventArgs2(m_Config.m_PathLength,
                                                                            m_Config.m_PressureSelector,
                                                                            m_Config.m_TemperatureSelector,
                                                                            m_Config.Status,
                                                                            lMeasurementPacket.ResultParam));
                        }



                        // put register snapshot on the next level
                        helper_PatchRegisters();

                        OnDiagnosticReceived(this, new DiagnosticEventArgs(m_Config.m_Registers));

                        OnMeasurementReceived(this, new MeasurementEventArgs(lMeasurementPacket.gas_ppm,
                                                                            lMeasurementPacket.transmission));

                    }
                    catch
                    {
                    }
                }
                break;
            #endregion
        // Published only when the packet's status flag is set; a packet that fails to parse is
        // discarded.
        case PacketTypes.FIO_PACKET_TYPE_DELIVER_FITT2D:
                try
                {
                    TFIO_Packet_DeliverFitt2D lFittPacket = new TFIO_Packet_DeliverFitt2D(ref buffer, TFIO_Header.Length);
                    if (lFittPacket.GetStatus)
                    {
                        OnFitt2DdataReceived(this, new Fitt2DEventArgs(lFittPacket.GetArrayData,
                                                                        lFittPacket.GetStartindex,
                                                                        lFittPacket.GetSamplePos,
                                                                        lFittPacket.GetMoleculesPerSamplePos,
                                                                        lFittPacket.GetMoleculePerRow));
                    }
                }
                catch
                {
                }
                break;

            #region DELIVER_INFO

            case PacketTypes.FIO_PACKET_TYPE_DELIVER_INFO:

                // Info packets are parsed from any sender, even ones rejected as a target, because
                // they feed the analyzer list.
                TFIO_InfoPacket info = new TFIO_InfoPacket(ref buffer, TFIO_Header.Length);

                m_targetInfoList.TargetInfoRefresh(info);

                if (info.IsConnected && !m_IsConnected)
                {
                    // collect other connected analyzers
                    break;
                }

                // Neither side connected: a free device may become the target, but only if no
                // target is chosen yet or the current target is the preselected one.
                if (!info.IsConnected && !m_IsConnected)
                {
                    // check if device was not connected and is no longer preselected
                    // never touch preselected devices
                    if (m_target == null || m_ipPreselectedAddress.Equals(m_target.Address))
                    {
                        // another device may send first, this is accepted:
                        m_target = fromEP;
                        m_targetInfo = info;

                        // Selecting a target does not connect yet. The forced data request passes
                        // the send lock that holds while disconnected, and the device's
                        // REQUEST_DATA_ACK completes the connection.
                        m_detThread.EnqueuePacket(Proto.BuildDataRequest(header.IsLegacy()), fromEP, true);
                    }
                    break;
                }

                // from now on device on line must be connected
                if (null != m_target && fromEP.Address.Equals(m_target.Address))
                {
                    if (m_IsConnected)
                    {
                        // the calibration channel is chosen by the host, not reported by the device
                        info.eActiveChannel = m_targetInfo.eActiveChannel;
                        m_targetInfo = info;

                        // Each info refresh from the target renews the data request.
                        m_detThread.EnqueuePacket(Proto.BuildDataRequest(m_IsLegacyConnect), fromEP);
                    }
                    else
                    {
                        // already on the way to disconnect
                        if (!m_ipPreselectedAddress.Equals(fromEP.Address))
                        {
                            // forget about last selected
                            m_target = null;
                        }
                    }
                }
                break;

            #endregion

            #region
            case PacketTypes.FIO_PACKET_TYPE_DELIVER_PROGRESS:

                // Progress packets are forwarded without checking whether anyone waits for them.
                TFIO_ProgressPacket progress = new TFIO_ProgressPacket(ref buffer, TFIO_Header.Length);

                OnProgressReceived(this, new ProgressEventArgs(progress.Title, progress.u32Actual, progress.u32Set));
                break;
            #endregion


                /*
                 * is the avalanche of data containing responses / error handling
                 */

            #region FIO_PACKET_TYPE_READ_AXIS_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_READ_AXIS_RESPONSE:

                // The answer cases below share one pattern: parse, wrap in a ReceiveElement and
                // queue it with the header cookie, but only while a synchronous request waits;
                // otherwise the parsed answer is discarded.
                TFIO_FittAxisPacket readAxis = new TFIO_FittAxisPacket(ref buffer, TFIO_Header.Length);

                ReceiveElement readAxisElement = new ReceiveFittAxis(readAxis.m_nAxisType, readAxis.m_nParamNr, readAxis.m_fPolynomData);

                if (m_AsyncReceiverActive)
                {
                    m_ReceiveElements.Enqueue(new RcvQueueElement(readAxisElement, header.Cookie));
                    m_RcvEvent.Set();
                }

                break;
            #endregion
            #region FIO_PACKET_TYPE_UPDATE_AXIS_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_UPDATE_AXIS_RESPONSE:

                TFIO_FittAxisPacket updatedAxis = new TFIO_FittAxisPacket(ref buffer, TFIO_Header.Length);

                ReceiveElement updatedAxisElement = new ReceiveFittAxis(updatedAxis.m_nAxisType, updatedAxis.m_nParamNr, updatedAxis.m_fPolynomData);

                if (m_AsyncReceiverActive)
                {
                    m_ReceiveElements.Enqueue(new RcvQueueElement(updatedAxisElement, header.Cookie));
                    m_RcvEvent.Set();
                }

                break;
            #endregion
            #region FIO_PACKET_TYPE_READ_ISM_DATA_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_READ_ISM_DATA_RESPONSE:

                TFIO_ISM_Packet ism = new TFIO_ISM_Packet(ref buffer, TFIO_Header.Length);

                ReceiveElement ismElement = new ReceiveISMData(ism.m_serial, ism.m_serial_shaft, ism.m_article, ism.m_ordernr, ism.IsNew(), ism.ProductionState());

                if (m_AsyncReceiverActive)
                {
                    m_ReceiveElements.Enqueue(new RcvQueueElement(ismElement, header.Cookie));
                    m_RcvEvent.Set();
                }

                break;
            #endregion
            #region FIO_PACKET_TYPE_READ_EXT_MAP_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_READ_EXT_MAP_RESPONSE:

                TFIO_ExtMap_Packet extMap = new TFIO_ExtMap_Packet(ref buffer, TFIO_Header.Length);

                ReceiveElement extMapElement = new ReceiveExtMapData(extMap.m_P_select, extMap.m_T_select, extMap.m_Values);

                if (m_AsyncReceiverActive)
                {
                    m_ReceiveElements.Enqueue(new RcvQueueElement(extMapElement, header.Cookie));
                    m_RcvEvent.Set();
                }

                break;
            #endregion
            #region FIO_PACKET_TYPE_UPDATE_PARAM_RESPONSE
            // Queued only for non-legacy connects; legacy writes are confirmed by SetTDLParam
            // reading the value back instead.
            case PacketTypes.FIO_PACKET_TYPE_UPDATE_PARAM_RESPONSE:

                if (m_AsyncReceiverActive)
                {
                    if (!m_IsLegacyConnect)
                    {
                        TFIO_ParamRequest resp = new TFIO_ParamRequest(ref buffer, TFIO_Header.Length, (int)header.LoadSize);

                        if (m_AsyncReceiverActive)
                        {
                            ReceiveElement paramElement = new ReceiveParamResponse(resp.ParamName, resp.ReadObject);
                            m_ReceiveElements.Enqueue(new RcvQueueElement(paramElement, header.Cookie));
                            m_RcvEvent.Set();
                        }
                    }
                }
                break;
            #endregion
            #region FIO_PACKET_TYPE_READ_PARAM_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_READ_PARAM_RESPONSE:
                {
                    TFIO_ParamRequest resp = new TFIO_ParamRequest(ref buffer, TFIO_Header.Length, (int)header.LoadSize);

                    // Always updates the cached configuration, even when nobody waits; this is how
                    // the answers to ReadParamList arrive.
                    m_Config.UpdateReading(resp.ParamName, resp.ReadObject);

                    if (m_AsyncReceiverActive)
                    {
                        ReceiveElement paramElement = new ReceiveParamResponse(resp.ParamName, resp.ReadObject);
                        m_ReceiveElements.Enqueue(new RcvQueueElement(paramElement, header.Cookie));
                        m_RcvEvent.Set();
                    }
                }
                break;
            #endregion
            #region FIO_PACKET_TYPE_UPDATE_ISM_DATA_RESPONSE
            // The answer to SetISMData is accepted and ignored.
            case PacketTypes.FIO_PACKET_TYPE_UPDATE_ISM_DATA_RESPONSE:
                break;
            #endregion
            #region FIO_PACKET_TYPE_READ_CAL_HIST_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_READ_CAL_HIST_RESPONSE:

                TFIO_CalHist_Packet calHist = new TFIO_CalHist_Packet(ref buffer, TFIO_Header.Length);

                ReceiveElement calHistElement = new ReceiveCalHistData(calHist.m_history);

                if (m_AsyncReceiverActive)
                {
                    m_ReceiveElements.Enqueue(new RcvQueueElement(calHistElement, header.Cookie));
                    m_RcvEvent.Set();
                }

                break;
            #endregion
            #region FIO_PACKET_TYPE_AFT_READ_SPECTRUM_RESPONSE
            case PacketTypes.FIO_PACKET_TYPE_AFT_READ_SPECTRUM_RESPONSE:

                TFIO_AFT_ReadResponse aftResponse = new TFIO_AFT_ReadResponse(ref buffer, TFIO_Header.Length);

                // Updates the shared target info for the remote side whether or not a request
                // waits, and needs m_targetInfo from an earlier info packet for the sensor type.
                clsRemote.s_AftData.m_targetinfo = new TTargetInfo(aftResponse.u32VectorSampleNr, aftResponse.f64VectorStartWZ, aftResponse.f64VectorEndWZ, aftResponse.bAxisIsValid, aftResponse.x_axis_wz, m_targetInfo.SensorType);

                ReceiveElement aftElement = new ReceiveAftReadResponse(aftResponse.u32AFT_Version, aftResponse.u32VectorSampleNr, aftResponse.f64VectorStartWZ, aftResponse.f64VectorEndWZ, aftResponse.bAxisIsValid, aftResponse.x_axis_wz);

                if (m_AsyncReceiverActive)
                {
                    m_ReceiveElements.Enqueue(new RcvQueueElement(aftElement, header.Cookie));
                    m_RcvEvent.Set();
                }

                break;
            #endregion
            #region FIO_PACKET_TYPE_ERROR
            case PacketTypes.FIO_PACKET_TYPE_ERROR:

                TFIO_ErrorPacket errorPacket = new TFIO_ErrorPacket(ref buffer, TFIO_Header.Length);

                if (m_AsyncReceiverActive)
                {
                    // An error answer is queued with a null element under its cookie.
                    // CollectAsyncData then stops retrying, and callers see failure through their
                    // null check.
                    m_ReceiveElements.Enqueue(new RcvQueueElement(null, header.Cookie));
                    m_RcvEvent.Set();
                }


                break;
            #endregion
        }

        // Reports the consumed length to ReceiveData; ignored packets returned -1 above.
        return (int)(header.LoadSize + TFIO_Header.nHeaderSize);
    }
    #endregion



    #region local helper
    // called after SetConnectionState to make sure everything is in place
    private void ReadParamList(String[] ParamList, String[] TypeList)
    {

        int cIdIndex = -1;
       
        foreach (String ID in ParamList)
        {
            cIdIndex++;

            UInt32 cookie;

            byte[] message = Proto.BuildParamReadRequest(m_IsLegacyConnect, ID, TypeList[cIdIndex], out cookie);

            m_detThread.EnqueuePacket(message);
        }
    }

    /// <summary>
    /// Resetting the event drops any stale signal left from before this request.
    /// </summary>
    private bool ActivateAsyncReceiver()
    {
        m_AsyncReceiverActive = true;
        m_RcvEvent.Reset();
        return true;
    }

    private bool DeactivateAsyncReceiver()
    {
        m_AsyncReceiverActive = false;
        return true;
    }

    // sends a request and waits for the answer carrying the same cookie (up to 5 attempts)
    private bool CollectAsyncData(byte[] message, UInt32 cookie, out ReceiveElement received_element)
    {
        // Each attempt queues the request again and waits up to 1800 ms, so a silent device blocks
        // the caller for about 9 s, and m_lockThis holds every other synchronous caller for that
        // long. The loop also ends once disconnected, and a send refused by EnqueuePacket uses up
        // an attempt without waiting.
        bool answer = false;
        int nAttempts = 5;

        received_element = null;

        // Disconnected callers fail at once with a null element and nothing is sent.
        if (!m_IsConnected) return false;

        lock (m_lockThis)
        {
            ActivateAsyncReceiver();

            while (0 < nAttempts && !answer && m_IsConnected)
            {
                answer = m_detThread.EnqueuePacket(message);

                if (answer)
                    answer = CollectAsyncData(cookie, out received_element, new TimeSpan(0, 0, 0, 0, 1800));

                nAttempts--;
            }

            DeactivateAsyncReceiver();
        }

        return answer;
    }

    /// <summary>
    /// Waits on m_RcvEvent for at most maxSpan in total, measured by the stopwatch so that repeated
    /// wakeups do not extend it. Each wakeup drains the queue and discards elements carrying other
    /// cookies, so only the answer to this request is returned.
    /// </summary>
    private bool CollectAsyncData(UInt32 cookie, out ReceiveElement received_element, TimeSpan maxSpan)
    {
        received_element = null;

        Stopwatch watch = new Stopwatch();
        watch.Start();

        while (true)
        {
            TimeSpan remaining = maxSpan - watch.Elapsed;

            if (0 >= remaining.TotalMilliseconds) return false;

            if (m_RcvEvent.WaitOne(remaining))
            {
                // Reset before draining. Enqueueing takes the same SyncRoot lock, so a packet
                // queued during the drain waits and then sets the event again for the next pass.
                m_RcvEvent.Reset();

                // the detection thread enqueues and clears concurrently
                lock (m_ReceiveElements.SyncRoot)
                {
                    while (0 < m_ReceiveElements.Count)
                    {
                        RcvQueueElement queued = (RcvQueueElement)m_ReceiveElements.Dequeue();
                        if (queued.Cookie == cookie)
                        {
                            received_element = queued.Element;
                            return true;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only place where the connection state flips. It first syncs the detection thread's send
    /// lock, the mode and the receive queue, then either announces the connection with the target's
    /// IP and MAC or resets target selection and announces the loss with empty values.
    /// </summary>
    private void SetConnectionState(bool isConnected, bool IsLegacyConnect)
    {
        int nAddr = 0;

        m_detThread.SetState(isConnected);
        m_IsLegacyConnect = IsLegacyConnect;
        m_ReceiveElements.Clear();
        m_AsyncReceiverActive = false;

        if (isConnected == true)
        {
            m_targetLastContact = DateTime.Now;
            m_IsConnected = true;

            // local scope
            nAddr = IPAddress.NetworkToHostOrder((int)m_targetInfo.u32IpAddr);
            IPAddress lAddr = new IPAddress(BitConverter.GetBytes(nAddr));
            string strIP = lAddr.ToString();
            // local scope
            string modified_string = m_targetInfo.MacAddress.Replace(":", "");
            UInt64 nMAC = Convert.ToUInt64(modified_string, 16);

            if (m_acceptLegacy)
            {
                OnRaiseConnect2Event(this, new ConnectEvent2Args(nMAC, strIP, m_targetInfo.Version, isConnected, IsLegacyConnect));
            }
            else
            {
                OnRaiseConnectEvent(this, new ConnectEventArgs(nMAC, strIP, m_targetInfo.Version, isConnected));
            }
        }
        else
        {
            // target is disconnceted: put everything in defaul states


            m_IsConnected = false;
            m_target_UTC_timestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);


            // check the preselected address variables
            if (IPAddress.None == m_ipPreselectedAddress)
            {

                // nothings preselected: search for all devices, delete given target
                m_target = null;
            }
            else
            {
                // If the lost target was the preselected one, the preselection is cleared;
                // otherwise the preselected address becomes the new target on Proto.targetPort.
                if (m_target.Address.Equals(m_ipPreselectedAddress))
                {
                    m_ipPreselectedAddress = IPAddress.None;
                    m_target = null;
                }
                else
                {
                    m_target = new IPEndPoint(m_ipPreselectedAddress, Proto.targetPort);
                }
            }

            // Clearing it makes the detection thread resolve the adapter again before its next
            // send.
            m_ActiveEthernetDeviceId = "";

            if (m_acceptLegacy)
            {
                OnRaiseConnect2Event(this, new ConnectEvent2Args(0, "", "", false, false));
            }
            else
            {
                OnRaiseConnectEvent(this, new ConnectEventArgs(0, "", "", false));
            }
        }
    }

    public void exitIPC()
    {

        m_aftIPC.ExitIPC();
      
    }

    /// <summary>
    /// Builds the detection thread and starts it as a background thread, then resets target state,
    /// creates the configuration cache and hooks up the spectrum callback and IPC. The thread
    /// reaches this object only through the three callbacks.
    /// </summary>
    private void init()
    {

        m_acceptLegacy = false;

        m_lockThis = new object();

        m_detThread = new DetectionThread(new ReceiveDataHandler(OnDataReceived), new ProbeDisconnectHandler(OnProbeDisconnect), new IsConnectedHandler(IsConnected));
        m_tSearch = new Thread(new ThreadStart(m_detThread.ThreadProcedure));
        // a background thread does not keep the host's process alive
        m_tSearch.IsBackground = true;
        m_tSearch.Start();

        m_proto = new Proto();

        m_target = null;        // unknown device // accept first valid responding one
        m_targetInfo = null;    // unknow device

        m_ActiveEthernetDeviceId = "";

        m_Config = new DeviceConfiguration();

        // Registers this instance's spectrum handler on the shared clsRemote data, replacing any
        // handler stored there before.
        clsRemote.s_AftData.cbAFTUpdateSpektrum = new dAFTUpdateSpectrum(this.AFTUpdateSpectrum);
        
        m_aftIPC.InitIPC();
        
    }


    /// <summary>
    /// Dispatches on source: 1 to 9 refresh the axis info, publish the spectrum and send it as
    /// signal; 10 publishes and switches output off; 66 only refreshes the axis info; 0 only
    /// publishes; any other value does nothing. Axis refreshes use the synchronous GetAftInfo,
    /// which blocks up to its retry limit when the device is silent and writes zeros when it fails.
    /// </summary>
    private void AFTUpdateSpectrum(double[] dblArrX, double[] dblArrY, double dblPressure, double dblTemperature, double dblPathLength, double dblNSL, double[] dblGasesPPM, int source = 0)
    {
        if (source > 0 && source < 10)
        {
            // signal spectrum: refresh the target axis info, publish and send to the device
            UInt32 nAftVersion;
            UInt32 nSampleNr;
            double start_wz;
            double end_wz;
            bool bAxisValid;
            double[] axis_wz;

            GetAftInfo(out nAftVersion, out nSampleNr, out start_wz, out end_wz, out bAxisValid, out axis_wz);
            clsRemote.s_AftData.m_targetinfo.m_x_is_valid = bAxisValid;
            clsRemote.s_AftData.m_targetinfo.m_start_x_wz = start_wz;
            clsRemote.s_AftData.m_targetinfo.m_end_x_wz = end_wz;
            clsRemote.s_AftData.m_targetinfo.m_axis_wz = axis_wz;
            clsRemote.s_AftData.m_targetinfo.m_SampleNr = nSampleNr;

            OnRaiseAFTNewSpectrum(this, new AFTNewSpectrumEventArgs(dblArrX, dblArrY, dblPressure, dblTemperature, dblPathLength, dblNSL, dblGasesPPM, source));
            // Goes through SendAFTSpectrum, so the source arbitration decides whether this
            // spectrum is actually sent.
            SendAFTSpectrum(E_Gas_Modes.E_GAS_Mode_Signal, 0);
        }
        else if (source == 10)
        {
            OnRaiseAFTNewSpectrum(this, new AFTNewSpectrumEventArgs(dblArrX, dblArrY, dblPressure, dblTemperature, dblPathLength, dblNSL, dblGasesPPM, source));
            // SendAFTSpectrum sees remote source 10 here when clsRemote has set it, and then
            // releases ownership.
            SendAFTSpectrum(E_Gas_Modes.E_GAS_Mode_Off, 0);
        }
        else if (source == 66)
        {
            // axis info request only
            UInt32 nAftVersion;
            UInt32 nSampleNr;
            double start_wz;
            double end_wz;
            bool bAxisValid;
            double[] axis_wz;

            GetAftInfo(out nAftVersion, out nSampleNr, out start_wz, out end_wz, out bAxisValid, out axis_wz);
            clsRemote.s_AftData.m_targetinfo.m_x_is_valid = bAxisValid;
            clsRemote.s_AftData.m_targetinfo.m_start_x_wz = start_wz;
            clsRemote.s_AftData.m_targetinfo.m_end_x_wz = end_wz;
            clsRemote.s_AftData.m_targetinfo.m_axis_wz = axis_wz;
            clsRemote.s_AftData.m_targetinfo.m_SampleNr = nSampleNr;
        }
        else if (source == 0)
        {
            OnRaiseAFTNewSpectrum(this, new AFTNewSpectrumEventArgs(dblArrX, dblArrY, dblPressure, dblTemperature, dblPathLength, dblNSL, dblGasesPPM, source));
        }
    }
    

    #endregion

    #region public
    /// <summary>
    /// Contructor
    /// </summary>
    /// <param name="fAutoConnect">UDP server wird automatisch initialisieren</param>
    public DeviceCommunication(bool fAutoConnect = true)
    {
        // A call without arguments binds to the parameterless constructor below, since C# prefers
        // the overload without optional parameters; both set up the same state before init.
        m_IsConnected = false;
        m_RcvEvent = new ManualResetEvent(false);
        // Synchronized because the detection thread enqueues while callers dequeue; 50 is only the
        // starting capacity.
        m_ReceiveElements = Queue.Synchronized(new Queue(50));

        // Placeholder so that m_lastAnalyzer is never null when the first packet arrives in
        // OnDataReceived.
        m_lastAnalyzer = new AnalyzerDevice(new IPEndPoint(0, 0), false, 0);

        m_fAutoConnect = fAutoConnect;
        init();
    }

    /// <summary>
    /// Contructor
    /// </summary>
    public DeviceCommunication()
    {
        m_IsConnected = false;
        m_RcvEvent = new ManualResetEvent(false);
        m_ReceiveElements = Queue.Synchronized(new Queue(50));
       
        m_lastAnalyzer = new AnalyzerDevice(new IPEndPoint(0, 0), false, 0);

        m_fAutoConnect = true;
        init();
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~DeviceCommunication()
    {
        // halt threads
        m_detThread.StopThread();
        // Waits at most 500 ms for ThreadProcedure to see the stop flag before the IPC channel is
        // closed.
        m_tSearch.Join(500);

        // card handling
        exitIPC();
        
    }

    /// <summary>
    /// current connection state
    /// </summary>
    /// <returns>true if a device is connected</returns>
    public bool IsConnected()
    {
        // Also passed to the detection thread, which uses it to decide whether adapters may be
        // scanned automatically.
        return m_IsConnected;
    }

    /// <summary>
    /// Pairs a parsed answer with the cookie from its packet header; a null element marks an error
    /// answer.
    /// </summary>
    private class RcvQueueElement
    {
        private ReceiveElement m_element = null;
        private UInt32 m_cookie = 0;

        public RcvQueueElement(ReceiveElement element, UInt32 cookie)
        {
            m_element = element;
            m_cookie = cookie;
        }

        public UInt32 Cookie { get { return m_cookie; } }

        public ReceiveElement Element { get { return m_element; } }
    }

    /* provide helper class for semi strong typed element enqueueing */

    private class ReceiveElement
    {
        /// <summary>
        /// Base type only. Callers cast to the subclass matching their request, so an answer of
        /// another type under the same cookie would throw InvalidCastException in the caller.
        /// </summary>
        public ReceiveElement()
        {
        }
    }

    private class ReceiveCalHistData : ReceiveElement
    {
        public TCalHistElement[] m_history;

        /// <summary>
        /// Keeps the history array as parsed from the packet; GetCalibrationHistory hands it out
        /// unchanged.
        /// </summary>
        public ReceiveCalHistData(TCalHistElement[] history)
        {
            m_history = history;
        }
    }

    private class ReceiveAftReadResponse : ReceiveElement
    {
        public UInt32 m_u32AftVersion;
        public UInt32 m_u32SampleNr;
        public double m_fStartWZ;
        public double m_fEndWZ;

        public bool m_bAxisValid;
        public double[] m_axis_wz;

        /// <summary>
        /// Holds the axis fields of one read answer; OnDataReceived builds it from the same fields
        /// it copies to the shared target info.
        /// </summary>
        public ReceiveAftReadResponse(UInt32 AftVersion, UInt32 samplenr, double start_wz, double end_wz, bool AxisValid, double[] axis_wz)
        {
            m_u32AftVersion = AftVersion;
            m_u32SampleNr = samplenr;
            m_fStartWZ = start_wz;
            m_fEndWZ = end_wz;
            m_bAxisValid = AxisValid;
            m_axis_wz = axis_wz;
        }
    }

    private class ReceiveFittAxis : ReceiveElement
    {
        public Int64 m_nType;
        public Int64 m_nParamNr;
        public float[] m_fPolynomData;

        /// <summary>
        /// Used for both read and update answers; callers read only the polynomial data.
        /// </summary>
        public ReceiveFittAxis(Int64 nType, Int64 nParamNr, float[] fPolyData)
        {
            m_nType = nType;
            m_nParamNr = nParamNr;
            m_fPolynomData = fPolyData;
        }
    }

    private class ReceiveISMData : ReceiveElement
    {
        public string m_serial;
        public string m_serial_shaft;
        public string m_ordernr;
        public string m_article;
        public bool m_isNew;
        public UInt32 m_production_state;

        /// <summary>
        /// Takes the article before the order number, unlike the order of the fields.
        /// </summary>
        public ReceiveISMData(string serial, string serial_shaft, string article, string ordernr, bool isNew, UInt32 production_state)
        {

            m_article = article;
            m_ordernr = ordernr;
            m_serial = serial;
            m_serial_shaft = serial_shaft;
            m_isNew = isNew;
            m_production_state = production_state;
        }
    }

    private class ReceiveExtMapData : ReceiveElement
    {
        public byte m_P_Select;
        public byte m_T_Select;
        public float m_Pressure1;
        public float m_Pressure2;
        public float m_Temp1;
        public float m_Temp2;

        /// <summary>
        /// Needs at least four values: pressure 1 and 2, then temperature 1 and 2.
        /// </summary>
        public ReceiveExtMapData(byte P_select, byte T_select, float[] values)
        {
            m_P_Select = P_select;
            m_T_Select = T_select;
            m_Pressure1 = values[0];
            m_Pressure2 = values[1];
            m_Temp1 = values[2];
            m_Temp2 = values[3];
        }
    }

    private class ReceiveParamResponse : ReceiveElement
    {
        private string m_ParamName;
        private object m_Value;

        /// <summary>
        /// Wraps the raw answer object; callers cast Value to the TFIO type matching the tag they
        /// requested.
        /// </summary>
        public ReceiveParamResponse(string ParamName, object value)
        {
            m_ParamName = ParamName;
            m_Value = value;
        }

        public object Value { get { return m_Value; } }
    }

    #endregion

    #region Device Configuration

    /// <summary>
    /// Cache of the parameters named in ConfIDs, filled one reading at a time by UpdateReading.
    /// IsInitialized turns true with the first temperature, pressure or mbar@20mA reading and never
    /// back.
    /// </summary>
    private class DeviceConfiguration
    {
        /// <summary>
        /// Parallel to ConfTypes: entry i is read with type tag i, so both arrays need the same
        /// length and order.
        /// </summary>
        private String[] ConfIDs =
        {
            "O-Laenge [cm]",
			"Pressure_Manual",
			"Temperature_Manual",
			"temp@4mA",
			"temp@20mA",
			"mbar@4mA",
			"mbar@20mA",
			"Temperatur [C]",
			"Druck [mBar]"
		};
        private String[] ConfTypes =
        {
			"VT_R4",
			"VT_UI1",
			"VT_UI1",
			"VT_R4",
			"VT_R4",
			"VT_R4",
			"VT_R4",
			"VT_R4",
			"VT_R4"
		};

        /// <summary>
        /// Starts at 0, so the first different ID reported counts as a change.
        /// </summary>
        private UInt64 m_ConfigurationID;
        private bool m_valid;

        /// <summary>
        /// Set from each raw data packet, masked for legacy headers; read by the environment events
        /// and helper_PatchRegisters.
        /// </summary>
        private UInt32 m_Status;

        public double m_PathLength;
        public selector m_PressureSelector;
        public selector m_TemperatureSelector;
        public double m_Temp4mA;
        public double m_Temp20mA;
        public double m_Pressure4mA;
        public double m_Pressure20mA;
        public double m_Temperature;
        public double m_Pressure;
        public TRegisters m_Registers;

        public DeviceConfiguration()
        {

            m_ConfigurationID = 0;

            m_valid = false;
        }

        public String[] ConfigurationIDs { get { return ConfIDs; } }

        public String[] ConfigurationTypes { get { return ConfTypes; } }

        public bool IsInitialized { get { return m_valid; } }


        public UInt32 Status
        {
            get
            {
                return m_Status;
            }
            set
            {
                m_Status = value;
            }
        }




        /// <summary>
        /// Returns true only when the ID differs from the stored one, and stores it in that case.
        /// </summary>
        public bool UpdateConfigurationID(UInt64 newID)
        {
            if (m_ConfigurationID == newID)
            {
                return false;
            }

            m_ConfigurationID = newID;
            return true;
        }


        /// <summary>
        /// Returns false for a null reading or an unknown name. Known names are stored; float
        /// values go through TFIO_Float32, so a reading of another type throws here.
        /// </summary>
        public bool UpdateReading(string ConfID, object reading)
        {
            bool known = true;

            if (reading == null) return false;

            switch (ConfID)
            {
                case "Temperatur [C]":
                    m_Temperature = (TFIO_Float32)reading;
                    m_valid = true;
                    break;

                case "Druck [mBar]":
                    m_Pressure = (TFIO_Float32)reading;
                    m_valid = true;
                    break;

                case "O-Laenge [cm]":
                    m_PathLength = (TFIO_Float32)reading;
                    break;

                case "temp@4mA":
                    m_Temp4mA = (TFIO_Float32)reading;
                    break;

                case "temp@20mA":
                    m_Temp20mA = (TFIO_Float32)reading;
                    break;

                case "mbar@4mA":
                    m_Pressure4mA = (TFIO_Float32)reading;
                    break;

                case "mbar@20mA":
                    m_Pressure20mA = (TFIO_Float32)reading;
                    m_valid = true;
                    break;

                case "Pressure_Manual":
                    bool bPresSelect = (bool)((TFIO_Int8)reading);
                    // A true byte maps to isfixed and a false one to isgauge; the temperature
                    // selector below follows the same rule.
                    m_PressureSelector = (bPresSelect) ? (selector.isfixed) : (selector.isgauge);
                    break;

                case "Temperature_Manual":
                    bool bTempSelect = (bool)((TFIO_Int8)reading);
                    m_TemperatureSelector = (bTempSelect) ? (selector.isfixed) : (selector.isgauge);
                    break;

                default:
                    known = false;
                    break;
            }

            return known;
        }
    }

    #endregion

    #region target info list
    private class TargetInfoList
    {

        ArrayList m_targetInfoList = new ArrayList();

        public TargetInfoList()
        {

        }

        /// <summary>
        /// Drops stale entries first, then stamps the packet with the current time and replaces the
        /// entry with the same MAC address or appends it. The return right after the replacement
        /// keeps the foreach from continuing over a list it has just changed, which ArrayList would
        /// reject with an exception.
        /// </summary>
        public void TargetInfoRefresh(TFIO_InfoPacket newPacket)
        {
            TargetInfoClean();
            newPacket.LastContact = DateTime.Now;
            foreach (TFIO_InfoPacket oldPacket in m_targetInfoList)
            {
                if (oldPacket.MacAddress == newPacket.MacAddress)
                {
                    m_targetInfoList[m_targetInfoList.IndexOf(oldPacket)] = newPacket;
                    return;
                }
            }

            m_targetInfoList.Add(newPacket);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet checked.
        /// </summary>
        public void TargetInfoClean()
        {
            DateTime nowTime = DateTime.Now;
            TimeSpan ts;

            for (int index = m_targetInfoList.Count - 1; index >= 0; index--)
            {
                ts = nowTime.Subtract(((TFIO_InfoPacket)m_targetInfoList[index]).LastContact);
                // An entry is removed after 10 s or more without contact.
                if (ts.TotalSeconds >= 10)
                {
                    m_targetInfoList.RemoveAt(index);
                }
            }
        }

        public TFIO_InfoPacket[] ExportList()
        {
            // Cleans first so an export never contains entries older than 10 seconds.
            TargetInfoClean();
            return ((TFIO_InfoPacket[])m_targetInfoList.ToArray(typeof(TFIO_InfoPacket)));
        }
    }
    #endregion

    #region detectionthread
    /// <summary>
    /// Helfer-Objekt für die Verwaltung des UDP-Servers.
    /// </summary>
    private class DetectionThread
    {
        // originally only one event could be raised but the DELIVER_LOCATEING
        // packet has to be considered alway so you MUST set a message handler
        private DateTime m_lastDT;

        /// <summary>
        /// Callbacks into DeviceCommunication for received packets, the disconnect probe and the
        /// connection state.
        /// </summary>
        private ReceiveDataHandler fnOnDataReceived;
        private ProbeDisconnectHandler fnOnProbeDisconnect;
        private IsConnectedHandler fnIsConnected;

        /// <summary>
        /// Cleared by StopThread; ThreadProcedure checks it once per loop pass.
        /// </summary>
        private bool m_bRunning = true;
        /// <summary>
        /// 1 while connected, 0 otherwise; with 0 only forced packets are queued.
        /// </summary>
        private int m_State = 0;

        /// <summary>
        /// Capped at 50 by EnqueuePacket; drained completely in each sending pass of
        /// ThreadProcedure.
        /// </summary>
        private Queue m_ToSend = Queue.Synchronized(new Queue(50));   // callers enqueue, the thread dequeues

        private Socket m_socket = null;
        /// <summary>
        /// ReceiveFrom overwrites it with the sender of the last datagram, and EnqueuePacket and
        /// SendData use it when no destination is given; it starts as Any:0.
        /// </summary>
        private EndPoint m_remoteEP = null;
        private byte[] m_receiveBuffer = null;

        // internal unique broadcast ID's to prevent fooling the devices with old broadcast packets
        private UInt32 u_BroadcastID = 0;

        /// <summary>
        /// Public flag behind AutosyncTime, read in BroadcastInfo.
        /// </summary>
        public bool m_bSyncTimeInfo = false;

        public DetectionThread(ReceiveDataHandler receiveDelegate,
                                 ProbeDisconnectHandler probeDisconnectDelegate,
                                 IsConnectedHandler connectedDelegate)
        {

            // 0x4000 = 16384 bytes, reused for every datagram; ReceiveData copies each packet out
            // before handing it on.
            m_receiveBuffer = new byte[0x4000];
            m_remoteEP = new IPEndPoint(IPAddress.Any, 0);
            m_lastDT = DateTime.Now;
            fnOnDataReceived = receiveDelegate;
            fnOnProbeDisconnect = probeDisconnectDelegate;
            fnIsConnected = connectedDelegate;
            m_State = 0;
            m_socket = null;

        }


        ~DetectionThread()
        {
            closeSocket();
        }

        // return false in case of socket error: thread should get some break 'cos lots of read errors will probably be raised
        private bool initSocket(ref IPAddress address)
        {
            if (getActiveIPAddress(ref address))
            {
                if (null != m_socket)
                {
                    // m_socket is alive: get sender endpoint
                    IPEndPoint lep = (IPEndPoint)m_socket.LocalEndPoint;
                    if (lep.Address.Equals(address))
                        return true;        // still up and running

                    // needs a new communication point: close devive socket
                    closeSocket();
                }
                // open new socket, not bound to port 8313!!!;
                try
                {
                    m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    m_socket.ReceiveTimeout = 1; // ms

                    // auorisiere Akteptanz Broadcast auf Port
                    m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    // auorisiere Zugriff auf den gleichen Port durch mehrere Klienten
                    m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, true);


                    // Port 0 lets the system choose a free local port on the chosen address.
                    m_socket.Bind(new IPEndPoint(address, 0));
                }
                catch (Exception)
                {
                    // close socket and return
                    closeSocket();
                    return false;
                }

                return true;
            }
            else
            {
                closeSocket();
                return false;
            }
        }

        private void closeSocket()
        {
            if (null != m_socket)
                m_socket.Close();
            m_socket = null;
        }


        public void StopThread()
        {
            m_bRunning = false;
        }

        public void SetState(bool isConnected)
        {
            m_State = (isConnected) ? (1) : (0);
        }

        public bool EnqueuePacket(byte[] message, bool force) { return EnqueuePacket(message, null, force); }
        public bool EnqueuePacket(byte[] message) { return EnqueuePacket(message, null, false); }
        public bool EnqueuePacket(byte[] message, IPEndPoint remoteEP) { return EnqueuePacket(message, remoteEP, false); }
        /// <summary>
        /// Returns false while disconnected unless forced, or when 50 packets are pending. A null
        /// endpoint falls back to m_remoteEP as it stands at enqueue time.
        /// </summary>
        public bool EnqueuePacket(byte[] message, IPEndPoint remoteEP, bool force)
        {
            // only allow send packets if connected
            // connect stuff ist send broadcast
            if ((0 == m_State) && (!force)) return false;

            if (50 <= m_ToSend.Count) return false; // buffer full: drop packet

            if (null == remoteEP)
                remoteEP = (IPEndPoint)m_remoteEP;

            m_ToSend.Enqueue(new sendmessage(message, remoteEP));
            return true;
        }


        /// <summary>
        /// Sends an info request once more than BROADCAST_INTERVAL seconds have passed, or at once
        /// when the clock went back. u_BroadcastID counts broadcasts and its lowest bit drives the
        /// first constructor argument: odd counts pass true, even ones false.
        /// </summary>
        private void BroadcastInfo()
        {
            // un-selected devices will only accept frequent
            // broadcast message: repeated selector packet
            DateTime now = DateTime.Now;
            if (((now - m_lastDT).TotalSeconds > BROADCAST_INTERVAL) ||
                 (now - m_lastDT).TotalSeconds < 0)      // 24 hor adjustment nach jahreswechsel in norwegen
            {
                u_BroadcastID++;
                m_lastDT = now;

                // Time info is added only when syncing is on and a device is connected.
                bool add_time_info = (m_bSyncTimeInfo && 0 < m_State);
                TFIO_RequestInfo select = new TFIO_RequestInfo(0 < (u_BroadcastID & 0x01), Proto.GetNextCookie(), add_time_info);
                BroadcastDataDirect(select.GetNetworkBuffer(), Proto.targetPort);
            }
        }


        /// <summary>
        /// Resolves the IPv4 address of the chosen adapter. While none is chosen and nothing is
        /// connected, it scans running adapters for a link-local address and stores that adapter's
        /// ID; with several, the last one found wins. If the chosen adapter is already active, it
        /// returns true and leaves address_v4 as the caller passed it. Otherwise it takes the first
        /// non-loopback IPv4 address of that adapter if it is up; with none, address_v4 becomes
        /// None and the result is false.
        /// </summary>
        private bool getActiveIPAddress(ref IPAddress address_v4)
        {
            if ("" == DeviceCommunication.m_EthernetDeviceId)
            {
                // nobody has choosen the interface: get
                if (false == fnIsConnected())
                {
                    // get default address
                    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in adapters)
                    {
                        if (adapter.OperationalStatus.Equals(OperationalStatus.Up))
                        {
                            foreach (UnicastIPAddressInformation add in adapter.GetIPProperties().UnicastAddresses)
                            {
                                if (add.Address.AddressFamily.Equals(AddressFamily.InterNetwork))
                                {
                                    if (add.Address.Equals(IPAddress.Loopback)) continue;
                                    // select link-local 169.254.xx.xx networks
                                    if (((BitConverter.ToUInt32(add.Address.GetAddressBytes(), 0)) & 0xffff) == 0xfea9)
                                        DeviceCommunication.m_EthernetDeviceId = adapter.Id;
                                }
                            }
                        }
                    }
                }
            }

            if ("" != DeviceCommunication.m_EthernetDeviceId)
            {
                if (DeviceCommunication.m_ActiveEthernetDeviceId.Equals(DeviceCommunication.m_EthernetDeviceId))
                {
                    return true;
                }
                else
                {
                    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in adapters)
                    {
                        if (adapter.Id != DeviceCommunication.m_EthernetDeviceId)
                            continue;
                        if (adapter.OperationalStatus.Equals(OperationalStatus.Up))
                        {
                            foreach (UnicastIPAddressInformation add in adapter.GetIPProperties().UnicastAddresses)
                            {
                                if (add.Address.AddressFamily.Equals(AddressFamily.InterNetwork))
                                {
                                    if (IPAddress.IsLoopback(add.Address)) continue;
                                    address_v4 = add.Address;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            address_v4 = IPAddress.None;
            return false;
        }

        /// <summary>
        /// Sends through a short-lived socket bound to the main socket's local port on the active
        /// address, which both sockets' address reuse allows. Socket errors are swallowed and the
        /// socket is always closed.
        /// </summary>
        public void BroadcastData(byte[] message, Int16 targetPort)
        {
            IPAddress activeAddress = IPAddress.None;
            if (!getActiveIPAddress(ref activeAddress))
            {
                return;
            }

            // c# standard style sockets do not support separate broadcast sockets
            Socket tempSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // auorisiere Akteptanz Broadcast auf Port
            tempSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            // auorisiere Zugriff auf den gleichen Port durch mehrere Klienten
            tempSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            // Needs m_socket to be open, since the temporary socket shares its port.
            int LocalPort = ((IPEndPoint)m_socket.LocalEndPoint).Port;

            try
            {

                tempSocket.Bind(new IPEndPoint(activeAddress, LocalPort));

                tempSocket.SendTo(message, new IPEndPoint(IPAddress.Broadcast, targetPort));
            }
            catch (SocketException)
            {
                // Reason: device is in use port is blocked.
            }
            finally
            {
                tempSocket.Close();
            }
        }

        /// <summary>
        /// Broadcasts through the main socket, on which initSocket enabled broadcasting; socket
        /// errors are ignored.
        /// </summary>
        public void BroadcastDataDirect( byte[] message, Int16 targetPort)
        {
            try
            {
                m_socket.SendTo(message, new IPEndPoint(IPAddress.Broadcast, targetPort));
            }
            catch (SocketException)
            {
                // Device is in use - port is blocked.
            }
        }

        /// <summary>
        /// True only if the whole message went out; any exception, including a closed socket, gives
        /// false.
        /// </summary>
        public bool SendData(byte[] message, IPEndPoint remoteEP)
        {
            if (null == remoteEP)
                remoteEP = (IPEndPoint)m_remoteEP;

            try
            {
                int sent = m_socket.SendTo(message, remoteEP);
                return (message.Length == sent);
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Handles datagrams while more are waiting, each was consumed and nothing waits to be
        /// sent. It returns false to leave early, when a packet was ignored or a send is pending,
        /// and ThreadProcedure then skips the socket check. An idle socket costs a 10 ms sleep
        /// before returning true.
        /// </summary>
        private bool ReceiveData()
        {
            int nBytesReceived;
            int nBytesConsumed;

            // A timeout of 0 microseconds checks readiness without blocking.
            bool bMoreData = m_socket.Poll(0, SelectMode.SelectRead);

            if (bMoreData == true)
            {
                while (bMoreData == true)
                {
                    try
                    {
                        nBytesReceived = m_socket.ReceiveFrom(m_receiveBuffer, ref m_remoteEP);

                        // do not use Array.Clone here

                        try
                        {
                            // Take and ToArray give the handler a new array exactly as long as the
                            // datagram, so the next receive can reuse the buffer.
                            nBytesConsumed = fnOnDataReceived(m_receiveBuffer.Take(nBytesReceived).ToArray(), (IPEndPoint)m_remoteEP);
                        }
                        catch (Exception)
                        {
                            // packet could not be parsed: discard it like any other ignored packet
                            nBytesConsumed = -1;
                        }

                        // Continues only if the packet was consumed and no packet waits to be
                        // sent, so sends are not held up behind a stream of incoming data.
                        if (((nBytesConsumed == nBytesReceived) ||
                            (0 < nBytesConsumed)) &&
                            (0 == m_ToSend.Count))
                        {
                            bMoreData = m_socket.Poll(0, SelectMode.SelectRead);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // A disposed socket ends the thread for good, not just this round.
                        bMoreData = false;
                        StopThread();
                        break;
                    }
                    catch (SocketException)
                    {
                        bMoreData = false;
                        break;
                    }
                }
            }
            else
            {
                /* pause if thread is already running fast */
                try
                {
                    Thread.Sleep(10);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (SocketException)
                {
                }
            }

            // after receiving let som other thing send garbage...
            return true;
        }

        /// <summary>
        /// Loop of the detection thread: make sure a socket exists, then either probe for a lost
        /// connection and broadcast when nothing is queued, or send every queued packet; then
        /// receive. A failed socket setup waits 1 s and retries.
        /// </summary>
        public void ThreadProcedure()
        {
            bool bIsSocketTrusted = false;
            IPAddress address = IPAddress.None;

            try
            {
                while (m_bRunning)
                {

                    if (!bIsSocketTrusted)
                        bIsSocketTrusted = initSocket(ref address);

                    if (!bIsSocketTrusted)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    if (0 == m_ToSend.Count)
                    {
                        // detect broken connections

                        fnOnProbeDisconnect();

                        BroadcastInfo();
                    }
                    else
                    {
                        // handle write requests
                        while (0 < m_ToSend.Count)
                        {

                            sendmessage sndmsg = (sendmessage)m_ToSend.Dequeue();
                            if (null != sndmsg.message)
                            {


                                SendData(sndmsg.message, sndmsg.remoteEP);

                                // Marks the chosen adapter as in use, so getActiveIPAddress skips
                                // its adapter lookup until SetEthernetDevice or a disconnect
                                // changes one of the two IDs.
                                DeviceCommunication.m_ActiveEthernetDeviceId = DeviceCommunication.m_EthernetDeviceId;


                            }
                        }
                    }

                    // handle recieve requests

                    if (ReceiveData())
                        bIsSocketTrusted = initSocket(ref address);

                }
            }
            catch (ThreadAbortException)
            {
                // Cancels a pending abort so the thread can end normally after leaving the loop.
                Thread.ResetAbort();
            }
        }

        private class sendmessage
        {
            public byte[] message;
            public IPEndPoint remoteEP;

            /// <summary>
            /// One queued send: the bytes and their destination, already resolved by EnqueuePacket.
            /// </summary>
            public sendmessage(byte[] m, IPEndPoint remEP)
            {
                message = m;
                remoteEP = remEP;
            }
        }
    }
    #endregion

    #region delegates
    /// <summary>
    /// Alarmierung übers Bereitstehen neuer Messdaten
    /// </summary>
    /// <remarks>
    /// repräsentiert den Behandlungsprozess für die aufrufende Funktion
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Enthält neue Messdaten.</param>    
    public delegate void DiagrammEventHandler(object sender, DiagrammEventArgs args);

    /// <summary>
    /// Aufrufmethode für Delegate-Aufrufe
    /// </summary>
    /// <remarks>
    /// Aufruf kann nur im Context des Haupt-Threads erfolgen
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Enthält neue Messdaten.</param>    
    public delegate void Diagramm2EventHandler(object sender, Diagramm2EventArgs args);

    public delegate void Fitt2DEventHandler(object sender, Fitt2DEventArgs args);

    /// <summary>
    /// Alarmierung übers Bereitstehen neuer Rohdaten
    /// </summary>
    /// <remarks>
    /// repräsentiert den Behandlungsprozess für die aufrufende Funktion
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Enthält Rohdaten.</param>    
    public delegate void RawdataEventHandler(object sender, RawdataEventArgs args);

    /// <summary>
    /// Aufrufmethode für Delegate-Aufrufe
    /// </summary>
    /// <remarks>
    /// Aufruf kann nur im Context des Haupt-Threads erfolgen
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Enthält Messwerte.</param>    
    public delegate void MeasurementEventHandler(object sender, MeasurementEventArgs args);

    /// <summary>
    /// Event-Behandlung für Umgebungsmessdaten
    /// </summary>
    /// <remarks>
    /// Aktiviert, wenn Messdaten des Umgebungssensors vorhanden
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Reflektiert die aktuellen Umgebunsbedingungen</param>
    public delegate void EnvironmentEventHandler(object sender, EnvEventArgs args);

    public delegate void Environment2EventHandler(object sender, EnvEventArgs2 args);

    /// <summary>
    /// Aufrufmethode für Delegate-Aufrufe
    /// </summary>
    /// <remarks>
    /// Aufruf kann nur im Context des Haupt-Threads erfolgen
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Enthält die Diagnoseregister.</param>
    public delegate void DiagnosticEventHandler(object sender, DiagnosticEventArgs args);

    /// <summary>
    /// Aufrufmethode für Delegate-Aufrufe
    /// </summary>
    /// <remarks>
    /// Aufruf kann nur im Context des Haupt-Threads erfolgen
    /// </remarks>
    /// <param name="sender">Sender ist das Objekt, das die Aufrufmethode initiiert hat</param>
    /// <param name="args">Enthält die Daten, die sich geändert haben.</param>    
    public delegate void ConnectEventHandler(object sender, ConnectEventArgs args);

    #region progress dialog progress events added for solid case

    public delegate void ProgressEventHandler(object sender, ProgressEventArgs args);


    public delegate void LegacyAnalyzerEventHandler(object sender, LegacyAnalyzerEventArgs args);

    public delegate void ConnectEvent2Handler(object sender, ConnectEvent2Args args);

    public delegate void ConfigurationIdEventHandler(object sender, ConfigIdEventArgs args);

    /// <summary>
    /// A delegate to be called when new spectrum and new interferogram data are ready for aft evaluations
    /// </summary>
    /// <param name="sender">sender reference to the event sender</param>
    /// <param name="args">args delivered spectrum measurement and temperature to be considered for expected values calculation</param>
    public delegate void AFTNewSpectrumEventHandler(object sender, AFTNewSpectrumEventArgs args);

    /// <summary>
    /// Signature of the spectrum callback stored in clsRemote.s_AftData; source selects the action
    /// taken in AFTUpdateSpectrum.
    /// </summary>
    public delegate void dAFTUpdateSpectrum(double[] dblArrX, double[] dblArrY, double dblPressure, double dblTemperature, double dblPathLength, double dblNSL, double[] dblGasesPPM, int source = 0);

    #endregion

    /// <summary>
    /// These three private delegates are the only links DetectionThread has back to its
    /// DeviceCommunication.
    /// </summary>
    private delegate bool IsConnectedHandler();

    private delegate void ProbeDisconnectHandler();

    private delegate int ReceiveDataHandler(byte[] buffer, IPEndPoint from);

    #endregion
}
}
