using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Pdu;

namespace Tests
{
    /// <summary>Starts the PDU stand-in on a free port, and waits for what a test expects.</summary>
    public static class TestPdu
    {
        public static PduServer start(int outlets = 8, int port = 0)
        {
            if (port == 0)
            {
                // Binding to port 0 lets the OS pick a free port. The listener is stopped before
                // the server takes that port.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            PduServer server = new PduServer(port, "admin", "secret", outlets, "Rack " + port);
            server.Start();
            return server;
        }

        public static bool wait(Func<bool> condition, int seconds = 10)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before any sleep, then every 50 ms; after more than the
            // given seconds it returns false.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) { return false; }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
