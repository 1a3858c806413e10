/*
 * Covers the Stun and Heal drones, how charge and battery relate, each variant's looks, and the F8
 * state dump. Drones are bought on spawned targets through the shared World, time is advanced with
 * w.Host.Wait, and then StunDroneLogic.charge, the ItemBattery and the target's components are
 * read. Several tests flip static switches on StunDroneLogic and restore them in finally blocks,
 * because every drone and every later test share those switches. Log checks first take
 * w.Host.Log.Count as a mark, so only lines written afterwards are searched.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DronesMod.Tests
{
    /// <summary>J6 stun, J7 heal, J11 looks and battery, J12 the F8 state file.</summary>
    [Collection("world")]
    public class DroneTests
    {
        readonly World w;
        public DroneTests(World w) { this.w = w; }

        [Fact]
        public void StunDroneTumblesTheHeldPlayerUntilItsChargesRunOut()
        {
            string p = w.Spawn("player");
            PlayerTumble tumble = w.Get<PlayerTumble>(p);
            GameObject drone = w.BuyOn("Stun Drone", p);
            w.Host.Wait(0.5f);
            Assert.True(tumble.isTumbling);
            // At 1.5 s one of three charges is used. Charge is 2, and battery life follows it as
            // 100 × 2 / 3 ≈ 66.67.
            w.Host.Wait(1f);
            Assert.Equal(2, drone.GetComponent<StunDroneLogic>().charge);
            Assert.Equal(100f * 2 / 3, drone.GetComponent<ItemBattery>().batteryLife, 2);
            Assert.True(tumble.isTumbling);
            // After another 2 s both remaining charges are spent and the player stops tumbling.
            w.Host.Wait(2f);
            Assert.Equal(0, drone.GetComponent<StunDroneLogic>().charge);
            Assert.False(tumble.isTumbling);
            w.Done(drone);
        }

        [Fact]
        public void StunDroneHoldsAMonsterStunnedAndOffReleasesItAtOnce()
        {
            string e = w.Spawn("enemy");
            GameObject drone = w.BuyOn("Stun Drone", e);
            w.Host.Wait(0.5f);
            Assert.True(w.Get<Enemy>(e).IsStunned());
            // Switching the drone off must free the monster within 0.1 s instead of letting the
            // stun run out on its own.
            w.Run("off Stun Drone");
            w.Host.Wait(0.1f);
            Assert.False(w.Get<Enemy>(e).IsStunned());
            w.Done(drone);
        }

        [Fact]
        public void StrictBeamDoesNotAttachATargetTheBeamIsNotOn()
        {
            string near = w.Spawn("player"), far = w.Spawn("player");
            GameObject drone = w.Buy("Stun Drone", near);
            ItemDrone d = drone.GetComponent<ItemDrone>();
            // ItemDrone is disabled so its own update cannot retarget. The magnet is then faked
            // onto the far player while the drawn beam ends at the near one. With StrictBeam on,
            // the mismatch is logged and nothing attaches. Turning the switch off lets the same
            // setup tumble the far player.
            d.enabled = false;
            d.magnetActive = true;
            d.magnetTargetPhysGrabObject = w.Get<PhysGrabObject>(far);
            LineRenderer line = drone.GetComponentInChildren<LineRenderer>(true);
            line.gameObject.SetActive(true);
            line.positionCount = 2;
            line.SetPosition(0, drone.transform.position);
            line.SetPosition(1, w.Get<PhysGrabObject>(near).transform.position);
            int mark = w.Host.Log.Count;
            World.Switch(drone, true);
            w.Host.Wait(0.2f);
            Assert.False(w.Get<PlayerTumble>(far).isTumbling);
            Assert.Contains(w.LogSince(mark), l => l.Contains("but the beam is not on it -> not attached"));
            StunDroneLogic.StrictBeam = false;
            try { w.Host.Wait(0.2f); }
            finally { StunDroneLogic.StrictBeam = true; }
            Assert.True(w.Get<PlayerTumble>(far).isTumbling);
            w.Done(drone);
        }

        [Fact]
        public void ReleaseOnDetachDecidesWhetherTheStunOutlivesTheBeam()
        {
            string e = w.Spawn("enemy");
            GameObject drone = w.BuyOn("Stun Drone", e);
            w.Host.Wait(0.3f);
            // OverrideDroneTargetDisable makes the drone drop its magnet. With ReleaseOnDetach
            // false, the stun outlives the beam. Setting it true ends the stun within 0.2 s.
            w.Get<PhysGrabObject>(e).OverrideDroneTargetDisable(10f);
            w.Host.Wait(0.4f);
            Assert.False(drone.GetComponent<ItemDrone>().magnetActive);
            Assert.True(w.Get<Enemy>(e).IsStunned());
            StunDroneLogic.ReleaseOnDetach = true;
            try { w.Host.Wait(0.2f); }
            finally { StunDroneLogic.ReleaseOnDetach = false; }
            Assert.False(w.Get<Enemy>(e).IsStunned());
            w.Done(drone);
        }

        [Fact]
        public void HealDroneHealsTheHeldPlayerOneChargeATick()
        {
            string p = w.Spawn("player");
            // The player starts at 50 HP, and by 1.1 s the drone has brought health to 60 with
            // charge down to 1.
            w.Run("hurt " + p + " 50");
            GameObject drone = w.BuyOn("Heal Drone", p);
            w.Host.Wait(1.1f);
            Assert.Equal(60, w.Get<PlayerHealth>(p).health);
            Assert.Equal(1, drone.GetComponent<StunDroneLogic>().charge);
            w.Done(drone);
        }

        [Fact]
        public void HealDroneStopsAtFullHp()
        {
            string p = w.Spawn("player");
            // Only 3 HP are missing, so the player is full after the first heal. Charge is still 2
            // after 2.5 s, which shows ticks stop spending charges at full HP.
            w.Run("hurt " + p + " 3");
            GameObject drone = w.BuyOn("Heal Drone", p);
            w.Host.Wait(2.5f);
            Assert.Equal(100, w.Get<PlayerHealth>(p).health);
            Assert.Equal(2, drone.GetComponent<StunDroneLogic>().charge);
            w.Done(drone);
        }

        [Fact]
        public void EachDroneWearsItsVariantLooks()
        {
            string p = w.Spawn("player");
            // Colours and battery bar counts are in World.Drones order, and the loop pairs them
            // with the bought drones by index.
            Color[] colours = { new Color(1f, 0.5f, 0.05f), new Color(0.15f, 1f, 0.3f), new Color(0.08f, 0.28f, 1f), new Color(1f, 0.82f, 0.1f), new Color(0.75f, 1f, 0.1f) };
            int[] bars = { 3, 3, 2, 6, 6 };
            GameObject[] drones = World.Drones.Select(d => w.Buy(d, p)).ToArray();
            w.Host.Wait(2.1f);
            for (int i = 0; i < 5; i++)
            {
                GameObject d = drones[i];
                Renderer[] parts = d.GetComponentsInChildren<Renderer>(true);
                // The variant colour must reach the light, the beam start and the triangle's
                // emission, while the body keeps its texture with emission off. The 64 px icon
                // must be the same texture object the Drone Icon renderer shows.
                Material main = parts.Single(r => r.name == "Drone").material, tri = parts.Single(r => r.name == "Drone Triangle").material;
                Assert.Equal(colours[i].ToString(), d.GetComponentInChildren<Light>(true).color.ToString());
                Assert.Equal(colours[i].ToString(), d.GetComponentInChildren<LineRenderer>(true).startColor.ToString());
                Assert.Equal(colours[i].ToString(), tri.GetColor("_EmissionColor").ToString());
                Assert.NotNull(main.GetTexture("_MainTex"));
                Assert.False(main.IsKeywordEnabled("_EMISSION"));
                Texture icon = d.GetComponent<ItemDrone>().droneIcon;
                Assert.Equal(64, icon.width);
                Assert.Same(icon, parts.Single(r => r.name == "Drone Icon").material.GetTexture("_MainTex"));
                Assert.Equal(bars[i], d.GetComponent<ItemBattery>().batteryBars);
                // A zero drain rate means battery life only changes as charges are used. The
                // torque component must be gone from the clone, and gravity is set to 30.
                Assert.Equal(0f, d.GetComponent<ItemBattery>().batteryDrainRate);
                Assert.Equal(World.Drones[i], d.GetComponent<ItemAttributes>().itemName);
                Assert.Null(d.GetComponent<ItemDroneTorque>());
                Assert.Equal(30f, d.GetComponent<ItemDrone>().customGravity);
            }
            w.Done(drones);
        }

        [Fact]
        public void ChargeIsTakenFromTheBatteryLifeTheDroneCameWith()
        {
            string p = w.Spawn("player");
            GameObject drone = w.Buy("Stun Drone", p);
            // Halving the battery right after purchase shows charge is derived from the life the
            // drone came with: 50 % of three charges gives 1. The battery stays at 50 rather than
            // being reset.
            drone.GetComponent<ItemBattery>().batteryLife = 50f;
            w.Host.Wait(2.1f);
            Assert.Equal(1, drone.GetComponent<StunDroneLogic>().charge);
            Assert.Equal(50f, drone.GetComponent<ItemBattery>().batteryLife);
            w.Done(drone);
        }

        [Fact]
        public void F8WritesTheStateOfEveryLiveDrone()
        {
            string p = w.Spawn("player");
            GameObject[] drones = { w.Buy("Stun Drone", p), w.Buy("Lucky Drone", p) };
            string file = Path.Combine(w.Root, "StunDrone_state.txt");
            // The state file is appended to, so the text already there is measured and cut off,
            // and only the new part is checked.
            string before = File.Exists(file) ? File.ReadAllText(file) : "";
            int mark = w.Host.Log.Count;
            w.Run("key F8");
            string added = File.ReadAllText(file).Substring(before.Length);
            // Each drone's block starts with "==== ". The header count must therefore equal every
            // live StunDroneLogic in the world, not just the two bought here.
            Assert.Equal(Object.FindObjectsByType<StunDroneLogic>(FindObjectsSortMode.None).Length, added.Split("==== ").Length - 1);
            Assert.Contains("ItemDrone.magnetActive (Boolean) = False", added);
            Assert.Contains(w.LogSince(mark), l => l.EndsWith("State dumped: " + file));
            w.Done(drones);
        }
    }
}
