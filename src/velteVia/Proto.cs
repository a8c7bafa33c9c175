/*
 * Encodes request packets for a networked sensor target and decodes the packets it sends back, all
 * as nested types of the static Proto class. Each Build method takes a fresh nonzero cookie from
 * GetNextCookie. It then has a packet class put a TFIO_Header in front of that packet's payload,
 * and returns the bytes to send, with the cookie handed back through an out parameter. Receiving
 * classes take the whole datagram and a start offset, and pull their fields in a fixed order
 * through the TFIO_Int8, Int32, Int64, Float32, Float64 and String readers. The numeric readers
 * return zero instead of reading past the buffer. Multi-byte values are big-endian on the wire,
 * and strings carry a four-byte length prefix padded to a multiple of four.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using BufferTools;
using System.Net;
using System.IO;
using System.Xml.Serialization;

namespace velteVia
{
    /// <summary>
    /// Static holder for the protocol constants, the shared cookie counter, the Build helpers that
    /// produce send buffers, and the nested value and packet classes; it has no instance members,
    /// so all state lives in its static fields.
    /// </summary>
    public class Proto
    {
        // ***********************************************************************
        // ***   constants defined for back ward compatibility
        // ***
        // ***********************************************************************

        private static void ReverseEndianessInPlace(ref float[] fData)
        {
            // Every element's four bytes are reversed whatever the host byte order is, so a second
            // call on the same array restores the original values.
            for (int ii = 0; ii < fData.Length; ii++)
            {
                byte[] converter = BitConverter.GetBytes(fData[ii]);
                Array.Reverse(converter);
                fData[ii] = BitConverter.ToSingle(converter, 0);
            }
        }
        private static void ReverseEndianessInPlace(ref double[] dblData)
        {
            // The array is changed in place. TFIO_AFT_UpdateSpectrum swaps copies of the
            // caller's arrays this way before it block-copies the raw bytes.
            for (int ii = 0; ii < dblData.Length; ii++)
            {
                // BitConverter works in host order, so reversing and reinterpreting gives a double
                // whose in-memory bytes, on a little-endian host, are laid out big-endian and can
                // be block-copied onto the wire as they are.
                byte[] converter = BitConverter.GetBytes(dblData[ii]);
                Array.Reverse(converter);
                dblData[ii] = BitConverter.ToDouble(converter, 0);
            }
        }

        /// <summary>
        /// limits an element count received from a target to the number of elements
        /// the remaining buffer can hold
        /// </summary>
        private static int BoundedCount(byte[] buffer, int offset, int elements, int elementSize)
        {
            // A zero or negative count from the wire gives an empty result, so callers allocate a
            // zero-length array instead of throwing on a negative size.
            if (elements <= 0)
            {
                return 0;
            }
            // A negative offset counts as zero and an offset past the end leaves nothing
            // available; the long arithmetic keeps the subtraction and the comparison from
            // wrapping around.
            long available = Math.Max(0L, (long)buffer.Length - Math.Max(0, offset));
            // Only whole elements count: e.g. a 100-byte buffer, offset 60, 20 requested four-byte
            // elements gives min(20, 40 / 4) = 10.
            return (int)Math.Min((long)elements, available / elementSize);
        }

        /// <summary>
        /// Reads up to elements big-endian doubles starting at offset and leaves offset just past
        /// the last one read, so consecutive Fetch calls walk through the buffer field after field.
        /// </summary>
        private static double[] FetchDoubleFromBuffer(ref byte[] buffer, ref int offset, int elements)
        {
            // The clamp comes first so that a count received from the target cannot allocate an
            // array larger than the remaining bytes could fill.
            elements = BoundedCount(buffer, offset, elements, TFIO_Float64.Length);
            double[] theDouble = new double[elements];
            for (int ii = 0; ii < elements; ii++, offset = offset + TFIO_Float64.Length)
            {
                // The implicit double conversion of TFIO_Float64 stores the decoded value.
                theDouble[ii] = new TFIO_Float64(ref buffer, offset);
            }
            return theDouble;
        }

        /// <summary>
        /// Same walk as FetchDoubleFromBuffer with four-byte floats; e.g. offset 48 and 3 elements
        /// read bytes 48 to 59 and return with offset set to 60.
        /// </summary>
        private static float[] FetchFloatFromBuffer(ref byte[] buffer, ref int offset, int elements)
        {
            elements = BoundedCount(buffer, offset, elements, 4);
            float[] theFloat = new float[elements];
            for (int ii = 0; ii < elements; ii++, offset = offset + 4)
            {
                theFloat[ii] = new TFIO_Float32(ref buffer, offset);
            }
            return theFloat;
        }
        /// <summary>
        /// Four-byte big-endian integers, clamped and advanced like the float reader; each
        /// TFIO_Int32 turns into a host-order int through its implicit Int32 operator.
        /// </summary>
        private static int[] FetchInt32FromBuffer(ref byte[] buffer, ref int offset, int elements)
        {
            elements = BoundedCount(buffer, offset, elements, 4);
            int[] theInt32 = new int[elements];
            for (int ii = 0; ii < elements; ii++, offset = offset + 4)
            {
                theInt32[ii] = new TFIO_Int32(ref buffer, offset);
            }
            return theInt32;
        }



        /// <summary>
        /// vendor specific data
        /// </summary>
        public const string version = "V1.0";
        public const Int16 targetPort = 8313;   // 0x2079
        /// <summary>
        /// TFIO_Header writes the first of these magic numbers into packets built with isLegacy
        /// true and the second otherwise; a received header counts as valid only with one of the
        /// two.
        /// </summary>
        public const uint FIO_UDP_MAGIC_NUMBER_OLD = 8313804;
        public const uint FIO_UDP_MAGIC_NUMBER_ACT = 5814115;

        public const double BROADCAST_INTERVAL = 1.0345;
        public const int TIMEOUT_MAX_SECONDS = 9;
        public const int TIMEOUT_MAX_SECONDS_CONNECT = 10;

        /// <summary>
        /// Sent as the whole payload of the AFT read request built by BuildAftReadRequest.
        /// </summary>
        public const uint AFT_VERSION_IMPLEMENTED = 0x00010001;

        /// <summary>
        /// Last cookie handed out, shared by every Build method in the process.
        /// </summary>
        static private uint m_cookie = 0;

        static public double m_similarity_tolerance = 0.15;

        // *****************************************************
        // ***    service methods
        // ***
        // *****************************************************
        // ***

        static public uint GetNextCookie()
        {
            // In the default unchecked context the increment wraps, so after 0xFFFFFFFF the
            // counter becomes 0 and the next line moves it on to 1; zero is never returned.
            m_cookie = m_cookie + 1;
            if (0 == m_cookie) m_cookie++;
            return m_cookie;
        }

        /// <summary>
        /// Axis requests always carry the current magic number, because TFIO_FittAxisPacket builds
        /// its header with isLegacy false and ignores any legacy setting.
        /// </summary>
        static public byte[] BuildFittAxisReadRequest(Int64 nType, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_FittAxisPacket fap = new TFIO_FittAxisPacket(nType, cookie);
            return fap.GetNetworkBuffer();
        }

        /// <summary>
        /// SetData has to run before GetNetworkBuffer, because it creates the four-byte version
        /// payload and sets the header's load size to 4.
        /// </summary>
        static public byte[] BuildAftReadRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_AFT_Read apkt = new TFIO_AFT_Read(isLegacy, cookie);
            apkt.SetData(AFT_VERSION_IMPLEMENTED);
            return apkt.GetNetworkBuffer();
        }
        /// <summary>
        /// The parameter count sent is fData.Length, so every element of fData is written; e.g.
        /// three coefficients give an 8-byte prefix plus 12 bytes of floats, 20 payload bytes.
        /// </summary>
        static public byte[] BuildFittAxisUpdateRequest(Int64 nType, float[] fData, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_FittAxisPacket fap = new TFIO_FittAxisPacket(nType, fData.Length, fData, cookie);
            return fap.GetNetworkBuffer();
        }
        /// <summary>
        /// TypeString stays inside the request object; the read packet itself carries an empty type
        /// string after the header.
        /// </summary>
        static public byte[] BuildParamReadRequest(bool isLegacy, string ParamName, string TypeString, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_ParamRequest preq = new TFIO_ParamRequest(isLegacy, ParamName, TypeString, cookie);
            return preq.GetNetworkBuffer();
        }
        /// <summary>
        /// Convenience overload for callers that do not need the cookie.
        /// </summary>
        static public byte[] BuildParamWriteRequest(bool isLegacy, string ParamName, Type ParamType, object ParamValue, bool isPermanent)
        {
            uint cookie;
            return BuildParamWriteRequest(isLegacy, ParamName, ParamType, ParamValue, isPermanent, out cookie);
        }

        /// <summary>
        /// ParamType selects the wire type name and the value encoding; only bool, byte, float,
        /// double, Int32, UInt32 and string are mapped.
        /// </summary>
        static public byte[] BuildParamWriteRequest(bool isLegacy, string ParamName, Type ParamType, object ParamValue, bool isPermanent, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_ParamRequest wreq = new TFIO_ParamRequest(isLegacy, ParamName, ParamType, ParamValue, isPermanent, cookie);
            return wreq.GetNetworkBuffer();
        }

        /// <summary>
        /// The cookie is drawn and written into the header but not returned to the caller; the
        /// packet is a bare 20-byte header with load size zero.
        /// </summary>
        static public byte[] BuildDataRequest(bool isLegacy)
        {
            TFIO_Header hdr = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_REQUEST_DATA, GetNextCookie(), isLegacy);
            return hdr.GetNetworkBuffer();
        }

        /// <summary>
        /// Header-only packet: load size zero, 20 bytes in total.
        /// </summary>
        static public byte[] BuildGetExtMapRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Header hdr = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_READ_EXT_MAP, cookie, isLegacy);
            return hdr.GetNetworkBuffer();
        }

        /// <summary>
        /// values must hold at least four entries, used in the order pressure 1, pressure 2,
        /// temperature 1, temperature 2; a shorter array throws IndexOutOfRangeException and extra
        /// entries are ignored.
        /// </summary>
        static public byte[] BuildSetExtMapRequest(bool isLegacy, byte P_select, byte T_select, float[] values, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_UpdateExternalMapping SetExtMapRequest = new TFIO_UpdateExternalMapping(isLegacy, (UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_EXT_MAP, cookie);
            SetExtMapRequest.SetData(P_select, T_select, values[0], values[1], values[2], values[3]);
            return SetExtMapRequest.GetNetworkBuffer();
        }

        /// <summary>
        /// Header-only packet, like the external mapping read.
        /// </summary>
        static public byte[] BuildGetISMRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_Header hdr = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_READ_ISM_DATA, cookie, isLegacy);
            return hdr.GetNetworkBuffer();
        }
        /// <summary>
        /// The type argument 2 makes TFIO_RequestCalHist append a four-byte payload holding 2; a
        /// value below 2 would send the header alone.
        /// </summary>
        static public byte[] BuildGetCalHistRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_RequestCalHist param_request = new TFIO_RequestCalHist(isLegacy, cookie, 2);
            return param_request.GetNetworkBuffer();
        }
        /// <summary>
        /// The argument order here is serial, shaft serial, article, order number, while
        /// TFIO_UpdateISM puts order number before article on the wire.
        /// </summary>
        static public byte[] BuildSetISMRequest(bool isLegacy, string serial, string serial_shaft, string article, string ordernr, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_UpdateISM SetISMRequest = new TFIO_UpdateISM(isLegacy, (UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_ISM_DATA, cookie);
            SetISMRequest.SetData(serial, serial_shaft, article, ordernr);
            return SetISMRequest.GetNetworkBuffer();
        }

        /// <param name="targetInfo">
        /// The TFIO_InfoPacket received from the target when discovering it.
        /// </param>
        static public byte[] BuildFactCalRequest(bool isLegacy, float gas_ppm, float cal_temperature_c, float cal_pressure_hPa, TFIO_InfoPacket targetInfo, out uint cookie)
        {
            // Factory, procedure and one-point calibration all use the UPDATE_FACTCAL packet type
            // and differ only in the 40-byte payload filled by the chosen Set method.
            cookie = GetNextCookie();
            TFIO_Update_FactCal SetFactCalRequest = new TFIO_Update_FactCal(isLegacy, (UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_FACTCAL, cookie);
            SetFactCalRequest.SetFactCalData(gas_ppm, cal_temperature_c, cal_pressure_hPa, targetInfo);
            return SetFactCalRequest.GetNetworkBuffer();
        }
        /// <summary>
        ///  The procedure and analog output calibration request
        /// </summary>
        /// <param name="targetInfo">
        /// The TFIO_InfoPacket received from the target when discovering it.
        /// </param>
        /// <param name="adj_select">
        /// If adjustment is performed the offset parameter is changed (adj_select = 1) or the parameter to affect the slope (adj_select = 2)
        /// is to be selected. The distinction is performed by the AMET software. Each adjustment resets the proc_cal bit to zero, meaning
        /// that further adjustments are calibrations based on measurement history.
        /// If the quick analog output calibration is based on adjust gas the value 0 is sent.
        /// </param>
        /// <param name="gas_ppm">
        /// Concentration of the adjust_gas (value between 0 and 1000000 ppm can be sent).
        /// For the quick analog output calibration this value is used to determined if the analog output should be calibrated at
        /// the upper or lower analog output current scale limit.
        /// </param>
        static public byte[] BuildProcCalRequest(bool isLegacy, Int32 adj_select, float gas_ppm, TFIO_InfoPacket targetInfo, out uint cookie)
        {
            cookie = GetNextCookie();
            // Same packet class as the factory calibration; SetProcCalData fills the payload with
            // the procedure layout instead.
            TFIO_Update_FactCal SetFactCalRequest = new TFIO_Update_FactCal(isLegacy, (UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_FACTCAL, cookie);
            SetFactCalRequest.SetProcCalData(adj_select, gas_ppm, targetInfo);
            return SetFactCalRequest.GetNetworkBuffer();
        }
        /// <param name="targetInfo">
        /// The TFIO_InfoPacket received from the target when discovering it.
        /// </param>
        /// <param name="adj_select">
        /// If adjustment is performed the offset parameter is changed (adj_select = 1) or the parameter to affect the slope (adj_select = 2)
        /// is to be selected. The distinction is performed by the AMET software. Each adjustment resets the proc_cal bit to zero, meaning
        /// that further adjustments are calibrations based on measurement history.
        /// </param>
        /// <param name="gas_ppm">
        /// Concentration of the gas in gas cell.
        /// Only values between 0 and 1000000 may be sent.
        /// </param>
        /// <param name="cal_temperature_c"> Temperature of the gas cell. </param>
        /// <param name="cal_pressure_hPa"> Pressure of the gas cell.</param>
        /// <param name="cal_pathlen_cm"> Path length of the gas cell. </param>
        static public byte[] BuildOnePointCalRequest(bool isLegacy, Int32 adj_select, float gas_ppm, float cal_temperature_c, float cal_pressure_hPa, float cal_pathlen_cm, TFIO_InfoPacket targetInfo, out uint cookie)
        {
            cookie = GetNextCookie();
            // The gas cell path length is sent only by this variant; the other two calibration
            // payloads carry zero in that slot.
            TFIO_Update_FactCal SetFactCalRequest = new TFIO_Update_FactCal(isLegacy, (UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_FACTCAL, cookie);
            SetFactCalRequest.SetOnePointCalData(adj_select, gas_ppm, cal_temperature_c, cal_pressure_hPa, cal_pathlen_cm, targetInfo);
            return SetFactCalRequest.GetNetworkBuffer();
        }

        /// <summary>
        /// Without data the packet is a header with load size zero, because GetNetworkBuffer sizes
        /// the load from the still-empty payload.
        /// </summary>
        static public byte[] BuildAFTSpectrumUpdateRequest(bool isLegacy, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_AFT_UpdateSpectrum pkt = new Proto.TFIO_AFT_UpdateSpectrum(isLegacy, cookie);
            return pkt.GetNetworkBuffer();
        }

        static public byte[] BuildAFTSpectrumUpdateRequest(bool isLegacy, E_Gas_Modes e_gas_mode, E_Gas_Flags e_gas_flags, double[] ArrX, double[] ArrY, double Press_mBar, double Temp_degC, double OPL_cm, out uint cookie)
        {
            cookie = GetNextCookie();
            TFIO_AFT_UpdateSpectrum pkt = new Proto.TFIO_AFT_UpdateSpectrum(isLegacy, cookie);
            // If either vector is empty no payload is set and only the header goes out; otherwise
            // ArrX sets the sample count, capped at 1024, and ArrY must be at least that long.
            if ((0 < ArrX.Length) && (0 < ArrY.Length))
            {
                // The argument order passes temperature before pressure, while SetData writes
                // pressure first on the wire; e_gas_flags is narrowed to 16 bits here and later
                // written as a four-byte integer.
                pkt.SetData((byte)e_gas_mode, (UInt16)e_gas_flags, Temp_degC, Press_mBar, OPL_cm, ArrX, ArrY);
            }
            return pkt.GetNetworkBuffer();
        }


        #region Elementary TFIO data types
        /// <summary>
        /// helper classes for conversion between FIO data types and
        /// our data types
        /// </summary>
        public class TFIO_RegisterReading
        {
            /// <summary>
            /// A struct, so the constructor assigns its fields in place and the registers property
            /// hands out a copy each time.
            /// </summary>
            private TRegisters m_registers;

            public TFIO_RegisterReading(byte[] regBuffer)
            {
                // convert the register information
                int offset = 0;

                // Each reader yields zero when the buffer ends early, so a register block shorter
                // than its 100 bytes (five Int32, one Int64, eighteen Float32) leaves the trailing
                // registers at zero instead of throwing; Int32 values reach the UInt32 fields
                // through the implicit UInt32 operator.
                m_registers.rtdp_status = new TFIO_Int32(ref regBuffer, offset);
                offset = offset + TFIO_Int32.Length;
                m_registers.mpc_status = new TFIO_Int32(ref regBuffer, offset);
                offset = offset + TFIO_Int32.Length;
                m_registers.als_status = new TFIO_Int32(ref regBuffer, offset);
                offset = offset + TFIO_Int32.Length;

                m_registers.adc_dac_shift = new TFIO_Int32(ref regBuffer, offset);
                offset = offset + TFIO_Int32.Length;
                m_registers.uptime = new TFIO_Int32(ref regBuffer, offset);
                offset = offset + TFIO_Int32.Length;

                // The 64-bit word reaches the UInt64 field through TFIO_Int64's implicit
                // conversion, which reinterprets negative values as large unsigned ones.
                m_registers.Dallas_ID = new TFIO_Int64(ref regBuffer, offset);
                offset = offset + TFIO_Int64.Length;

                m_registers.T1_Dallas = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

                m_registers.U_Peltier = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.I_Peltier = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.U_5V = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.U_3V3 = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.DLI = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.U_2V5 = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;


                m_registers.T_LaserAct_read = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.U_24V = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

                m_registers.T2_Maxim = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.T_LaserSet_read = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

                m_registers.TTM = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.I_T_4_20 = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

                m_registers.I_P_4_20 = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.T_Ext_Maximum = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

                m_registers.T2_Maximum = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;
                m_registers.T_7793 = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

                m_registers.T1_Maximum = new TFIO_Float32(ref regBuffer, offset);
                offset = offset + TFIO_Float32.Length;

            }

            /// <summary>
            /// Returns a copy of the decoded struct; changing it does not affect this reader.
            /// </summary>
            public TRegisters registers
            {
                get { return m_registers; }
            }


        }

        /// <summary>
        /// the class to read a Int8 value received from a target
        /// </summary>
        public class TFIO_Int8
        {
            /// <summary>
            /// A single byte needs no byte-order handling; an offset at or past the end of the
            /// buffer gives 0.
            /// </summary>
            private byte m_nValue;
            public TFIO_Int8(ref byte[] buffer, int offset)
            {
                // make sure we don't violate boundaries), check for protocol errors as well
                if (1 + offset <= buffer.Length)
                {
                    m_nValue = buffer[offset];
                }
                else
                {
                    m_nValue = 0;
                }
            }
            /// <summary>
            /// Booleans go out as one byte, 1 for true and 0 for false; on reading, bValue and the
            /// bool conversion treat any nonzero byte as true.
            /// </summary>
            static public byte[] IntoTFIO(bool nValue)
            {
                byte[] rb = new byte[Length];
                rb[0] = (byte)(nValue ? 1 : 0);
                return rb;
            }
            static public byte[] IntoTFIO(byte nValue)
            {
                byte[] rb = new byte[Length];
                rb[0] = nValue;
                return rb;
            }
            static public int Length
            {
                get { return 1; }
            }
            public byte value
            {
                get
                {
                    return m_nValue;
                }
            }
            public bool bValue
            {
                get
                {
                    return 0 < m_nValue;
                }
            }
            static public explicit operator bool(TFIO_Int8 fio_int)
            {
                return 0 < fio_int.value;
            }
            static public implicit operator Int32(TFIO_Int8 fio_int)
            {
                return fio_int.value;
            }
            static public implicit operator UInt32(TFIO_Int8 fio_int)
            {
                return fio_int.value;
            }

        }
        /// <summary>
        /// the class to read a Int32 value received from a target
        /// </summary>
        public class TFIO_Int32
        {
            /// <summary>
            /// Holds the four bytes as read, still in network order; value swaps them to host order
            /// on every access.
            /// </summary>
            private Int32 m_nValue;
            public TFIO_Int32(ref byte[] buffer, int offset)
            {
                // make sure we don't violate boundaries), check for protocol errors as well
                if (4 + offset > buffer.Length)
                {
                    m_nValue = 0;
                }
                else
                {
                    // The tail of the buffer is copied and then cut to four bytes, so the
                    // deserializer always starts at index 0 of a four-byte array.
                    byte[] splitbuff1 = buffer.Skip(offset).ToArray<byte>();
                    byte[] splitbuff2 = splitbuff1.Take(4).ToArray<byte>();
                    object result;
                    StructConversion.RawDeserialize(splitbuff2, 0, typeof(Int32), out result);
                    m_nValue = (Int32)result;
                }
            }
            /// <summary>
            /// HostToNetworkOrder swaps to big-endian on little-endian hosts before serializing,
            /// matching the NetworkToHostOrder in value; e.g. 4 becomes 00 00 00 04 on the wire.
            /// </summary>
            static public byte[] IntoTFIO(Int32 nValue)
            {
                byte[] rb = new byte[Length];
                rb.Initialize();
                StructConversion.RawSerialize((UInt32)IPAddress.HostToNetworkOrder(nValue)).CopyTo(rb, 0);
                return rb;
            }
            static public int Length
            {
                get { return 4; }
            }
            public Int32 value
            {
                get
                {
                    return IPAddress.NetworkToHostOrder(m_nValue);
                }
            }
            static public implicit operator Int32(TFIO_Int32 fio_int)
            {
                return fio_int.value;
            }
            /// <summary>
            /// Only the low eight bits survive; e.g. 0x00000105 becomes 0x05. Byte fields such as
            /// the calibration selectors and the external mapping selectors are filled through this
            /// conversion.
            /// </summary>
            static public implicit operator byte(TFIO_Int32 fio_int)
            {
                return (byte)fio_int.value;
            }
            /// <summary>
            /// Reinterprets the bits, so -1 becomes 0xFFFFFFFF.
            /// </summary>
            static public implicit operator UInt32(TFIO_Int32 fio_int)
            {
                return (UInt32)fio_int.value;
            }

        }
        /// <summary>
        /// Same pattern as TFIO_Int32 for eight bytes: zero when fewer than eight bytes remain, and
        /// network order kept until value swaps to host order.
        /// </summary>
        public class TFIO_Int64
        {
            Int64 m_nValue;
            public TFIO_Int64(ref byte[] buffer, int offset)
            {
                // make sure we don't violate boundaries), check for protocol errors as well
                if (8 + offset > buffer.Length)
                {
                    m_nValue = 0;
                }
                else
                {
                    byte[] splitbuff1 = buffer.Skip(offset).ToArray<byte>();
                    byte[] splitbuff2 = splitbuff1.Take(8).ToArray<byte>();
                    object result;
                    StructConversion.RawDeserialize(splitbuff2, 0, typeof(Int64), out result);
                    m_nValue = (Int64)result;
                }
            }
            static public int Length
            {
                get { return 8; }
            }
            public Int64 value
            {
                get
                {
                    return IPAddress.NetworkToHostOrder(m_nValue);
                }
            }

            static public implicit operator Int64(TFIO_Int64 fio_int)
            {
                return fio_int.value;
            }
            static public implicit operator UInt64(TFIO_Int64 fio_int)
            {
                return (UInt64)fio_int.value;
            }

        }
        /// <summary>
        /// Decodes and encodes big-endian IEEE 754 single-precision values.
        /// </summary>
        public class TFIO_Float32
        {
            float m_fValue;
            public TFIO_Float32(ref byte[] buffer, int offset)
            {
                // A read that would run past the end gives 0.0 instead of throwing.
                if (4 + offset > buffer.Length)
                {
                    m_fValue = 0.0F;
                }
                else
                {
                    byte[] splitbuff1 = buffer.Skip(offset).ToArray<byte>();
                    byte[] splitbuff2 = splitbuff1.Take(4).ToArray<byte>();
                    object result;
                    byte[] converter;
                    // The four raw bytes are first taken as a host float, then turned back into
                    // bytes and reversed on little-endian hosts, so the stored value comes from
                    // the big-endian wire order.
                    StructConversion.RawDeserialize(splitbuff2, 0, typeof(float), out result);
                    converter = BitConverter.GetBytes((float)result);
                    if (BitConverter.IsLittleEndian)
                    {
                        converter = StructConversion.ReverseBytes(converter);
                    }
                    m_fValue = BitConverter.ToSingle(converter, 0);
                }
            }
            /// <summary>
            /// Mirror of the constructor: serialize, then reverse on little-endian hosts so the
            /// output is big-endian on any host.
            /// </summary>
            static public byte[] IntoTFIO(float nValue)
            {
                byte[] rb = StructConversion.RawSerialize(nValue);
                if (BitConverter.IsLittleEndian)
                {
                    rb = StructConversion.ReverseBytes(rb);
                }
                return rb;
            }
            static public int Length
            {
                get { return 4; }
            }
            public float value
            {
                get
                {
                    return m_fValue;
                }
            }
            static public implicit operator float(TFIO_Float32 fio_float)
            {
                return (float)fio_float.value;
            }
            static public implicit operator double(TFIO_Float32 fio_float)
            {
                return (double)fio_float.value;
            }
        };

        /// <summary>
        /// Eight-byte counterpart of TFIO_Float32, with the same reverse-on-little-endian rule in
        /// both directions.
        /// </summary>
        public class TFIO_Float64
        {
            double m_dValue;
            public TFIO_Float64(ref byte[] buffer, int offset)
            {
                if (8 + offset > buffer.Length)
                {
                    m_dValue = 0.0F;
                }
                else
                {
                    byte[] splitbuff1 = buffer.Skip(offset).ToArray<byte>();
                    byte[] splitbuff2 = splitbuff1.Take(8).ToArray<byte>();
                    object result;
                    StructConversion.RawDeserialize(splitbuff2, 0, typeof(double), out result);
                    byte[] converter = BitConverter.GetBytes((double)result);
                    if (BitConverter.IsLittleEndian)
                    {
                        converter = StructConversion.ReverseBytes(converter);
                    }
                    m_dValue = BitConverter.ToDouble(converter, 0);
                }
            }
            static public byte[] IntoTFIO(double value)
            {
                byte[] rb = new byte[Length];
                rb.Initialize();
                StructConversion.RawSerialize(value).CopyTo(rb, 0);
                if (BitConverter.IsLittleEndian)
                {
                    rb = StructConversion.ReverseBytes(rb);
                }

                return rb;
            }
            static public int Length
            {
                get { return 8; }
            }
            public double value
            {
                get
                {
                    return m_dValue;
                }
            }
            static public implicit operator float(TFIO_Float64 fio_float)
            {
                return (float)fio_float.value;
            }
            static public implicit operator double(TFIO_Float64 fio_float)
            {
                return (double)fio_float.value;
            }
        };

        /// <summary>
        /// Length-prefixed ASCII string: a big-endian Int32 byte count followed by that many bytes.
        /// Senders pad to a multiple of four, and readers strip trailing NUL padding from the text.
        /// </summary>
        public class TFIO_String
        {
            private string m_text;
            private byte[] m_buffer;
            private int m_Length;
            public TFIO_String(ref byte[] buffer, int offset)
            {
                byte[] splitbuff1 = buffer.Skip(offset).ToArray<byte>();
                object result;
                // The prefix is read from the start of the copied tail and then swapped to host
                // order.
                StructConversion.RawDeserialize(splitbuff1, 0, typeof(Int32), out result);
                m_Length = IPAddress.NetworkToHostOrder((Int32)result);

                // When the stated length runs past the buffer, the text becomes a fixed marker and
                // the byte view stays null. Length still reports the stated size, so callers
                // advance their offset by what the target claimed.
                if (offset + 4 + m_Length > buffer.Length)
                {
                    m_text = "buffer overflow";
                }
                else
                {
                    m_buffer = splitbuff1.Skip(4).Take(m_Length).ToArray<byte>();
                    // Padding NULs added by IntoTFIO are trimmed, so abcdef sent in eight bytes
                    // reads back as six characters.
                    m_text = new string(Encoding.ASCII.GetChars(m_buffer)).TrimEnd(new char[] { (char)0 });
                }
            }
            /// <summary>
            /// Bytes taken up in the buffer, prefix plus payload; e.g. 12 for an eight-byte
            /// payload. Callers add this to their offset to reach the next field.
            /// </summary>
            public int Length
            {
                get { return m_Length + 4; }
            }

            static public byte[] IntoTFIO(string text)
            {
                byte[] rb;
                byte[] sb;
                // The payload is padded with zero bytes to a multiple of four, and the prefix
                // carries the padded size; e.g. config (6 characters) gives prefix 8 and 12 bytes
                // in all, and an empty string gives just four zero bytes.
                int nByteNr = CalculateByteNr(text);
                rb = new byte[nByteNr + 4];
                rb.Initialize();
                StructConversion.RawSerialize((UInt32)IPAddress.HostToNetworkOrder(nByteNr)).CopyTo(rb, 0);

                // ASCII gives one byte per character, so the text always fits in the padded space;
                // characters outside ASCII become question marks.
                sb = Encoding.ASCII.GetBytes(text);
                sb.CopyTo(rb, 4);
                return rb;
            }
            static private int CalculateByteNr(string text)
            {
                int nByteNr = text.Length;
                // Rounds up to the next multiple of four; lengths already divisible by four, zero
                // included, stay as they are.
                if (0 < text.Length % 4)
                {
                    nByteNr = nByteNr + (4 - (text.Length % 4));
                }
                return nByteNr;
            }
            /// <summary>
            /// Returns the raw payload bytes with any padding included; null when the constructor
            /// hit the overflow case.
            /// </summary>
            static public implicit operator byte[](TFIO_String fio_str)
            {
                return fio_str.m_buffer;
            }
            static public implicit operator string(TFIO_String fio_str)
            {
                return fio_str.m_text;
            }
        };

        /// <summary>
        /// Wraps the 20-byte header that starts every packet. When built for sending its fields are
        /// stored already in network order, and when decoded from a buffer they are stored in host
        /// order. The getters therefore return different byte orders depending on which constructor
        /// made the object.
        /// </summary>
        public class TFIO_Header
        {
            /// <summary>
            /// structure of the generic protocol header
            /// </summary>
            [StructLayout(LayoutKind.Explicit, Size = 20)]
            public struct t_head
            {
                [FieldOffset(0)]
                public UInt32 u32MagicNumber;
                [FieldOffset(4)]
                public UInt32 u32TokenNr;
                [FieldOffset(8)]
                public UInt32 u32TimeStamp;
                [FieldOffset(12)]
                public UInt32 u32Cookie;  // internal use for requests
                [FieldOffset(16)]
                public UInt32 u32LoadSize;
            };

            public t_head m_head;
            /// <summary>
            /// Decodes the first 20 bytes of buffer, always starting at index 0, and swaps each
            /// field to host order.
            /// </summary>
            public TFIO_Header(ref byte[] buffer)
            {
                object result;
                StructConversion.RawDeserialize(buffer, 0, typeof(t_head), out result);
                t_head received = (t_head)result;
                m_head.u32MagicNumber = (UInt32)IPAddress.NetworkToHostOrder((Int32)received.u32MagicNumber);
                m_head.u32TokenNr = (UInt32)IPAddress.NetworkToHostOrder((Int32)received.u32TokenNr);
                m_head.u32Cookie = (UInt32)IPAddress.NetworkToHostOrder((Int32)received.u32Cookie);
                m_head.u32LoadSize = (UInt32)IPAddress.NetworkToHostOrder((Int32)received.u32LoadSize);
                m_head.u32TimeStamp = (UInt32)IPAddress.NetworkToHostOrder((Int32)received.u32TimeStamp);
            }
            /// <summary>
            /// Builds an outgoing header: magic chosen by isLegacy, load size zero until
            /// SetLoadSize runs, and the time stamp as whole seconds since 1970 UTC.
            /// </summary>
            public TFIO_Header(UInt32 tokennr, UInt32 cookie, bool isLegacy)
            {
                m_head.u32MagicNumber = (UInt32)IPAddress.HostToNetworkOrder((Int32)(isLegacy ? FIO_UDP_MAGIC_NUMBER_OLD : FIO_UDP_MAGIC_NUMBER_ACT));
                m_head.u32TokenNr = (UInt32)IPAddress.HostToNetworkOrder((Int32)tokennr);
                m_head.u32Cookie = (UInt32)IPAddress.HostToNetworkOrder((Int32)cookie);
                m_head.u32LoadSize = (UInt32)IPAddress.HostToNetworkOrder(0);   // usually nothing added after header
                // Field initializers run before the constructor body, so m_utcLinuxEpoch is
                // already set here; the elapsed seconds are truncated to an unsigned 32-bit count
                // before the byte swap.
                m_head.u32TimeStamp = (UInt32)IPAddress.HostToNetworkOrder((Int32)(UInt32)(DateTime.Now.ToUniversalTime() - m_utcLinuxEpoch).TotalSeconds);
            }
            /// <summary>
            /// Returns the stored word unchanged: host order for a received header, network order
            /// after SetLoadSize on an outgoing one. A comparison with zero gives the same answer
            /// in both cases.
            /// </summary>
            public UInt32 LoadSize
            {
                get { return m_head.u32LoadSize; }
            }
            public UInt32 MagicWord
            {
                get { return m_head.u32MagicNumber; }
            }
            private DateTime m_utcLinuxEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            /// <summary>
            /// Meaningful for received headers, where the stamp is held in host order; e.g. a stamp
            /// of 86400 gives one day after the epoch.
            /// </summary>
            public DateTime utcLinuxTimeStamp
            {
                get
                {
                    return m_utcLinuxEpoch.AddSeconds(m_head.u32TimeStamp).ToUniversalTime();
                }
            }
            /// <summary>
            /// The time stamp slot read back as a status word; a zero here makes
            /// TFIO_MeasurementPacket.ResultParam report analysis mode 0xFF.
            /// </summary>
            public UInt32 DetailedStatus
            {
                get { return m_head.u32TimeStamp; }
            }
            /// <summary>
            /// The setter swaps to network order like the outgoing constructor; the getter returns
            /// the stored word unchanged.
            /// </summary>
            public UInt32 Cookie
            {
                set
                {
                    m_head.u32Cookie = (UInt32)IPAddress.HostToNetworkOrder((Int32)value);
                }
                get
                {
                    return m_head.u32Cookie;
                }
            }
            public void SetLoadSize(UInt32 loadsize)
            {
                m_head.u32LoadSize = (UInt32)IPAddress.HostToNetworkOrder((Int32)loadsize);
            }
            /// <summary>
            /// Writable static copy of the header size; Length always returns the fixed 20.
            /// </summary>
            static public int nHeaderSize = 20;
            static public int Length
            {
                get { return 20; }
            }
            /// <summary>
            /// Compares against the host-order constants, so it gives a correct answer for headers
            /// decoded from a buffer, not for those built for sending.
            /// </summary>
            public bool IsValid()
            {
                return FIO_UDP_MAGIC_NUMBER_ACT == m_head.u32MagicNumber || IsLegacy();
            }
            public bool IsLegacy()
            {
                return FIO_UDP_MAGIC_NUMBER_OLD == m_head.u32MagicNumber;
            }
            /// <summary>
            /// Casts the stored token; on a received header this is the host-order packet type.
            /// </summary>
            public PacketTypes PacketType
            {
                get { return (PacketTypes)m_head.u32TokenNr; }
            }
            /// <summary>
            /// Serializes the 20-byte struct as stored, which for an outgoing header is already in
            /// network order.
            /// </summary>
            public byte[] GetNetworkBuffer()
            {
                return StructConversion.RawSerialize(m_head);
            }
        };


        /// <summary>
        /// class to create request packets to be sent to target
        /// </summary>
        public class TFIO_ParamRequest
        {
            private TFIO_Header m_head;
            /// <summary>
            /// Every read and write request addresses this table.
            /// </summary>
            private const string TABLE_NAME = "config";
            /// <summary>
            /// raw data in network byte order (big endian)
            /// </summary>
            private byte[] m_ValueName;
            private byte[] m_TableName;
            private byte[] m_ValueType;
            private byte[] m_ValueBuffer;
            private byte[] m_ControlFlags;
            private bool m_IsReadRequest;
            private object m_ReadObject;
            private string m_ReadParamName;
            private string m_ReadParamType;
            /// <summary>
            /// Maps a .NET type to the wire type name. double shares VT_R4 with float and is sent
            /// as a four-byte float, so it loses precision, and Int32 and UInt32 both become
            /// VT_UI4. Any other type gives an empty string, for which GetValueBuffer returns null
            /// and building the packet throws in Concat.
            /// </summary>
            private string GetTypeString(Type ParamType)
            {
                if (typeof(bool).Equals(ParamType) || typeof(byte).Equals(ParamType))
                {
                    return "VT_UI1";
                }
                else if (typeof(float).Equals(ParamType) || typeof(double).Equals(ParamType))
                {
                    return "VT_R4";
                }
                else if (typeof(Int32).Equals(ParamType) || typeof(UInt32).Equals(ParamType))
                {
                    return "VT_UI4";
                }
                else if (typeof(string).Equals(ParamType))
                {
                    return "varchar";
                }
                return "";
            }
            /// <summary>
            /// Builds a four-byte big-endian length followed by the value bytes; e.g. VT_UI1 with
            /// true gives 00 00 00 01 01. Unlike TFIO_String.IntoTFIO, varchar values are not
            /// padded to a multiple of four.
            /// </summary>
            private byte[] GetValueBuffer(object value, string ParamString)
            {
                byte[] buffer = null;
                switch (ParamString)
                {
                    case "VT_R4":
                        buffer = TFIO_Int32.IntoTFIO(4);
                        buffer = buffer
                            .Concat(TFIO_Float32.IntoTFIO(Convert.ToSingle(value)))
                            .ToArray<byte>();
                        break;
                    case "VT_UI1":
                        buffer = TFIO_Int32.IntoTFIO(1);
                        buffer = buffer
                            .Concat(TFIO_Int8.IntoTFIO(Convert.ToByte(value)))
                            .ToArray<byte>();
                        break;
                    case "VT_UI4":
                        buffer = TFIO_Int32.IntoTFIO(4);
                        buffer = buffer
                            .Concat(TFIO_Int32.IntoTFIO(unchecked((Int32)Convert.ToInt64(value))))
                            .ToArray<byte>();
                        break;
                    case "varchar":
                        // The length counts characters, which equals the ASCII byte count written
                        // right after it.
                        buffer = TFIO_Int32.IntoTFIO(((string)value).Length);
                        buffer = buffer
                            .Concat(Encoding.ASCII.GetBytes((string)value))
                            .ToArray<byte>();
                        break;
                }
                return buffer;
            }

            /// <summary>
            /// Returns the TFIO wrapper objects for numeric types rather than plain numbers, so
            /// callers must convert ReadObject themselves; an unknown type string gives null.
            /// </summary>
            private object GetObjectFromValueBuffer(byte[] valbuffer, string TypeString)
            {
                object Result = null;
                switch (TypeString)
                {
                    case "VT_R4":
                        Result = new TFIO_Float32(ref valbuffer, 0);
                        break;
                    case "VT_UI4":
                        Result = new TFIO_Int32(ref valbuffer, 0);
                        break;
                    case "VT_UI1":
                        Result = new TFIO_Int8(ref valbuffer, 0);
                        break;
                    case "varchar":
                        // The varchar value is taken as it arrives, padding NULs included, since
                        // the byte view of TFIO_String is not trimmed.
                        Result = new string(Encoding.ASCII.GetChars(valbuffer));
                        break;
                }
                return Result;

            }

            /// <summary>
            /// Read request: control flags 0 and an empty type string on the wire; the requested
            /// type is kept only in the object.
            /// </summary>
            public TFIO_ParamRequest(bool isLegacy, string ParamName, string TypeString, UInt32 cookie)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_READ_PARAM, cookie, isLegacy);
                m_ValueName = TFIO_String.IntoTFIO(ParamName);
                m_TableName = TFIO_String.IntoTFIO(TABLE_NAME);
                // An empty string encodes as a zero length prefix, four bytes in all.
                m_ValueType = TFIO_String.IntoTFIO("");
                m_ControlFlags = TFIO_Int32.IntoTFIO(0);
                m_IsReadRequest = true;
                m_ReadParamType = TypeString;
                m_ReadParamName = ParamName;
            }
            /// <summary>
            /// Write request; the control flags word carries 1 when isPermanent is set and 0
            /// otherwise.
            /// </summary>
            public TFIO_ParamRequest(bool isLegacy, string ParamName, Type ParamType, object ParamValue, bool isPermanent, UInt32 cookie)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_PARAM, cookie, isLegacy);
                string TypeString = GetTypeString(ParamType);
                m_ValueName = TFIO_String.IntoTFIO(ParamName);
                m_TableName = TFIO_String.IntoTFIO(TABLE_NAME);
                m_ValueType = TFIO_String.IntoTFIO(TypeString);
                m_ControlFlags = TFIO_Int32.IntoTFIO(isPermanent ? 1 : 0);
                // GetTypeString is evaluated a second time here, with the same result as
                // TypeString above.
                m_ValueBuffer = GetValueBuffer(ParamValue, GetTypeString(ParamType));
                m_IsReadRequest = false;
            }
            /// <summary>
            /// Decodes a read response in the order value, parameter name, type name, all as
            /// length-prefixed strings. The value bytes can be interpreted only after the type name
            /// is known, so their decoding is the last step.
            /// </summary>
            public TFIO_ParamRequest(ref byte[] buffer, int offset, int length)
            {
                TFIO_String theString;
                theString = new TFIO_String(ref buffer, offset); ;
                // The byte view keeps any padding and is null if the length prefix overran the
                // buffer.
                byte[] valuebuffer = (byte[])theString;
                offset = offset + theString.Length;
                theString = new TFIO_String(ref buffer, offset); ;
                string ParamName = (string)theString;
                offset = offset + theString.Length;
                theString = new TFIO_String(ref buffer, offset);
                string TypeString = (string)theString;
                offset = offset + theString.Length;
                m_ReadParamName = ParamName;
                m_ReadParamType = TypeString;
                m_ReadObject = GetObjectFromValueBuffer(valuebuffer, TypeString);
            }
            public string ParamName
            {
                get { return m_ReadParamName; }
            }
            public object ReadObject
            {
                get { return m_ReadObject; }
            }
            /// <summary>
            /// Wire order after the header: control flags, table name, type name, parameter name,
            /// then the value block for writes only. The header's load size stays zero for these
            /// packets.
            /// </summary>
            public byte[] GetNetworkBuffer()
            {
                byte[] nBuffer = m_head.GetNetworkBuffer();
                nBuffer = nBuffer
                    .Concat(m_ControlFlags)
                    .Concat(m_TableName)
                    .Concat(m_ValueType)
                    .Concat(m_ValueName)
                    .ToArray<byte>();
                if (!m_IsReadRequest)
                {
                    nBuffer = nBuffer
                        .Concat(m_ValueBuffer)
                        .ToArray<byte>();
                }


                return nBuffer;
            }
        }
        /// <summary>
        /// Cal history request: a header, plus a four-byte type word when the type is 2 or more.
        /// </summary>
        public class TFIO_RequestCalHist
        {
            private TFIO_Header m_head;
            byte[] buffer;
            byte[] load;
            private UInt32 m_uType;
            public TFIO_RequestCalHist(bool isLegacy, UInt32 cookie, UInt32 uType)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_READ_CAL_HIST, cookie, isLegacy);
                // Types 0 and 1 leave the load size at zero and send no payload.
                if (2 <= uType)
                {
                    m_head.SetLoadSize(4);  // we have load payload
                    m_uType = uType;
                }
            }
            public byte[] GetNetworkBuffer()
            {
                buffer = m_head.GetNetworkBuffer();
                // LoadSize here is the network-order word, but zero reads the same in either
                // order.
                if (0 == m_head.LoadSize)
                {
                    return buffer;
                }

                load = TFIO_Int32.IntoTFIO((Int32)m_uType);
                return buffer
                    .Concat(load)
                    .ToArray<byte>();
            }
        }
        /// <summary>
        /// Info request, optionally carrying the sender's clock as an eight-byte big-endian double.
        /// </summary>
        public class TFIO_RequestInfo
        {
            private TFIO_Header m_head;
            byte[] buffer;
            byte[] load;
            private TimeSpan m_SecSince1970;
            public TFIO_RequestInfo(bool isLegacy, UInt32 cookie, bool sendTime)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_REQUEST_INFO, cookie, isLegacy);
                if (true == sendTime)
                {
                    m_head.SetLoadSize(8);  // we have a 64bit floating point number as load payload
                    m_SecSince1970 = DateTime.UtcNow - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                }
            }
            public byte[] GetNetworkBuffer()
            {
                buffer = m_head.GetNetworkBuffer();
                if (0 == m_head.LoadSize)
                {
                    return buffer;
                }

                // The elapsed time since 1970 UTC is captured at construction, and the fixed
                // offset 1956700800.0 is added when the buffer is built.
                load = TFIO_Float64.IntoTFIO(m_SecSince1970.TotalSeconds + 1956700800.0);
                return buffer
                    .Concat(load)
                    .ToArray<byte>();
            }
        }
        /// <summary>
        /// ISM update request: four length-prefixed strings after the header. SetData must run
        /// before GetNetworkBuffer, otherwise the fields are null and Concat throws.
        /// </summary>
        public class TFIO_UpdateISM
        {
            private TFIO_Header m_head;
            /// <summary>
            /// raw data in network byte order (big endian)
            /// </summary>
            private byte[] m_serial;
            private byte[] m_serial_shaft;
            private byte[] m_ordernr;
            private byte[] m_article;
            public TFIO_UpdateISM(bool isLegacy, UInt32 tokennr, UInt32 cookie)
            {
                m_head = new TFIO_Header(tokennr, cookie, isLegacy);
            }
            public void SetData(string serial, string serial_shaft, string article, string ordernr)
            {
                m_serial = TFIO_String.IntoTFIO(serial);
                m_serial_shaft = TFIO_String.IntoTFIO(serial_shaft);
                m_ordernr = TFIO_String.IntoTFIO(ordernr);
                m_article = TFIO_String.IntoTFIO(article);
                // The load size is the sum of the padded strings including their prefixes; e.g.
                // four empty strings give 16 bytes.
                m_head.SetLoadSize((UInt32)(m_serial.Length + m_serial_shaft.Length + m_ordernr.Length + m_article.Length));
            }

            public byte[] GetNetworkBuffer()
            {
                byte[] nBuffer = m_head.GetNetworkBuffer();
                nBuffer = nBuffer
                .Concat(m_serial)
                .Concat(m_serial_shaft)
                .Concat(m_ordernr)
                .Concat(m_article)
                .ToArray<byte>();

                return nBuffer;
            }
        }
        /// <summary>
        /// External mapping update: two selector words and four floats, 24 payload bytes; SetData
        /// must run before GetNetworkBuffer.
        /// </summary>
        public class TFIO_UpdateExternalMapping
        {
            private TFIO_Header m_head;
            /// <summary>
            /// raw data in network byte order (big endian)
            /// </summary>
            private byte[] m_PressureSelector;
            private byte[] m_TempSelector;
            private byte[] m_fltPressure1;
            private byte[] m_fltPressure2;
            private byte[] m_fltTemp1;
            private byte[] m_fltTemp2;

            public TFIO_UpdateExternalMapping(bool isLegacy, UInt32 tokennr, UInt32 cookie)
            {
                m_head = new TFIO_Header(tokennr, cookie, isLegacy);
            }
            public void SetData(byte P_select, byte T_select, float Pressure1, float Pressure2, float Temp1, float Temp2)
            {
                int load_size = 0;
                // The byte selectors are widened to full four-byte integers on the wire;
                // TFIO_ExtMap_Packet reads them back at the same width.
                m_PressureSelector = TFIO_Int32.IntoTFIO(P_select);
                load_size = load_size + m_PressureSelector.Length;

                m_TempSelector = TFIO_Int32.IntoTFIO(T_select);
                load_size = load_size + m_TempSelector.Length;

                m_fltPressure1 = TFIO_Float32.IntoTFIO(Pressure1);
                load_size = load_size + m_fltPressure1.Length;

                m_fltPressure2 = TFIO_Float32.IntoTFIO(Pressure2);
                load_size = load_size + m_fltPressure2.Length;

                m_fltTemp1 = TFIO_Float32.IntoTFIO(Temp1);
                load_size = load_size + m_fltTemp1.Length;

                m_fltTemp2 = TFIO_Float32.IntoTFIO(Temp2);
                load_size = load_size + m_fltTemp2.Length;

                // 4 + 4 + 4 * 4 = 24 bytes for every call, since all fields have fixed sizes.
                m_head.SetLoadSize((UInt32)load_size);
            }

            public byte[] GetNetworkBuffer()
            {
                byte[] nBuffer = m_head.GetNetworkBuffer();
                nBuffer = nBuffer
                .Concat(m_PressureSelector)
                .Concat(m_TempSelector)
                .Concat(m_fltPressure1)
                .Concat(m_fltPressure2)
                .Concat(m_fltTemp1)
                .Concat(m_fltTemp2)
                .ToArray<byte>();

                return nBuffer;
            }
        }

        #endregion
        #region TFIO data packet definitions
        /// <summary>
        /// Decodes a raw data packet. Eight 32-bit descriptor words give buffer positions and byte
        /// counts for the signal, filter and register sections, which are then read independently.
        /// </summary>
        public class TFIO_DataPacket
        {
            uint[] m_data;
            // 0 data offset
            // 1 data byte nr
            // 2 offset struct
            // 3 structbyte nr                            
            // 4 offset filter                            
            // 5 filterbyte nr                            
            // 6 private                                  
            // 7 average length                           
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
            }

            public float[] m_signal;
            public float[] m_filter;
            public uint m_CoaddedScans;
            public TFIO_RegisterReading m_registers;

            public TFIO_DataPacket(ref byte[] buffer, int offset)
            {
                // The descriptor words are read as TFIO_Int32 and stored through the implicit
                // UInt32 conversion.
                m_data = new uint[8];

                for (int ii = 0; ii < m_data.Length; ii++)
                {
                    m_data[ii] = new TFIO_Int32(ref buffer, offset);
                    offset = offset + TFIO_Int32.Length;
                }
                m_CoaddedScans = m_data[(int)indices.avlen];
                // The offsets are positions in the whole buffer, not relative to the offset passed
                // in.
                offset = (int)m_data[(int)indices.offData];
                // Byte counts become float counts by shifting right by two; e.g. 4096 bytes give
                // 1024 floats, and a count not divisible by four drops the remainder.
                m_signal = FetchFloatFromBuffer(ref buffer, ref offset, (int)m_data[(int)indices.dataByteNr] >> 2);
                offset = (int)m_data[(int)indices.offFilter];
                m_filter = FetchFloatFromBuffer(ref buffer, ref offset, (int)m_data[(int)indices.filterByteNr] >> 2);

                // register information exist after the payload
                {
                    // If the section is shorter than the 100 bytes TFIO_RegisterReading reads, the
                    // missing registers come out as zero.
                    offset = (int)m_data[(int)indices.offStruct];
                    int nBytes = (int)m_data[(int)indices.structByteNr];
                    byte[] register_Buffer = buffer
                        .Skip(offset)
                        .ToArray<byte>()    // because UInt32 conversion can't be started at arbitrary offset
                        .Take(nBytes)
                        .ToArray<byte>();  // because TFIO_RegisterReading Constructor needs a 'pure' array (offset should be zero anyway)
                    m_registers = new TFIO_RegisterReading(register_Buffer);
                }
            }
        }



        /// <summary>
        /// Calibration update request. Exactly one of the three Set methods must run before
        /// GetNetworkBuffer. Each fills the same 40-byte layout: a selector word, a second word,
        /// six floats, and the creation time as a double.
        /// </summary>
        public class TFIO_Update_FactCal
        {
            private TFIO_Header m_head;

            /// <summary>
            /// 2 Int32 + 6 Float32 + 1 Float64 = 8 + 24 + 8 = 40 bytes, the load size set by each
            /// Set method.
            /// </summary>
            private const Int32 CAL_ELEMENT_SIZE = 40;
            private double m_dUnixTime;
            private byte[] m_buffer = null;
            public TFIO_Update_FactCal(bool isLegacy, UInt32 tokennr, UInt32 cookie)
            {
                // Seconds since 1970, measured at construction; the subtraction ignores
                // DateTimeKind, so the start date with unspecified kind works as the UTC epoch.
                DateTime dt1970 = System.DateTime.UtcNow;
                DateTime dtStart = new DateTime(1970, 1, 1, 0, 0, 0);
                m_dUnixTime = (dt1970 - dtStart).TotalSeconds;
                m_head = new TFIO_Header(tokennr, cookie, isLegacy);
            }
            /// <summary>
            /// Set all data which are needed to perform calibrations with up to 2 gases.
            /// </summary>
            /// <param name="gas_ppm"> Concentration of the calibration gas in ppm (parts per million) </param>
            /// <param name="cal_temperature_c">
            /// Temperature of the gas cell in degree Celsius (°C)
            /// </param>
            /// <param name="cal_pressure_hPa">
            /// Pressure inside the gas cell in hectopascal (hPa), mbar
            /// </param>
            public void SetFactCalData(float gas_ppm, float cal_temperature_c, float cal_pressure_hPa, TFIO_InfoPacket targetInfo)
            {
                m_head.SetLoadSize(CAL_ELEMENT_SIZE);
                // Enum values compare numerically, so every type from 0x40 up, dual types
                // included, takes the first branch. E.g. SENSOR_DUAL_CO_CO2 (0x81) sends 1 on
                // channel G1 and 17 on G2, while a single sensor such as 0x01 sends 255.
                if (SensorTypes.SENSOR_G1_IS_CALGAS <= targetInfo.SensorType)
                {
                    m_buffer = TFIO_Int32.IntoTFIO((SensorChannels.SENSOR_CHANNEL_G1 == targetInfo.eActiveChannel) ? 1 : 17);
                }
                else
                {
                    m_buffer = TFIO_Int32.IntoTFIO(255);
                }
                // The second word is fixed at 1; temperature and pressure follow the
                // concentration, and the next three floats are zero.
                m_buffer = m_buffer
                    .Concat(TFIO_Int32.IntoTFIO(1))
                    .Concat(TFIO_Float32.IntoTFIO(gas_ppm))
                    .Concat(TFIO_Float32.IntoTFIO(cal_temperature_c))
                    .Concat(TFIO_Float32.IntoTFIO(cal_pressure_hPa))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float64.IntoTFIO(m_dUnixTime))
                    .ToArray<byte>();
            }
            /// <summary>
            /// Set all data which are needed to perform one point calibrations.
            /// </summary>
            /// <param name="adj_select">
            /// If adjustment is performed the offset parameter is changed (adj_select = 1) or the parameter to affect the slope (adj_select = 2)
            /// is to be selected. The distinction is performed by the AMET software. Each adjustment resets the proc_cal bit to zero, meaning
            /// that further adjustments are calibrations based on measurement history.
            /// </param>
            /// <param name="gas_ppm">
            /// Concentration of the gas in gas cell.
            /// Only values between 0 and 1000000 may be sent.
            /// </param>
            /// <param name="cal_temperature_c"> Temperature of the gas cell. </param>
            /// <param name="cal_pressure_hPa"> Pressure of the gas cell.</param>
            /// <param name="cal_pathlen_cm"> Path length of the gas cell. </param>
            /// <param name="targetInfo"></param>
            public void SetOnePointCalData(Int32 adj_select, float gas_ppm, float cal_temperature_c, float cal_pressure_hPa, float cal_pathlen_cm, TFIO_InfoPacket targetInfo)
            {
                m_head.SetLoadSize(CAL_ELEMENT_SIZE);
                // Selector 19 for channel G2 and 3 for any other channel; TFIO_InfoPacket starts
                // with G1, so 3 is sent unless the caller switched the channel.
                int id1p = (SensorChannels.SENSOR_CHANNEL_G2 == targetInfo.eActiveChannel) ? 19 : 3;
                m_buffer = TFIO_Int32.IntoTFIO(id1p);
                m_buffer = m_buffer
                    .Concat(TFIO_Int32.IntoTFIO(adj_select))
                    .Concat(TFIO_Float32.IntoTFIO(gas_ppm))
                    .Concat(TFIO_Float32.IntoTFIO(cal_temperature_c))
                    .Concat(TFIO_Float32.IntoTFIO(cal_pressure_hPa))
                    .Concat(TFIO_Float32.IntoTFIO(cal_pathlen_cm))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float64.IntoTFIO(m_dUnixTime))
                    .ToArray<byte>();
            }
            /// <summary>
            /// Set the data required to perform the procedure and analog output calibration.
            /// </summary>
            /// <param name="adj_select">
            /// If adjustment is performed the offset parameter is changed (adj_select = 1) or the parameter to affect the slope (adj_select = 2)
            /// is to be selected. The distinction is performed by the AMET software. Each adjustment resets the proc_cal bit to zero, meaning
            /// that further adjustments are calibrations based on measurement history.
            /// If the quick analog output calibration is based on adjust gas the value 0 is sent.
            /// </param>
            /// <param name="gas_ppm">
            /// Concentration of the adjust_gas (value between 0 and 1000000 ppm can be sent).
            /// For the quick analog output calibration this value is used to determined if the analog output should be calibrated at
            /// the upper or lower analog output current scale limit.
            /// </param>
            /// <param name="targetInfo"></param>
            public void SetProcCalData(Int32 adj_select, float gas_ppm, TFIO_InfoPacket targetInfo)
            {
                m_head.SetLoadSize(CAL_ELEMENT_SIZE);
                // Same channel rule with 18 and 2; only the concentration is sent, and the five
                // remaining floats are zero.
                int id2p = (SensorChannels.SENSOR_CHANNEL_G2 == targetInfo.eActiveChannel) ? 18 : 2;
                m_buffer = TFIO_Int32.IntoTFIO(id2p);
                m_buffer = m_buffer
                    .Concat(TFIO_Int32.IntoTFIO(adj_select))
                    .Concat(TFIO_Float32.IntoTFIO(gas_ppm))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float32.IntoTFIO(0))
                    .Concat(TFIO_Float64.IntoTFIO(m_dUnixTime))
                    .ToArray<byte>();
            }
            /// <summary>
            /// m_buffer is null until a Set method runs, and Concat throws on null.
            /// </summary>
            public byte[] GetNetworkBuffer()
            {
                byte[] nBuffer = m_head.GetNetworkBuffer();
                return nBuffer
                    .Concat(m_buffer)
                    .ToArray<byte>();
            }

        }
        /// <summary>
        /// packet received as a response to FIO_PACKET_TYPE_READ_FACTCAL
        /// </summary>
        public class TFIO_FactCal_Packet
        {
            public string m_Elements;
            public TFIO_FactCal_Packet(ref byte[] buffer, int offset)
            {
            }
        }
        /// <summary>
        /// One calibration history entry as decoded by TFIO_CalHist_Packet; gas_reading_ppm and
        /// cal_ref_ppm hold -1 when the target sends the shorter entry format.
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
        }
        /// <summary>
        /// Decodes the calibration history: a count, an entry size and a reserved word, then the
        /// entries one after another.
        /// </summary>
        public class TFIO_CalHist_Packet
        {
            private UInt32 m_elementnr;
            private UInt32 m_elementsize;
            private UInt32 m_reserved;
            public TCalHistElement[] m_history;
            public TFIO_CalHist_Packet(ref byte[] buffer, int offset)
            {
                m_elementnr = new TFIO_Int32(ref buffer, offset);
                offset = offset + TFIO_Int32.Length;
                m_elementsize = new TFIO_Int32(ref buffer, offset);
                offset = offset + TFIO_Int32.Length;
                m_reserved = new TFIO_Int32(ref buffer, offset);
                offset = offset + TFIO_Int32.Length;
                // At most 100 entries are decoded, whatever count arrives; e.g. a count of 250
                // yields 100 entries.
                if (100 < m_elementnr)
                {
                    m_elementnr = 100;
                }
                m_history = new TCalHistElement[(int)m_elementnr];
                for (int ii = 0; ii < (int)m_elementnr; ii++)
                {
                    // The selectors arrive as four-byte words and keep only their low byte through
                    // TFIO_Int32's byte conversion.
                    m_history[ii].cal_selector = new TFIO_Int32(ref buffer, offset);
                    offset = offset + TFIO_Int32.Length;
                    m_history[ii].adj_cal_selector = new TFIO_Int32(ref buffer, offset);
                    offset = offset + TFIO_Int32.Length;
                    m_history[ii].timestamp = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                    m_history[ii].slope = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                    m_history[ii].transmission = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                    m_history[ii].pressure_mBar = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                    m_history[ii].temperature_C = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                    m_history[ii].pathlength_mm = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                    // The entry size picks the format: exactly 64 adds the two ppm floats, and any
                    // other size leaves them out and stores -1. The offset moves by the fields
                    // actually read, not by the entry size, because the date and time strings vary
                    // in length.
                    if (64 == m_elementsize)
                    {
                        m_history[ii].gas_reading_ppm = new TFIO_Float32(ref buffer, offset);
                        offset = offset + TFIO_Float32.Length;
                        m_history[ii].cal_ref_ppm = new TFIO_Float32(ref buffer, offset);
                        offset = offset + TFIO_Float32.Length;
                    }
                    else
                    {
                        m_history[ii].gas_reading_ppm = -1;
                        m_history[ii].cal_ref_ppm = -1;
                    }
                    // Date and time are length-prefixed strings; the implicit string conversion
                    // gives their trimmed text.
                    TFIO_String date = new TFIO_String(ref buffer, offset);
                    m_history[ii].date = date;
                    offset = offset + date.Length;
                    TFIO_String time = new TFIO_String(ref buffer, offset);
                    m_history[ii].time = time;
                    offset = offset + time.Length;
                }
            }
        }
        /// <summary>
        /// packet received as a response to FIO_PACKET_TYPE_READ_ISM_DATA
        /// </summary>
        public class TFIO_ISM_Packet
        {
            /// <summary>
            /// The four strings stay null when the status marks a new device, because the
            /// constructor then reads nothing past the status word.
            /// </summary>
            public string m_serial;
            public string m_serial_shaft;
            public string m_ordernr;
            public string m_article;
            private UInt32 m_status;
            public TFIO_ISM_Packet(ref byte[] buffer, int offset)
            {
                m_status = new TFIO_Int32(ref buffer, offset);
                offset = offset + TFIO_Int32.Length;
                // Status 1 means IsNew; any other status reads four strings in the order serial,
                // shaft serial, order number, article.
                if (false == IsNew())
                {
                    TFIO_String serial = new TFIO_String(ref buffer, offset);
                    m_serial = serial;
                    offset = offset + serial.Length;
                    serial = new TFIO_String(ref buffer, offset);
                    m_serial_shaft = serial;
                    offset = offset + serial.Length;
                    serial = new TFIO_String(ref buffer, offset);
                    m_ordernr = serial;
                    offset = offset + serial.Length;
                    serial = new TFIO_String(ref buffer, offset);
                    m_article = serial;
                    offset = offset + serial.Length;
                }
            }
            public bool IsNew()
            {
                return 1 == m_status;
            }
            public UInt32 ProductionState()
            {
                return m_status;
            }
        }
        /// <summary>
        /// Decodes an external mapping reply in the layout TFIO_UpdateExternalMapping sends: two
        /// four-byte selectors narrowed to bytes, then four floats.
        /// </summary>
        public class TFIO_ExtMap_Packet
        {
            public byte m_P_select;
            public byte m_T_select;
            public float[] m_Values = new float[] { 0, 0, 0, 0 };
            public TFIO_ExtMap_Packet(ref byte[] buffer, int offset)
            {
                m_P_select = new TFIO_Int32(ref buffer, offset);
                offset = offset + TFIO_Int32.Length;
                m_T_select = new TFIO_Int32(ref buffer, offset);
                offset = offset + TFIO_Int32.Length;
                for (int ii = 0; ii < m_Values.Length; ii++)
                {
                    m_Values[ii] = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                }
            }
        }


        /// <summary>
        /// packet received as response to FIO_PACKET_TYPE_DELIVER_MEASUREMENT
        /// </summary>
        public class TFIO_MeasurementPacket
        {
            /// <summary>
            /// Fixed preface of four Int32 words (scan id, peak count, data length, fit parameter
            /// count) and eight floats, 48 bytes, read before the variable parts.
            /// </summary>
            private int[] m_preface_int;
            private float[] m_preface_float;
            private TResultParam m_ResultParam;
            /// <summary>
            /// Built on each access from preface floats 1 and 2.
            /// </summary>
            public TSpecRange SpecRange
            {
                get
                {
                    TSpecRange result;
                    result.intercept = m_preface_float[(int)indices_float.x_off];
                    result.slope = m_preface_float[(int)indices_float.x_slope];
                    return result;
                }
            }
            /// <summary>
            /// Writes the analysis mode into the stored result and returns a copy: 0xFF when
            /// detailedStatus is 0, otherwise 0.
            /// </summary>
            public TResultParam ResultParam(uint detailedStatus)
            {
                // on successful or failed measurements decide w.r.t. detailed status of target
                m_ResultParam.analysismode = (uint)((0 == detailedStatus) ? 0x0000FF : 0);
                return m_ResultParam;
            }
            public double gas_ppm
            {
                get { return m_preface_float[(int)indices_float.gas_ppm]; }
            }
            public uint ScanID
            {
                get { return m_ResultParam.scand_id; }
            }
            public double pressure
            {
                get { return m_preface_float[(int)indices_float.pressure]; }
            }
            public double temperature
            {
                get { return m_preface_float[(int)indices_float.temperature]; }
            }
            public double transmission
            {
                get { return m_preface_float[(int)indices_float.transmission]; }
            }
            public float[] m_measurement;
            public float[] m_simulation;
            public float[] m_fittParam;
            public TPeakData[] m_peakdata;
            private enum indices_float
            {
                dc = 0,
                x_off = 1,
                x_slope = 2,
                fillstate = 3,
                gas_ppm = 4,
                transmission = 5,
                temperature = 6,
                pressure = 7,
            }
            private enum indices_int
            {
                scanid = 0,
                peaknr = 1,
                datalen = 2,
                fittparam_nr = 3,
            }
            /// <summary>
            /// Copies preface values into the result. Fields this format does not carry get fixed
            /// values: signal to noise 0, transmission deviation 1.3, spectral temperature 0, and
            /// gas name O2. FittedParameter refers to the same array as m_fittParam.
            /// </summary>
            private void UpdateResultParam()
            {
                m_ResultParam.dc_guess = m_preface_float[(int)indices_float.dc];
                m_ResultParam.scand_id = (uint)m_preface_int[(int)indices_int.scanid];
                m_ResultParam.sd_fill_state = m_preface_float[(int)indices_float.fillstate];
                m_ResultParam.sig2noise = 0;
                m_ResultParam.trans_deviation = 1.3f;
                m_ResultParam.gasname = "O2";
                m_ResultParam.FittedParameter = m_fittParam;
                m_ResultParam.transmission = m_preface_float[(int)indices_float.transmission];
                m_ResultParam.gas_ppm = m_preface_float[(int)indices_float.gas_ppm];

                m_ResultParam.Temperature_C = m_preface_float[(int)indices_float.temperature];
                m_ResultParam.Pressure_hPa = m_preface_float[(int)indices_float.pressure];
                m_ResultParam.Temperature_Spectral_C = 0;
            }

            public TFIO_MeasurementPacket(ref byte[] buffer, int offset)
            {
                m_preface_int = new int[4];
                m_preface_float = new float[8];
                for (int ii = 0; ii < m_preface_int.Length; ii++)
                {
                    m_preface_int[ii] = new TFIO_Int32(ref buffer, offset);
                    offset = offset + TFIO_Int32.Length;
                }
                for (int ii = 0; ii < m_preface_float.Length; ii++)
                {
                    m_preface_float[ii] = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                }
                // The variable parts follow in this order: fit parameters, measurement, simulation
                // (both datalen floats), then the peaks; each Fetch moves offset past what it
                // read.
                m_fittParam = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.fittparam_nr]);
                m_measurement = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);
                m_simulation = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);

                // Each peak takes at least 12 bytes, a four-byte name prefix plus two floats, so
                // the count is capped by the bytes left divided by 12; e.g. 60 bytes left allow 5
                // peaks even if 1000 are announced.
                m_peakdata = new TPeakData[BoundedCount(buffer, offset, m_preface_int[(int)indices_int.peaknr], TFIO_Int32.Length + 2 * TFIO_Float32.Length)];
                for (int ii = 0; ii < m_peakdata.Length; ii++)
                {
                    TFIO_String peakname = new TFIO_String(ref buffer, offset);
                    m_peakdata[ii].name = (string)peakname;
                    offset = offset + peakname.Length;

                    m_peakdata[ii].pos_nm = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;

                    m_peakdata[ii].amplitude = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                }
                UpdateResultParam();
            }


        }

        /// <summary>
        /// Decodes a 2D fit result. Five header words (relative data offset, start index, element
        /// type, rows, columns) precede a row-major array of floats or doubles, followed by
        /// optional per-row and per-sample tables.
        /// </summary>
        public class TFIO_Packet_DeliverFitt2D
        {
            private enum dtArray
            {
                dtInvalid = 0,
                dtFloat32 = 1,
                dtFloat64 = 2
            }

            /// <summary>
            /// These defaults describe a rejected packet: empty arrays and m_status false.
            /// </summary>
            private double[,] m_DataArray = new double[0, 0];
            private int[] m_MoleculeInRow = new int[0];
            private int[] m_MoleculeOfSamplePos = new int[0];
            private double[] m_SamplePos = new double[0];
            private bool m_status = false;
            private int m_nStartIndex = 0;

            public double[,] GetArrayData
            {
                get
                {
                    return m_DataArray;
                }
            }

            public bool GetStatus
            {
                get
                {
                    return m_status;
                }
            }

            public int GetStartindex
            {
                get
                {
                    return m_nStartIndex;
                }
            }

            public int[] GetMoleculePerRow
            {
                get
                {
                    return m_MoleculeInRow;
                }
            }

            public int[] GetMoleculesPerSamplePos
            {
                get
                {
                    return m_MoleculeOfSamplePos;
                }
            }

            public double[] GetSamplePos
            {
                get
                {
                    return m_SamplePos;
                }
            }


            public TFIO_Packet_DeliverFitt2D(ref byte[] buffer, int offset)
            {
                double[] doubleData;
                // The first word is a byte offset relative to the packet start; e.g. offset 20 and
                // a word of 24 put the array data at buffer index 44.
                int nVarDataOffset = offset + (Int32)new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;

                // Read before any validation, so a rejected packet still reports the received
                // start index.
                m_nStartIndex = new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;

                int nDataType = new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;

                int nRows = new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;

                int nCols = new TFIO_Int32(ref buffer, offset);
                offset += TFIO_Int32.Length;

                // Negative sizes, or a product too large for an int, reject the packet; a 0-by-N
                // array passes and yields an empty result.
                if ((0 > nRows) || (0 > nCols) || ((long)nRows * nCols > int.MaxValue))
                {
                    return;//not valid
                }
                int nArrayElNr = nRows * nCols;

                if (nDataType == (int)dtArray.dtFloat32)
                {
                    long nEls = (long)nArrayElNr * TFIO_Float32.Length;
                    // The check counts the bytes after the five header words; FetchFloatFromBuffer
                    // still clamps the read to the bytes after nVarDataOffset, and a shorter
                    // result makes Unflatten2D return false.
                    if ((buffer.Length - offset) < nEls)
                    {
                        //error, unpredicted end of save buffer!
                        return;
                    }
                    float[] pData2D = FetchFloatFromBuffer(ref buffer, ref nVarDataOffset, nArrayElNr);
                    // Float elements are widened to double, so both element types end up in the
                    // same array form.
                    doubleData = Array.ConvertAll<float, double>(pData2D, new Converter<float, double>(FloatToDouble));
                }
                else if (nDataType == (int)dtArray.dtFloat64)
                {
                    long nEls = (long)nArrayElNr * TFIO_Float64.Length;
                    if ((buffer.Length - offset) < nEls)
                    {
                        //error, unpredicted end of save buffer!
                        return;
                    }
                    doubleData = FetchDoubleFromBuffer(ref buffer, ref nVarDataOffset, nArrayElNr);
                }
                else
                {
                    return;//not valid
                }

                // Optional tables follow the array: a sample count, nRows molecule indexes, then
                // that many sample positions and that many molecule indexes. If no bytes follow
                // the array, they stay empty.
                if (nVarDataOffset < buffer.Length)
                {
                    int nDataElNr = new TFIO_Int32(ref buffer, nVarDataOffset);
                    nVarDataOffset += TFIO_Int32.Length;

                    m_MoleculeInRow = FetchInt32FromBuffer(ref buffer, ref nVarDataOffset, nRows);
                    m_SamplePos = Array.ConvertAll<float, double>(FetchFloatFromBuffer(ref buffer, ref nVarDataOffset, nDataElNr), new Converter<float, double>(FloatToDouble));
                    m_MoleculeOfSamplePos = FetchInt32FromBuffer(ref buffer, ref nVarDataOffset, nDataElNr);
                }
                m_DataArray = new double[nRows, nCols];
                // m_status is true only when the fetched element count equals rows times columns.
                m_status = Unflatten2D(ref m_DataArray, doubleData, nRows, nCols);

            }

            /// <summary>
            /// makes a 2D array out of a 1D array by stacking row by row. rectangular array is assumed.
            /// </summary>
            /// <param name="dblData2D">Data object to be created starting from an 1 dimensional array.</param>
            /// <param name="dblDataIn">ONE dimensional array of input values.</param>
            /// <param name="nLineNo">Number of Rows in dblData2D.</param>
            /// <param name="nColumnNo">Number of Columns in dblData2D</param>
            /// <returns>Returns true if the input array had a size match with the output array.</returns>
            /// <!--
            /// A simple example which shows what this function does: 
            /// 
            /// 8 17 26   ---> 8 17 26 2 11 20 5 14 23 
            /// 2 11 20        
            /// 5 14 23   <--- 8 17 26 / 2 11 20 / 5 14 23 
            /// --> 

            public static bool Unflatten2D(ref double[,] dblData2D, 
                                             double[] dblDataIn, 
                                             int nLineNo, 
                                             int nColumnNo)
            {
                //If there is a mismatch still, return false
                if (dblDataIn.Length != (nLineNo * nColumnNo))
                {
                    // dblData2D stays unchanged when the sizes disagree.
                    return false;
                }
                // Zero rows return before the division below; the size check has already required
                // an empty input then.
                if (0 == nLineNo)
                {
                    return true;
                }

                int nDataInStep, i, j;

                // After the size check this equals nColumnNo, so element (i, j) comes from index i
                // * nColumnNo + j; e.g. with 3 columns, element (1, 2) comes from index 5.
                nDataInStep = dblDataIn.Length / nLineNo;

                for (i = 0; i < nLineNo; i++)
                {
                    for (j = 0; j < nColumnNo; j++)
                    {
                        dblData2D[i, j] = dblDataIn[nDataInStep * i + j];
                    }//j
                }//i

                return true;
            }
            public static double FloatToDouble(float fData)
            {
                return (double)fData;
            }
        }

        /// <summary>
        /// packet received as response to FIO_PACKET_TYPE_DELIVER_MEASUREMENT2
        /// </summary>
        public class TFIO_MeasurementPacket2
        {
            /// <summary>
            /// Preface of eight Int32 words and twelve floats, 80 bytes, read right after the gas
            /// name.
            /// </summary>
            private int[] m_preface_int;
            private float[] m_preface_float;
            private TResultParam m_ResultParam;
            private TSpecRange m_SpecRange;
            public float[] m_measurement;
            public float[] m_simulation;
            public float[] m_fittParam;
            public TPeakData[] m_peakdata;
            public string m_gasname;
            public uint ScanID
            {
                get { return (uint)m_preface_int[(int)indices_int.scanid]; }
            }
            public int analysis_mode
            {
                get { return m_preface_int[(int)indices_int.analysis_mode]; }
            }
            public double gas2_ppm
            {
                get { return m_preface_float[(int)indices_float.gas2_ppm]; }
            }
            public float gas_ppm
            {
                get { return m_preface_float[(int)indices_float.gas_ppm]; }
            }
            public float pressure
            {
                get { return m_preface_float[(int)indices_float.pressure]; }
            }
            public float temperature
            {
                get { return m_preface_float[(int)indices_float.temperature]; }
            }
            public float sig2noise
            {
                get { return m_preface_float[(int)indices_float.sig_noise]; }
            }
            public float noiselevel_nsl
            {
                get { return m_preface_float[(int)indices_float.noise_level_nsl]; }
            }
            public float trs_dev
            {
                get { return m_preface_float[(int)indices_float.trs_dev]; }
            }
            public float transmission
            {
                get { return m_preface_float[(int)indices_float.transmission]; }
            }
            public float temperature_spectral
            {
                get { return m_preface_float[(int)indices_float.temp_spectral]; }
            }
            public TResultParam ResultParam
            {
                get { return m_ResultParam; }
            }
            public TSpecRange SpecRange
            {
                get { return m_SpecRange; }
            }
            /// <summary>
            /// dc and gas2_ppm share slot 0, so dc_guess and gas2_ppm always hold the same value.
            /// </summary>
            private enum indices_float
            {
                dc = 0,
                gas2_ppm = 0,
                x_off = 1,
                x_slope = 2,
                fillstate = 3,
                gas_ppm = 4,
                transmission = 5,
                temperature = 6,
                pressure = 7,
                sig_noise = 8,
                trs_dev = 9,
                temp_spectral = 10,
                noise_level_nsl = 11,
            }
            private enum indices_int
            {
                scanid = 0,
                peaknr = 1,
                datalen = 2,
                fittparam_nr = 3,
                analysis_mode = 4,
                ires2 = 5,
                ires3 = 6,
                ires4 = 7,
            }
            /// <summary>
            /// When bFailed is set, the spectral range falls back to intercept 0 and slope 1
            /// instead of the received values.
            /// </summary>
            private void UpdateResultParam(bool bFailed)
            {
                m_ResultParam.analysismode = (uint)m_preface_int[(int)indices_int.analysis_mode];
                m_ResultParam.dc_guess = m_preface_float[(int)indices_float.dc];
                m_ResultParam.scand_id = (uint)m_preface_int[(int)indices_int.scanid];
                m_ResultParam.sd_fill_state = m_preface_float[(int)indices_float.fillstate];
                m_ResultParam.sig2noise = m_preface_float[(int)indices_float.sig_noise];
                m_ResultParam.nsl = m_preface_float[(int)indices_float.noise_level_nsl];
                m_ResultParam.trans_deviation = m_preface_float[(int)indices_float.trs_dev];
                m_ResultParam.gasname = m_gasname;
                // Takes the current m_fittParam reference, so this must run after m_fittParam is
                // assigned; the constructor keeps that order in both branches.
                m_ResultParam.FittedParameter = m_fittParam;
                m_ResultParam.transmission = m_preface_float[(int)indices_float.transmission];
                m_ResultParam.gas_ppm = m_preface_float[(int)indices_float.gas_ppm];
                m_ResultParam.gas2_ppm = m_preface_float[(int)indices_float.gas2_ppm];
                m_ResultParam.Temperature_C = m_preface_float[(int)indices_float.temperature];
                m_ResultParam.Pressure_hPa = m_preface_float[(int)indices_float.pressure];
                m_ResultParam.Temperature_Spectral_C = m_preface_float[(int)indices_float.temp_spectral];
                if (false == bFailed)
                {
                    m_SpecRange.intercept = m_preface_float[(int)indices_float.x_off];
                    m_SpecRange.slope = m_preface_float[(int)indices_float.x_slope];
                }
                else
                {
                    m_SpecRange.intercept = 0;
                    m_SpecRange.slope = 1;
                }
            }
            public TFIO_MeasurementPacket2(ref byte[] buffer, int offset)
            {
                m_preface_int = new int[8];
                m_preface_float = new float[12];
                bool failed;
                // gas type name as text follows first
                TFIO_String sname = new TFIO_String(ref buffer, offset);
                m_gasname = (string)sname;
                offset = offset + sname.Length;
                // decode data header
                for (int ii = 0; ii < m_preface_int.Length; ii++)
                {
                    m_preface_int[ii] = new TFIO_Int32(ref buffer, offset);
                    offset = offset + TFIO_Int32.Length;
                }
                for (int ii = 0; ii < m_preface_float.Length; ii++)
                {
                    m_preface_float[ii] = new TFIO_Float32(ref buffer, offset);
                    offset = offset + TFIO_Float32.Length;
                }
                // A data length of zero marks a failed measurement: the arrays become empty and
                // nothing after the preface is read.
                failed = (0 == m_preface_int[(int)indices_int.datalen]);
                if (failed)
                {
                    m_measurement = new float[0];
                    m_simulation = new float[0];
                    m_fittParam = new float[0];
                    m_peakdata = new TPeakData[0];
                    UpdateResultParam(failed);
                }
                else
                {
                    m_fittParam = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.fittparam_nr]);
                    UpdateResultParam(failed);
                    m_measurement = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);
                    m_simulation = FetchFloatFromBuffer(ref buffer, ref offset, m_preface_int[(int)indices_int.datalen]);

                    // Same 12-byte minimum per peak as in TFIO_MeasurementPacket.
                    m_peakdata = new TPeakData[BoundedCount(buffer, offset, m_preface_int[(int)indices_int.peaknr], TFIO_Int32.Length + 2 * TFIO_Float32.Length)];
                    for (int ii = 0; ii < m_peakdata.Length; ii++)
                    {
                        TFIO_String peakname = new TFIO_String(ref buffer, offset);
                        m_peakdata[ii].name = (string)peakname;
                        offset = offset + peakname.Length;

                        m_peakdata[ii].pos_nm = new TFIO_Float32(ref buffer, offset);
                        offset = offset + TFIO_Float32.Length;

                        m_peakdata[ii].amplitude = new TFIO_Float32(ref buffer, offset);
                        offset = offset + TFIO_Float32.Length;
                    }
                }
            }


        }
        /// <summary>
        /// Decodes the discovery reply: IP address word, flag word, then MAC address, device name
        /// and version as strings. The flag bits drive the capability properties below.
        /// </summary>
        public class TFIO_InfoPacket
        {
            public const uint INFO_FLAG_CONNECTED = 0x00000001;
            public const uint INFO_FLAG_SENSOR_TYPE = 0x00000002;
            public const uint INFO_FLAG_SUPPORT_RW_ACCESS = 0x00000004;
            public const uint INFO_FLAG_HAS_WRITE_ACCESS = 0x00000008;
            public const uint INFO_FLAG_SUPPORT_AFT = 0x00000010;
            public const uint INFO_FLAG_AFT_IN_PROGRESS = 0x00000020;
            public const uint INFO_FLAG_SUPPORT_FITT2D = 0x00000040;
            public const uint INFO_FLAG_ANA_OUT_CAL = 0x00000080;

            /// <summary>
            /// Host-order integer, as converted by TFIO_Int32.
            /// </summary>
            public UInt32 u32IpAddr;
            public UInt32 u32Flags;
            public string MacAddress;
            public string DeviceName;
            public string Version;

            public DateTime LastContact;
            /// <summary>
            /// Not read from the wire; it starts at G1, and TFIO_Update_FactCal uses it to pick its
            /// selector words.
            /// </summary>
            public SensorChannels eActiveChannel;

            public TFIO_InfoPacket(ref byte[] buffer, int offset)
            {
                u32IpAddr = (uint)new TFIO_Int32(ref buffer, offset);
                offset += 4;
                u32Flags = (uint)new TFIO_Int32(ref buffer, offset);
                offset += 4;
                TFIO_String s = new TFIO_String(ref buffer, offset);
                MacAddress = (string)s;
                offset += s.Length;
                s = new TFIO_String(ref buffer, offset);
                DeviceName = (string)s;
                offset += s.Length;
                s = new TFIO_String(ref buffer, offset);
                Version = (string)s;
                eActiveChannel = SensorChannels.SENSOR_CHANNEL_G1;
            }
            public bool IsConnected
            {
                get
                {
                    return 0 < (u32Flags & INFO_FLAG_CONNECTED);
                }
            }
            public bool Supports_AFT
            {
                get
                {
                    return 0 < (u32Flags & INFO_FLAG_SUPPORT_AFT);
                }
            }

            public bool EGAS_InProgress
            {
                get
                {
                    return 0 < (u32Flags & INFO_FLAG_AFT_IN_PROGRESS);
                }
            }

            public bool Supports_FITT2D
            {
                get
                {
                    return 0 < (u32Flags & INFO_FLAG_SUPPORT_FITT2D);
                }
            }
            public bool Supports_AnaOutCal
            {
                get
                {
                    return 0 < (u32Flags & INFO_FLAG_ANA_OUT_CAL);
                }
            }
            public bool Supports_PW_Protection
            {
                get
                {
                    return 0 < (u32Flags & INFO_FLAG_SUPPORT_RW_ACCESS);
                }
            }
            /// <summary>
            /// Targets that do not support password protection report write access; otherwise the
            /// write bit decides. E.g. flags 0x0 give true, 0x4 false, 0xC true.
            /// </summary>
            public bool HasWriteAccess
            {
                get
                {
                    if (0 == (u32Flags & INFO_FLAG_SUPPORT_RW_ACCESS))
                    {
                        return true;
                    }
                    else
                    {
                        return 0 < (u32Flags & INFO_FLAG_HAS_WRITE_ACCESS);
                    }
                }
            }
            public SensorTypes SensorType
            {
                get
                {
                    // The sensor type sits in the top byte and counts only when bit 0x2 is set;
                    // e.g. 0x81000002 gives 0x81, SENSOR_DUAL_CO_CO2, while 0x81000000 gives
                    // SENSOR_SINGLE_unknown.
                    SensorTypes ST =
                        (0 < (u32Flags & INFO_FLAG_SENSOR_TYPE)) ? 
                            (SensorTypes)(u32Flags >> 24) : 
                            SensorTypes.SENSOR_SINGLE_unknown;

                    return ST;
                }
            }
        }

        /// <summary>
        /// packet received as response to FIO_PACKET_TYPE_ERROR
        /// </summary>
        public class TFIO_ErrorPacket
        {
            /// <summary>
            /// Error number followed by a length-prefixed message text.
            /// </summary>
            public UInt32 u32ErrorNr;
            public string strErrorMessage;

            public TFIO_ErrorPacket(ref byte[] buffer, int offset)
            {
                u32ErrorNr = new TFIO_Int32(ref buffer, offset);
                offset += 4;
                TFIO_String s = new TFIO_String(ref buffer, offset);
                strErrorMessage = (string)s;
                offset += s.Length;
            }
            public UInt32 ErrorNr
            {
                get
                {
                    return u32ErrorNr;
                }
            }
            public string ErrorMessage
            {
                get
                {
                    return strErrorMessage;
                }
            }
        }

        /// <summary>
        /// Both a request builder and a reply decoder for polynomial axis coefficients; requests
        /// always carry the current magic number.
        /// </summary>
        public class TFIO_FittAxisPacket
        {
            private TFIO_Header m_head;
            public Int64 m_nAxisType;
            public Int64 m_nParamNr;
            public float[] m_fPolynomData;
            private byte[] m_buffer = null;

            public TFIO_FittAxisPacket(ref byte[] buffer, int offset)
            {
                // A negative offset leaves every field at its default, m_fPolynomData null
                // included.
                if (0 > offset)
                {
                    return;
                }
                m_nAxisType = (Int32)new TFIO_Int32(ref buffer, offset);
                offset = offset + 4;
                m_nParamNr = (Int32)new TFIO_Int32(ref buffer, offset);
                offset = offset + 4;

                // Four coefficients are always read, whatever m_nParamNr says.
                m_fPolynomData = new float[4];

                for (int ii = 0; ii < 4; ii++)
                {
                    m_fPolynomData[ii] = new TFIO_Float32(ref buffer, offset);
                    offset = offset + 4;
                }
            }
            /// <summary>
            /// Setup the target with new standard coefficients for x or y axis.
            /// </summary>
            /// <param name="nAxisType">1 is X axis, 2 is Y-axis.</param>
            /// <param name="nParamNr">How many parameters to we have in the array.</param>
            /// <param name="fData">For linear x = a1*x+a0. Insert 2 parameters in fData array. For quadratic add a2 as 3rd parameter!</param>
            public TFIO_FittAxisPacket(Int64 nAxisType, Int64 nParamNr, float[] fData, UInt32 cookie)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_UPDATE_AXIS, cookie, false);
                m_buffer = TFIO_Int32.IntoTFIO((Int32)nAxisType);
                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO((Int32)nParamNr)).ToArray<byte>();

                // fData must hold at least nParamNr values, or the indexing throws.
                for (int ii = 0; ii < nParamNr; ii++)
                {
                    m_buffer = m_buffer.Concat(TFIO_Float32.IntoTFIO(fData[ii])).ToArray<byte>();
                }
            }

            public TFIO_FittAxisPacket(Int64 nAxisType, UInt32 cookie)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_READ_AXIS, cookie, false);
                m_buffer = TFIO_Int32.IntoTFIO((Int32)nAxisType);
            }
            public byte[] GetNetworkBuffer()
            {
                // The load size is recomputed from the payload on each call; e.g. a read request
                // carries 4 bytes and an update with two coefficients 16.
                m_head.SetLoadSize((UInt32)m_buffer.Length);

                byte[] nBuffer = m_head.GetNetworkBuffer();

                return nBuffer.Concat(m_buffer).ToArray<byte>();
            }
        }

        /// <summary>
        /// Progress reply: actual and set counts, then a title string.
        /// </summary>
        public class TFIO_ProgressPacket
        {
            public UInt32 u32Actual;
            public UInt32 u32Set;
            public string Title;

            public TFIO_ProgressPacket(ref byte[] buffer, int offset)
            {
                u32Actual = new TFIO_Int32(ref buffer, offset);
                offset += 4;
                u32Set = new TFIO_Int32(ref buffer, offset);
                offset += 4;
                TFIO_String ts = new TFIO_String(ref buffer, offset);
                Title = ts;

            }
        }
        public enum E_Gas_Modes : byte
        {
            E_GAS_Mode_Off = 0,
            E_GAS_Mode_Reference = 1, // transmitted through M window
            E_GAS_Mode_Signal = 2,    // transmitted through L window
        }
        public enum E_Gas_Flags : ushort
        {
            E_GAS_FLAG_Use_Sensor_Environment = 0x0001,
        }
        /// <summary>
        /// AFT read request whose only payload is a version word; SetData must run before
        /// GetNetworkBuffer.
        /// </summary>
        public class TFIO_AFT_Read
        {
            private TFIO_Header m_head;
            private byte[] m_u32AFT_Version;
            public TFIO_AFT_Read(bool isLegacy, UInt32 cookie)
            {
                m_head = new TFIO_Header((UInt32)PacketTypes.FIO_PACKET_TYPE_AFT_READ_SPECTRUM, cookie, isLegacy);
            }
            public void SetData(UInt32 u32AFT_Version)
            {
                UInt32 nBytes = 0;
                m_u32AFT_Version = TFIO_Int32.IntoTFIO((Int32)u32AFT_Version);
                nBytes += (UInt32)m_u32AFT_Version.Length;

                m_head.SetLoadSize(nBytes);

            }
            public byte[] GetNetworkBuffer()
            {

                byte[] nBuffer = m_head.GetNetworkBuffer();
                nBuffer = nBuffer
                    .Concat(m_u32AFT_Version)
                    .ToArray<byte>();

                return nBuffer;
            }
        }
        /// <summary>
        /// Decodes the AFT read reply: validity byte, version, sample count, start and end values,
        /// then the x axis as big-endian doubles filling the rest of the buffer.
        /// </summary>
        public class TFIO_AFT_ReadResponse
        {
            public UInt32 u32AFT_Version;
            public UInt32 u32VectorSampleNr;
            public double f64VectorStartWZ;
            public double f64VectorEndWZ;
            public bool bAxisIsValid;
            public double[] x_axis_wz;
            private Int32 nXBytes;
            private Int32 nXDoubles;
            /// <summary>
            /// Size of the fixed part before the x values: 1 + 4 + 4 + 8 + 8 = 25 bytes.
            /// </summary>
            public int LoadSizeWithoutX()
            {
                return 1 + 4 + 4 + 8 + 8;
            }
            public TFIO_AFT_ReadResponse(ref byte[] buffer, int offset)
            {

                bAxisIsValid = new TFIO_Int8(ref buffer, offset).bValue;
                offset += 1;
                u32AFT_Version = new TFIO_Int32(ref buffer, offset);
                offset += 4;
                u32VectorSampleNr = new TFIO_Int32(ref buffer, offset);
                offset += 4;
                f64VectorStartWZ = new TFIO_Float64(ref buffer, offset);
                offset += 8;
                f64VectorEndWZ = new TFIO_Float64(ref buffer, offset);
                offset += 8;

                // Everything up to the end of the buffer counts as x data, and the received sample
                // count does not size the axis; e.g. 825 bytes after the fixed part give 103
                // doubles and one leftover byte.
                nXBytes = buffer.Length - offset;
                if (0 < nXBytes)
                {
                    nXDoubles = nXBytes >> 3;
                    // More than 1024 doubles, or no bytes at all, give an empty axis. Bytes beyond
                    // a multiple of 8 are not copied.
                    if (1024 >= nXDoubles)    // limiteted to 1k Doubles
                    {
                        x_axis_wz = new double[nXDoubles];
                        // The raw bytes go straight into the double array, and each element is
                        // then byte-reversed to undo the big-endian wire order.
                        Buffer.BlockCopy(buffer, offset, x_axis_wz, 0, nXDoubles << 3);
                        ReverseEndianessInPlace(ref x_axis_wz);
                        return;
                    }
                }
                x_axis_wz = new double[0];
            }

        }
        /// <summary>
        /// E_Gas must be send to the sensor prior to the test!
        /// </summary>
        public class TFIO_AFT_UpdateSpectrum
        {
            private TFIO_Header m_head;
            private byte[] m_buffer = new byte[0];
            /// <summary>
            /// Matches the fixed part SetData writes: four Int32 words (16), three doubles (24) and
            /// the flags word (4) make 44 bytes, so the x values start at byte 44 of the payload.
            /// </summary>
            private const UInt32 m_u32DataOffsetBytes = 44; // see actual framework  AFT_Updates::update_aft
            /// <summary>
            /// Scratch buffer reused first for the x bytes and then for the y bytes.
            /// </summary>
            private byte[] m_dblBuffer = null;
            public TFIO_AFT_UpdateSpectrum(bool bIsLegacy, UInt32 cookie)
            {
                m_head = new TFIO_Header((uint)PacketTypes.FIO_PACKET_TYPE_AFT_UPDATE_SPECTRUM, cookie, bIsLegacy);
            }
            public void SetData(byte e_gas_mode, UInt32 e_gas_flags, double fTemp_degC, double fPress_mBar, double fOPL_cm, double[] transmission_vector_x, double[] transmission_vector_y)
            {

                Int32 nVectorSize = transmission_vector_x.Length;
                // At most 1024 samples are sent; longer vectors are cut at that length.
                if (1024 < nVectorSize)
                {
                    nVectorSize = 1024;
                }

                Int32 x_offset = (Int32)m_u32DataOffsetBytes;                              // offset to x values
                // E.g. 100 samples give y_offset 44 + 800 = 844 and a payload of 44 + 1600 = 1644
                // bytes.
                Int32 y_offset = x_offset + (nVectorSize << 3);  // offset to y values

                m_dblBuffer = new byte[(nVectorSize) * TFIO_Int64.Length];

                // Wire order: mode, x offset, y offset, sample count, pressure, temperature, path
                // length, flags; mode and flags are widened to four bytes.
                m_buffer = TFIO_Int32.IntoTFIO(e_gas_mode);
                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO(x_offset)).Concat(TFIO_Int32.IntoTFIO(y_offset)).Concat(TFIO_Int32.IntoTFIO(nVectorSize)).ToArray<byte>();
                m_buffer = m_buffer.Concat(TFIO_Float64.IntoTFIO(fPress_mBar)).ToArray<byte>();
                m_buffer = m_buffer.Concat(TFIO_Float64.IntoTFIO(fTemp_degC)).ToArray<byte>();
                m_buffer = m_buffer.Concat(TFIO_Float64.IntoTFIO(fOPL_cm)).ToArray<byte>();
                m_buffer = m_buffer.Concat(TFIO_Int32.IntoTFIO((Int32)e_gas_flags)).ToArray<byte>();

                // Copies are reversed, the caller's arrays stay as they are. transmission_vector_y
                // must be at least nVectorSize long, otherwise BlockCopy throws.
                transmission_vector_x = (double[])transmission_vector_x.Clone();
                ReverseEndianessInPlace(ref transmission_vector_x);
                Buffer.BlockCopy(transmission_vector_x, 0, m_dblBuffer, 0, (nVectorSize << 3));
                // ToArray copies the x bytes at this point, before the scratch buffer is
                // overwritten with y; a deferred Concat would pick up the y values twice.
                m_buffer = m_buffer.Concat(m_dblBuffer).ToArray<byte>();

                transmission_vector_y = (double[])transmission_vector_y.Clone();
                ReverseEndianessInPlace(ref transmission_vector_y);
                Buffer.BlockCopy(transmission_vector_y, 0, m_dblBuffer, 0, (nVectorSize << 3));
                m_buffer = m_buffer.Concat(m_dblBuffer).ToArray<byte>();
            }
            public byte[] GetNetworkBuffer()
            {
                int size = m_buffer.Length;
                // The load size comes from whatever SetData produced; it is zero if SetData never
                // ran, and then only the header is returned.
                m_head.SetLoadSize((UInt32)size);

                byte[] nBuffer = m_head.GetNetworkBuffer();
                if (0 < size)
                {
                    nBuffer = nBuffer.Concat(m_buffer).ToArray<byte>();
                }
                return nBuffer;
            }
        }
        /// <summary>
        /// Codes follow a pattern: reads end in 00 and their responses in 01, updates end in 80 and
        /// their responses in 81, and the high byte names the subject; e.g. READ_PARAM 0x0500,
        /// UPDATE_PARAM 0x0580, UPDATE_PARAM_RESPONSE 0x0581.
        /// </summary>
        public enum PacketTypes : int
        {
            FIO_PACKET_TYPE_REQUEST_DATA = 0x0100,
            FIO_PACKET_TYPE_REQUEST_DATA_ACK = 0x0101,
            FIO_PACKET_TYPE_DELIVER_DATA = 0x0102,
            FIO_PACKET_TYPE_DELIVER_MEASUREMENT = 0x0103,
            FIO_PACKET_TYPE_DELIVER_LOG = 0x0104,
            FIO_PACKET_TYPE_DELIVER_PROGRESS = 0x0105,
            FIO_PACKET_TYPE_DELIVER_FITT2D = 0x0106,  //Transmit Fitt2D data to server
            FIO_PACKET_TYPE_REQUEST_INFO = 0x0200,
            FIO_PACKET_TYPE_DELIVER_INFO = 0x0201,
            FIO_PACKET_TYPE_REQUEST_TIMESYNC = 0x0300,  // timesync requests tuned spectra for an UP folded absorbance spectrum
            FIO_PACKET_TYPE_DELIVER_TIMESYNC = 0x0301,
            FIO_PACKET_TYPE_READ_REG = 0x0400,
            FIO_PACKET_TYPE_R_RESPONSE = 0x0401,
            FIO_PACKET_TYPE_WRITE_REG = 0x0480,
            FIO_PACKET_TYPE_W_RESPONSE = 0x0481,
            FIO_PACKET_TYPE_READ_PARAM = 0x0500,
            FIO_PACKET_TYPE_READ_PARAM_RESPONSE = 0x0501,
            FIO_PACKET_TYPE_UPDATE_PARAM = 0x0580,
            FIO_PACKET_TYPE_UPDATE_PARAM_RESPONSE = 0x0581,
            FIO_PACKET_TYPE_READ_PEAKTABLE = 0x0600,
            FIO_PACKET_TYPE_UPDATE_PEAKTABLE = 0x0680,
            FIO_PACKET_TYPE_READ_ISM_DATA = 0x0700,
            FIO_PACKET_TYPE_READ_ISM_DATA_RESPONSE = 0x0701,
            FIO_PACKET_TYPE_UPDATE_ISM_DATA = 0x0780,
            FIO_PACKET_TYPE_UPDATE_ISM_DATA_RESPONSE = 0x0781,
            FIO_PACKET_TYPE_READ_FACTCAL = 0x0800,
            FIO_PACKET_TYPE_READ_FACTCAL_RESPONSE = 0x0801,
            FIO_PACKET_TYPE_UPDATE_FACTCAL = 0x0880,
            FIO_PACKET_TYPE_UPDATE_FACTCAL_RESPONSE = 0x0881,
            FIO_PACKET_TYPE_READ_EXT_MAP = 0x0900,
            FIO_PACKET_TYPE_READ_EXT_MAP_RESPONSE = 0x0901,
            FIO_PACKET_TYPE_UPDATE_EXT_MAP = 0x0980,
            FIO_PACKET_TYPE_UPDATE_EXT_MAP_RESPONSE = 0x0981,
            FIO_PACKET_TYPE_READ_CAL_HIST = 0x0a00,
            FIO_PACKET_TYPE_READ_CAL_HIST_RESPONSE = 0x0a01,
            FIO_PACKET_TYPE_READ_AXIS = 0x0b00,
            FIO_PACKET_TYPE_READ_AXIS_RESPONSE = 0x0b01,
            FIO_PACKET_TYPE_UPDATE_AXIS = 0x0B80,
            FIO_PACKET_TYPE_UPDATE_AXIS_RESPONSE = 0x0B81,
            // EGAS relevant
            FIO_PACKET_TYPE_AFT_READ_SPECTRUM = 0x0C00,
            FIO_PACKET_TYPE_AFT_READ_SPECTRUM_RESPONSE = 0x0C01,
            FIO_PACKET_TYPE_AFT_UPDATE_SPECTRUM = 0x0C80,
            FIO_PACKET_TYPE_AFT_UPDATE_SPECTRUM_RESPONSE = 0x0C81,
            FIO_PACKET_TYPE_ERROR = 0xFFFF
        }
        /// <summary>
        /// TFIO_Update_FactCal compares TFIO_InfoPacket.eActiveChannel against these to pick
        /// calibration selector words.
        /// </summary>
        public enum SensorChannels: int
        {
            SENSOR_CHANNEL_G1 = 0x01,
            SENSOR_CHANNEL_G2 = 0x02
        }

        /// <summary>
        /// Numeric order matters: TFIO_Update_FactCal takes its SENSOR_G1_IS_CALGAS branch for
        /// every value of 0x40 and above, dual channel types included.
        /// </summary>
        public enum SensorTypes : int
        {
            SENSOR_SINGLE_unknown = 0,       // no specific sensor type - only used for case of failure
            SENSOR_SINGLE_O2_ppm = 0x01,     // single O2 sensor in ppm
            SENSOR_SINGLE_CO_ppm = 0x02,     // single CO sensor in ppm
            SENSOR_SINGLE_H2O_ppm = 0x03,    // single Water sensor in ppm
            SENSOR_SINGLE_CO2_ppm = 0x04,    // single CO2 sensor in ppm
            SENSOR_SINGLE_CO2_percent = 0x05,   // single CO2 sensor in percent
            SENSOR_SINGLE_CO_percent = 0x07,    // single CO sensor in percent
            SENSOR_SINGLE_H2S_ppm = 0x08,    // single H2S sensor in ppm
            SENSOR_SINGLE_H2S_percent = 0x09,   // single H2S sensor in percent
            SENSOR_SINGLE_HCL_ppm = 0x0A,   // single HCl sensor in ppm
            SENSOR_SINGLE_HCL_percent = 0x0B,   // single HCl sensor in percent
            SENSOR_SINGLE_CH4_ppm = 0x0C,   // single CH4 sensor in ppm
            SENSOR_SINGLE_CH4_percent = 0x0D,   // single CH4 sensor in percent
            SENSOR_SINGLE_NH3_ppm = 0x0E,   // single NH3 sensor in ppm
            SENSOR_SINGLE_NH3_percent = 0x0F,   // single NH3 sensor in percent
            SENSOR_G1_IS_CALGAS = 0x40,     // G1 is a Calgas Cell
            SENSOR_TRIPLE_CO_G2 = 0x42,     // G1 = Calgas, W1 = CO, G2
            SENSOR_TRIPLE_H2S_G2 = 0x48,    // G1 = Calgas, W1 = H2S, G2
            SENSOR_TRIPLE_HCL_G2 = 0x4A,    // G1 = Calgas, W1 = HCl, G2
            SENSOR_TRIPLE_HCL_PEW = 0x4B,   // G1 = Calgas, W1 = HCl, G2 (PEW)
            SENSOR_DUAL_CHANNEL = 0x80,     // dual channel sensor
            SENSOR_DUAL_CO_CO2 = 0x81,      // W1 = CO, W2 = CO2, both in ppm
            SENSOR_DUAL_HCN_NH3 = 0x82,      // W1 = HCN, W2 = NH3, both ppm
            SENSOR_DUAL_NH3_H2O = 0x83,      // W1 = NH3, W2 = H2O, both ppm
            SENSOR_DUAL_HCL_H2O = 0x84,      // W1 = HCl, W2 = H2O, both ppm
            SENSOR_DUAL_CH4_CO = 0x85, //! W1 = CH4, W2 = CO, both ppm
            SENSOR_DUAL_CH4_H2O = 0x86, //! W1 = CH4, W2 = H2O, both ppm
            SENSOR_DUAL_H2S_CO2 = 0x87 //! W1 = H2S, W2 = CO2, both ppm
        }
        /// <summary>
        /// Filled field by field by TFIO_RegisterReading in declaration order; the struct's memory
        /// layout plays no part in decoding.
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
        };

        /// <summary>
        /// One peak as decoded from either measurement packet: name, position and amplitude.
        /// </summary>
        public struct TPeakData
        {
            public string name;
            public float pos_nm;
            public float amplitude;
        }
        /// <summary>
        /// Result summary filled by both measurement packet classes; the older packet format sets
        /// several of these fields to fixed values.
        /// </summary>
        public struct TResultParam
        {
            public string gasname;
            public UInt32 scand_id;
            //Rev 7148: Version 2, new format scan header
            public UInt32 analysismode;			//value: 255 bit coded analysis mode
            public float dc_guess;				//Offset Adjust
            public float sd_fill_state;			//Current
            public float sig2noise;				//value range 0 - 5
            public float nsl;					//value range 0 - 5
            public float trans_deviation;			//value range 0 - 1000
            public float transmission;			//value range 0 - 5
            public float gas_ppm;					//in ppm
            public float gas2_ppm;					//in ppm
            public float[] FittedParameter;		//6 items: 0 slope, 1 trasm, 2 LP P, 3 LP HWHM, 4 GP P, 5 GP HWHM
            public float Temperature_C;			//T_f734, F734 Probe in °C
            public float Pressure_hPa;			//P_f734, internal pressure sensor in hPa
            public float Temperature_Spectral_C;	// Temperature [°C] corresponds to T_f793. This is an extern temperature.
        }
        /// <summary>
        /// Intercept and slope taken from preface floats 1 and 2 of a measurement packet, or 0 and
        /// 1 for a failed one.
        /// </summary>
        public struct TSpecRange
        {
            public float intercept;
            public float slope;
        }



        #endregion
    }
}
