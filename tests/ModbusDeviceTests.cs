using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MBWrapper;
using Xunit;

namespace LannoRel.Modbus.Tests
{
    /// <summary>
    /// The ModbusLib and MBWrapper calls through the real transports against the device stand-in.
    /// </summary>
    public class ModbusDeviceTests
    {
        private static MBMaster Master(StandIn device)
        {
            return new MBMaster(new SerialPort(device.Port, 19200, Parity.Even, 8, StopBits.One));
        }

        private static ushort Requests(MBMaster master, byte slave)
        {
            return TypeConvert.BytesToUint16(master.ReadDiagnoseData(slave).Buffer, 3);
        }

        private static int[] Object(int id, string text)
        {
            // Builds one object as the identification answer lists it: id, length, then the
            // character codes. For example, Object(1, "P7") gives 1, 2, 80, 55.
            return new[] { id, text.Length }.Concat(text.Select(c => (int)c)).ToArray();
        }

        [Fact]
        public void WrapperWritesWith16And06AndReadsBackWith04AfterReopening()
        {
            using (StandIn device = StandIn.ModbusRtu("--address 3"))
            {
                MBWrapperFunctions mb = new MBWrapperFunctions();
                mb.MBInitPort(device.Port, 19200);
                mb.WriteMultipleRegisters(3, 0x0100, new[] { 1, 2, 3 });
                // Overwrites the middle register written by function 16, so the read-back expects
                // 1, 0xBEEF, 3. The close and reopen in between shows that the values outlive the
                // port.
                mb.WriteSingleRegisters(3, 0x0101, 0xBEEF);
                mb.MBClosePort();
                mb.MBOpenPort();
                Assert.Equal(new[] { 1, 0xBEEF, 3 }, mb.ReadInputRegisters(3, 0x0100, 3));
                mb.MBClosePort();
            }
        }

        [Fact]
        public void RtuMasterOnRtuTransportReadsAndDisposeClosesThePort()
        {
            using (StandIn device = StandIn.ModbusRtu(""))
            {
                SerialPort port = new SerialPort(device.Port, 19200, Parity.Even, 8, StopBits.One);
                MBRTUMaster master = new MBRTUMaster(new MBRTUTransport(port));
                master.WriteSingleRegisters(1, 7, 42, 500);
                Assert.Equal(new ushort[] { 42 }, master.ReadInputRegisters(1, 7, 1));
                master.Dispose();
                // Disposing the master also closes the SerialPort that was handed to its
                // transport.
                Assert.False(port.IsOpen);
            }
        }

        [Fact]
        public void MoreThan32RegistersAndMoreThan74BytesAreRefusedBeforeAnythingIsSent()
        {
            using (StandIn device = StandIn.ModbusRtu(""))
            {
                MBMaster master = Master(device);
                // Suppose this read returns n. The three refused calls add nothing, and the second
                // Requests call counts itself, giving n + 1.
                ushort before = Requests(master, 1);
                Assert.Throws<ArgumentOutOfRangeException>(() => master.ReadInputRegisters(1, 0, 33));
                Assert.Throws<ArgumentOutOfRangeException>(() => master.WriteMultipleRegisters(1, 0, new ushort[33]));
                // 75 bytes is refused; the name sets the limit at 74 bytes.
                Assert.Throws<ArgumentOutOfRangeException>(() => master.TransferRawCommand(new byte[75]));
                Assert.Equal(before + 1, Requests(master, 1));
                master.ClosePort();
            }
        }

        [Fact]
        public void ReadDeviceIdentificationReturnsTheObjects()
        {
            using (StandIn device = StandIn.ModbusRtu("--vendor ACME --product P7 --revision 2.1"))
            {
                MBWrapperFunctions mb = new MBWrapperFunctions();
                mb.MBInitPort(device.Port, 19200);
                int[] answer = mb.ReadDeviceIdentification(1, 1, 0);
                // The answer is address 1, 0x2B, 0x0E and the read code 1, then three bytes the
                // test ignores; offset 7 holds the object count, 3, and the objects start at
                // offset 8.
                Assert.Equal(new[] { 1, 0x2B, 0x0E, 1 }, answer.Take(4));
                Assert.Equal(3, answer[7]);
                Assert.Equal(Object(0, "ACME").Concat(Object(1, "P7")).Concat(Object(2, "2.1")), answer.Skip(8));
                mb.MBClosePort();
            }
        }

