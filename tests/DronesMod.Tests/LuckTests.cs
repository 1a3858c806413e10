/*
 * Tests the Lucky drone's single gamble on a held valuable. Each test sets LuckWinChance to 1 or 0
 * itself, so the outcome is fixed. A win adds half the value. Texts gathers every visible TextMesh
 * (alpha above 0) as "text colour" so the floating result can be found.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DronesMod.Tests
{
    /// <summary>J9 the Lucky drone.</summary>
    [Collection("world")]
    public class LuckTests
    {
        readonly World w;
        public LuckTests(World w) { this.w = w; }

        static string[] Texts() { return Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Where(t => t.color.a > 0f).Select(t => t.text + " " + t.color).ToArray(); }

        [Fact]
        public void LuckyDroneGamblesOnceOnTheHeldValuableAndShowsTheWin()
        {
            StunDroneLogic.LuckWinChance = 1f;
            string v = w.Spawn("valuable", " 2000");
            GameObject drone = w.BuyOn("Lucky Drone", v);
            w.Host.Wait(0.2f);
            // 2000 + 50 % = 3000. One charge is used (5 of 6 remain), and the toggle switches
            // itself off after the single gamble.
            Assert.Equal(3000f, w.Get<ValuableObject>(v).dollarValueCurrent);
            Assert.Equal(5, drone.GetComponent<StunDroneLogic>().charge);
            Assert.False(drone.GetComponent<ItemToggle>().toggleState);
            Assert.NotEmpty(Object.FindObjectsByType<LuckIconPopup>(FindObjectsSortMode.None));
            // After 3.1 s the "+$1,000" text shows in green and the win sound has played.
            w.Host.Wait(3.1f);
            Assert.Contains("+$1,000 " + new Color(0.2f, 1f, 0.3f, 1f), Texts());
            Assert.Contains("sound 'extraction point surplus done ding lvl4' volume 1", w.Run("state"));
            w.Done(drone);
        }

        [Fact]
        public void LossesAreSmallBelowTheThresholdBigFromItAndStopAtTheFloor()
        {
            StunDroneLogic.LuckWinChance = 0f;
            // With a sure loss, 2000 drops to 1800 and 5000 to 4500, while 250 drops only to 100.
            // A valuable worth 0 is never gambled, so its drone keeps all 6 charges.
            float[] start = { 2000f, 5000f, 250f, 0f }, end = { 1800f, 4500f, 100f, 0f };
            int[] charge = { 5, 5, 5, 6 };
            string[] v = start.Select(s => w.Spawn("valuable", " " + s)).ToArray();
            GameObject[] drones = v.Select(x => w.Buy("Lucky Drone", x)).ToArray();
            // The drones are bought without switching on and are all switched on together, so each
            // one gambles exactly once.
            w.Host.Wait(2.1f);
            foreach (GameObject d in drones) World.Switch(d, true);
            w.Host.Wait(0.2f);
            for (int i = 0; i < start.Length; i++)
            {
                Assert.Equal(end[i], w.Get<ValuableObject>(v[i]).dollarValueCurrent);
                Assert.Equal(charge[i], drones[i].GetComponent<StunDroneLogic>().charge);
            }
            w.Done(drones);
        }

        [Fact]
        public void OneGamblePerValuableAnswersASecondHoldWithAlreadyPlayed()
        {
            StunDroneLogic.LuckWinChance = 1f;
            StunDroneLogic.LuckOncePerValuable = true;
            try
            {
                string v = w.Spawn("valuable", " 2000");
                GameObject drone = w.BuyOn("Lucky Drone", v);
                w.Host.Wait(2.6f);
                // With LuckOncePerValuable on, a second switch-on for the same valuable leaves
                // 3000 and charge 5 untouched, and an "already played" text appears.
                World.Switch(drone, true);
                w.Host.Wait(0.2f);
                Assert.Equal(3000f, w.Get<ValuableObject>(v).dollarValueCurrent);
                Assert.Equal(5, drone.GetComponent<StunDroneLogic>().charge);
                Assert.Contains(Texts(), t => t.StartsWith("already played"));
                w.Done(drone);
            }
            finally { StunDroneLogic.LuckOncePerValuable = false; }
        }
    }
}
