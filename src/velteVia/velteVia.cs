using System;
using BufferTools;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;

// Diese Datei ist nützlich für die Entwicklung des Client-Interfaces, wenn vom
// AFT-Server zu gegebener Zeit quellcode und Library zur Verfügung gestellt wird.

// Sie dient auch als Prototyp zur Implementierung der .NET-Remoting-Strukuren
// am AFT-Server.

// Da die AFT-Applikation ein 32-Bit Server ist, muss auch der IPCClent x86 sein

// Type-Library-Interface zwischen Client und AFT-Server. ab V1.0.3.8 aslo für Client und Server

namespace velteVia
{
   #region Type-Library-Interface

    // Rückruf-Schnittstelle des Clients: der Server meldet neue Spektrumparameter
    public interface IRemote
    {
        int IPC_DataCallBack();
    }

    // grosser Datencluster
    [Serializable]
    public struct TTargetInfo
    {
        public UInt32 m_SampleNr;         // 16.08.2015 sampleCounter
        public double m_start_x_wz;  // Intervall to analyze
        public double m_end_x_wz;
        public double m_Pressure_mBar;
        public double m_Temperature_degC;
        public double m_OPL_cm;   // Optical Pathlength
        public double[] m_axis_wz; // 19.1
        public bool m_x_is_valid;
        public Proto.SensorTypes m_SensorType;  // 02.06.

        /// <summary>
        /// Pressure, temperature and pathlength are not parameters. Every instance starts with 1013
        /// mBar, 26 degC and 100 cm.
        /// </summary>
        public TTargetInfo(UInt32 SampleNr, double start_x_wz, double end_x_wz, bool x_is_valid, double[] axis_wz, Proto.SensorTypes SensorType) 
        {
            m_SampleNr     = SampleNr;
            m_start_x_wz   = start_x_wz;
            m_end_x_wz     = end_x_wz;
            m_x_is_valid   = x_is_valid;
            m_OPL_cm       = 100.0;        // ====  Initial Value physically unpossible 
            m_Pressure_mBar =  1013.0;
            m_Temperature_degC = 26.0;
            m_axis_wz      = axis_wz;    // Zusatzarg  19.1
            m_SensorType   = SensorType; // 02.06.
        }
    }

    // Server-Aufruf-Argument
    [Serializable]
    public struct TServerRequestArgs
    {
        double m_P_Setting;     // Calling Pressure
        double m_T_Setting;     // Calling Temperature
        double m_OPL_Setting;   // Calling Pathlength
        double m_NSL; // Null Shift Line
        double[] m_GAS_Setting; // Calling Gases
  
        public TServerRequestArgs(double P_mBar, double T_degC, double OPL_cm,double nsl, double[] GasesPPM)
        {
            m_P_Setting      = P_mBar;
            m_T_Setting      = T_degC;
            m_OPL_Setting    = OPL_cm;
            m_GAS_Setting    = GasesPPM;
            m_NSL            = nsl; // Null Shift Line
        }

        public double P_mBar
        {
            get
            {
                return this.m_P_Setting;
            }
            set
            {
                this.m_P_Setting = value;
            }
        }

        public double T_degC
        {
            get
            {
                return this.m_T_Setting;
            }
            set
            {
                this.m_T_Setting = value;
            }
        }

        public double NSL
        {
            get
            {
                return this.m_NSL;
            }
            set
            {
                this.m_NSL = value;
            }
        }

        public double OPL_cm
        {
            get
            {
                return this.m_OPL_Setting;
            }
            set
            {
                this.m_OPL_Setting = value;
            }
        }

        public double[] Gases
        {
            get
            {
                return this.m_GAS_Setting;
            }
            set
            {
                this.m_GAS_Setting = value;
            }
        }
    }


    /// <summary>
    /// Holds the latest spectrum and settings. It is reached through the static
    /// clsRemote.s_AftData.
    /// </summary>
    public class AFT_Data
    {
        // das sind die Übergabeargumente des AFT-Servers
        public double[] m_arrDbl_X = new double[0];
        public double[] m_arrDbl_Y = new double[0];
        public double m_P_Reading = 0;  // Calling Pressure
        public double m_T_Reading = 0;  // Calling Temperature
        public double m_OPL_Reading = 0;    // Calling Pathlength
        public double[] m_GAS_Reading = null;      //  Gas[i]PPM
        public double m_NSL_Reading = 0;    // Null Shift Line_

        // diese Daten gehören eigentlich nicht dazu,
        // ich liegen aber auch gut und sicher in den Remote-Objekten.
        // Und der Geschwindigkeit wird auch nicht gebremst
        public UInt32 m_RawDataCounter = 0;  // for Syncronisation
        public TTargetInfo m_targetinfo = new TTargetInfo(0, 0, 0, false, new double[0], Proto.SensorTypes.SENSOR_SINGLE_unknown);
        public TServerRequestArgs m_ServerRequest = new TServerRequestArgs(0, 0, 0, 0, new double[0]);
        public DeviceCommunication.dAFTUpdateSpectrum cbAFTUpdateSpektrum = null;
        public IRemote cbClientRemote = null;

        // AFT_source bestimmt unter anderem, welche Datenquelle sich am AFTServer angemeldet hat und welche die Spectren abarbeitet,
        // welche im Backround mitlaufen bzw gar keine Notiz nimmt  nd sofort returns.
        // AFT_source==0 Server not initialized
        // AFT_source==1 Server Initlialized and Dispatching Spectren
        // AFT_source==11 Server Initilized, but in SillentMode
        public int m_AFT_source = 0;
    }


