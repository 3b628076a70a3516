using System;

namespace LannoRel.Modbus
{
    /// <summary>
    /// Exception thrown when a CRC check fails
    /// </summary>
    public class ModbusCrcException : Exception
    {
        /// <summary>
        /// The fixed default message is used when the caller gives no detail.
        /// </summary>
        public ModbusCrcException()
            : base("CrC error!")
        {
        }
        public ModbusCrcException(string message)
            : base(message)
        {
        }
    }


    /// <summary>
    /// This type is internal, so code outside this assembly cannot catch it by its own type, only
    /// as Exception.
    /// </summary>
    internal class ModbusErrorResponseException : Exception {
        public ModbusErrorResponseException()
            : base("Modbus ErrorResponse received!") {
        }
        public ModbusErrorResponseException(string message)
            : base(message) {
        }
        /// <summary>
        /// The code is written into the message in decimal. For example, code 2 gives "Modbus
        /// ErrorResponse 2 received!".
        /// </summary>
        public ModbusErrorResponseException(byte modbusErrorCode)
            : base("Modbus ErrorResponse " + modbusErrorCode + " received!") {
        }
    }

    /// <summary>
    /// Thrown when a response from multiple slaves is received and only one 
    /// response is expected.
    /// </summary>
    public class MultipleResponseException : Exception
    {
        /// <summary>
        /// Meant for the case where exactly one reply was expected but several slaves answered.
        /// </summary>
        public MultipleResponseException()
            : base("Get response from multiple slaves!")
        {
        }
        public MultipleResponseException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception to notify that there is no response from any slaves.
    /// </summary>
    public class NoResponseException : Exception
    {
        /// <summary>
        /// Differs from ResponseTimeoutException by its message only. Callers tell the two apart by
        /// type.
        /// </summary>
        public NoResponseException()
            : base("Didn't get a response from slaves!")
        {
        }

        public NoResponseException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception to notify that a response was not received within allowed time.
    /// </summary>
    public class ResponseTimeoutException : Exception
    {
        public ResponseTimeoutException()
            : base("Response Timeout reached!")
        {
        }

        public ResponseTimeoutException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a response is received but the device identifier does not match.
    /// This is either a slave-device ID for RTU/ASCII or a transaction ID for TCP
    /// </summary>
    public class WrongDeviceIdentifierException : Exception
    {
        public WrongDeviceIdentifierException() : base("DevId does not match!")
        {
        }

        public WrongDeviceIdentifierException(string message)
            : base(message)
        {
        }
    }
}
