namespace LannoRel.Modbus
{
    /// <summary>
    /// Base class of the Modbus masters. Holds the transport and hands
    /// the frames on to it.
    /// </summary>
    public class Modbus
    {
        /// <summary>
        /// ResponseBytesToRead matches on these codes and on their exception forms with 0x80 set.
        /// </summary>
        public const byte MODBUS_READ_INPUT_REGISTERS = 0x04;
        public const byte MODBUS_WRITE_SINGLE_REGISTERS = 0x06;
        public const byte MODBUS_WRITE_HOLDING_REGISTERS = 0x10;
        public const byte MODBUS_READ_DEVICE_IDENTIFICATION = 0x2B;
        public const byte MODBUS_READ_DEVICE_IDENTIFICATION_SUBFUNCTIONCODE = 0x0E;

        private readonly MBTransport _transport;

        public Modbus(MBTransport transport)
        {
            _transport = transport;
        }

        /// <summary>
        /// Gets the transport the frames are sent and received through.
        /// </summary>
        public MBTransport Transport
        {
            get { return _transport; }
        }

        /// <summary>
        /// These forward to the transport unchanged, so its exceptions, for example timeouts and
        /// CRC errors, reach the caller.
        /// </summary>
        public bool SendFrame(Message message)
        {
            return _transport.SendFrame(message);
        }

        public bool ReceiveFrame(Message message)
        {
            return _transport.ReceiveFrame(message);
        }

        public bool ReceiveFrameObjects(Message message)
        {
            return _transport.ReceiveFrameObjects(message);
        }

        public void ResetTransferBuffer()
        {
            _transport.ResetTransferBuffer();
        }
    }
}