    // die Klasse muss vom Typ MarshalByRefObject sein,
    // alle übergebenen Datenstrukturen müssen ebenfalls als Serializable-Objekte deklariert sein
    public class clsRemote : System.MarshalByRefObject
    {
        /// <summary>
        /// Static, so remote calls and in-process code all share this one instance.
        /// </summary>
        public static AFT_Data s_AftData = new AFT_Data();

        /// <summary>
        /// Returning null gives the singleton no lease, so it stays alive as long as the process
        /// does.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public UInt32 IPC_RawDataCounter
        {
            get
            {
                return s_AftData.m_RawDataCounter;
            }
            set
            {
                s_AftData.m_RawDataCounter = value;
            }
        }

        public TTargetInfo IPC_TargetInfo
        {
            get
            {
                // Returns a copy of the struct, so changing the returned value leaves the stored
                // target info untouched.
                return s_AftData.m_targetinfo;
            }
        }

        public TServerRequestArgs IPC_RequestArgs
        {
            get
            {
                return s_AftData.m_ServerRequest;
            }
        }

        /// <summary>
        /// Rejects with -1 while a different source below 10 owns dispatching. With m_AFT_source 1,
        /// source 2 or 0 gets -1, while source 11 passes without taking over.
        /// </summary>
        public int IPC_SendSpectrum(double[] arrDbl_X, double[] arrDbl_Y, double dblPressure, double dblTemperature, double dblPathLength, double dblNSL, double[] dblGases, int source = 0)
        {
            // If source>0 then AFT Server is Active and Dispatching Data 
            // So writer requesting server is background process; and won't interfere  
            // Es ist also wichtig. einen Writer remote zu registrieren, sonst hat der aufrufer keine Fehlerstatus  
            if (s_AftData.m_AFT_source > 0 && s_AftData.m_AFT_source != source && source < 10)
            {
                // es ist ein 2. Client am Start wollte dispatchen.
                return -1;
            }
            else
            { // source>10 Silent-Mode-Initilization ein Client wollte rundmal einmal aufwecken.

                // Only sources up to 10 take ownership. Silent callers above 10 leave m_AFT_source
                // unchanged.
                if(source<=10)
                    s_AftData.m_AFT_source = source;

                // An empty X or Y makes this a wake-up call. The stored spectrum is resent
                // unchanged with the caller's source, and the result is always -1.
                if (arrDbl_X.Length < 1 || arrDbl_Y.Length < 1)
                {
                    // Weckaufruf. Client möchte durch einen Dispatch wieder aktiviert werden.
                    if (source > 0)
                    {
                        s_AftData.cbAFTUpdateSpektrum?.Invoke(s_AftData.m_arrDbl_X, s_AftData.m_arrDbl_Y, s_AftData.m_P_Reading, s_AftData.m_T_Reading, s_AftData.m_OPL_Reading, s_AftData.m_NSL_Reading, s_AftData.m_GAS_Reading, source);
                    }
                    return -1;
                }

                // Pairs are cut to the shorter array, e.g. 500 X and 498 Y values store 498
                // points.
                int spectrapoints = arrDbl_X.Length < arrDbl_Y.Length ? arrDbl_X.Length : arrDbl_Y.Length;
                // When the length is unchanged, Resize keeps the same arrays and they are
                // overwritten. A reference handed to an earlier callback then sees the new values.
                Array.Resize(ref s_AftData.m_arrDbl_X, spectrapoints);
                Array.Resize(ref s_AftData.m_arrDbl_Y, spectrapoints);
                Array.Copy(arrDbl_X, s_AftData.m_arrDbl_X, spectrapoints);
                Array.Copy(arrDbl_Y, s_AftData.m_arrDbl_Y, spectrapoints);

                s_AftData.m_P_Reading = dblPressure;
                s_AftData.m_T_Reading = dblTemperature;
                s_AftData.m_OPL_Reading = dblPathLength;
                s_AftData.m_NSL_Reading = dblNSL;

                // spectrapoints is reused as the gas count. At most 10 gases are kept, e.g. 12
                // gases store only the first 10.
                spectrapoints = dblGases.Length;
                if (10 < spectrapoints)
                {
                    spectrapoints = 10;
                }
                s_AftData.m_GAS_Reading = new double[spectrapoints];
                Array.Copy(dblGases, s_AftData.m_GAS_Reading, spectrapoints);

                // The callback gets the owning m_AFT_source, not the caller's source, so a silent
                // caller's data is reported under the current owner.
                s_AftData.cbAFTUpdateSpektrum?.Invoke(s_AftData.m_arrDbl_X, s_AftData.m_arrDbl_Y, s_AftData.m_P_Reading, s_AftData.m_T_Reading, s_AftData.m_OPL_Reading, s_AftData.m_NSL_Reading, s_AftData.m_GAS_Reading, s_AftData.m_AFT_source);
                return 0;
            }
        }


        /// <summary>
        /// Replaces any earlier client; null clears it.
        /// </summary>
        public int IPC_RegisterDataCallBack(IRemote ifRemote)
        {
            s_AftData.cbClientRemote = ifRemote;
            return 0;
        }


    }

    #endregion Type-Library-Interface


}
