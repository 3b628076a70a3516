using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LannoRel.Modbus.Tests
{
    /// <summary>
    /// Starts a peer for a test: a stand-in behind a pseudo serial port made by socat,
    /// or the Modbus stand-in on TCP; stops it when disposed.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Killed in Dispose; the peer is never stopped any other way.
        /// </summary>
        private readonly Process _process;
        private readonly Func<bool> _running;

        public string Port { get; private set; }

        private StandIn(string file, string arguments, string port, Func<bool> running)
        {
            Port = port;
            _running = running;
            _process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
            WaitFor(running ?? (() => File.Exists(port)), true);
        }

        private static void WaitFor(Func<bool> running, bool state)
        {
            // At most 100 polls of 50 ms, so about 5 s. It returns quietly whether or not the
            // state was reached.
            for (int i = 0; i < 100 && running() != state; i++) Thread.Sleep(50);
        }

        /// <summary>
        /// A pseudo serial port at port whose other end is the given socat address;
        /// running, when given, tells when the peer is up, and down again after it is stopped.
        /// </summary>
        public static StandIn Serial(string port, string peer, Func<bool> running = null)
        {
            // raw,echo=0 passes bytes unchanged and sends nothing back. The peer is quoted because
            // an EXEC address holds spaces.
            return new StandIn("socat", "pty,raw,echo=0,link=" + port + " \"" + peer + "\"", port, running);
        }

        /// <summary>
        /// The Modbus device stand-in on a pseudo serial port in the temp folder.
        /// </summary>
        public static StandIn ModbusRtu(string options)
        {
            return Serial(Path.Combine(Path.GetTempPath(), "lannorel-mb-" + Guid.NewGuid().ToString("N")),
                "EXEC:mono " + Exe("ModbusDevice.exe") + " " + options + " rtu");
        }

        /// <summary>
        /// The Modbus device stand-in on 127.0.0.1:tcpPort, up while it accepts.
        /// </summary>
        public static StandIn ModbusTcp(int tcpPort)
        {
            return new StandIn("mono", Exe("ModbusDevice.exe") + " tcp " + tcpPort, null, () =>
            {
                try
                {
                    // A connection that is accepted counts as up; one refused counts as down.
                    new TcpClient("127.0.0.1", tcpPort).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public static string Exe(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public void Dispose()
        {
            // Kill and wait for exit first, so the probe and the link file are checked only after
            // the peer is gone.
            _process.Kill();
            _process.WaitForExit();
            if (_running != null) WaitFor(_running, false);
            // Port is null for TCP, so only a serial link file is deleted.
            if (Port != null) File.Delete(Port);
        }
    }
}
