/*
 * Checks the Feather Monster drone: a monster turns light only while a player holds it, and gets
 * its own values back afterwards. Values builds one snapshot string from every Rigidbody's mass,
 * speed limits and damping plus the PhysGrabObject's grab figures, so a single string comparison
 * proves everything was restored. A Harmony postfix on PhysGrabObject.OverrideMass stores the last
 * mass it was given in massOverride. StunDroneLogic switches are put back in finally blocks
 * because all drones share them.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DronesMod.Tests
{
    /// <summary>J10 the Feather Monster drone.</summary>
    [Collection("world")]
    public class FeatherTests
    {
        readonly World w;
        public FeatherTests(World w) { this.w = w; }

        static string Values(GameObject monster)
        {
            PhysGrabObject g = monster.GetComponentInChildren<PhysGrabObject>();
            return string.Join(" ", monster.GetComponentsInChildren<Rigidbody>().Select(r => r.mass + "/" + r.maxLinearVelocity + "/" + r.linearDamping + "/" + r.maxAngularVelocity + "/" + r.angularDamping))
                + " " + g.massOriginal + " " + g.grabForceNeeded + " " + g.grabForceUngrabbable;
        }

        /// <summary>
        /// Written by the postfix, this holds the argument of the latest OverrideMass call made
        /// anywhere in the world.
        /// </summary>
        static float massOverride;
        static void OverrideMassSeen(float mass) { massOverride = mass; }

        [Fact]
        public void MonsterTurnsLightOnlyWhileAPlayerHoldsItAndGetsItsValuesBack()
        {
            string e = w.Spawn("enemy");
            GameObject monster = w.Host.Find(e);
            string before = Values(monster);
            new Harmony("tests.overridemass").Patch(typeof(PhysGrabObject).GetMethod("OverrideMass"),
                postfix: new HarmonyMethod(typeof(FeatherTests).GetMethod(nameof(OverrideMassSeen), BindingFlags.Static | BindingFlags.NonPublic)));
            GameObject drone = w.BuyOn("Feather Monster Drone", e);
            // Before any player grabs, the drone has locked onto the monster's PhysGrabObject with
            // 6 charges and no stun.
            w.Host.Wait(1.2f);
            Assert.Same(monster.GetComponentInChildren<PhysGrabObject>(), drone.GetComponent<ItemDrone>().magnetTargetPhysGrabObject);
            Assert.Equal(6, drone.GetComponent<StunDroneLogic>().charge);
            Assert.False(w.Get<Enemy>(e).IsStunned());

            // The player's grab is what turns the light state on. Within 1.1 s one charge is
            // spent, the monster is stunned, and OverrideMass has been called with 1.
            w.Run("grab me " + e);
            w.Host.Wait(1.1f);
            Rigidbody[] rbs = monster.GetComponentsInChildren<Rigidbody>();
            Assert.Equal(new[] { 0.5f, 1f }, rbs.Select(r => (float)System.Math.Round(r.mass, 3)));
            Assert.All(rbs, r => { Assert.Equal(5f, r.maxLinearVelocity); Assert.Equal(3f, r.linearDamping); });
            Assert.Equal(0.2f, w.Get<PhysGrabObject>(e).grabForceNeeded, 4);
            Assert.Equal(1f, massOverride, 3);
            Assert.True(w.Get<Enemy>(e).IsStunned());
            Assert.Equal(5, drone.GetComponent<StunDroneLogic>().charge);

            // Dropping must undo every value, compared against the snapshot taken before the drone
            // was bought.
            w.Run("drop me " + e);
            w.Host.Wait(1f);
            Assert.Equal(before, Values(monster));
            Assert.False(w.Get<Enemy>(e).IsStunned());
            w.Done(drone);
        }

        [Fact]
        public void InARoomEveryHeldMonsterIsSentAndTurnsLight()
        {
            string e1 = w.Spawn("enemy"), e2 = w.Spawn("enemy");
            w.Run("room on");
            try
            {
                GameObject d1 = w.BuyOn("Feather Monster Drone", e1), d2 = w.BuyOn("Feather Monster Drone", e2);
                w.Run("grab me " + e1);
                w.Run("grab me " + e2);
                w.Host.Wait(1.1f);
                // In a room each held monster is sent over the network, and FeatherNet.IsLight
                // must report both as light.
                Assert.All(new[] { e1, e2 }, e => Assert.True(FeatherNet.IsLight(w.Host.Find(e).transform)));
                w.Done(d1, d2);
            }
            finally { w.Run("room off"); }
        }

        [Fact]
        public void LightMonsterNobodyHoldsCannotBeStunnedUnlessStunMonsterAlso()
        {
            string e = w.Spawn("enemy");
            EnemyStateStunned stun = w.Get<EnemyStateStunned>(e);
            // The monster is made light directly while nobody holds it. A 5 s stun is then blocked
            // and leaves the timer at 0, unless FeatherAlsoStun is set.
            FeatherNet.Apply(w.Host.Find(e).transform);
            stun.Set(5f);
            Assert.Equal(0f, stun.stunTimer);
            StunDroneLogic.FeatherAlsoStun = true;
            try { stun.Set(5f); }
            finally { StunDroneLogic.FeatherAlsoStun = false; }
            Assert.Equal(5f, stun.stunTimer);
        }

        [Fact]
        public void ReleaseMagnetLetsGoOfTheMonsterAfterAttaching()
        {
            // Set before buying, so the drone lets go right after attaching. The magnet is off and
            // the monster's drone-target disable timer is positive.
            StunDroneLogic.FeatherFreeMonster = true;
            try
            {
                string e = w.Spawn("enemy");
                GameObject drone = w.BuyOn("Feather Monster Drone", e);
                w.Host.Wait(0.5f);
                Assert.False(drone.GetComponent<ItemDrone>().magnetActive);
                Assert.True(w.Get<PhysGrabObject>(e).timerDroneTargetDisable > 0f);
                w.Done(drone);
            }
            finally { StunDroneLogic.FeatherFreeMonster = false; }
        }
    }
}
