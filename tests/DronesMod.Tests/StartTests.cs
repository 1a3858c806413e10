/*
 * Covers plugin start-up, item registration and the one-time item dump. The first test starts two
 * separate host runs in a fresh temporary root with scripted commands and reads their output. The
 * other tests read the shared host's log, or call members of DronesMod.Registrar and
 * DronesMod.Dumper by reflection and restore any static they change. Log order is checked with
 * FindIndex, so "waiting" must come before "DONE" and the dump after registration.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Xunit;

namespace DronesMod.Tests
{
    /// <summary>J1 loading, J2 registration, J13 the one-time dump (and J5 across a restart).</summary>
    [Collection("world")]
    public class StartTests
    {
        readonly World w;
        public StartTests(World w) { this.w = w; }

        static readonly Type Registrar = typeof(Plugin).Assembly.GetType("DronesMod.Registrar");

        [Fact]
        public void HostStartLoadsThePluginWithItsSettingsAndKeepsPurchasesOverARestart()
        {
            // A fresh folder makes the first run start with no config and no purchases file.
            string root = Path.Combine(Path.GetTempPath(), "dronesmod-start-" + Guid.NewGuid().ToString("N"));
            string first = World.RunHost(root, "player bob\nwait 11\nbuy Stun Drone bob\nwait 1.5\n");
            Assert.Contains("Drones mod loaded (Stun, Heal, Defense, Lucky, Feather). F8 = dump drone state", first);
            Assert.Contains("[DefenseGuard] patched PlayerHealth.Hurt overloads: 1, avatarField=True, healthField=True", first);
            Assert.Contains("[MpNet] event callback registered", first);
            Assert.Contains("[ShopChance] patched ShopManager methods: 2", first);
            Assert.Contains("[Feather] stun block installed on EnemyStateStunned.Set overloads: 1", first);

            string cfgPath = Path.Combine(root, "config", "user.dronesmod.cfg");
            string cfg = File.ReadAllText(cfgPath);
            // Counts lines shaped like "key = ", so the generated config must hold 45 settings.
            Assert.Equal(45, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            // The lazy match stays inside the [Shop] section and raises the PriceMin of 40000
            // there to 50000. The second run then reports a value of 50000 / 4000 = 12.5, and the
            // purchase from the first run is restored across the restart.
            File.WriteAllText(cfgPath, new Regex(@"(\[Shop\][^\[]*?PriceMin = )40000").Replace(cfg, "${1}50000"));

            string second = World.RunHost(root, "wait 12\nitems\n");
            Assert.Contains("Stun Drone (Item Drone Stun) value 12.5-18.75,", second);
            Assert.Contains("[PurchaseKeeper] restored Stun Drone x1 into itemsPurchased (save 'default')", second);
        }

        [Fact]
        public void FiveDronesAreRegisteredAsClonesOfTheTorqueDrone()
        {
            Type[] logic = { typeof(StunDroneLogic), typeof(HealDroneLogic), typeof(DefenseDroneLogic), typeof(LuckDroneLogic), typeof(FeatherDroneLogic) };
            Assert.Contains(w.Host.Log, l => l.Contains("[Register] source item: Torque Drone"));
            for (int i = 0; i < 5; i++)
            {
                Assert.Contains(w.Host.Log, l => l.EndsWith("[Register] DONE: item '" + World.Drones[i] + "' registered"));
                // Every drone must carry its own logic type (each is a StunDroneLogic), keep
                // ItemDroneTorque on its prefab, point back at its Item and stay inactive.
                Item item = StatsManager.instance.itemDictionary[World.Drones[i]];
                Assert.Equal(logic[i], item.prefab.GetComponent<StunDroneLogic>().GetType());
                Assert.NotNull(item.prefab.GetComponent<ItemDroneTorque>());
                Assert.Same(item, item.prefab.GetComponent<ItemAttributes>().item);
                Assert.False(item.prefab.activeInHierarchy);
            }
            // Item values follow price / 4000, so 40000 gives 10 for the Stun Drone and 100000
            // gives 25 for the Feather Monster Drone.
            Assert.Equal(10f, StatsManager.instance.itemDictionary["Stun Drone"].value.valueMin, 3);
            Assert.Equal(25f, StatsManager.instance.itemDictionary["Feather Monster Drone"].value.valueMax, 3);
            Assert.Equal(18.75f, StatsManager.instance.itemDictionary["Torque Drone"].value.valueMax, 3);
        }

        [Fact]
        public void RegistrationWaitsWhileStatsManagerIsNotUp()
        {
            int waiting = w.Host.Log.FindIndex(l => l.EndsWith("[Register] waiting for StatsManager"));
            int done = w.Host.Log.FindIndex(l => l.Contains("[Register] DONE"));
            Assert.InRange(waiting, 0, done);
        }

        [Fact]
        public void RegistrationGivesUpOnADroneThatREPOLibRefuses()
        {
            // Tries is read and then written back, so the shared Registrar is left as found.
            // Registering "Copy Drone" from the Item Drone Stun prefab is refused: it returns
            // false, sets Tries to 999 and adds nothing to the dictionary.
            FieldInfo tries = Registrar.GetField("Tries");
            object before = tries.GetValue(null);
            int mark = w.Host.Log.Count;
            object ok = Registrar.GetMethod("RegisterOne", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null,
                new object[] { new ManualLogSource("test"), "Copy Drone", "Item Drone Stun", typeof(StunDroneLogic), 1f, 2f });
            object after = tries.GetValue(null);
            tries.SetValue(null, before);
            Assert.False((bool)ok);
            Assert.Equal(999, after);
            Assert.Contains(w.LogSince(mark), l => l.Contains("[Register] REPOLib refused to register the item"));
            Assert.False(StatsManager.instance.itemDictionary.ContainsKey("Copy Drone"));
        }

        [Fact]
        public void DumpListsTheItemsOnceAfterRegistration()
        {
            int done = w.Host.Log.FindLastIndex(l => l.Contains("[Register] DONE"));
            // The Torque Drone dump line must come after the last DONE, and the Stun Drone must be
            // dumped exactly once.
            Assert.True(w.Host.Log.FindIndex(l => l.Contains("[Dump] item 'Torque Drone' (Item Drone Torque) value 10 - 18.75, maxAmountInShop 1")) > done);
            Assert.Single(w.Host.Log, l => l.Contains("[Dump] item 'Stun Drone'"));
            Assert.Contains(w.Host.Log, l => l.Contains("[Dump]   drone prefab components:") && l.Contains(":ItemDroneTorque") && l.Contains("Line:LineRenderer"));
        }

        [Fact]
        public void DumpSaysSoWhenStatsManagerIsNotUp()
        {
            StatsManager sm = StatsManager.instance;
            // StatsManager.instance is nulled only for this call and put back in finally, since
            // every other test depends on it.
            StatsManager.instance = null;
            try { typeof(Plugin).Assembly.GetType("DronesMod.Dumper").GetMethod("Run").Invoke(null, new object[] { new ManualLogSource("test") }); }
            finally { StatsManager.instance = sm; }
            Assert.EndsWith("[Dump] StatsManager is not up - nothing to dump", w.Host.Log.Last());
        }
    }
}
