namespace LannoRel.Modbus
{
    /// <summary>
    /// The checksums of the Modbus frames and of the EEPROM areas.
    /// </summary>
    public static class ModbusUtil
    {
        /// <summary>
        /// Returns the frame with its Modbus RTU CRC-16 appended, low byte first.
        /// </summary>
        public static byte[] CalculateCrc(byte[] frame)
        {
            // Example: an empty frame leaves the initial 0xFFFF unchanged, so FF FF is appended.
            ushort crc = Crc16(frame, frame.Length);
            byte[] result = new byte[frame.Length + 2];
            frame.CopyTo(result, 0);
            result[frame.Length] = (byte)(crc & 0xFF);
            result[frame.Length + 1] = (byte)(crc >> 8);
            return result;
        }

        /// <summary>
        /// True when the last two bytes are the CRC-16 of the bytes before them.
        /// </summary>
        public static bool CheckCrc(byte[] frame)
        {
            // At least 2 bytes are needed. A shorter array throws IndexOutOfRangeException.
            int length = frame.Length - 2;
            ushort crc = Crc16(frame, length);
            return frame[length] == (byte)(crc & 0xFF) && frame[length + 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// Continues the EEPROM area hash, a CRC-32 (0x04C11DB7, most significant
        /// bit first), from crc over the 16 bits of value, high byte first.
        /// </summary>
        public static uint CalcEepromArea(ushort value, uint crc)
        {
            // The value goes into the top 16 bits so that the 16 shifts consume it high bit first.
            // There is no final XOR, and the caller supplies the starting crc.
            crc ^= (uint)value << 16;
            for (int bit = 0; bit < 16; bit++)
            {
                crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }
            return crc;
        }

        private static ushort Crc16(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // 0xA001 is the bit-reversed 0x8005, processing each byte least significant
                    // bit first from the initial 0xFFFF, as Modbus RTU requires.
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
