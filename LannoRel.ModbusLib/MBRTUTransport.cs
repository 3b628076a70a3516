using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace LannoRel.Modbus {
    /// <summary>
    /// Provides the Modbus specific RTU implementation
    /// </summary>
    public class MBRTUTransport : MBTransport {
        public const int REQUEST_FRAME_START_LENGTH = 7;
        /// <summary>
        /// The first response read covers address, function code, byte 2 and one more byte.
        /// ResponseBytesToRead(frameStart) then gives the rest, including the 2-byte CRC.
        /// </summary>
        public const int RESPONSE_FRAME_START_LENGTH = 4;
        private readonly SerialPort _port;
        /// <summary>
        /// Times the polling wait in Read against MBMaster.ResponseTimeout.
        /// </summary>
        private readonly HiPerfTimer _hpf = new HiPerfTimer();
        //to use the timer of .net framework.
        //It needs to specify the MODBUS Master's timeout. If test the response time than for a default timer you can't.
        //The timer (only the .net Framework timer) has no guaranted time interval, so it can be several ms for transmit a MODBUS packet.
        private bool _isBtPort;

        // buffer from last request and response
        private Message _response;
        private Message _request;

        /// <summary>
        /// Constructor without a serial port.
        /// </summary>
        public MBRTUTransport() {
            // _port stays null here, so SendFrame throws UnauthorizedAccessException.
            _isBtPort = false;
        }

        /// <summary>
        /// Constructor for serial ports, including bluetooth serial ports
        /// </summary>
        public MBRTUTransport(SerialPort serialport) {
            _port = serialport;
            try {
                if (!_port.IsOpen) {
                    // The handler is attached only when this constructor opens the port. Removing
                    // a handler that was never attached, as Dispose does, has no effect.
                    _port.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);
                    _port.Open();
                    // Stops the base stream's finalizer from running. Dispose disposes the stream
                    // explicitly instead.
                    if (_port.BaseStream != null)
                        GC.SuppressFinalize(_port.BaseStream);
                }
            } catch (IOException) {
                // An IOException leaves the port undisposed. An UnauthorizedAccessException
                // disposes it before rethrowing.
                throw;
            } catch (UnauthorizedAccessException) {
                _port.Dispose();
                throw;
            }

            if (_port != null) {
                // These are the SerialPort's own timeouts for Read and Write, separate from the
                // polling timeout in Read.
                _port.ReadTimeout = 2000;
                _port.WriteTimeout = 2000;
            }
            // Bluetooth ports get a read timeout of at least 1500 in Read.
            _isBtPort = MBMaster.IsBlueToothSerialPort(_port);
        }

        public SerialPort GetSerialPort() {
            return _port;
        }

        /// <summary>
        /// Closes the serial port.
        /// </summary>
        public override void ClosePort() {
            if (_port.IsOpen)
                _port.Close();
        }

        /// <summary>
        /// Opens the serial port if not already open.
        /// </summary>
        public override void OpenPort() {
            if (!_port.IsOpen)
                _port.Open();
        }

        /// <summary>
        /// Serial port data received event function.
        /// </summary>
        private void sp_DataReceived(object sender, SerialDataReceivedEventArgs args) {

        }

        /// <summary>
        /// Discards the in and out serial port buffer.
        /// </summary>
        public override void ResetTransferBuffer() {
            if (_port != null) {
                try {
                    // Exceptions from discarding, for example on a closed port, are ignored.
                    _port.DiscardInBuffer();
                    _port.DiscardOutBuffer();
                }
                catch (Exception) {
                }
            }
        }
        /// <summary>
        /// Dispose the resources
        /// </summary>
        public override void Dispose() {
            if (_port != null) {
                // Dispose blocks the calling thread for about three seconds in total.
                Thread.Sleep(2000);
                _port.DataReceived -= new SerialDataReceivedEventHandler(sp_DataReceived);
                try {
                    if (_port.BaseStream != null) {
                        _port.BaseStream.Dispose();
                    }
                }
                catch (Exception) {
                }
                if (_port.IsOpen)
                    _port.Close();
                Thread.Sleep(1000);
                _port.Dispose();
            }
        }

        public override void ReConnect() {
        }

        /// <summary>
        /// Sends a Modbus RTU packet.
        /// </summary>
        public override bool SendFrame(Message modbusmessage) {
            // The CRC is appended here, so the bytes written and the stored _request both include
            // it.
            byte[] frame = ModbusUtil.CalculateCrc(modbusmessage.Buffer);

            if (_port == null)
                throw new UnauthorizedAccessException("Com port not available");

            if (_port != null)
                Write2Log("SendFrame Start: Port bytes to read. " + _port.BytesToRead + "   bytes to write: " + _port.BytesToWrite);
            // Bytes left over from an earlier reply are discarded so the next ReceiveFrame starts
            // at the new reply. This also clears the output buffer.
            if (_port.BytesToRead > 0) {
                ResetTransferBuffer();
            }
            _port.Write(frame, 0, frame.Length);
            _request = new Message(frame);
            if (_port != null)
                Write2Log("SendFrame End: Port bytes to read. " + _port.BytesToRead + "   bytes to write: " + _port.BytesToWrite);
            return true;
        }

        public override bool ReceiveFrame(Message modbusmessage) {
            // Buffer is filled in steps. If a read throws, the caller sees what had arrived so
            // far: null, then the first four bytes.
            modbusmessage.Buffer = null;

            if (_port != null)
                Write2Log("ReceiveFrame Start: Port bytes to read. " + _port.BytesToRead + "   bytes to write: " + _port.BytesToWrite);
            byte[] frameStart = Read(RESPONSE_FRAME_START_LENGTH);
            modbusmessage.Buffer = frameStart;

            // Example for function 0x04 with byte count 4: 4 bytes are read first, then 5 more (3
            // data + 2 CRC), 9 in all.
            byte[] frameEnd = Read(ResponseBytesToRead(frameStart));
            byte[] buff = CollectionUtil.Combine(frameStart, frameEnd);

            modbusmessage.Buffer = buff;

            bool bRet = ModbusUtil.CheckCrc(buff);
            if (_port != null)
                Write2Log("ReceiveFrame End: Port bytes to read. " + _port.BytesToRead + "   bytes to write: " + _port.BytesToWrite);
            if (bRet) {
                // The caller gets the frame without its two CRC bytes.
                byte[] msg = new byte[buff.Length - 2];
                Array.Copy(buff, msg, buff.Length - 2);
                modbusmessage.Buffer = msg;
                try {
                    // This check only logs. Any exception here, including one when no request has
                    // been sent yet, goes to the console and does not fail the receive.
                    if (msg.Length > 5 && _request.Buffer.Length > 2) {
                        if (msg[3] == 1 && msg[4] == 2 && msg[5] == 4 && _request.Buffer[2] != 0) {
                            Write2Log("InvokeID error");
                        }
                    }
                }
                catch (Exception ex) {
                    Console.WriteLine(ex);
                }
                _response = new Message(msg);
                return true;
            } else throw new ModbusCrcException();
        }

        public override bool ReceiveFrameObjects(Message modbusmessage) {
            modbusmessage.Buffer = null;

            // An exception response is 5 bytes (address, function code | 0x80, exception code,
            // CRC), so this first read covers all of it.
            byte[] msg1 = Read(5);
            //if Error received:
            if (msg1[1] > 128) {
                throw new ModbusErrorResponseException(msg1[2]);
            }

            // Eight header bytes in total. Byte 7 is the number of objects that follow.
            msg1 = CollectionUtil.Combine(msg1, Read(3));

            modbusmessage.Buffer = msg1;
            byte objcnt = msg1[7];
            int i;
            byte[] msgArr;
            byte[] msgData;
            for (i = 0; i < objcnt; i++) {
                // Each object is two bytes, the second of which gives the length of the data that
                // follows.
                msgArr = Read(2);
                msgData = Read(msgArr[1]);
                msg1 = CollectionUtil.Combine(msg1, msgArr);
                msg1 = CollectionUtil.Combine(msg1, msgData);
            }
            // The trailing CRC is checked, then dropped from the returned Buffer.
            msgArr = Read(2);
            byte[] msgCrc = CollectionUtil.Combine(msg1, msgArr);
            modbusmessage.Buffer = msg1;

            bool bRet = ModbusUtil.CheckCrc(msgCrc);
            if (bRet) {
                byte[] msg = new byte[msgCrc.Length - 2];
                Array.Copy(msgCrc, msg, msgCrc.Length - 2);
                modbusmessage.Buffer = msg;
                return true;
            } else throw new ModbusCrcException();
        }

        /// <summary>
        /// Reads the specified number of bytes from the serial port and stores
        /// it in the specified buffer.
        /// </summary>
        public byte[] Read(int count) {
            byte[] buffer = new byte[count];
            _hpf.Start();

            if (_port != null)
                Write2Log("Read Start: Port bytes to read. " + _port.BytesToRead + "   bytes to write: " + _port.BytesToWrite);
            double readTimeout = MBMaster.ResponseTimeout;
            if (_isBtPort) {
                if (readTimeout < 1500) {
                    readTimeout = 1500;
                }
            }
            // Polls every 10 ms until count bytes are buffered. After a timeout it throws even if
            // the bytes arrived at the last moment.
            while (_port.BytesToRead < count && !_hpf.TimeoutReached(readTimeout)) {
                Thread.Sleep(10);
            }
            if (_hpf.TimeoutReached(readTimeout)) {
                throw new ResponseTimeoutException();
            }

            // SerialPort.Read may return fewer bytes than requested. A short read is treated as a
            // timeout.
            int readCount = _port.Read(buffer, 0, count);
            if (readCount < count) {
                throw new ResponseTimeoutException();
            }
            if (_port != null)
                Write2Log("Read End: Port bytes to read. " + _port.BytesToRead + "   bytes to write: " + _port.BytesToWrite);
            return buffer;
        }

        /// <summary>
        /// Sizes the rest of a request frame after a 7-byte start. A function 4 request is 7 + 1 =
        /// 8 bytes (6 + CRC). For function 16 with byte count 4, 6 more bytes are read.
        /// </summary>
        public static int RequestBytesToRead(byte[] frameStart) {
            int count;

            byte fc = frameStart[1];
            switch (fc) {
                case 4:
                case 8:
                    count = 1;
                    break;
                case 16:
                    //The 7th byte specifies the number-of-bytes part of the response
                    byte numBytes = frameStart[6];
                    //7th byte specifies how many more to read
                    //we add 2 for the CRC
                    count = numBytes + 2;
                    break;
                default:
                    string msg = string.Format("Function code {0} not supported.", fc);
                    throw new NotImplementedException(msg);
            }
            return count;
        }
    }
}
