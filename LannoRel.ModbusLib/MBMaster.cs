/*
 * Implements a Modbus master that builds request telegrams for register reads and writes, device
 * search and addressing, configuration and diagnose commands, sends them through the inherited
 * transport and checks the echoed header of each reply. Most request methods fill the shared
 * _request message and pass its bytes to TransferRawCommand. TransferRawCommand makes up to three
 * attempts, recovers from timeouts, CRC and I/O errors between them, and stores the reply in the
 * shared _response message. The constructors run Init first, which loads or creates the timeout
 * settings file and detects a Bluetooth serial port. Those values decide the later timeouts and
 * retry delays. Because the request and response messages are reused, a Message returned by one
 * call is overwritten by the next request on the same instance.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace LannoRel.Modbus
{
    /// <summary>
    /// Summary description for MBMaster.
    /// </summary>
    public class MBMaster : Modbus
    {
        /// <summary>
        /// Static, so all MBMaster instances share one value. TransferRawCommand and several
        /// request methods overwrite it before each exchange, so it holds the timeout of the latest
        /// request rather than a lasting setting.
        /// </summary>
        public static double ResponseTimeout = 400;
        /// <summary>
        /// Defaults for the three per-instance timeouts below. Init writes them into a new settings
        /// file when none exists, and an existing settings file can replace them.
        /// </summary>
        public const double DEFAULT_RESPONSE_TIMEOUT_READ_WRITE = 800;
        public const double DEFAULT_RESPONSE_TIMEOUT_CONFIG = 2400;
        public const double DEFAULT_RESPONSE_TIMEOUT_SEARCH = 400;

        /// <summary>
        /// Used for ordinary register and command exchanges. The config timeout is chosen for
        /// configuration and reset telegrams, and the search timeout by SearchForDeviceIdentifier.
        /// </summary>
        private double _responseTimeoutReadWrite = DEFAULT_RESPONSE_TIMEOUT_READ_WRITE;
        private double _responseTimeoutConfig = DEFAULT_RESPONSE_TIMEOUT_CONFIG;
        private double _responseTimeoutSearch = DEFAULT_RESPONSE_TIMEOUT_SEARCH;

        #region Xml Config Parameter
        // this is the global config xml file for this project and all dll's and applications
        private const string ATT_NAME_TIMEOUT_READ_WRITE = "TIME_OUT_READ_WRITE";
        /// <summary>
        /// Attribute names on the MODBUS_LIB_CONFIG root element. ReadConfigFile matches them
        /// case-sensitively and SaveConfigFile writes them.
        /// </summary>
        private const string ATT_NAME_TIMEOUT_SEARCH = "TIME_OUT_SEARCH";
        private const string ATT_NAME_TIMEOUT_CONFIG = "TIME_OUT_CONFIG";

        #endregion
        /// <summary>
        /// Number of send/receive attempts in TransferRawCommand. An exception on the last attempt
        /// is rethrown instead of retried.
        /// </summary>
        private const int MAX_RETRYS = 3;
        /// <summary>
        /// Register limit enforced by ReadInputRegisters. UpdateCrcBlock stays below it by reading
        /// 31 registers per request.
        /// </summary>
        private const int MODBUS_MAX_READ_REGISTERS = 32;
        /// <summary>
        /// With 32 registers a write telegram is 7 + 64 = 71 bytes, inside the 74-byte limit that
        /// TransferRawCommand checks.
        /// </summary>
        private const int MODBUS_MAX_WRITE_REGISTERS = 32; // max register amount to write per telegram
        /// <summary>
        /// Reused by every exchange on this instance. Methods that return a Message hand back
        /// _response itself, so its Buffer is replaced by the next request.
        /// </summary>
        private readonly Message _request;
        private readonly Message _response;

        #region Sercos Adress Parameter
        /// <summary>
        /// Register address to which StopCyclicTransfer and StartCyclicTransfer write one of the
        /// two state values below, using the configuration timeout.
        /// </summary>
        public const UInt16 IFSM_ADDR_SET_IFSM_STATE = 0x7801;
        public const UInt16 IFSM_STATE_STOP_CYCLIC = 0x0008;
        public const UInt16 IFSM_STATE_START_CYCLIC = 0x0010;
        #endregion

        /// <summary>
        /// Uses the given transport as is, then runs Init to load the timeout settings and detect a
        /// Bluetooth port.
        /// </summary>
        public MBMaster(MBTransport modbustransport)
            : base(modbustransport)
        {
            _request = new Message();
            _response = new Message();
            Init();

        }

        /// <summary>
        /// Wraps the serial port in a new MBRTUTransport, so Init can check that port for
        /// Bluetooth.
        /// </summary>
        public MBMaster(SerialPort port)
            : base(new MBRTUTransport(port))
        {
            _request = new Message();
            _response = new Message();
            Init();
        }

        #region Properties
        /// <summary>
        /// Setting any of these replaces the value loaded by Init for exchanges started afterwards;
        /// the settings file itself is not rewritten.
        /// </summary>
        public double ResponseTimeoutReadWrite
        {
            get { return _responseTimeoutReadWrite; }
            set { _responseTimeoutReadWrite = value; }
        }
        public double ResponseTimeoutConfig
        {
            get { return _responseTimeoutConfig; }
            set { _responseTimeoutConfig = value; }
        }
        public double ResponseTimeoutSearch
        {
            get { return _responseTimeoutSearch; }
            set { _responseTimeoutSearch = value; }
        }
        #endregion

        /// <summary>
        /// Looks for modbconf.xml beside the executing assembly. It falls back to the application
        /// base directory when the assembly directory is null or the lookup throws. An existing
        /// file overrides the timeout fields, and a missing one is created from the current values,
        /// which at construction are the defaults. It then sets IsBlueToothPort, which is true only
        /// for an MBRTUTransport whose port passes IsBlueToothSerialPort; any failure there is
        /// logged and counts as not Bluetooth.
        /// </summary>
        private void Init()
        {
            // read or create the configuration file
            string configFileName;
            try
            {
                String dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (dir != null)
                    configFileName = Path.Combine(dir, "modbconf.xml");
                else
                {
                    configFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modbconf.xml");
                }
            }
            catch
            {
                configFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "modbconf.xml");
            }


            if (File.Exists(configFileName))
            {
                ReadConfigFile(configFileName);
            }
            else
            {
                SaveConfigFile(configFileName);
            }

            try
            {
                MBRTUTransport serialtransport = Transport as MBRTUTransport;
                if (serialtransport != null)
                {
                    IsBlueToothPort = IsBlueToothSerialPort(serialtransport.GetSerialPort());
                }
                else
                {
                    IsBlueToothPort = false;
                }
            }
            catch (Exception ex)
            {
                Transport.Write2Log(ex.ToString());
                IsBlueToothPort = false;
            }
        }
        /// <summary>
        /// Loads the file without resolving external resources and reads the attributes of the root
        /// element MODBUS_LIB_CONFIG. Attributes with other names are ignored, and a missing
        /// attribute or root element leaves the current timeout unchanged. A value that is not a
        /// number makes double.Parse throw, out of Init and so out of the constructor.
        /// </summary>
        private void ReadConfigFile(string filename)
        {
            if (!File.Exists(filename))
                return;
            //
            // read values from config file
            //
            FileStream exeFs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            XmlDocument exeXmlDoc = new XmlDocument();
            XmlTextReader exeXmlTxtReader = new XmlTextReader(exeFs);
            exeXmlTxtReader.XmlResolver = null;
            exeXmlDoc.Load(exeXmlTxtReader);
            XmlNode node = exeXmlDoc.SelectSingleNode("MODBUS_LIB_CONFIG");
            if (node != null)
            {
                XmlAttributeCollection att = node.Attributes;
                if (att != null)
                    foreach (XmlAttribute a in att)
                    {
                        if (a.Name.Equals(ATT_NAME_TIMEOUT_CONFIG))
                        {
                            ResponseTimeoutConfig = (double.Parse(a.Value));
                        }
                        if (a.Name.Equals(ATT_NAME_TIMEOUT_SEARCH))
                        {
                            ResponseTimeoutSearch = (double.Parse(a.Value));
                        }
                        if (a.Name.Equals(ATT_NAME_TIMEOUT_READ_WRITE))
                        {
                            ResponseTimeoutReadWrite = (double.Parse(a.Value));
                        }
                    }
            }
            exeXmlTxtReader.Close();
        }
        /// <summary>
        /// Writes the three timeouts as attributes of a single MODBUS_LIB_CONFIG element, formatted
        /// with the invariant culture, so 2400 becomes "2400". FileMode.Create overwrites any
        /// existing file, and a null or empty name writes nothing.
        /// </summary>
        private void SaveConfigFile(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                //
                // write xml file
                //
                XmlDocument exeXmlDoc = new XmlDocument();
                exeXmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                XmlElement exenode = exeXmlDoc.CreateElement("MODBUS_LIB_CONFIG");
                exenode.SetAttribute(ATT_NAME_TIMEOUT_CONFIG, ResponseTimeoutConfig.ToString(CultureInfo.InvariantCulture));
                exenode.SetAttribute(ATT_NAME_TIMEOUT_SEARCH, ResponseTimeoutSearch.ToString(CultureInfo.InvariantCulture));
                exenode.SetAttribute(ATT_NAME_TIMEOUT_READ_WRITE, ResponseTimeoutReadWrite.ToString(CultureInfo.InvariantCulture));
                exeXmlDoc.AppendChild(exenode);
                FileStream exeFs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                XmlTextWriter exeXmlTxtWriter = new XmlTextWriter(exeFs, Encoding.UTF8);
                exeXmlDoc.WriteTo(exeXmlTxtWriter);
                exeXmlTxtWriter.Flush();
                // close file
                exeXmlTxtWriter.Close();
                exeFs.Close();

            }
        }


        /// <summary>
        /// Searches the SERIALCOMM device map under HKEY_LOCAL_MACHINE for value names that contain
        /// USBSER0 after their first character. Returns true when such an entry's data equals the
        /// port name, ignoring case. An empty port name or a missing key gives false.
        /// </summary>
        public static bool IsBlueToothSerialPort(SerialPort port)
        {
            string name = port.PortName;
            if (string.IsNullOrEmpty(name)) return false;
            RegistryKey serialCommKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (serialCommKey != null)
            {
                foreach (string valueName in serialCommKey.GetValueNames())
                {
                    if (valueName.ToUpper().IndexOf("USBSER0") > 0)
                    {
                        string comInterface = (string)serialCommKey.GetValue(valueName);
                        if (comInterface.ToUpper().Equals(name.ToUpper()))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the configuration timeout for function 0x45 with subfunction 0x23, as
        /// EndConfiguration builds it, or when bytes 1 to 3 are 0x10, 0x78 and 0x00. Every other
        /// request gets the read/write timeout. Needs at least three bytes, and reads a fourth only
        /// when bytes 1 and 2 are 0x10 and 0x78.
        /// </summary>
        public byte[] TransferRawCommand(byte[] data)
        {

            if (data[1] == 0x45 && data[2] == 0x23 || (data[1] == 0x10 && data[2] == 0x78 && data[3] == 0x00))
            {
                return TransferRawCommand(data, ResponseTimeoutConfig);
            }
            return TransferRawCommand(data, ResponseTimeoutReadWrite);

        }
        public byte[] TransferRawCommand(byte[] data, double responseTimeout)
        {
            return TransferRawCommand(data, responseTimeout, false);
        }

        /// <summary>
        /// Sends the telegram and waits for one reply, trying MAX_RETRYS times. A failed send or a
        /// receive that returns false starts the next attempt. On the last attempt, a
        /// NotImplementedException, CRC error, I/O error or timeout is rethrown; search-request
        /// timeouts are the exception. Other exception types are not caught. useReadObjects
        /// switches to the transport's ReceiveFrameObjects, as ReadDeviceIdentification needs. The
        /// reply is read into a fresh Message and copied into _response only at the end.
        /// </summary>
        public byte[] TransferRawCommand(byte[] data, double responseTimeout, bool useReadObjects)
        {
            int sleepCount = 10;

            ResponseTimeout = responseTimeout;
            Message response = new Message();
            // Bigger telegrams are refused before anything is sent.
            if (data.Length > 74)
            {
                throw new ArgumentOutOfRangeException("Only " + 74
                    + " bytes are allowed for modbus telegram!");
            }
            _request.Buffer = data;
            Transport.Write2Log("Start read command: " + BitConverter.ToString(data));
            for (int i = 0; i < MAX_RETRYS; i++)
            {
                // Pumps the Windows message loop so a calling form stays responsive between
                // attempts; the waits below do the same.
                Application.DoEvents();
                ResetTransferBuffer();

                if (SendFrame(_request))
                {
                    try
                    {
                        bool received;
                        if (!useReadObjects)
                        {
                            received = ReceiveFrame(response);
                        }
                        else
                        {
                            received = ReceiveFrameObjects(response);
                        }

                        // Any successful receive ends the retry loop.
                        if (received) break;
                    }
                    catch (NotImplementedException)
                    {
                        // modbus function not supported.
                        Thread.Sleep(100); // this is to be able to detect the next modbus response
                        if (i == (MAX_RETRYS - 1)) throw;
                    }
                    catch (ResponseTimeoutException)
                    {
                        // is sometimes thrown for the second bootloader version in ReceiveFrame.
                        // because the bootloader gives bad responses after connecting to the terminal.


                        if (IsBlueToothPort)
                        {
                            Thread.Sleep(300);
                        }
                        sleepCount = 10;
                        while (sleepCount > 0)
                        {
                            Thread.Sleep(10);
                            sleepCount -= 1;
                            Application.DoEvents();
                        }
                        Transport.ResetTransferBuffer();

                        // A search request is never rethrown here, so on the last attempt its
                        // timeout is swallowed and the loop just ends.
                        if (CheckRequestTimeOutException(_request))
                        {
                            if (i == (MAX_RETRYS - 1)) throw;
                        }
                    }
                    catch (ModbusCrcException)
                    {
                        // On Bluetooth the transport buffer is also reset after 300 ms, before the
                        // common 100 ms wait.
                        if (IsBlueToothPort)
                        {
                            Thread.Sleep(300);
                            Transport.ResetTransferBuffer();
                        }
                        Thread.Sleep(100); // this is to be able to detect the next modbus response
                        if (i == (MAX_RETRYS - 1)) throw;
                    }
                    catch (IOException)
                    {
                        // Reopens the connection, then waits 30 × 10 ms while pumping messages
                        // before the next attempt.
                        Transport.ReConnect();

                        sleepCount = 30;
                        while (sleepCount > 0)
                        {
                            Thread.Sleep(10);
                            sleepCount -= 1;
                            Application.DoEvents();
                        }

                        if (i == (MAX_RETRYS - 1)) throw;
                    }
                }
                Application.DoEvents();
            }
            Transport.Write2Log("End read response: " + BitConverter.ToString(response.Buffer));
            // Reached after a successful receive or after all attempts ended without a rethrow,
            // and _response gets the buffer in both cases.
            _response.Buffer = response.Buffer;
            return response.Buffer;
        }

        public bool IsBlueToothPort { get; set; }

        /// <summary>
        /// Returns false only for a request of at least 23 bytes that begins 254, 66, 3, the header
        /// SearchForDeviceIdentifier puts on its search telegram (0xFE, 0x42, 0x03). For every
        /// other request, including a null buffer, a timeout on the last attempt is rethrown.
        /// </summary>
        private static bool CheckRequestTimeOutException(Message message)
        {
            byte[] messageRaw = message.Buffer;
            if (messageRaw != null)
            {
                if (messageRaw.Length >= 23)
                {
                    if (messageRaw[0] == 254 && messageRaw[1] == 66 && messageRaw[2] == 3)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads two input registers at each address in crcList, in list order, and folds every
        /// value into a running 32-bit value with ModbusUtil.CalcEepromArea, each call receiving
        /// the value from the one before. Writes the result to hashAddr. An empty list writes and
        /// returns 0.
        /// </summary>
        public UInt32 UpdateHashValue(byte slaveId, int area, UInt16[] crcList, UInt16 hashAddr)
        {
            UInt32 hash = 0;


            for (int i = 0; i < crcList.Length; i++)
            {

                UInt16[] response = ReadInputRegisters(slaveId, crcList[i], 2);
                foreach (UInt16 t in response)
                {
                    hash = ModbusUtil.CalcEepromArea(t, hash);
                }
            }


            WriteMultipleRegisters(slaveId, hashAddr, TypeConvert.UInt32ToShort(hash));

            return hash;

        }


        /// <summary>
        /// Covers 62 registers from startAddr in two reads of 31, keeping each read under
        /// MODBUS_MAX_READ_REGISTERS. For startAddr 0x1000 the reads span 0x1000–0x101E and
        /// 0x101F–0x103D. The values are folded in address order with ModbusUtil.CalcEepromArea and
        /// the result is written to crcAddr. The second start address is cast to UInt16, so it
        /// wraps when startAddr is above 65504.
        /// </summary>
        public UInt32 UpdateCrcBlock(byte slaveId, UInt16 startAddr, UInt16 crcAddr)
        {

            UInt16[] resp1 = ReadInputRegisters(slaveId, startAddr, 31);
            UInt16[] resp2 = ReadInputRegisters(slaveId, (UInt16)(startAddr + 31), 31);
            UInt32 CRC = 0;

            for (int i = 0; i < resp1.Length; i++)
            {
                CRC = ModbusUtil.CalcEepromArea(resp1[i], CRC);
            }
            for (int i = 0; i < resp2.Length; i++)
            {
                CRC = ModbusUtil.CalcEepromArea(resp2[i], CRC);
            }

            WriteMultipleRegisters(slaveId, crcAddr, TypeConvert.UInt32ToShort(CRC));
            return CRC;
        }


        /// <summary>
        /// Register 0x7800 is the same address that the one-argument TransferRawCommand maps to the
        /// configuration timeout.
        /// </summary>
        public void ResetDevice(byte slaveAddress)
        {

            UInt16 resetAddr = 0x7800;
            ushort[] data = { 0x0001 };
            WriteMultipleRegisters(slaveAddress, resetAddr, data, ResponseTimeoutConfig);

        }
        public void StopCyclicTransfer(byte slaveAddress)
        {

            ushort[] data = { IFSM_STATE_STOP_CYCLIC };
            WriteMultipleRegisters(slaveAddress, IFSM_ADDR_SET_IFSM_STATE, data, ResponseTimeoutConfig);

        }
        public void StartCyclicTransfer(byte slaveAddress)
        {

            ushort[] data = { IFSM_STATE_START_CYCLIC };
            WriteMultipleRegisters(slaveAddress, IFSM_ADDR_SET_IFSM_STATE, data, ResponseTimeoutConfig);

        }

        /// <summary>
        /// Builds a six-byte request of address, function code, start address and register count,
        /// the last two big-endian. The reply must carry the same address and function code, a byte
        /// count equal to its remaining length, and exactly two bytes per requested register. Each
        /// register is then rebuilt high byte first. Example: reading 2 registers expects 7 bytes
        /// with byte count 4, and data bytes 0x01 0x2C give 300. Every mismatch throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress,
            ushort length)
        {
            if (length > MODBUS_MAX_READ_REGISTERS)
            {
                string s = "Only " + MODBUS_MAX_READ_REGISTERS
                    + " Registers allowed to read at once!";
                throw new ArgumentOutOfRangeException(s);
            }
            _request.Buffer = new byte[]
                {
                    slaveAddress, MODBUS_READ_INPUT_REGISTERS,
                    (byte) (startAddress >> 8 & 0xFF), (byte) (startAddress & 0xFF),
                    (byte) (length >> 8 & 0xFF), (byte) (length & 0xFF)
                };
            _response.Buffer = TransferRawCommand(_request.Buffer,
                ResponseTimeoutReadWrite);
            byte[] response = _response.Buffer;
            if (response.Length < 3)
            {
                string s = "Response length not ok.";
                throw new ArgumentOutOfRangeException(s);

            }
            if (response[0] != slaveAddress)
            {
                string s = "Response slave address does not match.";
                throw new ArgumentOutOfRangeException(s);

            }

            if (response[1] != MODBUS_READ_INPUT_REGISTERS)
            {
                string s = "Response function code does not match.";
                throw new ArgumentOutOfRangeException(s);
            }
            if (response.Length != 3 + response[2])
            {
                string s = "Response length error.";
                throw new ArgumentOutOfRangeException(s);
            }

            if (response.Length != 3 + 2 * length)
            {
                string s = "Response length error.";
                throw new ArgumentOutOfRangeException(s);
            }

            UInt16[] answer = new UInt16[length];
            for (int i = 0; i < length; i++)
            {
                answer[i] = (UInt16)((response[3 + 2 * i] << 8) + response[4 + 2 * i]);
            }

            return answer;
        }

        /// <summary>
        /// Sends address, function code, its subfunction code, the read-device-ID code and the
        /// object ID. Returns the raw reply without checks, received through ReceiveFrameObjects.
        /// </summary>
        public byte[] ReadDeviceIdentification(byte slaveAddress, byte readDeviceIdCode, byte objectId)
        {

            _request.Buffer = new byte[] { slaveAddress, MODBUS_READ_DEVICE_IDENTIFICATION, MODBUS_READ_DEVICE_IDENTIFICATION_SUBFUNCTIONCODE, readDeviceIdCode, objectId };
            _response.Buffer = TransferRawCommand(_request.Buffer, ResponseTimeoutReadWrite, true);
            return _response.Buffer;
        }



        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress,
            ushort[] registers)
        {
            WriteMultipleRegisters(slaveAddress, startAddress, registers, ResponseTimeoutReadWrite);
        }

        /// <summary>
        /// The request is 7 + 2n bytes: address, function code, start address and count big-endian,
        /// byte count, then each register high byte first. For n = 2 that is 11 bytes with byte
        /// count 4. The reply must be exactly 6 bytes echoing address, function code, start address
        /// and count, else ArgumentOutOfRangeException is thrown. An empty array still sends a
        /// 7-byte request with count 0.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress,
            ushort[] registers, double responseTimeOut)
        {
            if (registers.Length > MODBUS_MAX_WRITE_REGISTERS)
            {
                string s = "Only " + MODBUS_MAX_WRITE_REGISTERS
                    + " Registers allowed to read at once!";
                throw new ArgumentOutOfRangeException(s);
            }

            ushort sizeOfRegisters = (UInt16)registers.Length;
            byte[] requestData = new byte[7 + sizeOfRegisters * 2];
            requestData[0] = slaveAddress;
            requestData[1] = MODBUS_WRITE_HOLDING_REGISTERS;
            requestData[2] = (byte)((startAddress >> 8) & 0xFF);
            requestData[3] = (byte)(startAddress & 0xFF);
            requestData[4] = (byte)((sizeOfRegisters >> 8) & 0xFF);
            requestData[5] = (byte)(sizeOfRegisters & 0xFF);
            requestData[6] = (byte)((sizeOfRegisters * 2) & 0xFF);
            for (int i = 0; i < registers.Length; i++)
            {
                requestData[7 + (i * 2)] = (byte)((registers[i] >> 8) & 0xFF);
                requestData[8 + (i * 2)] = (byte)(registers[i] & 0xFF);
            }

            _request.Buffer = requestData;
            _response.Buffer = TransferRawCommand(_request.Buffer, responseTimeOut);
            byte[] response = _response.Buffer;
            if (response.Length < 3)
            {
                string s = "Response length not ok.";
                throw new ArgumentOutOfRangeException(s);

            }
            if (response[0] != (byte)(slaveAddress & 0xFF))
            {
                string s = "Response slave address does not match.";
                throw new ArgumentOutOfRangeException(s);

            }
            if (response[1] != MODBUS_WRITE_HOLDING_REGISTERS)
            {
                string s = "Response function code does not match.";
                throw new ArgumentOutOfRangeException(s);
            }
            if (response.Length != 6)
            {
                string s = "Response length error.";
                throw new ArgumentOutOfRangeException(s);
            }
            if (startAddress != (response[2] << 8) + response[3])
            {
                string s = "Response start address does not match.";
                throw new ArgumentOutOfRangeException(s);
            }

            if (sizeOfRegisters != (response[4] << 8) + response[5])
            {
                string s = "Response length error.";
                throw new ArgumentOutOfRangeException(s);
            }
        }


        public void WriteSingleRegisters(byte slaveAddress, ushort startAddress, ushort register)
        {
            WriteSingleRegisters(slaveAddress, startAddress, register, ResponseTimeoutReadWrite);
        }
        /// <summary>
        /// Sends a six-byte telegram with address and value big-endian. The reply is checked only
        /// for length, slave address and function code, not for the echoed address or value.
        /// </summary>
        public void WriteSingleRegisters(byte slaveAddress, ushort startAddress, ushort register, double responseTimeOut)
        {

            byte[] requestData = new byte[6];
            requestData[0] = slaveAddress;
            requestData[1] = MODBUS_WRITE_SINGLE_REGISTERS;
            requestData[2] = (byte)((startAddress >> 8) & 0xFF);
            requestData[3] = (byte)(startAddress & 0xFF);
            requestData[4] = (byte)((register >> 8) & 0xFF);
            requestData[5] = (byte)(register & 0xFF);
            _request.Buffer = requestData;
            _response.Buffer = TransferRawCommand(_request.Buffer, responseTimeOut);
            byte[] response = _response.Buffer;
            if (response.Length < 3)
            {
                string s = "Response length not ok.";
                throw new ArgumentOutOfRangeException(s);

            }
            if (response[0] != (byte)(slaveAddress & 0xFF))
            {
                string s = "Response slave address does not match.";
                throw new ArgumentOutOfRangeException(s);

            }
            if (response[1] != MODBUS_WRITE_SINGLE_REGISTERS)
            {
                string s = "Response function code does not match.";
                throw new ArgumentOutOfRangeException(s);
            }

        }

        /// <summary>
        /// Accepts the reply only when bytes 0–3 echo the request and bytes 4–6 are 0x03 followed
        /// by the two letters marked below. A different address, function, command or subcommand
        /// throws a plain Exception, while a wrong byte among 4–6 throws ModbusCrcException.
        /// </summary>
        public byte[] SendCommandMessage(byte slaveAddress, byte functionCode, byte command, byte subCommand)
        {
            ResponseTimeout = ResponseTimeoutReadWrite;

            _request.Buffer = new byte[] { slaveAddress, functionCode, command, subCommand };
            _response.Buffer = TransferRawCommand(_request.Buffer, ResponseTimeoutReadWrite);
            byte[] rawResponse = _response.Buffer;
            if (rawResponse.Length < 3)
            {
                throw new Exception("CRC error");
            }

            if (rawResponse[0] != slaveAddress)
            {
                throw new Exception("Wrong slave address received!");
            }
            if (rawResponse[1] != functionCode)
            {
                throw new Exception("Function code error!" + BitConverter.ToString(rawResponse));
            }
            if (rawResponse[2] != command)
            {
                throw new Exception("Command code error!");
            }
            if (rawResponse[3] != subCommand)
            {
                throw new Exception("Subcommand code error!");
            }
            if (rawResponse[4] != 0x03)
            {
                throw new ModbusCrcException();
            }

            if (rawResponse[5] != 0x6F)//o
            {
                throw new ModbusCrcException();
            }

            if (rawResponse[6] != 0x6B)//k
            {
                throw new ModbusCrcException();
            }
            return rawResponse;
        }

        /// <summary>
        /// Repeats SearchForDeviceIdentifier with only event-mask bit 0 set until one device
        /// answers or scanTimeMsec has passed. A DateTime tick is 100 ns, so 2000 ms puts the end
        /// 20,000,000 ticks after the start. Timeouts, multiple answers and no answer are written
        /// to the console and retried; any other exception leaves the method. Returns the found
        /// device's address, or 0xFF when none answered in time.
        /// </summary>
        public byte SearchForDeviceButtonMask(long scanTimeMsec)
        {

            // search all devices in the modbus network
            DeviceIdentifier searchDeviceIdentifier = new DeviceIdentifier();
            searchDeviceIdentifier.EventMask = 1 << 0; // search devices when button pressed

            byte[] rawDeviceIdentifier = null;
            DeviceIdentifier deviceIdentifier = null;

            long start = DateTime.Now.Ticks; // in ticks
            long end = start + (scanTimeMsec * 10000);

            while (rawDeviceIdentifier == null && DateTime.Now.Ticks < end)
            {
                try
                {
                    rawDeviceIdentifier = SearchForDeviceIdentifier(searchDeviceIdentifier);
                    deviceIdentifier = new DeviceIdentifier(rawDeviceIdentifier);
                }
                catch (ResponseTimeoutException)
                {
                    Console.WriteLine(@"TimeOut");
                }
                catch (MultipleResponseException)
                {
                    Console.WriteLine(@"Bitte nur an einem Gerät drücken");
                }
                catch (NoResponseException)
                {
                    Console.WriteLine(@"Nichts gefunden");
                }
            }
            Console.WriteLine(@"Gerät gefunden: " + deviceIdentifier);

            if (deviceIdentifier == null) return 0xFF;
            return deviceIdentifier.DeviceAddress;
        }

        /// <summary>
        /// Sends 0xFE, 0x42, 0x03 and the identifier bytes straight through SendFrame and
        /// ReceiveFrame under the search timeout, without TransferRawCommand's retries. A failed
        /// first receive is followed by a second, and a NotImplementedException there becomes
        /// MultipleResponseException. A failed send or two failed receives end in
        /// ModbusCrcException. ResponseTimeoutException is not caught here. In the reply, a first
        /// byte of 0 throws NoResponseException and 0xFF throws MultipleResponseException.
        /// </summary>
        public byte[] SearchForDeviceIdentifier(DeviceIdentifier deviceId)
        {


            ResponseTimeout = ResponseTimeoutSearch;
            byte[] deviceIdentifier = deviceId.GetAsByteArray();

            byte[] requestData = new byte[3 + deviceIdentifier.Length];
            requestData[0] = 0xFE;
            requestData[1] = 0x42;
            requestData[2] = 0x03;

            Array.Copy(deviceIdentifier, 0, requestData, 3, deviceIdentifier.Length);
            _request.Buffer = requestData;


            // In this command, we must be able to receive a "unknown command". For detecting this, 
            // two subsequent reads are necessary. Therefore the first read will be expected to fail.
            bool success = false;

            if (SendFrame(_request))
            {
                try
                {
                    success = ReceiveFrame(_response);
                }
                catch (NotImplementedException)
                {
                    success = false;
                    Thread.Sleep(20);   // this is to be able to detect the next modbus response
                    ResetTransferBuffer();
                }
                catch (ModbusCrcException)
                {
                    success = false;
                }

                if (!success)
                {
                    try
                    {
                        success = ReceiveFrame(_response);
                    }
                    // after the second read, the NotImplementedException will be signalled caused by wrong slaves
                    catch (NotImplementedException ex)
                    {
                        throw new MultipleResponseException(ex.Message);
                    }
                    catch (ModbusCrcException)
                    {
                        success = false;
                    }
                }

            }
            if (!success)
            {
                throw new ModbusCrcException();
            }
            byte[] rawResponse = _response.Buffer;
            if (rawResponse.Length < 3)
            {
                throw new ModbusCrcException();
            }

            // the exception responses
            if (rawResponse[0] == 0)
            {
                throw new NoResponseException(_response.ToString());
            }
            if (rawResponse[0] == 0xFF)
            {
                throw new MultipleResponseException(_response.ToString());
            }
            return rawResponse;
        }

        /// <summary>
        /// Builds a 16-byte telegram: 0xFE, function 0x42, subfunction 0x01, the vendor, group,
        /// family and device IDs, the 64-bit serial number most significant byte first, and the new
        /// address. A reply with function 0xC2 (0x42 with bit 0x80 set) throws: code 0x01 as
        /// "Illegal Function", any other code as NotImplementedException. Returns the shared
        /// _response message.
        /// </summary>
        public Message SetAddressByIdentifier(DeviceIdentifier deviceId, byte newSlaveAddress)
        {
            ResponseTimeout = ResponseTimeoutReadWrite;

            byte[] byteArray = new byte[16];

            byteArray[0] = 0xFE;
            byteArray[1] = 0x42;                    // function code
            byteArray[2] = 0x01;   // sub-function code


            byteArray[3] = deviceId.VendorId;
            byteArray[4] = deviceId.GroupId;
            byteArray[5] = deviceId.FamilyId;
            byteArray[6] = deviceId.DeviceId;
            // A serial number of 0x0102030405060708 fills positions 7 to 14 with 01 through 08.
            byteArray[7] = (byte)((deviceId.SerialNo >> 56) & 0xFF);
            byteArray[8] = (byte)((deviceId.SerialNo >> 48) & 0xFF);
            byteArray[9] = (byte)((deviceId.SerialNo >> 40) & 0xFF);
            byteArray[10] = (byte)((deviceId.SerialNo >> 32) & 0xFF);
            byteArray[11] = (byte)((deviceId.SerialNo >> 24) & 0xFF);
            byteArray[12] = (byte)((deviceId.SerialNo >> 16) & 0xFF);
            byteArray[13] = (byte)((deviceId.SerialNo >> 8) & 0xFF);
            byteArray[14] = (byte)(deviceId.SerialNo & 0xFF);
            byteArray[15] = newSlaveAddress;

            _request.Buffer = byteArray;
            _response.Buffer = TransferRawCommand(_request.Buffer, ResponseTimeoutReadWrite);
            byte[] rawResponse = _response.Buffer;
            if (rawResponse.Length < 3)
            {
                throw new ModbusCrcException();
            }

            if (rawResponse[1] == (0x42 | 0x80))
            {
                if (rawResponse[2] == 0x01)
                {
                    throw new Exception("Illegal Function");
                }
                throw new NotImplementedException("Slave device error");
            }
            return _response;
        }

        /// <summary>
        /// Requests the identifier with function 0x42, subfunction 0x02, handling a 0xC2 reply as
        /// SetAddressByIdentifier does. A reply of any length other than 15 bytes yields null
        /// instead of a DeviceIdentifier.
        /// </summary>
        public DeviceIdentifier ReadDeviceIdentifier(byte slaveAddress)
        {

            ResponseTimeout = ResponseTimeoutReadWrite;
            _request.Buffer = new byte[]
                {
                    slaveAddress, 0x42, 0x02
                };
            byte[] rawResponse = TransferRawCommand(_request.Buffer, ResponseTimeoutReadWrite);
            _response.Buffer = rawResponse;
            if (rawResponse.Length < 3)
            {
                throw new ModbusCrcException();
            }

            if (rawResponse[1] == (0x42 | 0x80))
            {
                if (rawResponse[2] == 0x01)
                {
                    throw new Exception("Illegal Function");
                }
                throw new NotImplementedException("Slave device error");
            }
            if (rawResponse.Length != 15) return null;

            DeviceIdentifier deviceIdentifier = new DeviceIdentifier(rawResponse);
            return deviceIdentifier;
        }



        /// <summary>
        /// Checks only that the reply echoes address, function 0x45 and subfunction 0x00. The bytes
        /// after those three are left to the caller in the returned shared message.
        /// </summary>
        public Message ReadDiagnoseData(byte slaveAddress)
        {
            ResponseTimeout = ResponseTimeoutReadWrite;

            _request.Buffer = new byte[] { slaveAddress, 0x45, 0x00 };

            byte[] response = TransferRawCommand(_request.Buffer, ResponseTimeoutReadWrite);
            _response.Buffer = response;
            if (response[0] != slaveAddress)
            {
                throw new Exception("Wrong slave address received!");
            }
            if (response[1] != 0x45)
            {
                throw new Exception("Function code error!" + BitConverter.ToString(response));
            }
            if (response[2] != 0x00)
            {
                throw new Exception("Subfunction code error!");
            }

            return _response;
        }

        /// <summary>
        /// Sends 0x45/0x22 with the area and the PIN big-endian, so PIN 0x1234 goes out as 0x12,
        /// 0x34. The exchange uses the configuration timeout, which replaces the read/write value
        /// just stored in ResponseTimeout.
        /// </summary>
        public Message StartConfiguration(byte slaveAddress, byte area, ushort pin)
        {
            ResponseTimeout = ResponseTimeoutReadWrite;

            _request.Buffer = new byte[] { slaveAddress, 0x45, 0x22, area, (byte)((pin >> 8) & 0xFF), (byte)(pin & 0xFF) };

            byte[] response = TransferRawCommand(_request.Buffer, ResponseTimeoutConfig);
            _response.Buffer = response;
            if (response[0] != slaveAddress)
            {
                throw new Exception("Wrong slave address received!");
            }
            if (response[1] != 0x45)
            {
                throw new Exception("Function code error!" + BitConverter.ToString(response));
            }
            if (response[2] != 0x22)
            {
                throw new Exception("Subfunction code error!");
            }

            return _response;
        }
        /// <summary>
        /// Sends 0x45/0x23 with the area and a 32-bit hash big-endian, so hash 0xA1B2C3D4 is sent
        /// as A1 B2 C3 D4. The configuration timeout passed here is the same one the one-argument
        /// TransferRawCommand would pick for this telegram.
        /// </summary>
        public Message EndConfiguration(byte slaveAddress, byte area, uint hashCode)
        {
            ResponseTimeout = ResponseTimeoutReadWrite;

            byte[] request = new byte[8];
            request[0] = slaveAddress;
            request[1] = 0x45;
            request[2] = 0x23;
            request[3] = area;
            request[4] = (byte)((hashCode >> 24) & 0xFF);
            request[5] = (byte)((hashCode >> 16) & 0xFF);
            request[6] = (byte)((hashCode >> 8) & 0xFF);
            request[7] = (byte)(hashCode & 0xFF);
            _request.Buffer = request;
            _response.Buffer = TransferRawCommand(_request.Buffer, ResponseTimeoutConfig);
            byte[] response = _response.Buffer;
            if (response[0] != slaveAddress)
            {
                throw new Exception("Wrong slave address received!");
            }
            if (response[1] != 0x45)
            {
                throw new Exception("Function code error!" + BitConverter.ToString(response));
            }
            if (response[2] != 0x23)
            {
                throw new Exception("Subfunction code error!");
            }

            return _response;
        }
        /// <summary>
        /// The request is address, function, subfunction and then the data bytes, 3 + data.Length
        /// in all, and it must stay within TransferRawCommand's 74-byte limit. The reply must echo
        /// the first three bytes.
        /// </summary>
        public Message SendCommandMessage(byte slaveAddress, byte functionCode, byte subFunctionCode, byte[] data)
        {
            ResponseTimeout = ResponseTimeoutReadWrite;

            byte[] request = new byte[3 + data.Length];
            request[0] = slaveAddress;
            request[1] = functionCode;
            request[2] = subFunctionCode;
            for (int i = 0; i < data.Length; i++)
            {
                request[3 + i] = data[i];
            }
            _request.Buffer = request;
            _response.Buffer = TransferRawCommand(_request.Buffer, ResponseTimeoutReadWrite);
            byte[] response = _response.Buffer;
            if (response[0] != slaveAddress)
            {
                throw new Exception("Wrong slave address received!");
            }
            if (response[1] != functionCode)
            {
                throw new Exception("Function code error!" + BitConverter.ToString(response));
            }
            if (response[2] != subFunctionCode)
            {
                throw new Exception("Subfunction code error!");
            }

            return _response;
        }

        /// <summary>
        /// Port handling is passed to the transport unchanged.
        /// </summary>
        public void ClosePort()
        {
            Transport.ClosePort();
        }
        public void OpenPort()
        {
            Transport.OpenPort();
        }

        /// <summary>
        /// Hands disposal to the transport, skipping it when none is set.
        /// </summary>
        public void Dispose()
        {
            if (Transport != null)
                Transport.Dispose();
        }

    }
}
