// Stand-in for a Middle Atlantic PDU: its web console on 127.0.0.1, serving the pages that the driver
// reads and taking its switch requests. Line voltage, runtime and condition can be changed while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Pdu
{
    public class PduServer
    {
        private const string SessionCookie = "ASP.NET_SessionId";
        private readonly string username;
        private readonly string password;
        private readonly string name;
        /// <summary>Session id to whether it has signed in. Guarded by itself.</summary>
        private readonly Dictionary<string, bool> sessions = new Dictionary<string, bool>();
        private WebApplication app;

        public PduServer(int port, string username, string password, int outlets, string name)
        {
            Port = port;
            this.username = username;
            this.password = password;
            this.name = name;
            Outlets = new bool[outlets];
        }

        public int Port { get; }
        public double LineVolts { get; set; } = 120.0;
        public int RuntimeMinutes { get; set; } = 45;
        public string Condition { get; set; } = string.Empty;
        /// <summary>Outlet n is Outlets[n - 1].</summary>
        public bool[] Outlets { get; }
        public int Requests { get; private set; }

        public void Start()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port));
            app = builder.Build();
            app.Run(answer);
            app.StartAsync().Wait();
        }

        public void Stop()
        {
            app.StopAsync().Wait();
            app.DisposeAsync().AsTask().Wait();
        }

        private Task answer(HttpContext context)
        {
            HttpRequest request = context.Request;
            string path = request.Path.Value.Trim('/');
            string session = request.Cookies[SessionCookie] ?? string.Empty;
            bool signedIn;
            lock (sessions)
            {
                Requests++;
                if (path == "AFF.aspx/Login")
                {
                    session = Guid.NewGuid().ToString("N");
                    sessions[session] = false;
                    context.Response.Cookies.Append(SessionCookie, session);
                    return page(context, "<form action='/LI.aspx/CN'><input name='txtUser'><input name='txtPW' type='password'></form>");
                }
                if (!sessions.TryGetValue(session, out signedIn))
                {
                    return redirect(context, "/Login.aspx");
                }
                if (path == "LI.aspx/CN")
                {
                    signedIn = request.Query["txtUser"] == username && request.Query["txtPW"] == password;
                    sessions[session] = signedIn;
                    return redirect(context, signedIn ? "/AFF.aspx/Home" : "/Login.aspx?__INVALID__");
                }
                if (!signedIn)
                {
                    return redirect(context, "/Login.aspx");
                }
                if (path == "AFF.aspx/PING")
                {
                    // The ping ends the session.
                    sessions.Remove(session);
                    return page(context, "OK");
                }
            }
            lock (Outlets)
            {
                switch (path)
                {
                    case "AFF.aspx/INC":
                        return page(context, "<span id='restriction'>none</span>");
                    case "AO.aspx/PDUSTATUSPAGEDATAJSON":
                        // Output voltage, input frequency, battery capacity and temperature are
                        // fixed in this stub, and output load is ten percent per outlet switched
                        // on, where a real unit reports what it measures.
                        return page(context, string.Format(CultureInfo.InvariantCulture,
                            "<table><tr><td>Line Voltage</td><td id='inputVoltageVolt'>{0:0.0} V</td></tr><tr><td>Output Voltage</td><td>120.0 V</td></tr>" +
                            "<tr><td>Input Frequency</td><td>60.0 Hz</td></tr><tr><td>Output Load</td><td>{1} %</td></tr><tr><td>Battery Capacity</td><td>100 %</td></tr>" +
                            "<tr><td>Runtime</td><td>{2} min</td></tr><tr><td>Temperature</td><td>77.0 F</td></tr></table>",
                            LineVolts, Outlets.Count(o => o) * 10, RuntimeMinutes));
                    case "mainContent/status/cgi/PDUstatusGet.cgi":
                        return page(context, "<h3>Status</h3><p>" + WebUtility.HtmlEncode(Condition == string.Empty ? "Normal" : Condition) + "</p>");
                    case "system/cgi/DD.cgi":
                        // Model and firmware are fixed in this stub, where a real unit reports its
                        // own.
                        return page(context, request.Query["param"] == "3002"
                            ? "<table><tr><td>PDUID</td><td>RLNK-P920R-SP</td></tr><tr><td>Firmware</td><td>2.1.0</td></tr></table>"
                            : "<table><tr><td>IP Address</td><td>" + WebUtility.HtmlEncode(name) + "</td></tr></table>");
                    case "NQ.aspx/GetTable":
                        if (Outlets.Length == 0) { break; }
                        StringBuilder table = new StringBuilder("<table>");
                        for (int i = 1; i <= Outlets.Length; i++)
                        {
                            table.AppendFormat("<tr><td><div><button onclick=\"switchOutlet('{0}')\">{0}</button></div></td><td>{1}</td></tr>", i, Outlets[i - 1] ? "checked" : "unchecked");
                        }
                        return page(context, table.Append("</table>").ToString());
                    case "AFF.aspx/CS":
                        // "?3,'ON'" switches outlet 3 on.
                        Match match = Regex.Match(Uri.UnescapeDataString(request.QueryString.Value ?? string.Empty), @"^\?(\d+),'(ON|OFF)'$");
                        int outlet = match.Success ? int.Parse(match.Groups[1].Value) : 0;
                        if (outlet < 1 || outlet > Outlets.Length) { break; }
                        Outlets[outlet - 1] = match.Groups[2].Value == "ON";
                        return page(context, "OK");
                }
            }
            context.Response.StatusCode = 404;
            return Task.CompletedTask;
        }

        private static Task page(HttpContext context, string content)
        {
            context.Response.ContentType = "text/html";
            return context.Response.WriteAsync(content);
        }

        private static Task redirect(HttpContext context, string location)
        {
            context.Response.Redirect(location);
            return Task.CompletedTask;
        }
    }
}
