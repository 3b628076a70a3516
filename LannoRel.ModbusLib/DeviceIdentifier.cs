using System;

namespace LannoRel.Modbus
{
    /// <summary>
    /// The identifier of a device (function 0x42): vendor, group, family,
    /// device and serial number, the address it answered from and the
    /// event mask of a search pattern.
    /// </summary>
    public class DeviceIdentifier
    {
        public byte VendorId { get; set; }
        public byte GroupId { get; set; }
        public byte FamilyId { get; set; }
        public byte DeviceId { get; set; }
        public UInt64 SerialNo { get; set; }
        public byte DeviceAddress { get; set; }
        public UInt64 EventMask { get; set; }

        /// <summary>
        /// An empty identifier, the search pattern that matches every device.
        /// </summary>
        public DeviceIdentifier()
        {
        }

        /// <summary>
        /// Reads the identifier from a 0x42 answer: address, 0x42, sub-function,
        /// vendor, group, family, device, serial number (8 bytes, high byte first).
        /// </summary>
        public DeviceIdentifier(byte[] response)
        {
            // The answer needs at least 15 bytes: address, function and sub-function at 0 to 2,
            // identifier at 3 to 6, serial number at 7 to 14. EventMask stays zero.
            DeviceAddress = response[0];
            VendorId = response[3];
            GroupId = response[4];
            FamilyId = response[5];
            DeviceId = response[6];
            // SerialNo starts at zero, so eight shifts leave byte 7 highest; bytes 7 to 12 zero
            // and 0x01, 0x02 at 13 and 14 give 0x0102.
            for (int i = 7; i < 15; i++)
            {
                SerialNo = (SerialNo << 8) | response[i];
            }
        }

        /// <summary>
        /// Returns the identifier bytes in answer order, then the event mask
        /// (8 bytes, high byte first).
        /// </summary>
        public byte[] GetAsByteArray()
        {
            // 4 identifier bytes, SerialNo at 4 to 11 and EventMask at 12 to 19 make 20 bytes. The
            // byte cast keeps the low eight bits of each shift, so SerialNo 0x0102030405060708
            // puts 0x01 at 4 and 0x08 at 11.
            byte[] bytes = new byte[20];
            bytes[0] = VendorId;
            bytes[1] = GroupId;
            bytes[2] = FamilyId;
            bytes[3] = DeviceId;
            for (int i = 0; i < 8; i++)
            {
                bytes[4 + i] = (byte)(SerialNo >> (56 - 8 * i));
                bytes[12 + i] = (byte)(EventMask >> (56 - 8 * i));
            }
            return bytes;
        }

        /// <summary>
        /// Returns the address and the identifier in hexadecimal notation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Address {0}, Vendor {1:X2}, Group {2:X2}, Family {3:X2}, Device {4:X2}, SerialNo {5:X16}",
                DeviceAddress, VendorId, GroupId, FamilyId, DeviceId, SerialNo);
        }
    }
}
