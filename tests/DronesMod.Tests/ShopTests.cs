/*
 * Checks how the five drones reach the shop and the admin menu, and how purchase counts are kept
 * per save. ShopChance.Chance is forced to 0 or 1 before each "shop" run so whether drones appear
 * is fixed, and offers are read back from ShopManager.instance. Purchases reads the per-save file,
 * whose lines take the form save|itemsPurchased|name=count.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DronesMod.Tests
{
    /// <summary>J3 shop prices and appear chance, J4 admin menu list, J5 purchases per save.</summary>
    [Collection("world")]
    public class ShopTests
    {
        readonly World w;
        public ShopTests(World w) { this.w = w; }

        string Purchases { get { return File.ReadAllText(Path.Combine(w.Root, "config", "DronesMod_purchases.txt")); } }

        [Fact]
        public void ShopOffersEachDroneInsideItsConfiguredPriceRange()
        {
            ShopChance.Chance = 1f;
            int mark = w.Host.Log.Count;
            string shop = w.Run("shop");
            // Price bounds are listed in World.Drones order.
            int[] min = { 40000, 25000, 30000, 35000, 60000 }, max = { 75000, 50000, 60000, 70000, 100000 };
            for (int i = 0; i < 5; i++)
            {
                Assert.Contains("  " + World.Drones[i] + " $", shop);
                Assert.InRange(ShopManager.instance.offers.Single(o => o.Key.itemName == World.Drones[i]).Value, min[i], max[i]);
            }
            Assert.Contains(w.LogSince(mark), l => l.Contains("[ShopChance] Stun Drone=in shop; Heal Drone=in shop;"));
        }

        [Fact]
        public void AppearChanceZeroLeavesTheDronesOutAndOneBringsThemBack()
        {
            ShopChance.Chance = 0f;
            w.Run("shop");
            // At chance 0 only the three stock items remain, in this order.
            Assert.Equal(new[] { "Zero Gravity Drone", "Torque Drone", "Health Pack" }, ShopManager.instance.offers.Select(o => o.Key.itemName));
            ShopChance.Chance = 1f;
            w.Run("shop");
            Assert.All(World.Drones, d => Assert.Contains(ShopManager.instance.offers, o => o.Key.itemName == d));
        }

        [Fact]
        public void AdminMenuListsTheDrones()
        {
            string admin = w.Run("admin");
            Assert.All(World.Drones, d => Assert.Contains(d, admin));
            // The whole log is searched rather than a marked tail, since these lines can be
            // written before this test starts.
            Assert.Contains(w.Host.Log, l => l.EndsWith("[AdminSync] admin item list rebuilt (try 1)"));
            Assert.Contains(w.Host.Log, l => l.EndsWith("[AdminSync] our drones are in the admin menu item list"));
        }

        [Fact]
        public void PurchaseCountIsKeptPerSaveAndNotCarriedToAnother()
        {
            string p = w.Spawn("player");
            // Buying in save s5 writes its count to the file. Reloading s5 restores 1, while
            // loading s6 leaves no entry and keeps s5's line in the file.
            w.Run("load s5");
            GameObject drone = w.Buy("Heal Drone", p);
            w.Host.Wait(1.1f);
            Assert.Contains("s5|itemsPurchased|Heal Drone=1", Purchases);
            w.Run("load s5");
            w.Host.Wait(1.1f);
            Assert.Equal(1, StatsManager.instance.itemsPurchased["Heal Drone"]);
            w.Run("load s6");
            w.Host.Wait(1.1f);
            Assert.False(StatsManager.instance.itemsPurchased.ContainsKey("Heal Drone"));
            Assert.Contains("s5|itemsPurchased|Heal Drone=1", Purchases);
            w.Done(drone);
        }

        [Fact]
        public void SavedCountIsPutBackEachTimeItsSaveIsLoaded()
        {
            int mark = w.Host.Log.Count;
            // Loading s9 restores two Lucky Drones each time. The s8 load in between has no entry,
            // so exactly two "restored" lines follow the mark.
            w.Run("load s9");
            w.Host.Wait(1.1f);
            Assert.Equal(2, StatsManager.instance.itemsPurchased["Lucky Drone"]);
            w.Run("load s8");
            w.Host.Wait(1.1f);
            Assert.False(StatsManager.instance.itemsPurchased.ContainsKey("Lucky Drone"));
            w.Run("load s9");
            w.Host.Wait(1.1f);
            Assert.Equal(2, StatsManager.instance.itemsPurchased["Lucky Drone"]);
            Assert.Equal(2, w.LogSince(mark).Count(l => l.Contains("[PurchaseKeeper] restored")));
            Assert.Contains(w.LogSince(mark), l => l.EndsWith("[PurchaseKeeper] restored Lucky Drone x2 into itemsPurchased (save 's9')"));
        }
    }
}
