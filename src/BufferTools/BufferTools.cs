/*
 * Pairs received bytes with the local time they arrived, and converts between marshalable
 * structures and byte arrays using the marshaller's layout. Reading copies the bytes from an
 * offset into temporary unmanaged memory and builds the structure from there; writing pins a new
 * byte array and stores the structure straight into it.
 */
using System;
using System.Runtime.InteropServices;


// Conversion methods for Struct<->byte[]
namespace BufferTools
{
    public class Databuffer
    {
        public byte[] rawdata;
        public DateTime received;
        public bool IsEmpty;
        public Databuffer(byte[] data)
        {
            rawdata = data;
            received = DateTime.Now;
            IsEmpty = false;
        }
    }

    public static class StructConversion
    {
        /// <summary>
        /// Swaps ends toward the middle in place and returns the same array, so {1,2,3} becomes
        /// {3,2,1} after one swap while the middle byte stays.
        /// </summary>
        public static byte[] ReverseBytes(byte[] inArray)
        {
            byte temp;
            int highCtr = inArray.Length - 1;

            for (int ctr = 0; ctr < inArray.Length / 2; ctr++)
            {
                temp = inArray[ctr];
                inArray[ctr] = inArray[highCtr];
                inArray[highCtr] = temp;
                highCtr -= 1;
            }
            return inArray;
        }


        public static bool RawDeserialize(byte[] buffer, int offset, Type anytype, out object anyobject)
        {
            int rawsize = Marshal.SizeOf(anytype);
            anyobject = null;
            // Fails with a null result when the offset is negative or the structure would run past
            // the end, e.g. an 8-byte structure at offset 4 in a 10-byte buffer.
            if (offset < 0)
                return false;
            if (offset + rawsize > buffer.Length)
                return false;

            // the structure's bytes start at offset in the buffer
            IntPtr i = Marshal.AllocHGlobal(rawsize);            
            Marshal.Copy(buffer, offset, i, rawsize);
            anyobject = Marshal.PtrToStructure(i, anytype);
            Marshal.FreeHGlobal(i);
            return true;
        }

        public static byte[] RawSerialize(object anything, int rawsize)
        {
            byte[] rawdata = new byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawdata,
            GCHandleType.Pinned);
            // Pinning stops the array from moving while StructureToPtr writes into it, so rawsize
            // must be at least the marshalled size of the object.
            IntPtr buffer = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(anything, buffer, false);
            handle.Free();
            return rawdata;
        }

        public static byte[] RawSerialize(object anything)
        {
            int rawSize = Marshal.SizeOf(anything);
            return RawSerialize(anything, rawSize);
        }
    }
}
