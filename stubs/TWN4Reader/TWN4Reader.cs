// TWN4Reader - a plain stand-in for an Elatec TWN4 NFC reader on a USB serial port, which is not here.
// It speaks the reader's simple protocol (a line of hex digits ending in CR each way) on stdin/stdout,
// behind `socat pty,raw,echo=0,link=COMn EXEC:...`, and answers from its own state: its LEDs, the tag
// on it and the tag's blocks. While it runs, the registry holds what the Windows USB serial driver
// writes for a plugged-in reader; it removes that when it ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace TWN4_NFC_Reader.Stubs
{
    /// <summary>
    /// A plain TWN4 reader.
    /// Usage: TWN4Reader.exe [--com N] [--tag iso15693 | iso14443 | none] [--ic 5a | 5e] [--uid HEX]
    /// </summary>
    public class TWN4Reader
    {
        private const string DEVICE = "USB\\VID_09D8&PID_0420\\TWN4STANDIN";
        private const string DRIVER_ENUM = "SYSTEM\\CurrentControlSet\\Services\\usbser\\Enum";
        private const string DEVICE_KEY = "SYSTEM\\CurrentControlSet\\Enum\\" + DEVICE;
        private static readonly byte[] OK = { 0x00, 0x01 };
        private static readonly byte[] NO_TAG = { 0x00, 0x00 };

        private readonly Dictionary<string, string> _options = new Dictionary<string, string>
        {
            { "com", "7" }, { "tag", "iso15693" }, { "ic", "5a" }
        };
        private readonly Dictionary<int, byte[]> _blocks = new Dictionary<int, byte[]>();
        private byte _leds;
        private int _sector;
        private byte _ic;
        private byte[] _uid;

        public static void Main(string[] args)
        {
            TWN4Reader reader = new TWN4Reader();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                reader._options[args[i].Substring(2)] = args[i + 1];
            }
            reader._ic = Convert.ToByte(reader._options["ic"], 16);
            string uid;
            if (!reader._options.TryGetValue("uid", out uid))
                uid = reader._options["tag"] == "iso14443" ? "04A1B2C3D4E580" : "E0040150A1B2C3D4";
            reader._uid = FromHex(uid);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DRIVER_ENUM))
                key.SetValue("0", DEVICE);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DEVICE_KEY + "\\Device Parameters"))
                key.SetValue("PortName", "COM" + reader._options["com"]);
            try
            {
                reader.Serve();
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DRIVER_ENUM, true))
                    key.DeleteValue("0", false);
                // Windows keeps a device's key under Enum after the device is unplugged, unlike
                // this stub, which deletes the whole key when it ends.
                Registry.LocalMachine.DeleteSubKeyTree(DEVICE_KEY, false);
            }
        }

        /// <summary>
        /// Answers each request line until the port's other end closes.
        /// </summary>
        private void Serve()
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            StringBuilder line = new StringBuilder();
            int c;
            while ((c = input.ReadByte()) >= 0)
            {
                if (c != '\r')
                {
                    line.Append((char)c);
                    continue;
                }
                byte[] answer = Encoding.ASCII.GetBytes(BitConverter.ToString(Answer(FromHex(line.ToString()))).Replace("-", "") + "\r");
                line.Clear();
                output.Write(answer, 0, answer.Length);
                output.Flush();
            }
        }

        private byte[] Answer(byte[] cmd)
        {
            bool iso15693 = _options["tag"] == "iso15693";
            bool iso14443 = _options["tag"] == "iso14443";
            switch (cmd[0] << 8 | cmd[1])
            {
                case 0x0400:
                    return new byte[] { 0x00 };
                case 0x0402:
                case 0x0405:
                    _leds |= cmd[2];
                    return new byte[] { 0x00 };
                case 0x0403:
                    _leds &= (byte)~cmd[2];
                    return new byte[] { 0x00 };
                case 0x0502:
                    return new byte[] { 0x00 };
                case 0x0500:
                    if (!iso15693 && !iso14443) return NO_TAG;
                    return Combine(OK, new byte[] { (byte)(iso15693 ? 0x82 : 0x80), (byte)(8 * _uid.Length) }, _uid);
                case 0x0D01:
                    return iso15693 ? Combine(OK, _uid, new[] { _ic }) : NO_TAG;
                case 0x0D05:
                case 0x0D06:
                case 0x0D07:
                case 0x0D08:
                    {
                        bool nxp = cmd[1] == 0x06 || cmd[1] == 0x08;
                        if (!iso15693 || nxp && _ic != 0x5e) return NO_TAG;
                        int block = cmd[2] | cmd[3] << 8;
                        if (cmd[1] == 0x05 || cmd[1] == 0x06) return Combine(OK, new byte[] { 0x04 }, Block(block));
                        _blocks[block] = Slice(cmd, 5);
                        return OK;
                    }
                case 0x2007:
                    if (!iso14443 || cmd[2] > 1) return NO_TAG;
                    _sector = cmd[2];
                    return OK;
                case 0x2000:
                    return iso14443 ? Combine(OK, Block(0x10000 + _sector * 256 + cmd[2])) : NO_TAG;
                case 0x2001:
                    if (!iso14443) return NO_TAG;
                    _blocks[0x10000 + _sector * 256 + cmd[2]] = Slice(cmd, 3);
                    return OK;
            }
            return new byte[] { 0x01 };
        }

        private byte[] Block(int key)
        {
            byte[] data;
            return _blocks.TryGetValue(key, out data) ? data : new byte[4];
        }

        private static byte[] Combine(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts) all.AddRange(part);
            return all.ToArray();
        }

        private static byte[] Slice(byte[] source, int index)
        {
            return new List<byte>(source).GetRange(index, 4).ToArray();
        }

        private static byte[] FromHex(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }
            return bytes;
        }
    }
}
