using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LannoRel.Modbus {
    /// <summary>
    /// Implements the specific Modbus TCP. It uses the TCPClient and NetworkStream
    /// classes to create a simple Modbus TCP Driver.
    /// </summary>
    public class MBTCPTransport : MBTransport {
        /// <summary>
        /// 6 MBAP header bytes plus unit id, function code, byte 2 and one data byte.
        /// </summary>
        public static int ResponseFrameStartLength = 10;
        /// <summary>
        /// Address and port are kept so that ReConnect can open a new connection.
        /// </summary>
        private readonly string _ipAdress;
        private readonly int _port;
        private NetworkStream _networkStream;
        private TcpClient _tcpClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="MBTCPTransport"/> class.
        /// </summary>
        /// <param name="ipAdress">The ip address.</param>
        public MBTCPTransport(string ipAdress)
            : this(ipAdress, 502) {
        }

        private readonly HiPerfTimer _hpf = new HiPerfTimer();

        /// <summary>
        /// Initializes a new instance of the <see cref="MBTCPTransport"/> class.
        /// </summary>
        /// <param name="ipAdress">The ip adress.</param>
        /// <param name="port">The port.</param>
        public MBTCPTransport(string ipAdress, int port) {
            _ipAdress = ipAdress;
            _port = port;
            // Connects in the constructor, so an unreachable host makes construction throw. Socket
            // reads and writes time out after 800 ms.
            _tcpClient = new TcpClient(ipAdress, port) { ReceiveTimeout = 800, SendTimeout = 800 };
            _networkStream = _tcpClient.GetStream();
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~MBTCPTransport() {
            // The finalizer closes the TcpClient if Dispose was not called.
            Dispose();
        }

        /// <summary>
        /// Disposes the TCPClient object.
        /// </summary>
        public override void Dispose() {
            if (_tcpClient != null) {
                _tcpClient.Close();
            }
        }

        /// <summary>
        /// Opening, closing and buffer reset do nothing over TCP. The connection is handled by the
        /// constructor, Dispose and ReConnect.
        /// </summary>
        public override void ClosePort() {
        }

        public override void OpenPort() {
        }

        public override void ResetTransferBuffer() {
        }

        /// <summary>
        /// Sends a Modbus TCP/IP request.
        /// </summary>
        public override bool SendFrame(Message modbusmessage) {
            byte[] msg = modbusmessage.Buffer;
            // The 6-byte header goes in front of the message. No CRC is added over TCP.
            byte[] mbapHeader = GetMbapHeader(modbusmessage);
            byte[] bytes = new byte[msg.Length + mbapHeader.Length];
            Array.Copy(mbapHeader, bytes, mbapHeader.Length);
            Array.Copy(msg, 0, bytes, mbapHeader.Length, msg.Length);

            _networkStream.Write(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>
        /// Gets the 6-Bytes MBAP header.
        /// </summary>
        internal static byte[] GetMbapHeader(Message message) {
            // Example: TransactionId 0x0102 with a 6-byte Buffer gives 01 02 00 00 00 06. The
            // protocol id is always zero, and the length counts the whole Buffer.
            byte[] buff = new byte[6];
            //2 Byte transaction id (high byte first)
            var wdTransId = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)message.TransactionId));
            //2 Byte Protocol ID
            byte[] bProtocoll = new byte[2];
            //2 Byte Length 
            var len = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)message.Buffer.Length));

            Array.Copy(wdTransId, 0, buff, 0, 2);
            Array.Copy(bProtocoll, 0, buff, 2, 2);
            Array.Copy(len, 0, buff, 4, 2);

            return buff;
        }

        public override bool ReceiveFrame(Message modbusmessage) {
            modbusmessage.Buffer = null;

            byte[] mbapHeader = Read(ResponseFrameStartLength);

            // Drops the 6 header bytes. msg keeps the unit id at index 0, so the function code is
            // at index 1, as ResponseBytesToRead expects.
            byte[] msg = new byte[mbapHeader.Length - 6];
            Array.Copy(mbapHeader, 6, msg, 0, msg.Length);

            modbusmessage.Buffer = msg;

            // The subtracted 2 is the RTU CRC that ResponseBytesToRead counts, which TCP frames do
            // not carry. Example: function 0x04 with byte count 4 reads 10 + 3 bytes.
            byte[] data = Read(ResponseBytesToRead(msg) - 2);


            byte[] buff = CollectionUtil.Combine(msg, data);

            modbusmessage.Buffer = buff;

            return true;
        }

        public override bool ReceiveFrameObjects(Message modbusmessage) {
            modbusmessage.Buffer = null;

            // The header is read and discarded. The next 3 bytes are unit id, function code and,
            // for an exception response, the exception code.
            Read(6); // MBAP header
            byte[] msg1 = Read(3);
            if (msg1[1] > 128) {
                throw new ModbusErrorResponseException(msg1[2]);
            }

            // Eight bytes in total, as over RTU, but no CRC is read at the end.
            msg1 = CollectionUtil.Combine(msg1, Read(5));
            modbusmessage.Buffer = msg1;
            byte objcnt = msg1[7];
            int i;
            byte[] msgArr;
            byte[] msgData;
            for (i = 0; i < objcnt; i++) {
                msgArr = Read(2);
                msgData = Read(msgArr[1]);
                msg1 = CollectionUtil.Combine(msg1, msgArr);
                msg1 = CollectionUtil.Combine(msg1, msgData);
            }
            modbusmessage.Buffer = msg1;
            return true;
        }

        /// <summary>
        /// Reads the specified number of bytes from the network stream and stores
        /// it in the specified buffer.
        /// </summary>
        public byte[] Read(int count) {
            byte[] buffer = new byte[count];
            _hpf.Start();

            // NetworkStream.Read blocks until at least one byte arrives or the 800 ms
            // ReceiveTimeout passes, which throws an IOException.
            int readCount = _networkStream.Read(buffer, 0, count);

            while (readCount < count && !_hpf.TimeoutReached(MBMaster.ResponseTimeout)) {
                Thread.Sleep(1);
                readCount += _networkStream.Read(buffer, readCount, count - readCount);
            }

            if (_hpf.TimeoutReached(MBMaster.ResponseTimeout)) {
                throw new ResponseTimeoutException();
            }
            return buffer;
        }

        /// <summary>
        /// Closes and opens TcpClient for a reconnection.
        /// </summary>
        public override void ReConnect() {
            // Errors while closing the old client are ignored. A failure in Connect below does
            // propagate.
            try {
                Thread.Sleep(100);
                _tcpClient.Close();
                _tcpClient = null;
            }
            catch (Exception) {
            }
            _tcpClient = new TcpClient() { ReceiveTimeout = 800, SendTimeout = 800 };
            Thread.Sleep(200);
            _tcpClient.Connect(_ipAdress, _port);
            int to = 0;
            while (!_tcpClient.Client.Connected && to < 100) { //sollen nur etwa 10 Sekunden sein
                Thread.Sleep(100);
                to++;
            }
            _networkStream = _tcpClient.GetStream();
            Thread.Sleep(100);
        }

        /// <summary>
        /// Same sizing as MBRTUTransport.RequestBytesToRead, including the 2 CRC bytes.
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
