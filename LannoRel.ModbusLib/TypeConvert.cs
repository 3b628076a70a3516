/*
 * Converts between numeric values and the 16-bit words and byte arrays used for Modbus register
 * data, and formats values as bit strings. Within each word the high byte comes first. Values
 * wider than one word are stored with the low word first, and each packing method here has a
 * matching reader that restores the value. The float helpers go through BitConverter, so their
 * byte layout follows the machine's endianness. All methods are static and share no state.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace LannoRel.Modbus
{
    /// <summary>
    /// I added these methods here with the intent to make it sharable
    /// across all Modbus Protocol types: RTU, ASCII, TCP
    /// </summary>
    public static class TypeConvert
    {
     

        /// <summary>
        /// Puts the low word at index 0, so 0x12345678 gives {0x5678, 0x1234}. ShortsToUInt32
        /// reverses this.
        /// </summary>
        public static ushort[] UInt32ToShort(uint uintValue)
        {
            ushort[] data = new ushort[2];
            data[0] = (ushort)(uintValue & 0xFFFF);
            data[1] = (ushort)((uintValue >> 16) & 0xFFFF);
            return data;
        }
        /// <summary>
        /// Converts a float to short.
        /// </summary>
        public static ushort[] FloatToShort(float floatValue)
        {
            byte[] data = BitConverter.GetBytes(floatValue);
            ushort[] sdata = new ushort[2];
            // Pairs BitConverter bytes 0 and 1 into the first word. On a little-endian machine
            // this puts the low half of the float's bit pattern first, which matches the usLo
            // argument of UShorts2Float.
            sdata[0] = (ushort)((data[1] << 8) + data[0]);
            sdata[1] = (ushort)((data[3] << 8) + data[2]);

            return sdata;
        }

        public static byte[] FloatToBytes(float floatValue) {
            byte[] data = BitConverter.GetBytes(floatValue);
            byte[] bdata = new byte[4];
            // Swaps the bytes within each pair so that each word is high byte first while the low
            // word stays first. If BitConverter returns {b0,b1,b2,b3}, the result is
            // {b1,b0,b3,b2}.
            bdata[0] = data[1];
            bdata[1] = data[0];
            bdata[2] = data[3];
            bdata[3] = data[2];
            return bdata;
        }

        public static float UShorts2Float(UInt16 usHi, UInt16 usLo) {
            byte[] bytes = new byte[4];
            // The inverse of FloatToShort on the same machine. usLo fills bytes 0-1 and usHi fills
            // bytes 2-3, each low byte first, before BitConverter.ToSingle reads them.
            bytes[0] = (byte)(usLo & 0xFF);
            bytes[1] = (byte)((usLo >> 8) & 0xFF);
            bytes[2] = (byte)(usHi & 0xFF);
            bytes[3] = (byte)((usHi >> 8) & 0xFF);
            return BitConverter.ToSingle(bytes, 0);
        }

        public static float UInt322Float(uint v) {
            // Reinterprets the bits rather than converting the number, so 0x3F800000 becomes 1.0f
            // and not 1065353216f.
            return BitConverter.ToSingle(BitConverter.GetBytes(v), 0);
        }

        public static ushort[] ConvertBytes2Ushorts(byte[] bytes)
        {
            // Each word needs two bytes, so odd lengths are rejected. An empty array gives an
            // empty result.
            if ((bytes.Length & 1) != 0)
                throw new NotSupportedException("even number of bytes needed!");

            ushort[] ushorts = new ushort[bytes.Length >> 1];
            int l = 0;

            for (int i = 0; i < ushorts.Length; i++)
            {
                // Reads big-endian pairs, so {0x12, 0x34} becomes 0x1234.
                ushorts[i] = (ushort)(bytes[l++] << 8);
                ushorts[i] |= bytes[l++];
            }
            return ushorts;
        }

        public static byte[] ConvertUshorts2Bytes(ushort[] ushorts)
        {
            byte[] bytes = new byte[ushorts.Length << 1];
            int l = 0;

            for (int i = 0; i < ushorts.Length; i++)
            {
                // Inverse of ConvertBytes2Ushorts, writing the high byte first.
                bytes[l++] = (byte)(ushorts[i] >> 8);
                bytes[l++] = (byte)(ushorts[i]);
            }
            return bytes;
        }

        public static byte[] UInt16ToBytes(ushort u)
        {
            byte[] bytes = new byte[2];
            bytes[0] = (byte)(u >> 8);
            bytes[1] = (byte)(u);
            return bytes;
        }

        public static ushort BytesToUint16(byte[] by, int addr)
        {
            return (ushort)((by[addr] << 8)| (by[addr+1]));
        }

        public static byte[] UInt32ToBytes(uint u)
        {
             byte[] bytes = new byte[4];
            // Writes the low word first, each word high byte first, so 0x12345678 becomes {0x56,
            // 0x78, 0x12, 0x34}.
            bytes[0] = (byte)(u >> 8);
            bytes[1] = (byte)(u);
            bytes[2] = (byte)(u >> 24);
            bytes[3] = (byte)(u >> 16);
            return bytes;
        }
        public static byte[] UInt32ToBytes(uint[] u)
        {
            // Marshal.SizeOf of a uint is 4. Because the size is read from u[0], an empty array
            // throws before any conversion.
            int sizeofUint = Marshal.SizeOf(u[0]);
            byte[] bytes = new byte[u.Length * sizeofUint];
            
            for (int i = 0; i < u.Length; i++)
            {
                byte[] bt = UInt32ToBytes(u[i]);
                for (int k = 0; k < bt.Length; k++)
                {
                    bytes[i * sizeofUint + k] = bt[k];
                }
            }
            return bytes;
        }
        public static byte[] UInt32ToBytes(uint[] u, int startIndex, int length)
        {
            int sizeofUint = Marshal.SizeOf(u[0]);
            // Converts only u[startIndex] to u[startIndex+length-1] and packs the result from
            // index 0. Indices outside the array throw.
            byte[] bytes = new byte[length * sizeofUint];

            int cnt = 0;
            for (int i = startIndex; i < startIndex + length; i++)
            {
                byte[] bt = UInt32ToBytes(u[i]);
                for (int k = 0; k < bt.Length; k++)
                {
                    bytes[cnt] = bt[k];
                    cnt++;
                }
            }
            return bytes;
        }

        public static uint BytesToUInt32(byte[] by, int addr)
        {
            // Inverse of UInt32ToBytes, reading the four bytes that start at addr.
            return (((((uint)by[addr  ] <<  8) | (uint)by[addr+1])) |
                             (((uint)by[addr+2] << 24) | (uint)by[addr+3] << 16));
        }

        public static uint ShortsToUInt32(ushort[] shorts)
        {
          return (shorts[0] | ((uint)shorts[1] << 16));
        }

        public static string ToBinaryString(uint value)
        {
            StringBuilder bitString = new StringBuilder();
            // Emits bits from most significant to least, so the result is always 32 characters
            // with leading zeros.
            for (int i = 31; i >=0 ; i--)
            {
                if ((value & (1 << i)) > 0)
                {
                    bitString.Append("1");
                }
                else
                {
                    bitString.Append("0");
                }
            }
            return bitString.ToString();
        }
        public static string ToBinaryString(byte value)
        {
          StringBuilder bitString = new StringBuilder();
          for (int i = 7; i >=0 ; i--)
          {
            if ((value & (1 << i)) > 0)
            {
              bitString.Append("1");
            }
            else
            {
              bitString.Append("0");
            }
          }
          return bitString.ToString();
        }

        public static byte[] UInt64ToBytes(UInt64 u)
        {
            byte[] bytes = new byte[8];
            // Extends the UInt32 layout to four words, lowest word first, each word high byte
            // first.
            bytes[0] = (byte)(u >> 8);
            bytes[1] = (byte)(u);
            bytes[2] = (byte)(u >> 24);
            bytes[3] = (byte)(u >> 16);
            bytes[4] = (byte)(u >> 40);
            bytes[5] = (byte)(u >> 32);
            bytes[6] = (byte)(u >> 56);
            bytes[7] = (byte)(u >> 48);
            return bytes;
        }
        public static UInt64 BytesToUInt64(byte[] by, int addr)
        {
            // Inverse of UInt64ToBytes, reading the eight bytes that start at addr.
            return (((((UInt64)by[addr  ] <<  8) | (UInt64)by[addr+1])) |
                             (((UInt64)by[addr+2] << 24) | (UInt64)by[addr+3] << 16) |
                             (((UInt64)by[addr+4] << 40) | (UInt64)by[addr+5] << 32) |
                             (((UInt64)by[addr+6] << 56) | (UInt64)by[addr+7] << 48));
        }
    }
}
