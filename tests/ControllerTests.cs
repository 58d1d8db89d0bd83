/*
 * Drives SOLNOTECMiddleAtlantic against a PduServer on the loopback address and checks what it
 * reads, switches and reports. The link helper sets a one-second poll and collects the devices
 * passed to onAdd and onUpdate, taking a lock on each list as it adds. Each test disposes the
 * controller and stops its server at the end.
 */
using System.Collections.Generic;
using Pdu;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
    public class ControllerTests
    {
        private static SOLNOTECMiddleAtlantic link(PduServer server, List<SOLNOTECBaseDevice> added, List<SOLNOTECBaseDevice> updated)
        {
            SOLNOTECMiddleAtlantic controller = new SOLNOTECMiddleAtlantic() { pollingSeconds = 1 };
            controller.onAdd = d => { lock (added) { added.Add(d); } };
            controller.onUpdate = d => { lock (updated) { updated.Add(d); } };
            Assert.True(controller.Link("127.0.0.1", "admin", "secret", server.Port));
            return controller;
        }

        [Fact]
        public void LinkReadsSwitchesAndFollowsTheUnitOfflineAndBack()
        {
            PduServer server = TestPdu.start(10);
            List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
            SOLNOTECMiddleAtlantic controller = link(server, added, new List<SOLNOTECBaseDevice>());

            // The expected values match the server's default line voltage, and its fixed output
            // voltage, frequency and temperature rows.
            Assert.Equal(new double[] { 120, 120, 60, 77 }, new[] { controller.LineVoltage, controller.OutputVoltage, controller.Frequency, controller.Temperature });
            Assert.Equal(45, controller.RuntimeMinutes);
            // Model and firmware are the row values the server returns for param 3002.
            Assert.Equal(("RLNK-P920R-SP", "2.1.0", "Rack " + server.Port), (controller.Model, controller.FirmwareVersion, controller.Name));
            // Twelve devices for ten outlets means two devices besides the outlets.
            Assert.Equal(12, added.Count);
            Assert.Equal("Rack " + server.Port + " On Battery", controller.OnBattery.Name);

            // The controller's outlets are keyed by outlet number, so outlet 2 is the server's
            // Outlets[1].
            controller.setOutlet(2, true);
            Assert.True(server.Outlets[1]);
            Assert.True(controller.Outlets[2].isOn);

            server.Stop();
            // Once the server is gone its requests fail. The controller is expected to go offline
            // and mark every outlet unavailable.
            Assert.True(TestPdu.wait(() => !controller.isOnline));
            Assert.All(controller.Outlets.Values, o => Assert.False(o.isAvailable));
            // A fresh unit on the same port has none of the old sessions.
            server = TestPdu.start(10, server.Port);
            Assert.True(TestPdu.wait(() => controller.isOnline, 20));
            Assert.All(controller.Outlets.Values, o => Assert.True(o.isAvailable));
            controller.Dispose();
            server.Stop();
        }

        [Fact]
        public void LoginIsCheckedAndARefusedLinkIsReported()
        {
            PduServer server = TestPdu.start();
            SOLNOTECMiddleAtlantic controller = new SOLNOTECMiddleAtlantic();
            Assert.True(controller.checkLogin("127.0.0.1", "admin", "secret", server.Port));
            Assert.False(controller.checkLogin("127.0.0.1", "admin", "wrong", server.Port));
            // Nothing listens on port 9, so checkLogin gives null for no answer, as against false
            // for a refused login.
            Assert.Null(controller.checkLogin("127.0.0.1", "admin", "secret", 9));

            bool refused = false;
            controller.onInvalidLogin = () => refused = true;
            // A wrong password makes Link return false and call onInvalidLogin.
            Assert.False(controller.Link("127.0.0.1", "admin", "wrong", server.Port));
            Assert.True(refused);
            controller.Dispose();
            server.Stop();
        }

        [Fact]
        public void BatterySensorsFollowLineVoltageRuntimeAndConditions()
        {
            PduServer server = TestPdu.start();
            List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();
            SOLNOTECMiddleAtlantic controller = link(server, new List<SOLNOTECBaseDevice>(), updated);
            (bool, bool) read(double line, int runtime, string condition)
            {
                server.LineVolts = line;
                server.RuntimeMinutes = runtime;
                server.Condition = condition;
                controller.Refresh();
                return (controller.OnBattery.isActive, controller.BatteryLow.isActive);
            }

            // At 85 V OnBattery is set, and BatteryLow follows runtime: off at 6 minutes, on at 5.
            // At 120 V a 5-minute runtime sets neither. The condition Replace battery sets
            // BatteryLow on line power, while Fan running does not.
            Assert.Equal((true, false), read(85, 6, ""));
            Assert.Equal((true, true), read(85, 5, ""));
            Assert.Equal((false, false), read(120, 5, ""));
            Assert.Equal((false, true), read(120, 45, "Replace battery"));
            Assert.Equal((false, false), read(120, 45, "Fan running"));
            // Both sensors changed during the reads, so each must have reached onUpdate.
            Assert.Contains(controller.BatteryLow, updated);
            Assert.Contains(controller.OnBattery, updated);
            controller.Dispose();
            server.Stop();
        }

        [Fact]
        public void ASwitchedStateIsHeldAgainstAPollThatStillShowsTheOldOne()
        {
            PduServer server = TestPdu.start();
            SOLNOTECMiddleAtlantic controller = link(server, new List<SOLNOTECBaseDevice>(), new List<SOLNOTECBaseDevice>());
            controller.setOutlet(1, true);
            // Locks the same array that PduServer locks while serving outlet pages. The next
            // Refresh then sees outlet 1 off, though the controller has just switched it on.
            lock (server.Outlets) { server.Outlets[0] = false; }
            controller.Refresh();
            Assert.True(controller.Outlets[1].isOn);
            // No other outlet reads on, so the held state stayed on outlet 1.
            Assert.DoesNotContain(controller.Outlets.Values, o => o.Number != 1 && o.isOn);
            controller.Dispose();
            server.Stop();
        }
    }
}
