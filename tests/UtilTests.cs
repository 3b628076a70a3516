using System;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LannoRel.Modbus.Tests
{
    /// <summary>
    /// The checksums, the device identifier and the conversions the Modbus master rests on.
    /// </summary>
    public class UtilTests
    {
        [Fact]
        public void CrcIsAppendedLowByteFirstAndAChangedByteIsRefused()
        {
            // The two appended bytes, 0x31 then 0xCA, are the CRC of the six request bytes; after
            // byte 3 changes from 0x00 to 0x01, CheckCrc must fail.
            byte[] frame = ModbusUtil.CalculateCrc(new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0x01 });
            Assert.Equal(new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0x01, 0x31, 0xCA }, frame);
            Assert.True(ModbusUtil.CheckCrc(frame));
            frame[3] = 0x01;
            Assert.False(ModbusUtil.CheckCrc(frame));
        }

        /// <summary>
        /// The second call takes the first call's result as its start value, so the hash runs over
        /// 0x1234 and then 0x5678, starting from 0.
        /// </summary>
        [Fact]
        public void EepromAreaHashIsCrc32MsbFirstWithoutFinalXor()
        {
            // reference value from zlib's reflected CRC-32 on bit-reversed bytes 12 34 56 78
            Assert.Equal(0x188E5750u, ModbusUtil.CalcEepromArea(0x5678, ModbusUtil.CalcEepromArea(0x1234, 0)));
        }

        [Fact]
        public void DeviceIdentifierReadsTheAnswerAndGivesBackThePattern()
        {
            // Byte 0 is the address, byte 6 the id and bytes 7 to 14 the serial number, high byte
            // first; GetAsByteArray returns bytes 3 to 14 with EventMask as the last byte.
            byte[] answer = { 0x07, 0x42, 0x02, 0x11, 0x22, 0x33, 0x44, 1, 2, 3, 4, 5, 6, 7, 8 };
            DeviceIdentifier id = new DeviceIdentifier(answer);
            Assert.Equal(7, id.DeviceAddress);
            Assert.Equal(0x44, id.DeviceId);
            Assert.Equal(0x0102030405060708UL, id.SerialNo);
            id.EventMask = 1;
            byte[] pattern = id.GetAsByteArray();
            Assert.Equal(answer.Skip(3), pattern.Take(12));
            Assert.Equal(1, pattern[pattern.Length - 1]);
        }

        [Fact]
        public void TypeConvertRoundTrips()
        {
            Assert.Equal(0x12345678u, TypeConvert.ShortsToUInt32(TypeConvert.UInt32ToShort(0x12345678)));
            ushort[] f = TypeConvert.FloatToShort(-12.625f);
            // The two words from FloatToShort go to UShorts2Float in reverse order to get the
            // value back.
            Assert.Equal(-12.625f, TypeConvert.UShorts2Float(f[1], f[0]));
            Assert.Equal(0x0102030405060708UL, TypeConvert.BytesToUInt64(TypeConvert.UInt64ToBytes(0x0102030405060708UL), 0));
            // Three bytes cannot make whole ushorts, so an odd byte count throws.
            Assert.Throws<NotSupportedException>(() => TypeConvert.ConvertBytes2Ushorts(new byte[3]));
            // A uint is written as all 32 bits and a byte as 8 bits, with leading zeros kept.
            Assert.Equal("1" + new string('0', 30) + "1", TypeConvert.ToBinaryString(0x80000001u));
            Assert.Equal("00000101", TypeConvert.ToBinaryString((byte)5));
        }
    }
}
