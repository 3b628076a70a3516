using System.Text;

namespace LannoRel.Modbus
{
    /// <summary>
    /// Represents a general Modbus message frame. This is a wrapper class
    /// around the data packet frame.
    /// </summary>
    public class Message
    {
        private byte[] _buff;
        private ushort _transactionId;

        public Message()
        {
            // The default frame gets a 256-byte buffer, initially all zeros.
            _buff = new byte[256];
        }

        public Message(byte[] buffer)
        {
            // Stores the caller's array itself, not a copy, so later writes to that array show up
            // in this message.
            _buff = buffer;
            // Raises the id from 0, so a message built from a buffer starts with transaction id 1.
            _transactionId++;
        }

        /// <summary>
        /// Returns the first bytes of the buffer in hexadecimal notation.
        /// </summary>
        public override string ToString()
        {
            StringBuilder msg = new StringBuilder(11);
            // Shows at most the first 11 bytes, or fewer if the buffer is shorter.
            for (int i = 0; i < 11 && i < _buff.Length; i++)
            {
                // Hex without zero padding, each byte followed by a space. For example, 0x0A
                // prints as "A ".
                msg.Append(_buff[i].ToString("X") + " ");
            }
            return msg.ToString();
        }

        /// <summary>
        /// Gets or sets the buffer.
        /// </summary>
        /// <value>The buffer.</value>
        public byte[] Buffer
        {
            get { return _buff; }
            // Each assignment raises the transaction id by one, even when the same array is
            // assigned again.
            set { _buff = value; _transactionId++; }
        }

        /// <summary>
        /// Gets or sets the transaction id.
        /// </summary>
        /// <value>The transaction id.</value>
        public ushort TransactionId
        {
            get { return _transactionId; }
            set { _transactionId = value; }
        }
    }
}
