// Stand-in for a Middle Atlantic PDU: starts PduServer and takes changes to its readings on stdin.
using System;
using System.Globalization;
using System.Threading;

namespace Pdu
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Pdu <port> <username> <password> [outlets=8] [name]");
                return;
            }
            int port = int.Parse(args[0]);
            PduServer server = new PduServer(port, args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 8, args.Length > 4 ? args[4] : "PDU " + port);
            server.Start();
            Console.WriteLine("PDU on 127.0.0.1:{0}. Type: line <volts> | runtime <minutes> | condition [text] | outlets | quit", port);
            string line;
            while ((line = Console.ReadLine()) != "quit")
            {
                // Without a console to read, it runs until stopped.
                if (line == null) { Thread.Sleep(Timeout.Infinite); }
                string[] words = line.Trim().Split(' ', 2);
                string value = words.Length > 1 ? words[1].Trim() : string.Empty;
                switch (words[0])
                {
                    case "line": server.LineVolts = double.Parse(value, CultureInfo.InvariantCulture); break;
                    case "runtime": server.RuntimeMinutes = int.Parse(value); break;
                    case "condition": server.Condition = value; break;
                    case "outlets": lock (server.Outlets) { Console.WriteLine(string.Join(" ", Array.ConvertAll(server.Outlets, o => o ? "on" : "off"))); } break;
                    default: Console.WriteLine("unknown: " + line); break;
                }
            }
            server.Stop();
        }
    }
}
