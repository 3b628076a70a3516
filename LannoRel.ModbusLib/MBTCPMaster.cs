namespace LannoRel.Modbus {
    /// <summary>
    /// Modbus TCP Master device.
    /// </summary>
    public class MBTCPMaster : MBMaster {
        /// <summary>
        /// Holds the same instance passed to the base constructor, so TcpTransport returns exactly
        /// the transport the base uses.
        /// </summary>
        private readonly MBTransport _tcpTransport;

        /// <summary>
        /// Initializes a new instance of the <see cref="MBTCPMaster"/> class.
        /// </summary>
        /// <param name="tcpTransport">The TCP transport.</param>
        public MBTCPMaster(MBTransport tcpTransport)
            : base(tcpTransport) {
            _tcpTransport = tcpTransport;
        }

        /// <summary>
        /// Gets the MBTCP transport.
        /// </summary>
        /// <value>The TCP transport.</value>
        public MBTransport TcpTransport {
            get { return _tcpTransport; }
        }
    }
}
