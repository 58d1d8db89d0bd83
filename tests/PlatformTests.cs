using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Pdu;
using SOLNOTEC.SDK.MiddleAtlantic.Platform;
using Xunit;

namespace Tests
{
    /// <summary>Each test does the host's part, as the example does.</summary>
    public class PlatformTests : IDisposable
    {
        private readonly DriverEntity host = new DriverEntity("host");
        /// <summary>
        /// Each entry is (event kind, device) in arrival order; every access locks the list so the
        /// event handlers and waitFor's polling don't interleave.
        /// </summary>
        private readonly List<(string, DriverEntity)> seen = new List<(string, DriverEntity)>();
        /// <summary>
        /// The console is wrapped in TextWriter.Synchronized so concurrent trace writes are
        /// serialized; the debugging test compares its length before and after a command.
        /// </summary>
        private readonly StringWriter console = new StringWriter();
        private readonly Platform platform;
        /// <summary>
        /// The credentials must match the ones TestPdu.start gives PduServer; tests overwrite
        /// controllerAuto to provoke a refused login.
        /// </summary>
        private readonly Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>()
        {
            { "controllerUserName", new DriverEntityValue("admin") },
            { "controllerAuto", new DriverEntityValue("secret") }
        };

        public PlatformTests()
        {
            host.DevicePaired += d => { lock (seen) { seen.Add(("paired", d)); } };
            host.DeviceChanged += d => { lock (seen) { seen.Add(("update", d)); } };
            platform = new Platform(new DriverControllerCreationArgs(host), new DriverImplementationResources(TextWriter.Synchronized(console)));
        }

        public void Dispose()
        {
            platform.Dispose();
        }

        /// <summary>
        /// Puts the host list and native-power flag into values and applies everything as the
        /// single basicSetup step. Hosts are semicolon-separated host:port entries. The result maps
        /// keys to error codes and is null when the setup is accepted.
        /// </summary>
        private ConfigurationItemErrors apply(string hosts, bool nativePower = true)
        {
            values["hostInformation"] = new DriverEntityValue(hosts);
            values["nativePower"] = new DriverEntityValue(nativePower);
            return platform.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.SetUpOneStep, "basicSetup", values);
        }

        /// <summary>The last device handed to the host under the id, once it shows the value.</summary>
        private DriverEntity waitFor(string kind, string id, string value, object expected, int seconds = 10)
        {
            DriverEntity found = null;
            // Polls every 50 ms through TestPdu.wait and only checks the latest entry of that kind
            // for the id, so a later entry with another value hides an earlier match. Equals
            // compares boxed values, so expected must have the same type, e.g. bool false, not
            // "false".
            Assert.True(TestPdu.wait(() =>
            {
                lock (seen) { found = seen.LastOrDefault(s => s.Item1 == kind && s.Item2.Id == id).Item2; }
                return found != null && found.Values.TryGetValue(value, out DriverEntityValue? v) && Equals(v?.Value, expected);
            }, seconds), kind + " " + id + " " + value);
            return found;
        }

        [Fact]
        public void SetupOffersItsItemsWithTheLearnMoreLink()
        {
            ConfigurationDefinition setup = platform.ConfigurationController.Definition;
            Assert.Equal(new[] { "Host Information", "Username", "Password", "Low Runtime Minutes", "Polling Seconds", "Native Power" }, setup.Items.Select(i => i.Label));
            Assert.Equal(new[] { "basicSetup" }, setup.Steps);
            Assert.StartsWith("https://", setup.LearnMoreUrl);
        }

        [Fact]
        public void SetupReportsAnEmptyHostListAndARefusedLoginAndPassesAnUnreachableUnit()
        {
            PduServer server = TestPdu.start();
            // A host list of only whitespace counts as empty and is marked required.
            Assert.Equal("required", apply(" ")["hostInformation"]);

            values["controllerAuto"] = new DriverEntityValue("wrong");
            ConfigurationItemErrors errors = apply("localhost:" + server.Port);
            // A refused login marks both credential keys, username first.
            Assert.Equal(new[] { "controllerUserName", "controllerAuto" }, errors.Where(e => e.Value == "invalidLogin").Select(e => e.Key));

            values["controllerAuto"] = new DriverEntityValue("secret");
            Assert.Null(apply("127.0.0.1:9; localhost:" + server.Port));
            waitFor("paired", "localhost", "1.on", false);
            Assert.DoesNotContain(seen, s => s.Item2.Id.StartsWith("127_0_0_1"));
            server.Stop();
        }

