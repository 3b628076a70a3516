/*
 * Defines what a Modbus transport provides for MBMaster: sending and receiving frames, resetting
 * buffers, and opening, closing, reconnecting and disposing the port. It also supplies a log
 * writer and ResponseBytesToRead. ResponseBytesToRead tells a receiver how many bytes remain after
 * a frame's first three, based on the function code and, for 0x42 and 0x45, the subfunction byte.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace LannoRel.Modbus
{
    /// <summary>
    /// Base class for the modbus transports.
    /// </summary>
    public abstract class MBTransport
    {

        #region Log functions
        /// <summary>
        /// Static, so only the first log write in the process creates the file and its header; all
        /// later writes from any transport append.
        /// </summary>
        static bool _bWriteLogWasRun;
        /// <summary>
        /// Opens the log for each entry in the temp folder, named after the text before the first
        /// comma of the assembly's full name plus ".log". Each line starts with the time of day.
        /// The first write also adds a header with the assembly, start date, user and machine,
        /// underlined with dashes of the same length.
        /// </summary>
        public void Write2Log(string value)
        {
            Monitor.Enter(this);
            try
            {
                string fileName = Assembly.GetExecutingAssembly().ToString();
                fileName = fileName.Split(',')[0];
                FileStream filestream = new FileStream(Path.GetTempPath()
                    + fileName + ".log",
                    _bWriteLogWasRun ? FileMode.Append : FileMode.Create);
                DateTime now = DateTime.Now;
                StreamWriter streamWriter = new StreamWriter(filestream);
                if (!_bWriteLogWasRun)
                {
                    streamWriter.WriteLine("LogFile: for "
                        + Assembly.GetExecutingAssembly());
                    string s = "Started at " + now.ToLongDateString();
                    s += " from " + Environment.UserName;
                    s += " on Computer " + Environment.MachineName;
                    streamWriter.WriteLine(s);
                    s = new string('-', s.Length);
                    streamWriter.WriteLine(s);
                    _bWriteLogWasRun = true;
                }
                streamWriter.WriteLine(now.TimeOfDay + ": " + value);
                streamWriter.Close();
                filestream.Close();
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        #endregion
        #region Implementation
        /// <summary>
        /// Writes data to modbus.
        /// </summary>
        /// <param name="modbusmessage">data</param>
        /// <returns>True if success, otherwise false.</returns>
        public abstract bool SendFrame(Message modbusmessage);

        /// <summary>
        /// Reads data from device.
        /// </summary>
        /// <param name="modbusmessage">response</param>
        /// <returns>True if success, otherwise false.</returns>
        public abstract bool ReceiveFrame(Message modbusmessage);

        /// <summary>
        /// MBMaster calls this instead of ReceiveFrame when a read-device-identification reply is
        /// expected.
        /// </summary>
        public abstract bool ReceiveFrameObjects(Message modbusmessage);

        public abstract void ResetTransferBuffer();


        public abstract void Dispose();
        public abstract void ClosePort();
        public abstract void OpenPort();
        /// <summary>
        /// MBMaster.TransferRawCommand calls this after an IOException, before its next attempt.
        /// </summary>
        public abstract void ReConnect();



        #endregion

        /// <summary>
        /// Expects at least three bytes: address, function code, and a third byte that is the byte
        /// count for input-register reads and 0x11, and the subfunction for 0x42 and 0x45. Example:
        /// an input-register reply with byte count 4 returns 5. Exception replies (function with
        /// 0x80 set) return 1. Read-device-identification replies and unlisted subfunctions of 0x42
        /// and 0x45 return 0. Any other function code resets the buffer and throws
        /// NotImplementedException, which MBMaster's retry and search code catch.
        /// </summary>
        public int ResponseBytesToRead(byte[] frameStart)
        {
            byte functionCode = frameStart[1];
            byte numberOfBytes = frameStart[2];
            int responseBytesToRead = 0;
            string msg;
            switch (functionCode)
            {
                case Modbus.MODBUS_READ_INPUT_REGISTERS:
                    {
                        responseBytesToRead = numberOfBytes + 1;
                    }
                    break;

                case Modbus.MODBUS_WRITE_SINGLE_REGISTERS:
                    {
                        responseBytesToRead = 4;
                    }
                    break;
                case 0x08:
                case Modbus.MODBUS_WRITE_HOLDING_REGISTERS:
                    {
                        responseBytesToRead = 4;
                    }
                    break;

                case 0x11:
                    {
                        responseBytesToRead = numberOfBytes + 1;
                    }
                    break;
                case Modbus.MODBUS_READ_DEVICE_IDENTIFICATION:
                    break;
                case 0x41:
                    {
                        responseBytesToRead = 5;
                    }
                    break;
                case 0x42:
                    {
                        switch (numberOfBytes)
                        {
                            case 0x01:
                                responseBytesToRead = 1;
                                break;
                            case 0x02:
                            case 0x03:
                                responseBytesToRead = 13;
                                break;
                            case 0x04:
                                responseBytesToRead = 28;
                                break;
                        }
                        break;

                    }
                case 0x45:
                    {
                        switch (numberOfBytes)
                        {
                            case 0x00:
                                responseBytesToRead = 3;
                                break;
                            case 0x20:
                                responseBytesToRead = 2;
                                break;
                            case 0x21:
                                break;
                            case 0x22:
                                responseBytesToRead = 4;
                                break;
                            case 0x23:
                                responseBytesToRead = 6;
                                break;
                        }
                        break;
                    }
                case (Modbus.MODBUS_READ_INPUT_REGISTERS | 0x80):
                case (Modbus.MODBUS_WRITE_SINGLE_REGISTERS | 0x80):
                case (Modbus.MODBUS_WRITE_HOLDING_REGISTERS | 0x80):
                case (0x41 | 0x80):
                case (0x42 | 0x80):
                case (0x45 | 0x80):
                    {
                        responseBytesToRead = 1;
                        break;
                    }
                default:
                    {
                        msg = string.Format("Function code {0} not supported.", functionCode);
                        ResetTransferBuffer();
                        throw new NotImplementedException(msg);
                    }

            }
            return responseBytesToRead;
        }







    }
}
