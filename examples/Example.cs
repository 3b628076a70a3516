/*
 * Command-line entry point that picks one of three demo runs from the first argument and the
 * argument count, then drives the Modbus wrapper, the TCP master or the NFC reader through a fixed
 * sequence of calls and prints each result. Any other argument shape prints only the usage line.
 * Each run opens its connection first and closes it as its last step.
 */
using System;
using LannoRel.Modbus;
using MBWrapper;
using TWN4_NFC_Reader;

namespace LannoRel.Examples
{
    /// <summary>
    /// Calls the libraries as a calling program does.
    ///   rtu PORT SLAVE       - MBWrapperFunctions over a serial port
    ///   tcp HOST PORT SLAVE  - MBTCPMaster over MBTCPTransport
    ///   nfc [PORTNUMBER]     - NFCReader on COMn, found through the registry when no number is given
    /// </summary>
    public static class Example
    {
        public static void Main(string[] args)
        {
            // Argument counts are matched exactly, so "rtu" with a missing or extra argument falls
            // through to the usage line; for nfc, a missing port number is passed on as 0.
            if (args.Length == 3 && args[0] == "rtu")
                Rtu(args[1], byte.Parse(args[2]));
            else if (args.Length == 4 && args[0] == "tcp")
                Tcp(args[1], int.Parse(args[2]), byte.Parse(args[3]));
            else if (args.Length >= 1 && args.Length <= 2 && args[0] == "nfc")
                Nfc(args.Length == 2 ? int.Parse(args[1]) : 0);
            else
                Console.WriteLine("usage: Example.exe rtu PORT SLAVE | tcp HOST PORT SLAVE | nfc [PORTNUMBER]");
        }

        private static void Rtu(string port, byte slave)
        {
            MBWrapperFunctions mb = new MBWrapperFunctions();
            // The port has to be open before any of the slave calls below, and it is closed again
            // only after the last one.
            mb.MBInitPort(port, 19200);
            Console.WriteLine("identifier:     " + string.Join(" ", mb.ReadDeviceIdentifier(slave)));
            // The three values go to 0x0100, 0x0101 and 0x0102, and the next line reads those same
            // addresses back, so a device that keeps them prints "10 20 30".
            mb.WriteMultipleRegisters(slave, 0x0100, new[] { 10, 20, 30 });
            Console.WriteLine("registers:      " + string.Join(" ", mb.ReadInputRegisters(slave, 0x0100, 3)));
            Console.WriteLine("identification: " + string.Join(" ", mb.ReadDeviceIdentification(slave, 1, 0)));
            mb.StartConfiguration(slave, 1, 0);
            // Configuration is started before it is ended, and both calls go to the same slave
            // with the same second argument, 1.
            mb.EndConfiguration(slave, 1, 0x12345678);
            Console.WriteLine("configuration:  started and ended");
            Console.WriteLine("command:        " + BitConverter.ToString(mb.SendCommandMessage(slave, 0x41, 0x01, 0x02)));
            mb.MBClosePort();
        }

        private static void Tcp(string host, int port, byte slave)
        {
            MBTCPMaster master = new MBTCPMaster(new MBTCPTransport(host, port));
            master.WriteMultipleRegisters(slave, 0x0100, new ushort[] { 1, 2, 3 });
            Console.WriteLine("registers: " + string.Join(" ", master.ReadInputRegisters(slave, 0x0100, 3)));
            master.Dispose();
        }

        private static void Nfc(int portNumber)
        {
            NFCReader nfc = new NFCReader();
            // A nonzero return from either connect call counts as failure; port number 0 selects
            // the connect call that takes no port number.
            if ((portNumber == 0 ? nfc.TWN4_USBconnect() : nfc.TWN4_USBconnectPortNo(portNumber)) != 0)
            {
                Console.WriteLine("no reader found");
                return;
            }
            ushort tagType = 0, icReference = 0;
            bool fail = false;
            byte[] search = nfc.TWN4_SearchTAG(ref tagType, ref icReference, ref fail);
            if (fail)
            {
                Console.WriteLine("no tag found");
            }
            else
            {
                // For tag type 1 the UID comes from a separate GetUID call and is printed from its
                // first byte; for any other type it is taken from the search answer and printed
                // from offset 4.
                byte[] uid = tagType == 1 ? nfc.TWN4_GetUID() : search;
                Console.WriteLine("tag type " + tagType + ", IC reference " + icReference.ToString("X2") + ", UID " + BitConverter.ToString(uid, tagType == 1 ? 0 : 4));
                // Block 4 is written before it is read, so a tag that keeps the data prints
                // 12-34-56-78.
                nfc.TWN4_WriteSingleBlock(4, tagType, new byte[] { 0x12, 0x34, 0x56, 0x78 });
                Console.WriteLine("block 4: " + BitConverter.ToString(nfc.TWN4_ReadSingleBlock(4, tagType, ref fail)));
            }
            nfc.TWN4_USBDisconnect();
        }
    }
}