        [Fact]
        public void DeviceIsIdentifiedFoundAndGivenANewAddress()
        {
            using (StandIn device = StandIn.ModbusRtu("--address 7 --id 0A0B0C0D0102030405060708"))
            {
                MBWrapperFunctions mb = new MBWrapperFunctions();
                mb.MBInitPort(device.Port, 19200);
                Assert.Equal(new[] { 10, 11, 12, 13, 1, 2, 3, 4, 5, 6, 7, 8 }, mb.ReadDeviceIdentifier(7));
                mb.MBClosePort();

                MBMaster master = Master(device);
                // With a single device on the line, the search is expected to return that device's
                // address, 7.
                Assert.Equal(7, master.SearchForDeviceButtonMask(2000));
                DeviceIdentifier id = master.ReadDeviceIdentifier(7);
                master.SetAddressByIdentifier(id, 9);
                // The serial number is the last eight id bytes, high byte first, and it is now
                // read from address 9, which shows that the address change took effect.
                Assert.Equal(0x0102030405060708UL, master.ReadDeviceIdentifier(9).SerialNo);
                master.ClosePort();
            }
        }

        [Fact]
        public void SearchReturnsFFAfterTheScanTimeWhenNoDeviceAnswers()
        {
            // The peer discards everything it is sent, so no answer ever arrives.
            using (StandIn bus = StandIn.Serial(Path.Combine(Path.GetTempPath(), "lannorel-silent"), "SYSTEM:cat >/dev/null"))
            {
                MBMaster master = Master(bus);
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal(0xFF, master.SearchForDeviceButtonMask(1000));
                // The call takes at least the 1000 ms scan time and finishes within a further
                // second.
                Assert.InRange(watch.ElapsedMilliseconds, 1000, 2000);
                master.ClosePort();
            }
        }

        [Fact]
        public void ConfigurationDiagnosisAndCommandMessages()
        {
            using (StandIn device = StandIn.ModbusRtu("--pin 1234"))
            {
                MBWrapperFunctions mb = new MBWrapperFunctions();
                mb.MBInitPort(device.Port, 19200);
                mb.StartConfiguration(1, 2, 1234);
                mb.EndConfiguration(1, 2, 0xCAFEBABE);
                Assert.Equal(new byte[] { 1, 0x41, 5, 6, 3, (byte)'o', (byte)'k' }, mb.SendCommandMessage(1, 0x41, 5, 6));
                mb.MBClosePort();

                MBMaster master = Master(device);
                Assert.Throws<Exception>(() => master.StartConfiguration(1, 2, 1233));
                ushort requests = Requests(master, 1);
                // Requests returns n, including its own read. This diagnosis sent through
                // SendCommandMessage is counted too, so it reports n + 1.
                Assert.Equal(requests + 1, TypeConvert.BytesToUint16(master.SendCommandMessage(1, 0x45, 0x00, new byte[0]).Buffer, 3));
                Assert.Equal(new byte[] { 1, 0x45, 0x23, 2, 0, 0, 0, 9 }, master.TransferRawCommand(new byte[] { 1, 0x45, 0x23, 2, 0, 0, 0, 9 }));
                master.ClosePort();
            }
        }

        [Fact]
        public void TransferRawCommandTakesTheConfigTimeoutForEndConfigurationAndControlWrites()
        {
            using (StandIn device = StandIn.ModbusRtu(""))
            {
                MBMaster master = Master(device);
                master.ResponseTimeoutConfig = 1500;
                master.TransferRawCommand(new byte[] { 1, 0x45, 0x23, 2, 0, 0, 0, 0 });
                // ResponseTimeout is static and shows the timeout of the last transfer. End
                // configuration (0x45 0x23) takes the config value, 1500.
                Assert.Equal(1500, MBMaster.ResponseTimeout);
                master.TransferRawCommand(new byte[] { 1, 0x45, 0x22, 2, 0, 0 });
                // Start configuration (0x45 0x22) takes the read/write timeout instead.
                Assert.Equal(master.ResponseTimeoutReadWrite, MBMaster.ResponseTimeout);
                // This is a function 16 write to register 0x7800, which takes the config timeout
                // again.
                master.TransferRawCommand(new byte[] { 1, 0x10, 0x78, 0x00, 0, 1, 2, 0, 1 });
                Assert.Equal(1500, MBMaster.ResponseTimeout);
                master.ClosePort();
            }
        }