        [Fact]
        public void NativePowerPairsSensorsAndBanksThatTheHostSwitches()
        {
            PduServer server = TestPdu.start();
            // At 85 line volts the unit reports it is on battery but not low. The sensor's name
            // comes from the server name "Rack <port>" set in TestPdu.start.
            server.LineVolts = 85;
            apply("127.0.0.1:" + server.Port);
            DriverEntity onBattery = waitFor("paired", "middle-atlantic-127_0_0_1-onbattery", "state", true);
            Assert.Equal(("BinarySensor", "Rack " + server.Port + " On Battery"), (onBattery.Category, onBattery.Values["name"].ToString()));
            waitFor("paired", "middle-atlantic-127_0_0_1-lowbattery", "state", false);
            DriverEntity controller = waitFor("paired", "127_0_0_1", "8.on", false);
            Assert.Equal("PowerController", controller.Category);

            // Commands are 1-based and server.Outlets is 0-based, so "2.on" switches Outlets[1].
            controller.Commands["2.on"]();
            waitFor("update", "127_0_0_1", "2.on", true);
            Assert.True(TestPdu.wait(() => server.Outlets[1]));
            controller.Commands["2.toggle"]();
            Assert.True(TestPdu.wait(() => !server.Outlets[1]));
            controller.Commands["3.on"]();
            Assert.True(TestPdu.wait(() => server.Outlets[2]));
            // A cycle turns the outlet off, keeps it off for at least 3 s, and turns it back on
            // within the following 5 s.
            controller.Commands["3.cycle"]();
            Assert.True(TestPdu.wait(() => !server.Outlets[2]));
            Thread.Sleep(3000);
            Assert.False(server.Outlets[2]);
            Assert.True(TestPdu.wait(() => server.Outlets[2], 5));
            server.Stop();
        }

        [Fact]
        public void RelaysShowEightOutletsAndSwitchingNativePowerPairsAgain()
        {
            // The server has 10 outlets, but without native power the unit shows only relay1 to
            // relay8, named "1" to "8". relay2 is on because Outlets[1] is set.
            PduServer server = TestPdu.start(10);
            server.Outlets[1] = server.Outlets[8] = true;
            apply("127.0.0.1:" + server.Port, false);
            DriverEntity relays = waitFor("paired", "127_0_0_1", "relay2.on", true);
            Assert.Equal(true, relays.Values["available"]?.Value);
            Assert.Equal(Enumerable.Range(1, 8).Select(n => n.ToString()), Enumerable.Range(1, 8).Select(n => relays.Values["relay" + n + ".name"].ToString()));
            Assert.False(relays.Values.ContainsKey("relay9.on"));

            apply("127.0.0.1:" + server.Port, true);
            // Switching native power on pairs the same id again as a PowerController, now with
            // outlet 9, which is on through Outlets[8].
            Assert.Equal("PowerController", waitFor("paired", "127_0_0_1", "9.on", true).Category);

            // A changed port links the unit again; a removed unit is no longer polled.
            PduServer moved = TestPdu.start(10);
            // Same host on a new port keeps the id 127_0_0_1; requests reaching the new server and
            // an available=true update show it was linked again.
            apply("127.0.0.1:" + moved.Port);
            Assert.True(TestPdu.wait(() => moved.Requests > 0));
            waitFor("update", "127_0_0_1", "available", true);
            apply("localhost:" + server.Port);
            // Replacing the host with localhost drops 127_0_0_1, whose last update reports it
            // unavailable.
            waitFor("update", "127_0_0_1", "available", false);
            server.Stop();
            moved.Stop();
        }

        [Fact]
        public void DebuggingSendsTheTraceToTheConsoleUntilSwitchedOff()
        {
            PduServer server = TestPdu.start();
            apply("127.0.0.1:" + server.Port);
            DriverEntity controller = waitFor("paired", "127_0_0_1", "1.on", false);
            platform.setDebugging(true);
            controller.Commands["1.on"]();
            Assert.True(TestPdu.wait(() => console.ToString().Contains("Middle Atlantic : setOutlet : outlet=1 on=True")));

            platform.setDebugging(false);
            // The pause lets trace output from earlier calls finish before the length is taken, so
            // any growth after 1.off would come from that command.
            Thread.Sleep(200);
            int length = console.ToString().Length;
            controller.Commands["1.off"]();
            waitFor("update", "127_0_0_1", "1.on", false);
            Assert.Equal(length, console.ToString().Length);
            server.Stop();
        }

        [Fact]
        public void DisposeStopsAPendingPowerCycle()
        {
            PduServer server = TestPdu.start();
            server.Outlets[0] = true;
            apply("127.0.0.1:" + server.Port);
            waitFor("paired", "127_0_0_1", "1.on", true).Commands["1.cycle"]();
            Assert.True(TestPdu.wait(() => !server.Outlets[0]));
            platform.Dispose();
            // Six seconds exceed the cycle's off time seen in the power test, so the outlet would
            // be back on had Dispose not stopped the cycle.
            Thread.Sleep(6000);
            Assert.False(server.Outlets[0]);
            server.Stop();
        }
    }
}
