/*
 * Carries drone effects between Photon clients: luck changes to a valuable's dollar value, shield
 * highlights on player avatars, and feather effects on enemies. Each broadcast packs a PhotonView
 * ViewID, plus extra values for luck, into an object array. It raises that array as a reliable
 * event to all receivers, including the sender, and OnEvent applies it from there. Install must
 * run first to set the log and register the single callback instance; EnsureRegistered adds it
 * again later. Outside a room, luck is applied locally instead and feather is not sent at all,
 * while shield always applies locally before any send.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace DronesMod
{
    /// <summary>Раскидка эффектов дронов между клиентами</summary>
    public class MpNet : IOnEventCallback
    {
        /// <summary>
        /// Custom event codes for luck, shield and feather. OnEvent drops every other code and
        /// expects the target ViewID at index 0 of the data.
        /// </summary>
        public const byte EvLuck = 177;
        public const byte EvShield = 178;
        public const byte EvFeather = 179;

        /// <summary>
        /// Reflection flags for reaching public and non-public instance fields of game types by
        /// name.
        /// </summary>
        const BindingFlags RB = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Single callback target; Install creates it only once, so repeated Install calls never
        /// register a second instance.
        /// </summary>
        static MpNet inst;
        
        /// <summary>
        /// Earliest Time.time at which Protect may send another shield event, so sends are at least
        /// 0.4 s apart.
        /// </summary>
        static float nextShieldSend;
        static ManualLogSource log;
        /// <summary>
        /// Drone transform from the last BroadcastLuck; ApplyLuck anchors the icon to it when the
        /// event carries no drone view that can be found.
        /// </summary>
        static Transform localDrone;

        public static void Install(ManualLogSource l)
        {
            // The log is stored before registering, so it is available for later warnings even if
            // registration throws.
            log = l;
            try
            {
                if (inst == null) { inst = new MpNet(); PhotonNetwork.AddCallbackTarget(inst); }
                l.LogInfo("[MpNet] event callback registered");
            }
            catch (Exception e) { l.LogWarning("[MpNet] install failed: " + e.Message); }
        }
        /// <summary>
        /// Any exception from Photon counts as not being in a room, so callers fall back to local
        /// handling.
        /// </summary>
        static bool InRoom() { try { return PhotonNetwork.InRoom; } catch { return false; } }

        /// <summary>
        /// Adds the existing instance as a callback target again; does nothing before Install and
        /// swallows any Photon error.
        /// </summary>
        public static void EnsureRegistered()
        { try { if (inst != null) PhotonNetwork.AddCallbackTarget(inst); } catch { } }
        /// <summary>Прямая установка dollarValueCurrent/Original у локального ValuableObject</summary>
        public static void SetValuableValue(Component vo, float v)
        {
            // Fields are looked up on the runtime type and written only when present as float, so
            // a component lacking them is left unchanged; current and original both become v.
            Type t = vo.GetType();
            var fi = t.GetField("dollarValueCurrent", RB);
            if (fi != null && fi.FieldType == typeof(float)) fi.SetValue(vo, v);
            var fo = t.GetField("dollarValueOriginal", RB);
            if (fo != null && fo.FieldType == typeof(float)) fo.SetValue(vo, v);
        }
        /// <summary>PhotonView носителя аватара - несколько путей поиска</summary>
        public static PhotonView ViewOf(PlayerAvatar p)
        {
            // Tries the avatar's own object, then its parents, then its children including
            // inactive ones, then a photonView field read by reflection; returns null if all fail
            // or anything throws.
            if (p == null) return null;
            try
            {
                PhotonView pv = p.GetComponent<PhotonView>();
                if (pv == null) pv = p.GetComponentInParent<PhotonView>();
                if (pv == null) pv = p.GetComponentInChildren<PhotonView>(true);
                if (pv == null)
                {
                    var f = p.GetType().GetField("photonView", RB);
                    if (f != null) pv = f.GetValue(p) as PhotonView;
                }
                return pv;
            }
            catch { return null; }
        }
        /// <summary>Всем (и локально)</summary>
        static void Send(byte code, object[] data)
        {
            // ReceiverGroup.All includes the sender, so the raising client also handles its own
            // event in OnEvent.
            var o = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            PhotonNetwork.RaiseEvent(code, data, o, SendOptions.SendReliable);
        }
        // ===== удача =====
        public static void BroadcastLuck(Component vo, Component drone, float newValue, int amount, bool win)
        {
            // The valuable's view is searched upward first, then among its children including
            // inactive ones.
            PhotonView pv = vo.GetComponentInParent<PhotonView>();
            if (pv == null) pv = vo.GetComponentInChildren<PhotonView>(true);
            PhotonView dpv = null;
            if (drone != null) { dpv = drone.GetComponentInParent<PhotonView>(); localDrone = drone.transform; }
            // Payload layout: [0] valuable ViewID or 0, [1] new value (float), [2] amount (int),
            // [3] win (bool), [4] drone ViewID or 0. ApplyLuck reads exactly these indices and
            // types.
            object[] data = new object[] { pv != null ? pv.ViewID : 0, newValue, amount, win, dpv != null ? dpv.ViewID : 0 };
            // When the send succeeds the method returns and the effect arrives through OnEvent.
            // With no room, no view or a failed send it falls through to a local apply.
            if (InRoom() && pv != null)
            {
                try { Send(EvLuck, data); return; }
                catch (Exception e) { if (log != null) log.LogWarning("[MpNet] luck send: " + e.Message); }
            }
            ApplyLuck(vo, data);
        }
        static void ApplyLuck(Component vo, object[] d)
        {
            // Unboxes by exact type, so data must keep float, int and bool types or the cast
            // throws; OnEvent catches and logs that.
            float v = (float)d[1]; int amount = (int)d[2]; bool win = (bool)d[3];
            SetValuableValue(vo, v);
            Transform anchor = null;
            // Finds the drone by ViewID for the icon to follow; a short array, a zero ID or a
            // failed lookup leaves anchor null.
            try { if (d.Length > 4 && (int)d[4] != 0) { PhotonView dpv = PhotonView.Find((int)d[4]); if (dpv != null) anchor = dpv.transform; } }
            catch { }
            if (anchor == null) anchor = localDrone;
            // Both popups start at the valuable's float position on its layer; the icon follows
            // anchor, or stays at that position if anchor is null.
            LuckIconPopup.Spawn(anchor, StunDroneLogic.FloatPos(vo), win, vo.gameObject.layer);
            // Counts up to amount with a +$ or -$ prefix, green for a win and red for a loss, and
            // plays the matching sound once counting ends.
            LuckFloatText.SpawnCount(StunDroneLogic.FloatPos(vo), win ? "+$" : "-$", amount,
                win ? new Color(0.2f, 1f, 0.3f, 1f) : new Color(1f, 0.15f, 0.15f, 1f), vo.gameObject.layer,
                win ? StunDroneLogic.LuckWinSound : StunDroneLogic.LuckLoseSound);
        }

        // ===== перо =====
        public static void BroadcastFeather(Component enemy)
        {
            try
            {
                // Looks for the enemy's view upward from the component, then among the enemy
                // root's children; with no view or no room nothing is sent and nothing is applied.
                Transform root = StunDroneLogic.EnemyRootPublic(enemy);
                PhotonView pv = enemy.GetComponentInParent<PhotonView>();
                if (pv == null && root != null) pv = root.GetComponentInChildren<PhotonView>(true);
                if (pv != null && InRoom()) Send(EvFeather, new object[] { pv.ViewID });
            }
            catch (Exception e) { if (log != null) log.LogWarning("[MpNet] feather send: " + e.Message); }
        }

        // ===== защита =====
        public static void Protect(PlayerAvatar p, bool broadcast)
        {
            // The shield shows locally at once; the sender's own echoed event only turns the same
            // highlight on again.
            ApplyShield(p);
            // Sends at most once per 0.4 s: calls at t=10.0 and t=10.2 send only the first, and
            // the next send is allowed from t=10.4.
            if (!broadcast || !InRoom() || Time.time < nextShieldSend) return;
            nextShieldSend = Time.time + 0.4f;
            try
            {
                PhotonView pv = ViewOf(p);
                if (pv != null) Send(EvShield, new object[] { pv.ViewID });
                else if (log != null) log.LogWarning("[MpNet] shield: PhotonView of the player not found");
            }
            catch (Exception e) { if (log != null) log.LogWarning("[MpNet] shield send: " + e.Message); }
        }
        static void ApplyShield(PlayerAvatar p)
        {
            if (p == null) return;
            // Adds a DefenseHighlight on first use and reuses it afterwards, so repeated shields
            // never stack components.
            DefenseHighlight h = p.GetComponent<DefenseHighlight>();
            if (h == null) h = p.gameObject.AddComponent<DefenseHighlight>();
            h.SetActive(true);
            DefenseHudOverlay.SetProtected(p, true);
        }

        public void OnEvent(EventData e)
        {
            try
            {
                // Photon passes every event here; unrelated codes return before touching the data.
                if (e.Code != EvLuck && e.Code != EvShield && e.Code != EvFeather) return;
                object[] d = e.CustomData as object[];
                if (d == null || d.Length < 1) return;
                // An unknown ViewID ends handling silently for all three events.
                PhotonView pv = PhotonView.Find((int)d[0]);
                if (pv == null) return;
                if (e.Code == EvFeather) { FeatherNet.Apply(StunDroneLogic.EnemyRootPublic(pv)); return; }
                // Looks for the avatar on the view's object, then its children, then its parents.
                if (e.Code == EvShield) { ApplyShield(pv.GetComponent<PlayerAvatar>() ?? pv.GetComponentInChildren<PlayerAvatar>(true) ?? pv.GetComponentInParent<PlayerAvatar>()); return; }
                // ValuableObject is found by name at runtime in the assembly that holds
                // StatsManager; if it is not found, luck events are dropped.
                Type vot = typeof(StatsManager).Assembly.GetType("ValuableObject");
                if (vot == null) return;
                // Same search order as for the shield: own object, children including inactive
                // ones, then parents.
                Component vo = pv.GetComponent(vot) ?? pv.GetComponentInChildren(vot, true) ?? pv.GetComponentInParent(vot);
                if (vo != null) ApplyLuck(vo, d);
            }
            catch (Exception ex) { if (log != null) log.LogWarning("[MpNet] event: " + ex.Message); }
        }
    }
}
