/*
 * Encodes and decodes the binary packets of a UDP device protocol. Every packet starts with a
 * 20-byte TFIO_Header holding magic number, packet type, timestamp, cookie and payload size. The
 * TFIO_Int8/Int32/Int64/Float32/Float64/String wrappers read or write single big-endian fields,
 * and the larger TFIO_* classes chain them in a fixed order to parse a received payload or
 * assemble a request. The static Build* methods draw a fresh cookie from one shared counter, build
 * the matching request object and return its wire bytes. A caller can then pair each reply with
 * its request by cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

using BufferTools;

namespace ArgosAnalyzer
{
    /// <summary>
    /// Static holder for protocol constants, the cookie counter, the two helper readers and every
    /// packet class; it keeps no per-instance state.
    /// </summary>
    public class Proto
    {
        public const string version = "V1.0";
        public const Int16 targetPort = 8313;

        /// <summary>
        /// TFIO_Header.IsLegacy and IsValid compare a parsed magic number against these two values,
        /// and outbound headers pick one of them by the isLegacy flag.
        /// </summary>
        public const uint FIO_UDP_MAGIC_NUMBER_OLD = 8313804;

        public const uint FIO_UDP_MAGIC_NUMBER_ACT = 5814115;

        public const double BROADCAST_INTERVAL = 1.0345;    //in s
        public const int TIMEOUT_MAX_SECONDS = 9;
        public const int TIMEOUT_MAX_SECONDS_CONNECT = 10;

        /// <summary>
        /// Shared by every Build* method through GetNextCookie, so cookies keep rising across all
        /// packet kinds rather than per kind.
        /// </summary>
        static private uint m_cookie = 0;     //cookie always has to be unique for each pair of request and response packages

        public static double m_similarity_tolerance = 0.15;

        /// <summary>
        /// In most groups a reply code is its request code plus one, and update codes sit 0x80
        /// above the read codes of the same group (READ_PARAM 0x500, UPDATE_PARAM 0x580,
        /// UPDATE_PARAM_RESPONSE 0x581).
        /// </summary>
        public enum PacketTypes
        {
            FIO_PACKET_TYPE_REQUEST_DATA = 0x100,
            FIO_PACKET_TYPE_REQUEST_DATA_ACK = 0x101,
            FIO_PACKET_TYPE_DELIVER_DATA = 0x102,
            FIO_PACKET_TYPE_DELIVER_MEASUREMENT = 0x103,
            FIO_PACKET_TYPE_DELIVER_LOG = 0x104,
            FIO_PACKET_TYPE_DELIVER_PROGRESS = 0x105,
            FIO_PACKET_TYPE_REQUEST_INFO = 0x200,
            FIO_PACKET_TYPE_DELIVER_INFO = 0x201,
            FIO_PACKET_TYPE_REQUEST_TIMESYNC = 0x300,
            FIO_PACKET_TYPE_DELIVER_TIMESYNC = 0x301,
            FIO_PACKET_TYPE_READ_REG = 0x400,  /*registers*/
            FIO_PACKET_TYPE_R_RESPONSE = 0x401,
            FIO_PACKET_TYPE_WRITE_REG = 0x480,  /*registers*/
            FIO_PACKET_TYPE_W_RESPONSE = 0x481,
            FIO_PACKET_TYPE_READ_PARAM = 0x500,
            FIO_PACKET_TYPE_READ_PARAM_RESPONSE = 0x501,
            FIO_PACKET_TYPE_UPDATE_PARAM = 0x580,
            FIO_PACKET_TYPE_UPDATE_PARAM_RESPONSE = 0x581,
            FIO_PACKET_TYPE_READ_PEAKTABLE = 0x600,
            FIO_PACKET_TYPE_UPDATE_PEAKTABLE = 0x680,
            FIO_PACKET_TYPE_READ_ISM_DATA = 0x700,
            FIO_PACKET_TYPE_READ_ISM_DATA_RESPONSE = 0x701,
            FIO_PACKET_TYPE_UPDATE_ISM_DATA = 0x780,
            FIO_PACKET_TYPE_UPDATE_ISM_DATA_RESPONSE = 0x781,
            FIO_PACKET_TYPE_READ_FACTCAL = 0x800,
            FIO_PACKET_TYPE_READ_FACTCAL_RESPONSE = 0x801,
            FIO_PACKET_TYPE_UPDATE_FACTCAL = 0x880,
            FIO_PACKET_TYPE_UPDATE_FACTCAL_RESPONSE = 0x881,
            FIO_PACKET_TYPE_READ_EXT_MAP = 0x900,
            FIO_PACKET_TYPE_READ_EXT_MAP_RESPONSE = 0x901,
            FIO_PACKET_TYPE_UPDATE_EXT_MAP = 0x980,
            FIO_PACKET_TYPE_UPDATE_EXT_MAP_RESPONSE = 0x981,
            FIO_PACKET_TYPE_READ_CAL_HIST = 0xA00,
            FIO_PACKET_TYPE_READ_CAL_HIST_RESPONSE = 0xA01,
            FIO_PACKET_TYPE_READ_AXIS = 0xB00,
            FIO_PACKET_TYPE_READ_AXIS_RESPONSE = 0xB01,
            FIO_PACKET_TYPE_UPDATE_AXIS = 0xB80,
            FIO_PACKET_TYPE_UPDATE_AXIS_RESPONSE = 0xB81,
            FIO_PACKET_TYPE_ERROR = 0xFFFF,
        };

        /// <summary>
        /// Caps a requested element count to the whole elements that fit between offset and the end
        /// of the buffer. It returns 0 for a non-positive count or an offset outside the buffer.
        /// Example: buffer 100 bytes, offset 92, 5 elements of 4 bytes gives min(5, 8/4) = 2.
        /// </summary>
        private static int ClampElementCount(byte[] buffer, int offset, int elements, int elementSize)
        {
            if (elements <= 0 || offset < 0 || offset >= buffer.Length)
                return 0;
            return Math.Min(elements, (buffer.Length - offset) / elementSize);
        }

        /// <summary>
        /// Reads consecutive big-endian floats and advances the caller's offset by ref, so the next
        /// field is read right after the array. An oversized count from the wire yields a shorter
        /// array instead of reading past the end.
        /// </summary>
        private static float[] FetchFloatFromBuffer(ref byte[] buffer, ref int offset, int elements)
        {
            elements = ClampElementCount(buffer, offset, elements, TFIO_Float32.Length);
            float[] values = new float[elements];
            for (int i = 0; i < elements; i++)
            {
                values[i] = new TFIO_Float32(ref buffer, offset);
                offset += TFIO_Float32.Length;
            }
            return values;
        }

        /// <summary>
        /// Same clamped sequential read as FetchFloatFromBuffer, for 4-byte integers.
        /// </summary>
        private static int[] FetchInt32FromBuffer(ref byte[] buffer, ref int offset, int elements)
        {
            elements = ClampElementCount(buffer, offset, elements, TFIO_Int32.Length);
            int[] values = new int[elements];
            for (int i = 0; i < elements; i++)
            {
                values[i] = new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;
            }
            return values;
        }

        /// <summary>
        /// Increments the shared counter and skips zero on wrap-around, so zero is never handed
        /// out: after 4294967295 the next cookie is 1.
        /// </summary>
        public static uint GetNextCookie()
        {
	        m_cookie++;
            if(0 == m_cookie)
            {
                // wrap around for cookie number...
                m_cookie++;
            }
            return m_cookie;
        }

        /// <summary>
        /// Payload is only the 4-byte axis type, so the header's load size becomes 4 when the
        /// buffer is built.
        /// </summary>
        public static byte[] BuildFittAxisReadRequest(long nType, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_FittAxisPacket packet = new TFIO_FittAxisPacket(nType, cookie);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// The parameter count is taken from fData.Length, so every element of fData is sent. The
        /// payload is 8 + 4n bytes, e.g. 3 floats give 20. TFIO_FittAxisPacket always uses the
        /// current magic number, whatever legacy mode the caller is in.
        /// </summary>
        public static byte[] BuildFittAxisUpdateRequest(long nType, float[] fData, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_FittAxisPacket packet = new TFIO_FittAxisPacket(nType, fData.Length, fData, cookie);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// TypeString is kept only inside the request object; the wire carries an empty value type
        /// for reads.
        /// </summary>
        public static byte[] BuildParamReadRequest(bool isLegacy, string ParamName, string TypeString, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_ParamRequest request = new TFIO_ParamRequest(isLegacy, ParamName, TypeString, cookie);
            return request.GetNetworkBuffer();
        }

        /// <summary>
        /// Convenience overload that draws a cookie but throws it away, for callers that do not
        /// match the reply.
        /// </summary>
        public static byte[] BuildParamWriteRequest(bool isLegacy, string ParamName, Type ParamType, object ParamValue, bool isPermanent)
        {
            uint cookie;
            return BuildParamWriteRequest(isLegacy, ParamName, ParamType, ParamValue, isPermanent, out cookie);
        }

        public static byte[] BuildParamWriteRequest(bool isLegacy, string ParamName, Type ParamType, object ParamValue, bool isPermanent, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_ParamRequest request = new TFIO_ParamRequest(isLegacy, ParamName, ParamType, ParamValue, isPermanent, cookie);
            return request.GetNetworkBuffer();
        }

        /// <summary>
        /// Header-only packet; a cookie is consumed, but it is not returned to the caller.
        /// </summary>
        public static byte[] BuildDataRequest(bool isLegacy)
        {
            TFIO_Header packet = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_REQUEST_DATA, GetNextCookie(), isLegacy);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// Header-only read; the reply is parsed by TFIO_ExtMap_Packet.
        /// </summary>
        public static byte[] BuildGetExtMapRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Header packet = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_READ_EXT_MAP, cookie, isLegacy);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// values must hold at least four floats: [0] and [1] go out as the two pressures, [2] and
        /// [3] as the two temperatures. Each selector byte is widened to a 4-byte integer on the
        /// wire.
        /// </summary>
        public static byte[] BuildSetExtMapRequest(bool isLegacy, byte P_select, byte T_select, float[] values, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_UpdateExternalMapping packet = new TFIO_UpdateExternalMapping(isLegacy, (uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_EXT_MAP, cookie);
            packet.SetData(P_select, T_select,
                            values[0], values[1], values[2], values[3]);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// Header-only read; the reply is parsed by TFIO_ISM_Packet.
        /// </summary>
        public static byte[] BuildGetISMRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Header packet = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_READ_ISM_DATA, cookie, isLegacy);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// Type 2 passes the uType &gt;= 2 check in TFIO_RequestCalHist, so the packet carries a
        /// 4-byte payload holding 2.
        /// </summary>
        public static byte[] BuildGetCalHistRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_RequestCalHist packet = new TFIO_RequestCalHist(isLegacy, cookie, 2);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// Arguments arrive as serial, shaft, article, order number, but TFIO_UpdateISM writes
        /// order number before article on the wire.
        /// </summary>
        public static byte[] BuildSetISMRequest(bool isLegacy, string serial, string serial_shaft, string article, string ordernr, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_UpdateISM packet = new TFIO_UpdateISM(isLegacy, (uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_ISM_DATA, cookie);
            packet.SetData(serial, serial_shaft, article, ordernr);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// The three calibration builders share the UPDATE_FACTCAL type and the 40-byte payload of
        /// TFIO_Update_FactCal. They differ only in the action code and in which fields carry
        /// values.
        /// </summary>
        public static byte[] BuildFactCalRequest(bool isLegacy, 
                                                  float gas_ppm,
                                                  float cal_temperature_c,
                                                  float cal_pressure_hPa,
                                                  TFIO_InfoPacket targetInfo,
                                                  out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Update_FactCal packet = new TFIO_Update_FactCal(isLegacy, (uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_FACTCAL, cookie);
            packet.SetFactCalData(gas_ppm, cal_temperature_c, cal_pressure_hPa, targetInfo);
            return packet.GetNetworkBuffer();
        }

        /// <summary>
        /// Temperature, pressure and path length go out as zeros here; only the selector and gas
        /// value matter.
        /// </summary>
        public static byte[] BuildProcCalRequest(bool isLegacy,
                                                  int adj_select,
                                                  float gas_ppm,
                                                  TFIO_InfoPacket targetInfo,
                                                  out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Update_FactCal packet = new TFIO_Update_FactCal(isLegacy, (uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_FACTCAL, cookie);
            packet.SetProcCalData(adj_select, gas_ppm, targetInfo);
            return packet.GetNetworkBuffer();
        }
        
        /// <summary>
        /// Unlike the factory variant, this one sends the caller's path length and selector.
        /// </summary>
        public static byte[] BuildOnePointCalRequest(bool isLegacy,
                                                      int adj_select,
                                                      float gas_ppm,
                                                      float cal_temperature_c,
                                                      float cal_pressure_hPa,
                                                      float cal_pathlen_cm,
                                                      TFIO_InfoPacket targetInfo,
                                                      out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Update_FactCal packet = new TFIO_Update_FactCal(isLegacy, (uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_FACTCAL, cookie);
            packet.SetOnePointCalData(adj_select, gas_ppm, cal_temperature_c, cal_pressure_hPa, cal_pathlen_cm, targetInfo);
            return packet.GetNetworkBuffer();
        }


        /// <summary>
        /// Held in TFIO_InfoPacket.eActiveChannel, where it picks between the two action codes of
        /// each calibration payload.
        /// </summary>
        public enum SensorChannels
        {
            SENSOR_CHANNEL_G1 = 1,
            SENSOR_CHANNEL_G2 = 2,
        }

        /// <summary>
        /// Decoded from the top byte of the info flags. SetFactCalData treats every value from
        /// SENSOR_G1_IS_CALGAS upward as one range, so both dual-channel entries fall into it.
        /// </summary>
        public enum SensorTypes
        {
            SENSOR_SINGLE_unknown = 0,          //no sensor type detected as it seems
            SENSOR_SINGLE_O2_ppm = 1,           // O2 in ppm
            SENSOR_SINGLE_CO_ppm = 2,           // CO in ppm
            SENSOR_SINGLE_H2O_ppm = 3,          // H2O in ppm
            SENSOR_SINGLE_CO2_ppm = 4,          // CO2 in ppm
            SENSOR_SINGLE_CO2_percent = 5,      // CO2 in percent
            SENSOR_SINGLE_CO_percent = 7,       // CO in percent
            SENSOR_SINGLE_H2S_ppm = 8,          // H2S in ppm
            SENSOR_SINGLE_H2S_percent = 9,          // H2S in percent
            SENSOR_SINGLE_HCL_ppm = 10,          // HCL in ppm
            SENSOR_SINGLE_HCL_percent = 11,          // HCL in percent
            SENSOR_SINGLE_CH4_ppm = 12,          // CH4 in ppm
            SENSOR_SINGLE_CH4_percent = 13,          // CH4 in percent
            SENSOR_SINGLE_NH3_ppm = 14,          // NH3 in ppm
            SENSOR_SINGLE_NH3_percent = 15,          // NH3 in percent

            SENSOR_G1_IS_CALGAS = 64,                // Channel 1 is calgas if G1_OVERRIDE
            SENSOR_DUAL_CHANNEL = 0x80,
            SENSOR_DUAL_CO_CO2 = 0x81,          // dual channel sensor: CO and CO2 in ppm
        }

        /// <summary>
        /// Linear conversion pair taken from a measurement. TFIO_MeasurementPacket2 falls back to
        /// intercept 0 and slope 1 when the measurement failed.
        /// </summary>
        public struct TSpecRange
        {
            public float intercept;
            public float slope;
        }

        /// <summary>
        /// Filled by the UpdateResultParam methods of both measurement packet classes; which fields
        /// get real values depends on the packet layout.
        /// </summary>
        public struct TResultParam
        {
            public string gasname;
            public UInt32 scand_id;
            public UInt32 analysismode;
            public float dc_guess;
            public float sd_fill_state;
            public float sig2noise;
            public float nsl;
            public float trans_deviation;

            public float transmission;
            public float gas_ppm;
            public float gas2_ppm;

            public float[] FittedParameter;

            public float Temperature_C;
            public float Pressure_hPa;

            public float Temperature_Spectral_C;
        }

        /// <summary>
        /// Field order matches the order in which TFIO_RegisterReading consumes the register block.
        /// </summary>
        public struct TRegisters
        {
            public UInt32 rtdp_status;
            public UInt32 mpc_status;
            public UInt32 als_status;
            public UInt32 adc_dac_shift;
            public UInt32 uptime;
            public UInt64 Dallas_ID;
            public float T1_Dallas;
            public float U_Peltier;
            public float I_Peltier;
            public float U_5V;
            public float U_3V3;
            public float DLI;
            public float U_2V5;
            public float T_LaserAct_read;
            public float U_24V;
            public float T2_Maxim;
            public float T_LaserSet_read;
            public float TTM;
            public float I_T_4_20;
            public float I_P_4_20;
            public float T_Ext_Maximum;
            public float T2_Maximum;
            public float T_7793;
            public float T1_Maximum;
        }

        /// <summary>
        /// Decodes the register block sequentially: five 4-byte integers, one 8-byte integer, then
        /// eighteen 4-byte floats, 100 bytes in all. Each wrapper returns 0 when its bytes lie past
        /// the end, so a short block leaves the trailing registers at zero instead of throwing.
        /// </summary>
        public class TFIO_RegisterReading
        {
            TRegisters m_registers;
            public TFIO_RegisterReading(byte[] regBuffer)
            {
                int offset = 0;

                m_registers.rtdp_status = new TFIO_Int32(ref regBuffer, offset); offset += TFIO_Int32.Length;
                m_registers.mpc_status = new TFIO_Int32(ref regBuffer, offset); offset += TFIO_Int32.Length;
                m_registers.als_status = new TFIO_Int32(ref regBuffer, offset); offset += TFIO_Int32.Length;
                m_registers.adc_dac_shift = new TFIO_Int32(ref regBuffer, offset); offset += TFIO_Int32.Length;
                m_registers.uptime = new TFIO_Int32(ref regBuffer, offset); offset += TFIO_Int32.Length;
                // The single 8-byte field sits between the integer and float groups, so the floats
                // start at byte 28.
                m_registers.Dallas_ID = new TFIO_Int64(ref regBuffer, offset); offset += TFIO_Int64.Length;

                m_registers.T1_Dallas = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.U_Peltier = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.I_Peltier = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.U_5V = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.U_3V3 = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.DLI = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.U_2V5 = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T_LaserAct_read = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.U_24V = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T2_Maxim = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T_LaserSet_read = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.TTM = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.I_T_4_20 = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.I_P_4_20 = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T_Ext_Maximum = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T2_Maximum = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T_7793 = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
                m_registers.T1_Maximum = new TFIO_Float32(ref regBuffer, offset); offset += TFIO_Float32.Length;
            }

            public TRegisters registers { get { return m_registers; }}
        };

        /// <summary>
        /// One-byte field. Reading past the end yields 0; IntoTFIO writes a bool as 1 or 0.
        /// </summary>
        public class TFIO_Int8
        {
            byte m_nValue;
            public TFIO_Int8(ref byte[] buffer, int offset)
            {
                if (1 + offset <= buffer.Length)
                    m_nValue = buffer[offset];
                else
                    m_nValue = 0;
            }

            static public byte[] IntoTFIO(bool nValue)
            {
                byte[] bufferr = new byte[1];
                bufferr[0] = (byte)(nValue ? 1 : 0);
                return bufferr;
            }

            static public byte[] IntoTFIO(byte nValue)
            {
                byte[] bufferr = new byte[1];
                bufferr[0] = nValue;
                return bufferr;
            }

            static public int Length { get { return 1; } }

            public byte value { get { return m_nValue; } }
            /// <summary>
            /// Any nonzero byte counts as true.
            /// </summary>
            static public explicit operator bool(TFIO_Int8 fio_int) { return fio_int.value > 0; }
            static public implicit operator int(TFIO_Int8 fio_int) { return fio_int.value; }
            static public implicit operator UInt32(TFIO_Int8 fio_int) { return fio_int.value; }
        }

        /// <summary>
        /// Keeps the four bytes as deserialized and converts from network order only when value is
        /// read.
        /// </summary>
        public class TFIO_Int32
        {
            int m_nValue;
            public TFIO_Int32(ref byte[] buffer, int offset)
            {
                if (4 + offset <= buffer.Length)
                {
                    object value;
                    // Skip/Take copies the four bytes to a fresh array so RawDeserialize always
                    // reads from index 0.
                    StructConversion.RawDeserialize(buffer.Skip(offset).ToArray().Take(4).ToArray(), 0, typeof(Int32), out value);
                    m_nValue = (Int32)value;
                }
                else
                    m_nValue = 0;
            }

            /// <summary>
            /// Swaps the value into network order before serializing it, the inverse of the value
            /// getter.
            /// </summary>
            static public byte[] IntoTFIO(int nValue)
            {
                byte[] bufferr = new byte[Length];
                bufferr.Initialize();
                StructConversion.RawSerialize((UInt32)IPAddress.HostToNetworkOrder(nValue)).CopyTo(bufferr, 0);
                return bufferr;
            }

            static public int Length { get { return 4; } }

            /// <summary>
            /// The swap is applied on every read, so m_nValue itself stays in wire order.
            /// </summary>
            public int value { get { return IPAddress.NetworkToHostOrder(m_nValue); } }

            static public implicit operator int(TFIO_Int32 fio_int) { return fio_int.value; }
            /// <summary>
            /// Keeps only the low 8 bits: a wire value of 0x105 becomes 5.
            /// </summary>
            static public implicit operator byte(TFIO_Int32 fio_int) { return (byte)fio_int.value; }
            static public implicit operator UInt32(TFIO_Int32 fio_int) { return (UInt32)fio_int.value; }
        }

        /// <summary>
        /// Same pattern as TFIO_Int32 for 8-byte integers; it is only read, never written.
        /// </summary>
        public class TFIO_Int64
        {
            long m_nValue;
            public TFIO_Int64(ref byte[] buffer, int offset)
            {
                if (8 + offset <= buffer.Length)
                {
                    object value;
                    StructConversion.RawDeserialize(buffer.Skip(offset).ToArray().Take(8).ToArray(), 0, typeof(Int64), out value);
                    m_nValue = (Int64)value;
                }
                else
                    m_nValue = 0;
            }

            static public int Length { get { return 8; } }

            public long value { get { return IPAddress.NetworkToHostOrder(m_nValue); } }

            static public implicit operator long(TFIO_Int64 fio_int) { return fio_int.value; }
            static public implicit operator UInt64(TFIO_Int64 fio_int) { return (UInt64)fio_int.value; }
        }

        /// <summary>
        /// Unlike TFIO_Int32, the byte order is put right once in the constructor. The float is
        /// deserialized in host order, and its bytes are reversed on little-endian hosts so the
        /// big-endian wire value comes out right.
        /// </summary>
        public class TFIO_Float32
        {
            float m_fValue;

            public TFIO_Float32(ref byte[] buffer, int offset)
            {
                if (4 + offset <= buffer.Length)
                {
                    object flValue;
                    StructConversion.RawDeserialize(buffer.Skip(offset).ToArray().Take(4).ToArray(), 0, typeof(float), out flValue);
                    byte[] rawvalue = BitConverter.GetBytes((float)flValue);
                    if (BitConverter.IsLittleEndian)
                        rawvalue = StructConversion.ReverseBytes(rawvalue);
                    m_fValue = BitConverter.ToSingle(rawvalue, 0);
                }
                else
                    m_fValue = 0;
            }

            /// <summary>
            /// Reverses the serialized bytes on little-endian hosts, giving the 4-byte big-endian
            /// form that the constructor reads back.
            /// </summary>
            static public byte[] IntoTFIO(float nValue)
            {
                byte[] rawvalue = StructConversion.RawSerialize(nValue);
                if (BitConverter.IsLittleEndian)
                    rawvalue = StructConversion.ReverseBytes(rawvalue);
                return rawvalue;
            }
            static public int Length { get { return 4; } }

            public float value { get { return m_fValue; } }
            static public implicit operator float(TFIO_Float32 fio_float) { return fio_float.value; }
            static public implicit operator double(TFIO_Float32 fio_float) { return fio_float.value; }
        }

        /// <summary>
        /// 8-byte counterpart of TFIO_Float32, with the same one-time byte reversal on
        /// little-endian hosts.
        /// </summary>
        public class TFIO_Float64
        {
            double m_dValue;

            public TFIO_Float64(ref byte[] buffer, int offset)
            {
                if (8 + offset <= buffer.Length)
                {
                    object dblValue;
                    StructConversion.RawDeserialize(buffer.Skip(offset).ToArray().Take(8).ToArray(), 0, typeof(double), out dblValue);
                    byte[] rawvalue = BitConverter.GetBytes((double)dblValue);
                    if (BitConverter.IsLittleEndian)
                        rawvalue = StructConversion.ReverseBytes(rawvalue);
                    m_dValue = BitConverter.ToDouble(rawvalue, 0);
                }
                else
                    m_dValue = 0;
            }

            static public byte[] IntoTFIO(double value)
            {
                byte[] bufferr = new byte[Length];
                bufferr.Initialize();
                StructConversion.RawSerialize(value).CopyTo(bufferr, 0);
                if (BitConverter.IsLittleEndian)
                    bufferr = StructConversion.ReverseBytes(bufferr);
                return bufferr;
            }

            static public int Length { get { return 8; } }

            public double value { get { return m_dValue; } }
            static public implicit operator float(TFIO_Float64 fio_float) { return (float)fio_float.value; }
            static public implicit operator double(TFIO_Float64 fio_float) { return fio_float.value; }
        }

        /// <summary>
        /// Length-prefixed ASCII field: a 4-byte network-order byte count, then that many bytes.
        /// Length covers prefix plus payload, so callers add it to their offset to reach the next
        /// field.
        /// </summary>
        public class TFIO_String
        {
            string m_text;
            byte[] m_buffer;
            int m_Length;
            public TFIO_String(ref byte[] buffer, int offset)
            {
                byte[] buff = buffer.Skip(offset).ToArray();
                object value;
                StructConversion.RawDeserialize(buff, 0, typeof(Int32), out value);
                m_Length = IPAddress.NetworkToHostOrder((Int32)value);
                // If the declared length runs past the buffer, the text becomes "buffer overflow"
                // and m_buffer stays null, so the byte[] conversion yields null. Length still
                // reports the declared size.
                if (offset + 4 + m_Length > buffer.Length)
                {
                    m_text = "buffer overflow";
                }
                else
                {
                    m_buffer = buff.Skip(4).ToArray().Take(m_Length).ToArray();
                    // TrimEnd drops the zero padding that IntoTFIO adds to reach a multiple of
                    // four bytes.
                    m_text = (new String(Encoding.ASCII.GetChars(m_buffer)).TrimEnd('\0'));
                }
            }

            public int Length { get { return m_Length + 4; } }

            /// <summary>
            /// The prefix holds the padded count, not the text length. "abcde" has 5 characters, is
            /// padded to 8, gets prefix 8, and gives a 12-byte buffer ending in three zero bytes.
            /// An empty string gives just a 4-byte prefix of 0.
            /// </summary>
            static public byte[] IntoTFIO(string text)
            {
                int nBytes = CalculateByteNr(text);

                byte[] bufferr = new byte[nBytes + 4];    //4 bytes for the number of bytes
                bufferr.Initialize();    //reset complete buffer

                UInt32 nSelect_nr = (uint)IPAddress.HostToNetworkOrder((Int32)nBytes);
                StructConversion.RawSerialize(nSelect_nr).CopyTo(bufferr, 0);

                Encoding.ASCII.GetBytes(text).CopyTo(bufferr, 4);

                return bufferr;
            }

            /// <summary>
            /// Rounds up to the next multiple of four: 4 stays 4, 6 becomes 8.
            /// </summary>
            static private int CalculateByteNr(string text)
            {
                    // pad byte buffer to be multiple of 4 bytes, 0 padded
                    int nBytes = text.Length;
                    if (0 < (text.Length % 4))
                    {
                        nBytes += (4 - (text.Length % 4));
                    }

                    return nBytes;
            }

            static public implicit operator byte[](TFIO_String fio_str) { return fio_str.m_buffer; }
            static public implicit operator string(TFIO_String fio_str) { return fio_str.m_text; }
        };

        /// <summary>
        /// Holds its fields in host order when parsed from a buffer, and in network order when
        /// built for sending. IsValid, IsLegacy and PacketType are therefore meaningful only on
        /// parsed headers, while GetNetworkBuffer is meant for built ones.
        /// </summary>
        public class TFIO_Header
        {
            //Header has 20 bytes and is always packed.
            [StructLayout(LayoutKind.Explicit, Size=20)]
            struct t_head
            {
                [FieldOffset(0)]
                public UInt32 u32MagicNumber;
                [FieldOffset(4)]
                public UInt32 u32TokenNr;
                [FieldOffset(8)]
                public UInt32 u32TimeStamp;
                [FieldOffset(12)]
                public UInt32 u32Cookie;
                [FieldOffset(16)]
                public UInt32 u32LoadSize;
            };
            t_head m_head;

            public static int nHeaderSize = 20;

            /// <summary>
            /// Reads the first 20 bytes as t_head and swaps every field to host order, so later
            /// comparisons use plain numbers.
            /// </summary>
            public TFIO_Header(ref byte[] buffer)
            {
                object value;
                StructConversion.RawDeserialize(buffer, 0, typeof(t_head), out value);
                t_head temphead = (t_head)value;
                m_head.u32MagicNumber = (uint)IPAddress.NetworkToHostOrder((int)temphead.u32MagicNumber);
                m_head.u32TokenNr = (uint)IPAddress.NetworkToHostOrder((int)temphead.u32TokenNr);
                m_head.u32Cookie = (uint)IPAddress.NetworkToHostOrder((int)temphead.u32Cookie);
                m_head.u32LoadSize = (uint)IPAddress.NetworkToHostOrder((int)temphead.u32LoadSize);
                m_head.u32TimeStamp = (uint)IPAddress.NetworkToHostOrder((int)temphead.u32TimeStamp);
            }

            /// <summary>
            /// Stores every field already in network order so GetNetworkBuffer can serialize the
            /// struct as is. The timestamp is UTC seconds since 1970, truncated to an integer. Load
            /// size is 0 until SetLoadSize is called.
            /// </summary>
            public TFIO_Header(UInt32 tokennr, UInt32 cookie, bool isLegacy)
            {
                m_head.u32MagicNumber = (uint)IPAddress.HostToNetworkOrder((int)(isLegacy ? FIO_UDP_MAGIC_NUMBER_OLD : FIO_UDP_MAGIC_NUMBER_ACT));
                m_head.u32TokenNr = (uint)IPAddress.HostToNetworkOrder((int)tokennr);
                m_head.u32Cookie = (uint)IPAddress.HostToNetworkOrder((int)cookie);
                m_head.u32LoadSize = (uint)IPAddress.HostToNetworkOrder(0);
                m_head.u32TimeStamp = (uint)IPAddress.HostToNetworkOrder((int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds);
            }

            /// <summary>
            /// Returns the stored field unconverted: host order on parsed headers, network order on
            /// built ones. Zero reads the same in both orders, and the zero checks in
            /// TFIO_RequestCalHist and TFIO_RequestInfo rely on that.
            /// </summary>
            public UInt32 LoadSize { get { return m_head.u32LoadSize; } }
            public UInt32 MagicWord { get { return m_head.u32MagicNumber; } }
            /// <summary>
            /// Returns the timestamp slot of the header.
            /// </summary>
            public UInt32 DetailedStatus { get { return m_head.u32TimeStamp; } }
            /// <summary>
            /// The setter swaps to network order, but the getter returns the stored field
            /// unconverted.
            /// </summary>
            public UInt32 Cookie { get { return m_head.u32Cookie; } set { m_head.u32Cookie = (uint)IPAddress.HostToNetworkOrder((int)value); } }

            public void SetLoadSize(UInt32 loadsize) { m_head.u32LoadSize = (uint)IPAddress.HostToNetworkOrder((int)loadsize); }


            /// <summary>
            /// Equals nHeaderSize and the explicit struct Size of 20; payloads start at this
            /// offset.
            /// </summary>
            static public int Length
            { 
                get 
                { 
                    return 20; 
                } 
            }

            /// <summary>
            /// Accepts either magic number.
            /// </summary>
            public bool IsValid()
            {
                return (FIO_UDP_MAGIC_NUMBER_ACT == m_head.u32MagicNumber || IsLegacy());
            }

            public bool IsLegacy()
            {
                return FIO_UDP_MAGIC_NUMBER_OLD == m_head.u32MagicNumber;
            }

            /// <summary>
            /// Any token value is cast, even one not listed in PacketTypes.
            /// </summary>
            public PacketTypes PacketType { get { return (PacketTypes)m_head.u32TokenNr; } }

            /// <summary>
            /// Serializes the 20 header bytes exactly as stored, without swapping.
            /// </summary>
            public byte[] GetNetworkBuffer()
            {
                return StructConversion.RawSerialize(m_head);
            }
        };
        /// <summary>
        /// Builds parameter read and write requests against the fixed table "config", and also
        /// parses a parameter reply from a buffer. Only the members relevant to each constructor
        /// are filled.
        /// </summary>
        public class TFIO_ParamRequest
        {
            TFIO_Header m_head;
            const string TABLE_NAME = "config";
            byte[] m_ValueName;
            byte[] m_TableName;
            byte[] m_ValueType;
            byte[] m_ValueBuffer;
            byte[] m_ControlFlags;
            bool m_IsReadRequest;
            object m_ReadObject;
            string m_ReadParamName;
            string m_ReadParamType;

            /// <summary>
            /// double maps to VT_R4, so doubles are sent as 4-byte floats. bool and byte share
            /// VT_UI1, int and UInt32 share VT_UI4, and any other type gives an empty string.
            /// </summary>
            private string GetTypeString(Type ParamType)
            {
                if (typeof(bool).Equals(ParamType) || typeof(byte).Equals(ParamType))
                    return "VT_UI1";
                if (typeof(float).Equals(ParamType) || typeof(double).Equals(ParamType))
                    return "VT_R4";
                if (typeof(int).Equals(ParamType) || typeof(UInt32).Equals(ParamType))
                    return "VT_UI4";
                if (typeof(string).Equals(ParamType))
                    return "varchar";
                return "";
            }

            /// <summary>
            /// Every case writes a 4-byte length, then the value: VT_R4 gives 4 + 4 bytes and
            /// VT_UI1 gives 4 + 1. For varchar the prefix is the string length and the text is not
            /// padded. Any other type string returns null.
            /// </summary>
            private byte[] GetValueBuffer(object value, string ParamString)
            {
                byte[] buffer = null;
                switch (ParamString)
                {
                    case "VT_R4": buffer = TFIO_Int32.IntoTFIO(TFIO_Float32.Length); buffer = buffer.Concat(TFIO_Float32.IntoTFIO(Convert.ToSingle(value))).ToArray(); break;
                    case "VT_UI1": buffer = TFIO_Int32.IntoTFIO(TFIO_Int8.Length); buffer = buffer.Concat(TFIO_Int8.IntoTFIO(Convert.ToByte(value))).ToArray(); break;
                    // Going through Int64 and an unchecked cast keeps the bit pattern of UInt32
                    // values above int.MaxValue: 4294967295 becomes -1, which has the same four
                    // bytes.
                    case "VT_UI4": buffer = TFIO_Int32.IntoTFIO(TFIO_Int32.Length); buffer = buffer.Concat(TFIO_Int32.IntoTFIO(unchecked((int)Convert.ToInt64(value)))).ToArray(); break;
                    case "varchar": buffer = TFIO_Int32.IntoTFIO(((string)value).Length); buffer = buffer.Concat(Encoding.ASCII.GetBytes((string)value)).ToArray(); break;
                }
                return buffer;
            }

            /// <summary>
            /// Numeric types come back as the TFIO wrapper objects, not primitives, so callers
            /// convert through their implicit operators. varchar becomes a string, and unknown
            /// types give null.
            /// </summary>
            private object GetObjectFromValueBuffer(byte[] valbuffer, string TypeString)
            {
                object readobj = null;
                switch (TypeString)
                {
                    case "VT_R4": readobj = new TFIO_Float32(ref valbuffer, 0); break;
                    case "VT_UI4": readobj = new TFIO_Int32(ref valbuffer, 0); break;
                    case "VT_UI1": readobj = new TFIO_Int8(ref valbuffer, 0); break;
                    case "varchar": readobj = new String(Encoding.ASCII.GetChars(valbuffer)); break;
                }

                return readobj;
            }

            /// <summary>
            /// The wire carries an empty value type and control flags 0; the caller's TypeString is
            /// kept only for decoding the reply.
            /// </summary>
            public TFIO_ParamRequest(bool isLegacy, string ParamName, string TypeString, uint cookie)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_READ_PARAM, cookie, isLegacy);
                m_ValueName = TFIO_String.IntoTFIO(ParamName);
                m_TableName = TFIO_String.IntoTFIO(TABLE_NAME);
                m_ValueType = TFIO_String.IntoTFIO("");
                m_ControlFlags = TFIO_Int32.IntoTFIO(0);
                m_IsReadRequest = true;
                m_ReadParamType = TypeString;
                m_ReadParamName = ParamName;
            }

            /// <summary>
            /// isPermanent sets control flag 1, otherwise 0.
            /// </summary>
            public TFIO_ParamRequest(bool isLegacy, string ParamName, Type ParamType, object ParamValue, bool isPermanent, uint cookie)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_PARAM, cookie, isLegacy);
                string TypeString = GetTypeString(ParamType);
                m_ValueName = TFIO_String.IntoTFIO(ParamName);
                m_TableName = TFIO_String.IntoTFIO(TABLE_NAME);
                m_ValueType = TFIO_String.IntoTFIO(TypeString);
                m_ControlFlags = TFIO_Int32.IntoTFIO(isPermanent ? 1 : 0);
                m_ValueBuffer = GetValueBuffer(ParamValue, GetTypeString(ParamType));
                m_IsReadRequest = false;
            }


            /// <summary>
            /// Reads three consecutive length-prefixed strings: the raw value bytes, then the
            /// parameter name, then the type string that decides how the value bytes are decoded.
            /// </summary>
            public TFIO_ParamRequest(ref byte[] buffer, int offset, int length)
            {
                TFIO_String valbuff = new TFIO_String(ref buffer, offset);
                byte[] valbuffer = valbuff;
                offset += valbuff.Length;

                TFIO_String TableNameStr = new TFIO_String(ref buffer, offset);
                // The second string is used as the parameter name despite the local variable's
                // name.
                string ParamName = TableNameStr;
                offset += TableNameStr.Length;

                TFIO_String TypeStr = new TFIO_String(ref buffer, offset);
                string TypeString = TypeStr;
                offset += TypeStr.Length;

                m_ReadParamName = ParamName;
                m_ReadParamType = TypeString;
                m_ReadObject = GetObjectFromValueBuffer(valbuffer, TypeString);
            }

            public string ParamName { get { return m_ReadParamName; } }
            public object ReadObject { get { return m_ReadObject; } }


            /// <summary>
            /// The wire order is header, control flags, table name, value type, value name, then
            /// the value bytes for writes only, not the field declaration order.
            /// </summary>
            public byte[] GetNetworkBuffer()
            {
                byte[] buffer = m_head.GetNetworkBuffer();

                buffer = buffer.Concat(m_ControlFlags).ToArray();
                buffer = buffer.Concat(m_TableName).ToArray();
                buffer = buffer.Concat(m_ValueType).ToArray();
                buffer = buffer.Concat(m_ValueName).ToArray();
                if (!m_IsReadRequest)
                    buffer = buffer.Concat(m_ValueBuffer).ToArray();

                return buffer;
            }
        };

        /// <summary>
        /// Any uType below 2 leaves the request as a bare header; 2 or more adds a 4-byte payload
        /// holding the type.
        /// </summary>
        public class TFIO_RequestCalHist
        {
            TFIO_Header m_head;
            byte[] buffer;
            byte[] load;
            UInt32 m_uType;

            public TFIO_RequestCalHist(bool isLegacy, UInt32 cookie, UInt32 uType)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_READ_CAL_HIST, cookie, isLegacy);
                if (2 <= uType)
                {
                    m_head.SetLoadSize(4);
                    m_uType = uType;
                }
            }

            public byte[] GetNetworkBuffer()
            {
                buffer = m_head.GetNetworkBuffer();
                // Load size is only 0 or 4 here, so the check works even though the header holds
                // it in network order.
                if (0 == m_head.LoadSize)
                    return buffer;
                load = TFIO_Int32.IntoTFIO((int)m_uType);
                return buffer.Concat(load).ToArray();
            }
        }

        /// <summary>
        /// With sendTime, appends an 8-byte double: seconds elapsed since the fixed UTC date in the
        /// constructor. The value is taken at construction, not when the buffer is built.
        /// </summary>
        public class TFIO_RequestInfo
        {
            TFIO_Header m_head;
            byte[] buffer;
            byte[] load;
            System.TimeSpan m_SecSince1970;

            public TFIO_RequestInfo(bool isLegacy, UInt32 cookie, bool sendTime)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_REQUEST_INFO, cookie, isLegacy);
                if (sendTime)
                {
                    m_head.SetLoadSize(8);
                    m_SecSince1970 = DateTime.UtcNow - new DateTime(1908, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                }
            }

            public byte[] GetNetworkBuffer()
            {
                buffer = m_head.GetNetworkBuffer();
                if (0 == m_head.LoadSize)
                    return buffer;
                load = TFIO_Float64.IntoTFIO(m_SecSince1970.TotalSeconds);
                return buffer.Concat(load).ToArray();
            }
        }

        /// <summary>
        /// One record of calibration history. gas_reading_ppm and cal_ref_ppm hold -1 when the
        /// record layout does not carry them.
        /// </summary>
        public struct TCalHistElement
        {
            public string date;
            public string time;
            
            public float timestamp;
            public byte cal_selector;
            public byte adj_cal_selector;
            public float slope;
            public float transmission;
            public float pressure_mBar;
            public float temperature_C;
            public float pathlength_mm;
            public float gas_reading_ppm;
            public float cal_ref_ppm;
        };

        public struct TPeakData
        {
            public string name;
            public float pos_nm;
            public float amplitude;
        };

        /// <summary>
        /// SetData must run before GetNetworkBuffer, because it fills all four byte arrays and the
        /// load size.
        /// </summary>
        public class TFIO_UpdateISM
        {
            TFIO_Header m_head;
            byte[] m_serial;
            byte[] m_serial_shaft;
            byte[] m_ordernr;
            byte[] m_article;

            public TFIO_UpdateISM(bool isLegacy,UInt32 tokennr, UInt32 cookie)
            {
                m_head = new TFIO_Header(tokennr, cookie, isLegacy);
            }

            public void SetData(string serial, string serial_shaft, string article, string ordernr)
            {
                m_serial = TFIO_String.IntoTFIO(serial);
                m_serial_shaft = TFIO_String.IntoTFIO(serial_shaft);
                m_ordernr = TFIO_String.IntoTFIO(ordernr);
                m_article = TFIO_String.IntoTFIO(article);
                // Load size is the sum of the four padded strings with their prefixes: a serial
                // "AB12" alone takes 8 bytes.
                m_head.SetLoadSize((uint)(m_serial.Length + m_serial_shaft.Length 
                                        + m_ordernr.Length + m_article.Length));
            }

            public byte[] GetNetworkBuffer()
            {
                // Writes order number before article, the same order in which TFIO_ISM_Packet
                // reads them back.
                return m_head.GetNetworkBuffer().Concat(m_serial).Concat(m_serial_shaft).Concat(m_ordernr).Concat(m_article).ToArray();
            }
        }

        /// <summary>
        /// Payload of two 4-byte selectors and four floats, 24 bytes. It matches the layout that
        /// TFIO_ExtMap_Packet parses.
        /// </summary>
        public class TFIO_UpdateExternalMapping
        {
            TFIO_Header m_head;
            byte[] m_PressureSelector;
            byte[] m_TempSelector;
            byte[] m_fltPressure1;
            byte[] m_fltPressure2;
            byte[] m_fltTemp1;
            byte[] m_fltTemp2;

            public TFIO_UpdateExternalMapping(bool isLegacy, UInt32 tokennr, UInt32 cookie)
            {
                m_head = new TFIO_Header(tokennr, cookie, isLegacy);
            }

            public void SetData(byte P_select, byte T_select, float Pressure1, float Pressure2, float Temp1, float Temp2)
            {
                int nLength = 0;
                m_PressureSelector = TFIO_Int32.IntoTFIO(P_select); nLength += m_PressureSelector.Length;
                m_TempSelector = TFIO_Int32.IntoTFIO(T_select); nLength += m_TempSelector.Length;
                m_fltPressure1 = TFIO_Float32.IntoTFIO(Pressure1); nLength += m_fltPressure1.Length;
                m_fltPressure2 = TFIO_Float32.IntoTFIO(Pressure2); nLength += m_fltPressure2.Length;
                m_fltTemp1 = TFIO_Float32.IntoTFIO(Temp1); nLength += m_fltTemp1.Length;
                m_fltTemp2 = TFIO_Float32.IntoTFIO(Temp2); nLength += m_fltTemp2.Length;
                m_head.SetLoadSize((uint)(nLength));
            }

            public byte[] GetNetworkBuffer()
            {
                return m_head.GetNetworkBuffer().Concat(m_PressureSelector).Concat(m_TempSelector).Concat(m_fltPressure1).
                    Concat(m_fltPressure2).Concat(m_fltTemp1).Concat(m_fltTemp2).ToArray();
            }
        }

        /// <summary>
        /// Parses a data delivery. A table of eight 4-byte integers gives absolute offsets and byte
        /// sizes for the signal, filter and register sections, plus the coadded scan count.
        /// </summary>
        public class TFIO_DataPacket
        {
            enum indices
            {
                offData = 0,
                dataByteNr = 1,
                offStruct = 2,
                structByteNr = 3,
                offFilter = 4,
                filterByteNr = 5,
                priv = 6,
                avlen = 7,
            };
            UInt32[] m_data;
            public float[] m_signal;
            public float[] m_filter;
            public UInt32 m_CoaddedScans;
            public TFIO_RegisterReading m_registers;

            public TFIO_DataPacket(ref byte[] buffer, int offset)
            {
                m_data = new UInt32[8];
                for (int i = 0; i < m_data.Length; i++)
                {
                    m_data[i] = new TFIO_Int32(ref buffer, offset);
                    offset += TFIO_Int32.Length;
                }

                m_CoaddedScans = m_data[(int)indices.avlen];
                // Offsets from the table are used as absolute positions in the buffer, not
                // relative to the offset argument.
                offset = (int)m_data[(int)indices.offData];
                // Byte sizes become float counts by shifting right two bits: 4096 bytes give 1024
                // floats.
                m_signal = FetchFloatFromBuffer(ref buffer, ref offset, (int)m_data[(int)indices.dataByteNr] >> 2);
                offset = (int)m_data[(int)indices.offFilter];
                m_filter = FetchFloatFromBuffer(ref buffer, ref offset, (int)m_data[(int)indices.filterByteNr] >> 2);

                offset = (int)m_data[(int)indices.offStruct];
                int nRegisterSize = (int)m_data[(int)indices.structByteNr];
                // The register bytes are copied out before decoding; a short or empty slice yields
                // zero registers instead of an error.
                byte[] registrer = buffer.Skip(offset).ToArray().Take(nRegisterSize).ToArray();
                m_registers = new TFIO_RegisterReading(registrer);

            }
        }

        /// <summary>
        /// Assembles a 40-byte calibration payload: two 4-byte integers, six floats and one 8-byte
        /// double. One of the three Set methods must run before GetNetworkBuffer, since m_buffer is
        /// filled only there.
        /// </summary>
        public class TFIO_Update_FactCal
        {
            TFIO_Header m_head;
            const int CAL_ELEMENT_SIZE = 40;
            byte[] m_buffer;
            double m_dUnixTime = 0.0;

            public TFIO_Update_FactCal(bool isLegacy,UInt32 tokennr, UInt32 cookie)
            {
                {
                    // The timestamp is captured once at construction and reused by whichever Set
                    // method runs later.
                    DateTime dtNow = DateTime.UtcNow;
                    DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
                    m_dUnixTime = (dtNow - dt1970).TotalSeconds;
                }

                m_head = new TFIO_Header(tokennr, cookie, isLegacy);
            }

            public void SetFactCalData(float gas_ppm,
                                        float cal_temperature_c,
                                        float cal_pressure_hPa,
                                        TFIO_InfoPacket targetInfo)
            {
                m_head.SetLoadSize(CAL_ELEMENT_SIZE);

                // For a sensor type of 64 or more, the action is 1 on channel G1 and 17 otherwise;
                // lower types always send 255. Example: type 0x81 with active channel G2 sends 17.
                if (targetInfo.SensorType >= SensorTypes.SENSOR_G1_IS_CALGAS)
                    m_buffer = TFIO_Int32.IntoTFIO(targetInfo.eActiveChannel == SensorChannels.SENSOR_CHANNEL_G1 ? 1 : 17);
                else
                    m_buffer = TFIO_Int32.IntoTFIO(255);

                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO(1)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(gas_ppm)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(cal_temperature_c)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(cal_pressure_hPa)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //pathlen_cm
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //gas2 reference
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //gas2 reading
                m_buffer = m_buffer.Concat(TFIO_Float64.IntoTFIO(m_dUnixTime)).ToArray();
            }

            public void SetOnePointCalData(int adj_select,
                                    float gas_ppm,
                                    float cal_temperature_c,
                                    float cal_pressure_hPa,
                                    float cal_pathlen_cm,
                                    TFIO_InfoPacket targetInfo)
            {
                m_head.SetLoadSize(CAL_ELEMENT_SIZE);
                // Channel G2 selects action 19; any other channel selects 3.
                int adj_action = targetInfo.eActiveChannel == SensorChannels.SENSOR_CHANNEL_G2 ? 19 : 3;
                m_buffer = TFIO_Int32.IntoTFIO(adj_action);
                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO(adj_select)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(gas_ppm)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(cal_temperature_c)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(cal_pressure_hPa)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(cal_pathlen_cm)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //gas2 reference
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //gas2 reading
                m_buffer = m_buffer.Concat(TFIO_Float64.IntoTFIO(m_dUnixTime)).ToArray();
            }

            public void SetProcCalData(int adj_select,
                                    float gas_ppm,
                                    TFIO_InfoPacket targetInfo)
            {
                m_head.SetLoadSize(40);
                // Channel G2 selects action 18; any other channel selects 2.
                int adj_action = targetInfo.eActiveChannel == SensorChannels.SENSOR_CHANNEL_G2 ? 18 : 2;
                m_buffer = TFIO_Int32.IntoTFIO(adj_action);
                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO(adj_select)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(gas_ppm)).ToArray();
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray(); //not relevant: cal_temperature_c
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray(); //not relevant: cal_pressure_hPa
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray(); //not relevant: cal_pathlen_cm
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //gas2 reference
                m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(0)).ToArray();  //gas2 reading
                m_buffer = m_buffer.Concat(TFIO_Float64.IntoTFIO(m_dUnixTime)).ToArray();
            }

            public byte[] GetNetworkBuffer()
            {
                return m_head.GetNetworkBuffer().Concat(m_buffer).ToArray();
            }
        }

        public class TFIO_FactCal_Packet
        {
            public string m_Elements;
            public TFIO_FactCal_Packet(ref byte[] buffer, int offset)
            {
            }
        }

        /// <summary>
        /// Parses calibration history: element count, element size and a reserved word, then one
        /// record per element. Each record is read at whatever offset the previous one's strings
        /// ended.
        /// </summary>
        public class TFIO_CalHist_Packet
        {
            UInt32 m_elementnr;
            UInt32 m_elementsize;
            UInt32 m_reserved;
            public TCalHistElement[] m_history;

            public TFIO_CalHist_Packet(ref byte[] buffer, int offset)
            {
                m_elementnr = (uint)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                m_elementsize = (uint)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                m_reserved = (uint)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                // At most 100 records are decoded: a count of 250 yields 100 entries.
                if (100 < m_elementnr)
                    m_elementnr = 100;

                m_history = new TCalHistElement[m_elementnr];
                for (int i = 0; i < m_elementnr; i++)
                {
                    // Selectors travel as 4-byte integers and keep only their low byte.
                    m_history[i].cal_selector = (byte)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                    m_history[i].adj_cal_selector = (byte)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                    m_history[i].timestamp = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    m_history[i].slope = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    m_history[i].transmission = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    m_history[i].pressure_mBar = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    m_history[i].temperature_C = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    m_history[i].pathlength_mm = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    // Only an element size of 64 carries the two extra gas floats; any other size
                    // skips them and stores -1 so callers can tell.
                    if (64 == m_elementsize)
                    {
                        m_history[i].gas_reading_ppm = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                        m_history[i].cal_ref_ppm = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                    }
                    else
                    {
                        m_history[i].gas_reading_ppm = -1.0f;
                        m_history[i].cal_ref_ppm = -1.0f;
                    }

                    // Date and time are variable-length strings, so the offset moves by each one's
                    // padded length plus prefix.
                    TFIO_String datebuff = new TFIO_String(ref buffer, offset);
                    m_history[i].date = datebuff; offset += datebuff.Length;

                    TFIO_String timebuff = new TFIO_String(ref buffer, offset);
                    m_history[i].time = timebuff; offset += timebuff.Length;
                }
            }
        }
        /// <summary>
        /// Parses identity data: a status word, then four strings. Status 1 counts as new, and then
        /// no strings are read and all four stay null.
        /// </summary>
        public class TFIO_ISM_Packet
        {
            public string m_serial;
            public string m_serial_shaft;
            public string m_ordernr;
            public string m_article;
            UInt32 m_status;

            public TFIO_ISM_Packet(ref byte[] buffer, int offset)
            {
                m_status = (uint)new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;
                if (!IsNew())
                {
                    TFIO_String serialbuffer = new TFIO_String(ref buffer, offset);
                    m_serial = serialbuffer;
                    offset += serialbuffer.Length;

                    TFIO_String shaftbuffer = new TFIO_String(ref buffer, offset);
                    m_serial_shaft = shaftbuffer;
                    offset += shaftbuffer.Length;

                    TFIO_String ordersbuffer = new TFIO_String(ref buffer, offset);
                    m_ordernr = ordersbuffer;
                    offset += ordersbuffer.Length;

                    TFIO_String articlebuffer = new TFIO_String(ref buffer, offset);
                    m_article = articlebuffer;
                    offset += articlebuffer.Length;
                }
            }

            public bool IsNew()
            {
                return m_status == 1;
            }

            public UInt32 ProductionState()
            {
                return m_status;
            }
        }

        /// <summary>
        /// Reads two selectors, each truncated to a byte, and then four floats. The float order is
        /// the same as in BuildSetExtMapRequest.
        /// </summary>
        public class TFIO_ExtMap_Packet
        {
            public byte m_P_select;
            public byte m_T_select;
            public float[] m_Values = new float[4];

            public TFIO_ExtMap_Packet(ref byte[] buffer, int offset)
            {
                m_P_select = (byte)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                m_T_select = (byte)new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                for (int i = 0; i < m_Values.Length; i++)
                {
                    m_Values[i] = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                }
            }
        }

        /// <summary>
        /// Parses the first measurement layout. Four integers and eight floats come first, then
        /// fitted parameters, then measurement and simulation arrays of equal length, then peak
        /// records.
        /// </summary>
        public class TFIO_MeasurementPacket
        {
            enum indices_float
            {
                dc = 0,         //DC level in Volts
                x_off = 1,      //x-Offset for wavelength-Conversion
                x_slope = 2,    //x-Slope for wavelength-Conversion
                fillstate = 3,  //Fillstate, how much of the measurement is filled with data
                gas_ppm = 4,    //primary gas in ppm
                transmission = 5,   //transmission from fitting
                temperature = 6,    //temperature in C°
                pressure = 7,   //pressure in hPa or mBar
            };
            enum indices_int
            {
                scanid = 0,     //scan id of returning data
                peaknr = 1,     //number of peakinfo packages in the packet
                datalen = 2,    //length of the data vector?
                fittparam_nr = 3, //number of the fitting parameter.....
            };

            int[] m_preface_int;
            float[] m_preface_float;
            TResultParam m_ResultParam;
            public float[] m_measurement;
            public float[] m_simulation;
            public float[] m_fittParam;
            public TPeakData[] m_peakdata;

            /// <summary>
            /// Built fresh on every access from the x offset and slope floats.
            /// </summary>
            public TSpecRange SpecRange { get { TSpecRange docm; docm.intercept = m_preface_float[(int)indices_float.x_off]; docm.slope = m_preface_float[(int)indices_float.x_slope]; return docm; } }
            /// <summary>
            /// Overwrites analysismode in the stored struct before returning a copy: detailedStatus
            /// 0 gives 0xFF, anything else gives 0.
            /// </summary>
            public TResultParam ResultParam(uint detailedStatus)
            {
                m_ResultParam.analysismode = (UInt32)((0 == detailedStatus) ? 0xFF : 0);
                return m_ResultParam;
            }
            public double gas_ppm { get { return m_preface_float[(int)indices_float.gas_ppm]; } }
            public double pressure { get { return m_preface_float[(int)indices_float.pressure]; } }
            public double temperature { get { return m_preface_float[(int)indices_float.temperature]; } }
            public double transmission { get { return m_preface_float[(int)indices_float.transmission]; } }


            private void UpdateResultParam()
            {
                m_ResultParam.dc_guess = m_preface_float[(int)indices_float.dc];
                m_ResultParam.scand_id = (UInt32)m_preface_int[(int)indices_int.scanid];
                m_ResultParam.sd_fill_state = (float)m_preface_float[(int)indices_float.fillstate];
                m_ResultParam.sig2noise = 0.0f;
                // This layout has no noise, deviation or gas name fields, so fixed values fill
                // them.
                m_ResultParam.trans_deviation = 1.3f;
                m_ResultParam.gasname = "O2";
                m_ResultParam.FittedParameter = m_fittParam;
                m_ResultParam.transmission = m_preface_float[(int)indices_float.transmission];
                m_ResultParam.gas_ppm = m_preface_float[(int)indices_float.gas_ppm];
                m_ResultParam.Temperature_C = m_preface_float[(int)indices_float.temperature];
                m_ResultParam.Pressure_hPa = m_preface_float[(int)indices_float.pressure];
                m_ResultParam.Temperature_Spectral_C = 0.0f;
            }

            public TFIO_MeasurementPacket(ref byte[] buffer, int offset)
            {
                m_preface_int = new int[4];
                m_preface_float = new float[8];

                for (int i = 0; i < m_preface_int.Length; i++)
                {
                    m_preface_int[i] = new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                }

                for (int i = 0; i < m_preface_float.Length; i++)
                {
                    m_preface_float[i] = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                }

                // The order matters: each fetch advances offset past its array, and both
                // measurement and simulation use the same datalen count.
                m_fittParam = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.fittparam_nr]);
                m_measurement = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);
                m_simulation = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);

                // Each peak takes at least 12 bytes: an empty name's 4-byte prefix plus two
                // floats. The count is clamped with that minimum; longer names can still run past
                // the end, where the wrappers return zeros.
                m_peakdata = new TPeakData[ClampElementCount(buffer, offset, m_preface_int[(int)indices_int.peaknr], TFIO_Int32.Length + 2 * TFIO_Float32.Length)];
                for (int i = 0; i < m_peakdata.Length; i++)
                {
                    TFIO_String peakname = new TFIO_String(ref buffer, offset);
                    m_peakdata[i].name = peakname;
                    offset += peakname.Length;

                     m_peakdata[i].pos_nm = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                     m_peakdata[i].amplitude = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                }

                UpdateResultParam();
            }
        }

        /// <summary>
        /// Parses the second measurement layout: a gas name string, eight integers and twelve
        /// floats, then the same arrays and peaks as the first layout. A zero data length marks a
        /// failed measurement, and nothing past the preface is read.
        /// </summary>
        public class TFIO_MeasurementPacket2
        {
            enum indices_float
            {
                dc = 0,         //DC level in Volts
                /// <summary>
                /// dc and gas2_ppm share index 0, so dc_guess and gas2_ppm always hold the same
                /// float.
                /// </summary>
                gas2_ppm = 0,   //secondary gas in ppm
                x_off = 1,      //x-Offset for wavelength-Conversion
                x_slope = 2,    //x-Slope for wavelength-Conversion
                fillstate = 3,  //Fillstate, how much of the measurement is filled with data
                gas_ppm = 4,    //primary gas in ppm
                transmission = 5,   //transmission from fitting
                temperature = 6,    //temperature in C°
                pressure = 7,   //pressure in hPa or mBar
                sig_noise = 8,  //signal noise level
                trs_dev = 9,    //transmission deviation
                temp_spectral = 10,     //temperature from fitting
                noise_level_nsl = 11,   //noise level (from fitting)
            };
            enum indices_int
            {
                scanid = 0,     //scan id of returning data
                peaknr = 1,     //number of peakinfo packages in the packet
                datalen = 2,    //length of the data vector?
                fittparam_nr = 3, //number of the fitting parameter.....
                analysis_mode = 4,
                ires2 = 5,
                ires3 = 6,
                ires4 = 7,
            };

            int[] m_preface_int;
            float[] m_preface_float;

            TResultParam m_ResultParam;
            TSpecRange m_SpecRange;

            public float[] m_measurement;
            public float[] m_simulation;
            public float[] m_fittParam;
            public TPeakData[] m_peakdata;
            public string m_gasname;

            public int scan_id { get { return m_preface_int[(int)indices_int.scanid]; } }
            public int analysis_mode { get { return m_preface_int[(int)indices_int.analysis_mode]; } }
            public double gas2_ppm { get { return m_preface_float[(int)indices_float.gas2_ppm]; } }

            public float gas_ppm { get { return m_preface_float[(int)indices_float.gas_ppm]; } }
            public float pressure { get { return m_preface_float[(int)indices_float.pressure]; } }
            public float temperature { get { return m_preface_float[(int)indices_float.temperature]; } }
            public float sig2noise { get { return m_preface_float[(int)indices_float.sig_noise]; } }
            public float noiselevel_nsl { get { return m_preface_float[(int)indices_float.noise_level_nsl]; } }
            public float trs_dev { get { return m_preface_float[(int)indices_float.trs_dev]; } }
            public float transmission { get { return m_preface_float[(int)indices_float.transmission]; } }
            public float temperature_spectral { get { return m_preface_float[(int)indices_float.temp_spectral]; } }
            public TResultParam ResultParam { get { return m_ResultParam; } }
            public TSpecRange SpecRange { get { return m_SpecRange; } }

            /// <summary>
            /// A failed measurement gets the identity range, intercept 0 and slope 1, instead of
            /// the preface values.
            /// </summary>
            private void UpdateResultParam(bool bFailed)
            {
                m_ResultParam.analysismode = (UInt32)m_preface_int[(int)indices_int.analysis_mode];
                m_ResultParam.dc_guess = m_preface_float[(int)indices_float.dc];
                m_ResultParam.scand_id = (UInt32)m_preface_int[(int)indices_int.scanid];
                m_ResultParam.sd_fill_state = (float)m_preface_float[(int)indices_float.fillstate];
                m_ResultParam.sig2noise = (float)m_preface_float[(int)indices_float.sig_noise];
                m_ResultParam.nsl = (float)m_preface_float[(int)indices_float.noise_level_nsl];
                m_ResultParam.trans_deviation = m_preface_float[(int)indices_float.trs_dev];
                m_ResultParam.gasname = m_gasname;
                m_ResultParam.FittedParameter = m_fittParam;
                m_ResultParam.transmission = m_preface_float[(int)indices_float.transmission];
                m_ResultParam.gas_ppm = m_preface_float[(int)indices_float.gas_ppm];
                m_ResultParam.gas2_ppm = m_preface_float[(int)indices_float.gas2_ppm];
                m_ResultParam.Temperature_C = m_preface_float[(int)indices_float.temperature];
                m_ResultParam.Pressure_hPa = m_preface_float[(int)indices_float.pressure];
                m_ResultParam.Temperature_Spectral_C = m_preface_float[(int)indices_float.temp_spectral];
                if(!bFailed)
                {
                    m_SpecRange.intercept = m_preface_float[(int)indices_float.x_off];
                    m_SpecRange.slope = m_preface_float[(int)indices_float.x_slope];
                }
                else
                {
                    m_SpecRange.intercept = 0.0f;
                    m_SpecRange.slope = 1.0f;
                }
            }

            public TFIO_MeasurementPacket2(ref byte[] buffer, int offset)
            {
                m_preface_int = new int[8];
                m_preface_float = new float[12];

                TFIO_String gasname = new TFIO_String(ref buffer, offset);
                m_gasname = gasname;
                offset += gasname.Length;

                for (int i = 0; i < m_preface_int.Length; i++)
                {
                    m_preface_int[i] = new TFIO_Int32(ref buffer, offset); offset += TFIO_Int32.Length;
                }

                for (int i = 0; i < m_preface_float.Length; i++)
                {
                    m_preface_float[i] = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                }

                // Failure is decided only by datalen being 0. The arrays are set to empty rather
                // than null, and UpdateResultParam then stores the empty fitted-parameter array.
                bool bFailed = (0 == m_preface_int[(int)indices_int.datalen]);
                if (bFailed)
                {
                    m_measurement = new float[0];
                    m_simulation = new float[0];
                    m_fittParam = new float[0];
                    m_peakdata = new TPeakData[0];
                    UpdateResultParam(bFailed);
                    return;
                }

                m_fittParam = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.fittparam_nr]);
                // Runs after the fitted parameters are read, so FittedParameter refers to the
                // parsed array rather than null.
                UpdateResultParam(bFailed);
                m_measurement = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);
                m_simulation = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);
                
                m_peakdata = new TPeakData[ClampElementCount(buffer, offset, m_preface_int[(int)indices_int.peaknr], TFIO_Int32.Length + 2 * TFIO_Float32.Length)];
                for (int i = 0; i < m_peakdata.Length; i++)
                {
                    TFIO_String peakname = new TFIO_String(ref buffer, offset);
                    m_peakdata[i].name = peakname;
                    offset += peakname.Length;

                     m_peakdata[i].pos_nm = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                     m_peakdata[i].amplitude = new TFIO_Float32(ref buffer, offset); offset += TFIO_Float32.Length;
                }
            }
        }

        /// <summary>
        /// Parses the device info reply: IP address and flag word, then MAC address, device name
        /// and version strings. The flag bits drive the access and sensor type properties.
        /// </summary>
        public class TFIO_InfoPacket
        {
            //Headerflags:
            public const UInt32 INFO_FLAG_CONNECTED = 1;
            public const UInt32 INFO_FLAG_SENSOR_TYPE = 2;
            public const UInt32 INFO_FLAG_SUPPORT_RW_ACCESS = 4;
            public const UInt32 INFO_FLAG_HAS_WRITE_ACCESS = 8;

            public UInt32 u32IpAddr;
            public UInt32 u32Flags;
            public string MacAddress;
            public string DeviceName;
            public string Version;
            public DateTime LastContact;
            public SensorChannels eActiveChannel;

            public TFIO_InfoPacket(ref byte[] buffer, int offset)
            {
                u32IpAddr = (uint)new TFIO_Int32(ref buffer, offset); offset += 4;
                u32Flags = (uint)new TFIO_Int32(ref buffer, offset); offset += 4;
                TFIO_String macaddr_buffer = new TFIO_String(ref buffer, offset);
                MacAddress = macaddr_buffer; offset += macaddr_buffer.Length;
                TFIO_String devname_buffer = new TFIO_String(ref buffer, offset);
                DeviceName = devname_buffer; offset += devname_buffer.Length;
                TFIO_String version_buffer = new TFIO_String(ref buffer, offset);
                // The offset is not advanced after the version, since nothing else is read.
                Version = version_buffer;

                // Always starts at G1. The public field can be changed afterwards, and the
                // calibration builders read it to pick their action codes.
                eActiveChannel = SensorChannels.SENSOR_CHANNEL_G1;
            }

            public bool IsConnected { get { return (0 < (u32Flags & INFO_FLAG_CONNECTED)); } }

            public bool Supports_PW_Protection { get { return (0 < (u32Flags & INFO_FLAG_SUPPORT_RW_ACCESS)); } }

            /// <summary>
            /// A device without protection support counts as writable; otherwise the write-access
            /// bit decides.
            /// </summary>
            public bool HasWriteAccess { get { return Supports_PW_Protection ? (0 < (u32Flags & INFO_FLAG_HAS_WRITE_ACCESS)) : true; } }

            /// <summary>
            /// The type is read from the top byte only when bit 2 is set. Flags 0x81000003 give
            /// 0x81, SENSOR_DUAL_CO_CO2; without the bit the type is unknown.
            /// </summary>
            public SensorTypes SensorType { get { return (0 < (u32Flags & INFO_FLAG_SENSOR_TYPE)) ? (SensorTypes)(u32Flags >> 24) : SensorTypes.SENSOR_SINGLE_unknown; } }
        }

        /// <summary>
        /// Reads an error number followed by a length-prefixed message.
        /// </summary>
        public class TFIO_ErrorPacket
        {
            public UInt32 u32ErrorNr;
            public string strErrorMessage;
            
            public TFIO_ErrorPacket(ref byte[] buffer, int offset)
            {
                u32ErrorNr = (uint)new TFIO_Int32(ref buffer, offset); offset += 4;
                TFIO_String errmesg_buffer = new TFIO_String(ref buffer, offset);
                strErrorMessage = errmesg_buffer; offset += errmesg_buffer.Length;
            }

            public UInt32 ErrorNr { get { return u32ErrorNr; } }

            public string ErrorMessage { get { return strErrorMessage; } }
        }

        /// <summary>
        /// Builds axis read and update requests and also parses an axis reply. The building
        /// constructors always use the current magic number.
        /// </summary>
        public class TFIO_FittAxisPacket
        {
            TFIO_Header m_head;
            byte[] m_buffer;
            public Int64 m_nAxisType;
            public Int64 m_nParamNr;
            public float[] m_fPolynomData;

            public TFIO_FittAxisPacket(ref byte[] buffer, int offset)
            {
                // A negative offset leaves every field at its default, with m_fPolynomData null.
                if (0 <= offset)
                {
                    m_nAxisType = (int)new TFIO_Int32(ref buffer, offset); offset += 4;
                    m_nParamNr = (int)new TFIO_Int32(ref buffer, offset); offset += 4;
                    // Exactly four floats are read whatever m_nParamNr says.
                    m_fPolynomData = new float[4];
                    for (int i = 0; i < 4; i++)
                    {
                        m_fPolynomData[i] = new TFIO_Float32(ref buffer, offset); offset += 4;
                    }
                }
            }

            public TFIO_FittAxisPacket(Int64 nAxisType, Int64 nParamNr, float[] fData, UInt32 cookie)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_UPDATE_AXIS, cookie, false);
                m_buffer = TFIO_Int32.IntoTFIO((Int32)nAxisType);
                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO((Int32)nParamNr)).ToArray();
                // fData needs at least nParamNr elements; the count written before the loop tells
                // the receiver how many follow.
                for (int i = 0; i < nParamNr; i++)
                {
                    m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(fData[i])).ToArray();
                }
            }

            public TFIO_FittAxisPacket(Int64 nAxisType, UInt32 cookie)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_READ_AXIS, cookie, false);
                m_buffer = TFIO_Int32.IntoTFIO((Int32)nAxisType);
            }

            public byte[] GetNetworkBuffer()
            {
                // Load size is set from the actual payload on each call: 4 bytes for a read, 8 +
                // 4n for an update.
                m_head.SetLoadSize((uint)m_buffer.Length);
                return m_head.GetNetworkBuffer().Concat(m_buffer).ToArray();
            }
        }

        /// <summary>
        /// Reads progress as current and target counts followed by a title string.
        /// </summary>
        public class TFIO_ProgressPacket
        {
            public UInt32 u32Actual;
            public UInt32 u32Set;
            public string Title;

            public TFIO_ProgressPacket(ref byte[] buffer, int offset)
            {
                u32Actual = (uint)new TFIO_Int32(ref buffer, offset); offset += 4;
                u32Set = (uint)new TFIO_Int32(ref buffer, offset); offset += 4;
                TFIO_String title_buffer = new TFIO_String(ref buffer, offset);
                Title = title_buffer;
            }

        }
    }
}
