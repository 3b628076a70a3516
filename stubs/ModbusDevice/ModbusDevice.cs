// ModbusDevice - a plain stand-in for the company's Modbus field device, which is not here.
// It answers from its own state (registers, address, identifier, request counter), computed
// from what it is sent: over RTU on stdin/stdout (behind `socat pty,...,link=PORT EXEC:...`)
// or over Modbus TCP on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LannoRel.Modbus.Stubs
{
    /// <summary>
    /// A plain Modbus slave.
    /// Usage: ModbusDevice.exe [--address N] [--id 24 hex digits] [--pin N]
    ///        [--vendor NAME] [--product CODE] [--revision REV] rtu | tcp PORT
    /// </summary>
    public class ModbusDevice
    {
        private readonly ushort[] _registers = new ushort[65536];
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>
        {
            { "address", "1" }, { "id", "4C0102030000000000001234" }, { "pin", "0" },
            { "vendor", "LannoRel" }, { "product", "MB-DEVICE" }, { "revision", "1.0" }
        };
        private readonly byte[] _identifier = new byte[12];
        private byte _address;
        private ushort _requests;

        public static void Main(string[] args)
        {
            ModbusDevice device = new ModbusDevice();
            List<string> mode = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                    device._options[args[i].Substring(2)] = args[++i];
                else
                    mode.Add(args[i]);
            }
            device._address = byte.Parse(device._options["address"]);
            for (int i = 0; i < 12; i++)
            {
                device._identifier[i] = Convert.ToByte(device._options["id"].Substring(2 * i, 2), 16);
            }
            if (mode[0] == "tcp")
                device.ServeTcp(int.Parse(mode[1]));
            else
                device.ServeRtu();
        }

        /// <summary>
        /// RTU: a request is complete when its CRC checks; a silence drops what came before.
        /// </summary>
        private void ServeRtu()
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            BlockingCollection<int> received = new BlockingCollection<int>();
            new Thread(() =>
            {
                int b;
                while ((b = input.ReadByte()) >= 0) received.Add(b);
                received.CompleteAdding();
            }) { IsBackground = true }.Start();

            List<byte> frame = new List<byte>();
            while (!received.IsCompleted)
            {
                int next;
                if (!received.TryTake(out next, 50))
                {
                    frame.Clear();
                    continue;
                }
                frame.Add((byte)next);
                // A frame is taken as complete once it has at least four bytes and its last two
                // check as the CRC of the bytes before them. The Modbus RTU standard instead ends
                // a frame after a silence of 3.5 character times, so here a prefix whose last two
                // bytes happen to check is answered as the whole request. The 50 ms gap only
                // clears a partial frame.
                if (frame.Count < 4 || !ModbusUtil.CheckCrc(frame.ToArray())) continue;
                byte[] answer = Answer(frame.GetRange(0, frame.Count - 2).ToArray());
                frame.Clear();
                if (answer == null) continue;
                answer = ModbusUtil.CalculateCrc(answer);
                output.Write(answer, 0, answer.Length);
                output.Flush();
            }
        }

        /// <summary>
        /// TCP: the MBAP header is echoed with the answer's length.
        /// </summary>
        private void ServeTcp(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] header = new byte[6];
                    try
                    {
                        while (ReadFully(stream, header))
                        {
                            byte[] request = new byte[TypeConvert.BytesToUint16(header, 4)];
                            if (!ReadFully(stream, request)) break;
                            byte[] answer = Answer(request);
                            if (answer == null) continue;
                            header[4] = (byte)(answer.Length >> 8);
                            header[5] = (byte)answer.Length;
                            byte[] frame = CollectionUtil.Combine(header, answer);
                            stream.Write(frame, 0, frame.Length);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int count = 0;
            while (count < buffer.Length)
            {
                int read = stream.Read(buffer, count, buffer.Length - count);
                if (read <= 0) return false;
                count += read;
            }
            return true;
        }

        /// <summary>
        /// The answer to a request without CRC, or null when it is not for this device.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            byte function = request[1];
            bool broadcast = request[0] == 0xFE && function == 0x42;
            if (request[0] != _address && !broadcast) return null;
            _requests++;
            switch (function)
            {
                case Modbus.MODBUS_READ_INPUT_REGISTERS:
                    {
                        // There is no quantity check. The Modbus specification answers a count
                        // outside 1 to 125 with exception code 03, while this stub builds an
                        // answer for any count.
                        int count = TypeConvert.BytesToUint16(request, 4);
                        byte[] answer = new byte[3 + 2 * count];
                        answer[0] = _address;
                        answer[1] = function;
                        answer[2] = (byte)(2 * count);
                        for (int i = 0; i < count; i++)
                        {
                            TypeConvert.UInt16ToBytes(_registers[(ushort)(TypeConvert.BytesToUint16(request, 2) + i)]).CopyTo(answer, 3 + 2 * i);
                        }
                        return answer;
                    }
                case Modbus.MODBUS_WRITE_SINGLE_REGISTERS:
                    _registers[TypeConvert.BytesToUint16(request, 2)] = TypeConvert.BytesToUint16(request, 4);
                    return request;
                case Modbus.MODBUS_WRITE_HOLDING_REGISTERS:
                    for (int i = 0; i < TypeConvert.BytesToUint16(request, 4); i++)
                    {
                        _registers[(ushort)(TypeConvert.BytesToUint16(request, 2) + i)] = TypeConvert.BytesToUint16(request, 7 + 2 * i);
                    }
                    return new List<byte>(request).GetRange(0, 6).ToArray();
                case Modbus.MODBUS_READ_DEVICE_IDENTIFICATION:
                    return ReadObjects(request[3], request[4]);
                case 0x41:
                    return new byte[] { _address, 0x41, request[2], request[3], 0x03, (byte)'o', (byte)'k' };
                case 0x42:
                    return Identify(request, broadcast);
                case 0x45:
                    return Configure(request);
            }
            return new byte[] { _address, (byte)(function | 0x80), 0x01 };
        }

        /// <summary>
        /// Function 43 / MEI 0x0E: objects 0, 1, 2 (vendor name, product code, revision) from objectId on.
        /// </summary>
        private byte[] ReadObjects(byte readDeviceIdCode, byte objectId)
        {
            string[] objects = { _options["vendor"], _options["product"], _options["revision"] };
            // The conformity level is fixed at 0x01, and more-follows and next-object are always
            // zero. The read code in request[3] is echoed but not acted on, so an
            // individual-access request (code 04) still returns every object from objectId on,
            // where the Modbus specification returns only that one object.
            List<byte> answer = new List<byte> { _address, Modbus.MODBUS_READ_DEVICE_IDENTIFICATION, Modbus.MODBUS_READ_DEVICE_IDENTIFICATION_SUBFUNCTIONCODE, readDeviceIdCode, 0x01, 0x00, 0x00, 0x00 };
            for (int id = objectId; id < objects.Length; id++)
            {
                byte[] text = Encoding.ASCII.GetBytes(objects[id]);
                answer.Add((byte)id);
                answer.Add((byte)text.Length);
                answer.AddRange(text);
                answer[7]++;
            }
            return answer.ToArray();
        }

        /// <summary>
        /// Function 0x42: 02 reads the identifier, 03 (broadcast) answers a matching search
        /// pattern, 01 (broadcast) takes a new address when the identifier matches.
        /// </summary>
        private byte[] Identify(byte[] request, bool broadcast)
        {
            byte sub = request[2];
            if (sub == 0x02 && !broadcast || sub == 0x03 && broadcast && Matches(request, false))
                return CollectionUtil.Combine(new byte[] { _address, 0x42, sub }, _identifier);
            if (sub == 0x01 && broadcast && Matches(request, true))
            {
                _address = request[15];
                return new byte[] { _address, 0x42, 0x01 };
            }
            return broadcast ? null : new byte[] { _address, 0x42 | 0x80, 0x01 };
        }

        /// <summary>
        /// Compares the fields vendor, group, family, device and serial number (8 bytes)
        /// after the sub-function; unless exact, a field of zeros matches any.
        /// </summary>
        private bool Matches(byte[] request, bool exact)
        {
            int offset = 0;
            foreach (int length in new[] { 1, 1, 1, 1, 8 })
            {
                bool zero = true, same = true;
                for (int i = offset; i < offset + length; i++)
                {
                    zero &= request[3 + i] == 0;
                    same &= request[3 + i] == _identifier[i];
                }
                if (!same && (exact || !zero)) return false;
                offset += length;
            }
            return true;
        }

        /// <summary>
        /// Function 0x45: 00 diagnosis (request counter), 22 start configuration (PIN), 23 end configuration.
        /// </summary>
        private byte[] Configure(byte[] request)
        {
            switch (request[2])
            {
                case 0x00:
                    return CollectionUtil.Combine(new byte[] { _address, 0x45, 0x00 }, TypeConvert.UInt16ToBytes(_requests));
                case 0x22:
                    if (TypeConvert.BytesToUint16(request, 4) != ushort.Parse(_options["pin"]))
                        return new byte[] { _address, 0x45 | 0x80, 0x03 };
                    return request;
                case 0x23:
                    return request;
            }
            return new byte[] { _address, 0x45 | 0x80, 0x01 };
        }
    }
}
