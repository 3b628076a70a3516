using System;
using LannoRel.Modbus;
using MBWrapper;

namespace LannoRel.Examples
{
    /// <summary>
    /// Calls the libraries as a calling program does.
    ///   rtu PORT SLAVE       - MBWrapperFunctions over a serial port
    ///   tcp HOST PORT SLAVE  - MBTCPMaster over MBTCPTransport
    /// </summary>
    public static class Example
    {
        public static void Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "rtu")
                Rtu(args[1], byte.Parse(args[2]));
            else if (args.Length == 4 && args[0] == "tcp")
                Tcp(args[1], int.Parse(args[2]), byte.Parse(args[3]));
            else
                Console.WriteLine("usage: Example.exe rtu PORT SLAVE | tcp HOST PORT SLAVE");
        }

        private static void Rtu(string port, byte slave)
        {
            MBWrapperFunctions mb = new MBWrapperFunctions();
            mb.MBInitPort(port, 19200);
            Console.WriteLine("identifier:     " + string.Join(" ", mb.ReadDeviceIdentifier(slave)));
            mb.WriteMultipleRegisters(slave, 0x0100, new[] { 10, 20, 30 });
            Console.WriteLine("registers:      " + string.Join(" ", mb.ReadInputRegisters(slave, 0x0100, 3)));
            Console.WriteLine("identification: " + string.Join(" ", mb.ReadDeviceIdentification(slave, 1, 0)));
            mb.StartConfiguration(slave, 1, 0);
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
    }
}
