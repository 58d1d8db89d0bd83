/*
 * Runs the platform from a console in place of a host. A host entity prints each device it is
 * handed and records paired ones by id. Setup steps and visible items are listed, then id=value
 * arguments are typed by each item's default and applied as the basicSetup step. A read loop runs
 * bank commands on recorded devices, switches native power by reapplying every value, toggles
 * debugging or tries a mode interlock, until quit or end of input; then the platform is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.MiddleAtlantic.Platform;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates the platform, shows its setup, applies the values given as
    /// id=value arguments, prints each pairing and update handed to the host, and takes commands.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Keyed by device id, so pairing the same id again replaces the earlier entry.
            ConcurrentDictionary<string, DriverEntity> devices = new ConcurrentDictionary<string, DriverEntity>();
            DriverEntity host = new DriverEntity("host");
            // Only paired devices are recorded here, so a command can reach a device only after
            // its pairing has come in.
            host.DevicePaired += d => { devices[d.Id] = d; print("paired", d); };
            host.DeviceChanged += d => print("update", d);
            Platform platform = new Platform(new DriverControllerCreationArgs(host), new DriverImplementationResources(Console.Out));
            DataDrivenConfigurationController setup = platform.ConfigurationController;
            Console.WriteLine("Steps: {0}; learn more: {1}", string.Join(", ", setup.Definition.Steps), setup.Definition.LearnMoreUrl);
            foreach (ConfigurationItem item in setup.Definition.Items.Where(i => !i.Hidden))
            {
                Console.WriteLine("  {0} ({1}) = {2} : {3}", item.Id, item.Label, item.Value, item.Description);
            }

            // Kept for the whole run: the native command changes one entry and applies the full
            // set again, so argument values are sent once more each time.
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
            foreach (string[] pair in args.Select(a => a.Split('=', 2)))
            {
                // The item's default decides the type; an unknown id has no default, so kind is
                // null and the text stays a string.
                object kind = setup.Definition.Items.FirstOrDefault(i => i.Id == pair[0])?.Default?.Value;
                // For example, pollingSeconds=60 has a long default and gives 60L. nativePower=on
                // has a bool default and gives true; any text but true or on gives false. Split
                // with a limit of 2 keeps later '=' signs in the value.
                values[pair[0]] = new DriverEntityValue(kind is long ? long.Parse(pair[1]) : kind is bool ? (object)(pair[1] == "true" || pair[1] == "on") : pair[1]);
            }
            apply(setup, values);

            Console.WriteLine("Commands: on|off|toggle|cycle <device> <bank> | native on|off | debug on|off | interlock | quit");
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                DriverEntity device = null;
                Action command = null;
                // The key is bank then verb: "cycle rack1 3" looks up command "3.cycle" on device
                // rack1. That key matches the label-number prefix under which each bank's commands
                // are stored.
                if (words.Length == 3 && devices.TryGetValue(words[1], out device) && device.Commands.TryGetValue(words[2] + "." + words[0], out command))
                {
                    command();
                }
                else if (words.Length == 2 && words[0] == "native")
                {
                    values["nativePower"] = new DriverEntityValue(words[1] == "on");
                    apply(setup, values);
                }
                else if (words.Length == 2 && words[0] == "debug")
                {
                    platform.setDebugging(words[1] == "on");
                }
                else if (line == "interlock")
                {
                    // A new interlock is made each time this command runs, so the first Current
                    // shows only that new object's state.
                    CPLLCSDKDeviceListInterlock modes = new CPLLCSDKDeviceListInterlock(platform, new SOLNOTECListButtonsDevice() { ID = "modes", Name = "Modes", coverType = "round" }, "mode") { onConsole = Console.WriteLine };
                    Console.WriteLine("Current: '{0}'", modes.Current);
                    foreach (string mode in new[] { "Auto", "Eco" })
                    {
                        modes.setMode(mode);
                        Console.WriteLine("Current: '{0}'", modes.Current);
                    }
                }
                else
                {
                    Console.WriteLine("unknown: " + line);
                }
            }
            // Reached on quit or when input ends, as ReadLine then returns null.
            platform.Dispose();
        }

        private static void apply(DataDrivenConfigurationController setup, Dictionary<string, DriverEntityValue?> values)
        {
            ConfigurationItemErrors errors = setup.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.SetUpOneStep, "basicSetup", values);
            // Null errors means the step was taken; otherwise each item id is shown with its
            // error.
            Console.WriteLine(errors == null ? "Setup applied" : "Setup errors: " + string.Join(", ", errors.Select(e => e.Key + "=" + e.Value)));
        }

        private static void print(string kind, DriverEntity device)
        {
            // Values are sorted by key so each device prints in a stable order.
            Console.WriteLine("{0} {1} [{2}] {3}", kind, device.Id, device.Category, string.Join(" ", device.Values.OrderBy(v => v.Key).Select(v => v.Key + "=" + v.Value)));
        }
    }
}
