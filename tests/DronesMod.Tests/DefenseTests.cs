/*
 * Exercises the Defense drone and the network events inside the shared "world" collection, so
 * every test here runs against one World and must leave it as found. Each drone bought is handed
 * to w.Done at the end. The static helpers read the live scene. Hp finds the single health bar
 * image, Badge finds the optional shield icon, and Glows needs both a DefenseHighlight component
 * and at least one enabled child Light. Colours are compared through ToString, so the check is on
 * the formatted value rather than exact float equality.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DronesMod.Tests
{
    /// <summary>J8 the Defense drone, J14 events from other clients.</summary>
    [Collection("world")]
    public class DefenseTests
    {
        readonly World w;
        public DefenseTests(World w) { this.w = w; }

        /// <summary>
        /// Single throws if no image or several images are named HealthCurrent, so a missing or
        /// duplicated bar fails the test at once.
        /// </summary>
        static Graphic Hp { get { return Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).Single(g => g.name == "HealthCurrent"); } }
        /// <summary>
        /// SingleOrDefault returns null when no shield icon exists, which the remote-player test
        /// accepts as "not shown".
        /// </summary>
        static RawImage Badge { get { return Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).SingleOrDefault(g => g.name == "DefenseDroneShieldIcon"); } }
        static bool Glows(GameObject player) { return player.GetComponent<DefenseHighlight>() != null && player.GetComponentsInChildren<Light>().Any(l => l.enabled); }

        [Fact]
        public void DefenseDroneShieldsTheLocalPlayerUntilItsChargesRunOut()
        {
            GameObject me = w.Host.Find("me");
            PlayerHealth health = me.GetComponent<PlayerHealth>();
            // Captured before buying so the later check can prove the bar returns to exactly this
            // colour.
            string hudColour = Hp.color.ToString();
            GameObject drone = w.BuyOn("Defense Drone", "me");
            w.Host.Wait(0.3f);
            Assert.True(Glows(me));
            Assert.Equal(new Color(0.14f, 0.66f, 1f, 1f).ToString(), Hp.color.ToString());
            RawImage shield = Badge;
            RectTransform badge = shield.rectTransform;
            Assert.Equal("Health", badge.parent.name);
            // The icon must sit under the Health object with an x offset of 85 + 8 = 93 and a
            // width of 64 × 0.7 = 44.8.
            Assert.Equal(85f + 8f, badge.localPosition.x, 3);
            Assert.Equal(64f * 0.7f, badge.sizeDelta.x, 3);
            // A 150 hit on a full player is cut down to leave 1 HP, and 0.1 s later the shield has
            // put health back to 100.
            w.Run("hurt me 150");
            Assert.Equal(1, health.health);
            w.Host.Wait(0.1f);
            Assert.Equal(100, health.health);

            // About 2.1 s after purchase the charges are spent: glow, HUD tint and badge are all
            // gone, and a 30 hit lands in full (100 − 30 = 70).
            w.Host.Wait(1.8f);
            Assert.False(Glows(me));
            Assert.Equal(hudColour, Hp.color.ToString());
            Assert.False(shield.gameObject.activeSelf);
            w.Run("hurt me 30");
            Assert.Equal(70, health.health);
            // Healed back so later tests sharing the world start from full health.
            health.Heal(30);
            w.Done(drone);
        }

        [Fact]
        public void DefenseGuardLeavesOneHpUntilTheLeaseRunsOut()
        {
            string p = w.Spawn("player");
            PlayerHealth health = w.Get<PlayerHealth>(p);
            // Protection is set straight on the avatar with no drone. Every hit is floored at 1 HP
            // until the protection lapses during the 1.6 s wait, after which a 5 hit takes 1 HP to
            // 0.
            DefenseHudOverlay.SetProtected(w.Get<PlayerAvatar>(p), true);
            health.Hurt(150, false);
            Assert.Equal(1, health.health);
            health.Hurt(5, false);
            Assert.Equal(1, health.health);
            w.Host.Wait(1.6f);
            health.Hurt(5, false);
            Assert.Equal(0, health.health);
        }

        [Fact]
        public void ProtectedRemotePlayerGlowsButLeavesTheLocalHudAlone()
        {
            // Room mode is switched off in finally even when an assertion fails, because the room
            // state is shared by every test.
            w.Run("room on");
            try
            {
                string p = w.Spawn("player");
                string hudColour = Hp.color.ToString();
                GameObject drone = w.BuyOn("Defense Drone", p);
                w.Host.Wait(0.3f);
                Assert.True(Glows(w.Host.Find(p)));
                Assert.Equal(hudColour, Hp.color.ToString());
                // The remote player glows, but the local HUD must stay untouched: either no badge
                // exists or it is inactive.
                Assert.True(Badge == null || !Badge.gameObject.activeSelf);
                w.Done(drone);
            }
            finally { w.Run("room off"); }
        }

        [Fact]
        public void EventsFromOtherClientsAreAppliedOnReceipt()
        {
            string p = w.Spawn("player"), e = w.Spawn("enemy"), v = w.Spawn("valuable", " 1000");
            var all = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            w.Run("room on");
            try
            {
                // Each payload starts with the target's PhotonView ID, and ReceiverGroup.All makes
                // this client receive its own events too. The Luck payload's second element, 1500,
                // becomes the valuable's new value.
                PhotonNetwork.RaiseEvent(MpNet.EvShield, new object[] { w.Get<PhotonView>(p).ViewID }, all, SendOptions.SendReliable);
                PhotonNetwork.RaiseEvent(MpNet.EvLuck, new object[] { w.Get<PhotonView>(v).ViewID, 1500f, 500, true, 0 }, all, SendOptions.SendReliable);
                PhotonNetwork.RaiseEvent(MpNet.EvFeather, new object[] { w.Get<PhotonView>(e).ViewID }, all, SendOptions.SendReliable);
                w.Host.Wait(0.1f);
            }
            finally { w.Run("room off"); }
            // Checked after room mode is off, so the effects persist. The player glows, the value
            // is 1500 with a float text within 0.1 in x of the valuable, and the enemy's body
            // masses are 0.5 and 1 when rounded to three places.
            Assert.True(Glows(w.Host.Find(p)));
            Assert.Equal(1500f, w.Get<ValuableObject>(v).dollarValueCurrent);
            Assert.Contains(Object.FindObjectsByType<LuckFloatText>(FindObjectsSortMode.None), t => Mathf.Abs(t.transform.position.x - w.Host.Find(v).transform.position.x) < 0.1f);
            Assert.Equal(new[] { 0.5f, 1f }, w.Host.Find(e).GetComponentsInChildren<Rigidbody>().Select(r => (float)System.Math.Round(r.mass, 3)));
        }
    }
}