        [Fact]
        public void HashAndCrcBlockAreComputedFromTheRegistersReadAndWritten()
        {
            using (StandIn device = StandIn.ModbusRtu("--address 5"))
            {
                MBMaster master = Master(device);
                // 62 values, 977, 1954 and so on, are written as two blocks of 31 registers each
                // from 0x0200, which stays under the 32-register limit.
                ushort[] values = Enumerable.Range(1, 62).Select(i => (ushort)(i * 977)).ToArray();
                master.WriteMultipleRegisters(5, 0x0200, values.Take(31).ToArray());
                master.WriteMultipleRegisters(5, 0x0200 + 31, values.Skip(31).ToArray());

                // The expected hash chains CalcEepromArea from 0 over two registers from each
                // start address: 0x0200 and 0x0201 (values[0] and values[1]), then 0x020A and
                // 0x020B (values[10] and values[11]).
                uint hash = new ushort[] { values[0], values[1], values[10], values[11] }.Aggregate(0u, (crc, v) => ModbusUtil.CalcEepromArea(v, crc));
                Assert.Equal(hash, master.UpdateHashValue(5, 1, new ushort[] { 0x0200, 0x020A }, 0x0300));
                // The hash is also stored as two registers at 0x0300, in the order
                // TypeConvert.UInt32ToShort gives.
                Assert.Equal(TypeConvert.UInt32ToShort(hash), master.ReadInputRegisters(5, 0x0300, 2));

                // The CRC block runs over all 62 registers from 0x0200 in address order, and it is
                // stored at 0x0310.
                uint crcBlock = values.Aggregate(0u, (crc, v) => ModbusUtil.CalcEepromArea(v, crc));
                Assert.Equal(crcBlock, master.UpdateCrcBlock(5, 0x0200, 0x0310));
                Assert.Equal(TypeConvert.UInt32ToShort(crcBlock), master.ReadInputRegisters(5, 0x0310, 2));
                master.ClosePort();
            }
        }

        [Fact]
        public void ResetAndCyclicTransferWriteTheControlRegisters()
        {
            using (StandIn device = StandIn.ModbusRtu(""))
            {
                MBMaster master = Master(device);
                master.ResetDevice(1);
                master.StopCyclicTransfer(1);
                // After the reset and the stop, 0x7800 reads 1 and the next register reads the
                // stop state.
                Assert.Equal(new ushort[] { 1, MBMaster.IFSM_STATE_STOP_CYCLIC }, master.ReadInputRegisters(1, 0x7800, 2));
                master.StartCyclicTransfer(1);
                // Starting cyclic transfer overwrites the state register with the start value.
                Assert.Equal(new ushort[] { MBMaster.IFSM_STATE_START_CYCLIC }, master.ReadInputRegisters(1, MBMaster.IFSM_ADDR_SET_IFSM_STATE, 1));
                master.ClosePort();
            }
        }

        [Fact]
        public void NoAnswerTimesOutAndABadCrcIsReportedAfterTheTries()
        {
            using (StandIn device = StandIn.ModbusRtu(""))
            {
                MBMaster master = Master(device);
                master.ResponseTimeoutReadWrite = 200;
                ushort before = Requests(master, 1);
                Assert.Throws<ResponseTimeoutException>(() => master.ReadInputRegisters(2, 0, 1));
                // Only the second diagnosis read raised the counter, because requests to address 2
                // are not counted.
                Assert.Equal(before + 1, Requests(master, 1));
                master.ClosePort();
            }
            // an echoing peer answers with the request, whose last two bytes are not the CRC of the answer
            using (StandIn echo = StandIn.Serial(Path.Combine(Path.GetTempPath(), "lannorel-echo"), "EXEC:cat"))
            {
                MBMaster master = Master(echo);
                // Reading from the echoing peer is expected to end in a ModbusCrcException.
                Assert.Throws<ModbusCrcException>(() => master.ReadInputRegisters(1, 0, 1));
                master.ClosePort();
            }
        }

        [Fact]
        public void TcpMasterWritesAndReadsRegistersAndTheLogHoldsTheCommand()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (StandIn.ModbusTcp(port))
            {
                MBTCPMaster master = new MBTCPMaster(new MBTCPTransport("127.0.0.1", port));
                master.WriteMultipleRegisters(1, 0x0040, new ushort[] { 11, 22 });
                master.WriteSingleRegisters(1, 0x0042, 33);
                Assert.Equal(new ushort[] { 11, 22, 33 }, master.ReadInputRegisters(1, 0x0040, 3));
                Assert.Equal(new byte[] { 1, 0x2B, 0x0E, 1, 1, 0, 0, 1, 2, 3, (byte)'1', (byte)'.', (byte)'0' }, master.ReadDeviceIdentification(1, 1, 2));
                master.Dispose();
            }
            string log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "LannoRel.ModbusLib.log"));
            // The log is expected to hold the read request as dash-separated hex without its CRC:
            // address 01, function 04, start 0x0040, count 3.
            Assert.Contains("Start read command: 01-04-00-40-00-03", log);
        }
    }
}
