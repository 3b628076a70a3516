/*
 * Wraps an MBMaster bound to a serial port and translates between plain int arrays and the ushort
 * or byte arrays the master works with, so callers can pass and receive ints only. MBInitPort must
 * run first, because every other method goes through the master field it sets; MBOpenPort is then
 * needed before any request. The port always uses even parity, 8 data bits and one stop bit, and
 * only the port name and baud rate come from the caller.
 */
using System;
using System.IO.Ports;
using LannoRel.Modbus;

namespace MBWrapper
{
    public class MBWrapperFunctions
    {
        /// <summary>
        /// Shared by all methods; it stays null until MBInitPort runs, and each later MBInitPort
        /// call replaces it with a master on a new port.
        /// </summary>
        MBMaster master;

        /// <summary>
        /// シリアルポートの初期化
        /// </summary>
        public void MBInitPort(string serialport,int baudrate)
        {
            SerialPort port = new SerialPort(serialport, baudrate, Parity.Even, 8, StopBits.One);
            master = new MBMaster(port);
        }

        /// <summary>
        /// シリアルポートを閉じる
        /// </summary>
        public void MBClosePort()
        {
            master.ClosePort();
        }
        /// <summary>
        /// シリアルポートを開く
        /// </summary>
        public void MBOpenPort()
        {
            master.OpenPort();
        }

        /// <summary>
        /// Function Code 04
        /// </summary>
        public int[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort length)
        {
            int[] values = new int[length];
            // The copy loop reads exactly length entries, so it relies on the master returning at
            // least that many registers.
            ushort[] inputRegisters = master.ReadInputRegisters(slaveAddress, startAddress, length);
            for (ushort i = 0; i < length; i++)
            {
                // Each 16-bit register widens to an int in the range 0 to 65535, so no value
                // changes sign.
                values[i] = Convert.ToInt32(inputRegisters[i]);
            }

            return values;
        }

        /// <summary>
        /// Function Code 16
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, int[] registers)
        {
            // All values are converted before anything is sent, so one bad value stops the whole
            // write.
            ushort length = (ushort)registers.Length;
            ushort[] sendRegisters = new ushort[length];

            for (short i = 0; i < length; i++)
            {
                // Convert.ToUInt16 throws OverflowException for values outside 0 to 65535, such as
                // -1 or 70000.
                sendRegisters[i] = Convert.ToUInt16(registers[i]);
            }

            master.WriteMultipleRegisters(slaveAddress, startAddress, sendRegisters);

        }

        /// <summary>
        /// Function Code 06
        /// </summary>
        public void WriteSingleRegisters(byte slaveAddress, ushort startAddress, ushort register)
        {
            master.WriteSingleRegisters(slaveAddress, startAddress, register);
        }

        /// <summary>
        /// Function Code 0x45 SubCommand 0x22
        /// </summary>
        public void StartConfiguration(byte slaveAddress,byte area,ushort pin)
        {
            master.StartConfiguration(slaveAddress, area, pin);
        }

        /// <summary>
        /// Function Code 0x45 SubCommand 0x23
        /// </summary>
        public void EndConfiguration(byte slaveAddress, byte area,uint hashCode)
        {
            master.EndConfiguration(slaveAddress, area, hashCode);
        }

        /// <summary>
        /// Function Code 43 MEI Type:0E
        /// </summary>
        public int[] ReadDeviceIdentification(byte slaveAddress, byte readDeviceIdCode, byte objectId)
        {
            int[] values;
            byte[] idArray = master.ReadDeviceIdentification(slaveAddress, readDeviceIdCode, objectId);

            // The result is as long as whatever the master returned, with each byte widened to 0
            // to 255.
            ushort length = (ushort)idArray.Length;

            values = new int[length];

            for (ushort i = 0; i < length; i++)
            {
                values[i] = Convert.ToInt32(idArray[i]);
            }

            return values;
        }
        /// <summary>
        /// Function Code 0x42 SubCommand 02 ReadingDeviceIdentifier command
        /// </summary>
        public int[] ReadDeviceIdentifier(byte slaveAddress)
        {
            // Slots 0 to 3 hold the four ID fields; slots 4 to 11 hold the serial number's eight
            // bytes, most significant first.
            int[] values = new int[12];
            DeviceIdentifier deviceIdentifier = master.ReadDeviceIdentifier(slaveAddress);

            values[0] = deviceIdentifier.VendorId;
            values[1] = deviceIdentifier.GroupId;
            values[2] = deviceIdentifier.FamilyId;
            values[3] = deviceIdentifier.DeviceId;
            // Each shift moves one byte to the bottom and the mask keeps it, so a serial
            // 0x0102030405060708 yields 1 here and 8 in slot 11.
            values[4] = (Int32)((deviceIdentifier.SerialNo >> 56) & 0xFF);
            values[5] = (Int32)((deviceIdentifier.SerialNo >> 48) & 0xFF);
            values[6] = (Int32)((deviceIdentifier.SerialNo >> 40) & 0xFF);
            values[7] = (Int32)((deviceIdentifier.SerialNo >> 32) & 0xFF);
            values[8] = (Int32)((deviceIdentifier.SerialNo >> 24) & 0xFF);
            values[9] = (Int32)((deviceIdentifier.SerialNo >> 16) & 0xFF);
            values[10] = (Int32)((deviceIdentifier.SerialNo >> 8) & 0xFF);
            values[11] = (Int32)(deviceIdentifier.SerialNo & 0xFF);

            return values;
        }

        /// <summary>
        /// Command message (Function Code 0x41), answered with 03 'o' 'k'
        /// </summary>
        public byte[] SendCommandMessage(byte slaveAddress,byte functionCode, byte command, byte subCommand)
        {
            // The master's reply bytes are passed back unchanged, without conversion to ints.
            return master.SendCommandMessage(slaveAddress, functionCode, command, subCommand);
        }

    }
}
