/*
 * Adds an RTU master that builds a default MBRTUTransport when given none and exposes the
 * transport it was given through RtuTransport.
 */
namespace LannoRel.Modbus
{
    /// <summary>
    /// An instance of Modbus RTU master.
    /// </summary>
    public class MBRTUMaster : MBMaster
    {

        readonly MBTransport _rtuTransport;
        public MBRTUMaster()
            : this(new MBRTUTransport())
        {
        }

        public MBRTUMaster(MBTransport rtuTransport)
            : base(rtuTransport)
        {
            _rtuTransport = rtuTransport;
        }
        public MBTransport RtuTransport => _rtuTransport;
    }
}
