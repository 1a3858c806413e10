using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DronesMod.Tests
{
    /// <summary>
    /// The plug-in's statics and Harmony patches live once per process, so one host runs for all
    /// tests. It starts as the game does: the plug-in is loaded before the game world exists, the
    /// world follows 2 s later, and after 13 s of frames the drones are registered.
    /// </summary>
    public class World
    {
        public static readonly string[] Drones = { "Stun Drone", "Heal Drone", "Defense Drone", "Lucky Drone", "Feather Monster Drone" };
        public readonly Host Host;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dronesmod-" + Guid.NewGuid().ToString("N"));
        int count;

        public World()
        {
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            File.WriteAllText(Path.Combine(Root, "config", "user.dronesmod.cfg"),
                "[General]\nCharges = 3\nSecondsPerCharge = 1\n[Heal Drone]\nCharges = 3\n" +
                "[Defense Drone]\nCharges = 2\nSecondsPerCharge = 1\n[Feather Drone]\nSecondsPerChargeHeld = 1\n");
            File.WriteAllText(Path.Combine(Root, "config", "DronesMod_purchases.txt"), "s9|itemsPurchased|Lucky Drone=2\n");
            Host = new Host(Root, false);
            Host.Wait(2.1f);
            Host.BuildWorld();
            Host.Run("player me");
            Host.Wait(11f);
        }

        public string Run(string command) { return Host.Run(command); }

        /// <summary>A new player, enemy or valuable with a name of its own.</summary>
        public string Spawn(string kind, string args = "")
        {
            string name = kind + ++count;
            Run(kind + " " + name + args);
            return name;
        }

        public T Get<T>(string name) { return Host.Find(name).GetComponentInChildren<T>(); }

        /// <summary>Bought and spawned next to NEAR.</summary>
        public GameObject Buy(string item, string near)
        {
            Run("buy " + item + " " + near);
            return Host.Item(item);
        }

        /// <summary>Bought, given 2 s for its battery to be set up, then switched on.</summary>
        public GameObject BuyOn(string item, string near)
        {
            GameObject drone = Buy(item, near);
            Host.Wait(2.1f);
            Switch(drone, true);
            return drone;
        }

        public static void Switch(GameObject drone, bool on) { drone.GetComponent<ItemToggle>().ToggleItem(on, -1); }

        /// <summary>Ends a test's drone, so the drones of one test do not act in another.</summary>
        public void Done(params GameObject[] drones)
        {
            foreach (GameObject d in drones) { Switch(d, false); UnityEngine.Object.Destroy(d); }
            Host.Wait(0.1f);
        }

        public string[] LogSince(int mark) { return Host.Log.Skip(mark).ToArray(); }

        /// <summary>Runs the host program as a user does, on ROOT, with the commands on standard input.</summary>
        public static string RunHost(string root, string input)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" \"" + root + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }

    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<World> { }
}
