/*
 * Makes monsters touched by the feather drone temporarily light and grabbable, and randomly hides
 * drone items from the shop. Lighten either calls Apply directly when offline or, online, lets
 * only the authority broadcast through MpNet. Apply opens or extends a 0.5 s lease in the active
 * dictionary, keyed by the monster root's instance ID. Tick must run repeatedly: while a lease
 * holds it pushes scaled physics, grab and stun values onto the monster every call, and once the
 * lease lapses it writes the recorded originals back and drops the entry. Harmony prefixes consult
 * IsLight and IsHeldRoot to veto stuns, and ShopChance's Roll prefix rewrites each drone item's
 * maxAmountInShop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace DronesMod
{
    // Tracks monsters made light by the feather drone. While an entry is light its
    // rigidbodies and PhysGrabObjects are scaled down; when it expires the original
    // values are restored.
    public static class FeatherNet
    {
        /// <summary>
        /// One Entry exists per lightened root. The three next* timestamps start at 0, so the first
        /// Tick after Apply rescans, logs and runs the grab/stun overrides immediately.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// Entry lists are parallel and only appended to: rbs[i] pairs with origMass[i],
            /// origMaxV[i], origDamp[i], origMaxAV[i] and origAngDamp[i], and pgos[i] pairs with
            /// pgoMass[i]. Adding to one list without the others breaks restoring.
            /// </summary>
            public Transform root;
            /// <summary>
            /// Lease end: Apply sets it to Time.time + 0.5, and IsLight and Tick treat the entry as
            /// light only while Time.time is below it.
            /// </summary>
            public float until;
            /// <summary>
            /// nextScan throttles the part rescan to every 0.5 s. nextOv throttles the
            /// grab/OverrideMass pass to every 0.2 s and also gates stun-flag suppression.
            /// </summary>
            public float nextScan, nextOv;
            /// <summary>
            /// Throttles the mass diagnostic log to once every 2 s per monster.
            /// </summary>
            public float nextLog;
            // PhysGrabObjects found under the monster and their original mass.
            public List<Component> pgos = new List<Component>();
            /// <summary>
            /// Holds 0 when massOriginal is missing or not a float; Tick and the OverrideMass pass
            /// skip any value of 0 or less.
            /// </summary>
            public List<float> pgoMass = new List<float>();
            public bool stunRecorded;
            /// <summary>
            /// Each item is {component, FieldInfo, boxed original bool}. Only the first value seen
            /// is stored, so later suppressions, which read false, never overwrite the real
            /// original.
            /// </summary>
            public List<object[]> stunOrig = new List<object[]>();
            /// <summary>
            /// Same {object, FieldInfo, original} layout for PhysGrabObject fields changed by
            /// MakeGrabbable; Tick restores them all when the lease ends.
            /// </summary>
            public List<object[]> grabOrig = new List<object[]>();
            // rigidbodies in the monster tree + their original values
            public List<Rigidbody> rbs = new List<Rigidbody>();
            /// <summary>
            /// Snapshots taken before Tick ever scales the body, so restoring writes back the
            /// pre-feather physics.
            /// </summary>
            public List<float> origMass = new List<float>(), origMaxV = new List<float>(),
                               origDamp = new List<float>(), origMaxAV = new List<float>(),
                               origAngDamp = new List<float>();
        }

        /// <summary>
        /// Keyed by Transform.GetInstanceID of the monster root, so every path must resolve the
        /// same root (StunDroneLogic.EnemyRootPublic) to hit the same entry.
        /// </summary>
        private static readonly Dictionary<int, Entry> active = new Dictionary<int, Entry>();
        private const BindingFlags BF =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Any exception while resolving the root counts as not held.
        /// </summary>
        public static bool IsHeld(Component enemy)
        {
            try { return enemy != null && IsHeldRoot(StunDroneLogic.EnemyRootPublic(enemy)); }
            catch { return false; }
        }

        /// <summary>
        /// Returns true if any PhysGrabObject under the root has a non-empty playerGrabbing list or
        /// grabbedLocal set to true. It uses the entry's cached list when one exists and is
        /// non-empty, and otherwise searches the whole tree, inactive objects included. Any
        /// reflection failure yields false.
        /// </summary>
        public static bool IsHeldRoot(Transform root)
        {
            if (root == null) return false;
            try
            {
                Entry en;
                IEnumerable<Component> grabbers;
                if (active.TryGetValue(root.GetInstanceID(), out en) && en.pgos.Count > 0)
                {
                    grabbers = en.pgos;
                }
                else
                {
                    // PhysGrabObject is looked up by name in the assembly that defines
                    // StatsManager; if it is absent, nothing can be held.
                    Type physGrabType = typeof(StatsManager).Assembly.GetType("PhysGrabObject");
                    if (physGrabType == null) return false;
                    grabbers = root.GetComponentsInChildren(physGrabType, true);
                }
                foreach (var c in grabbers)
                {
                    if (c == null) continue;
                    Type t = c.GetType();
                    FieldInfo pg = t.GetField("playerGrabbing", BF);
                    var list = pg != null ? pg.GetValue(c) as IList : null;
                    if (list != null && list.Count > 0) return true;
                    FieldInfo gl = t.GetField("grabbedLocal", BF);
                    if (gl != null && gl.FieldType == typeof(bool) && (bool)gl.GetValue(c))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// An expired entry still sits in active until the next Tick removes it, so this also
        /// checks the lease time rather than just membership.
        /// </summary>
        public static bool IsLight(Transform root)
        {
            if (root == null) return false;
            Entry en;
            return active.TryGetValue(root.GetInstanceID(), out en) && Time.time < en.until;
        }

        // When Also stun is off, a light monster that is not held cannot be stunned
        // through EnemyStateStunned.Set.
        public static void InstallStunBlock(ManualLogSource log)
        {
            // Patches every declared instance overload named Set, whatever its parameters, with
            // the same prefix. If the type is missing or patching throws, a warning is logged and
            // stuns go through unchanged.
            try
            {
                Type stunned = typeof(StatsManager).Assembly.GetType("EnemyStateStunned");
                if (stunned == null)
                {
                    log.LogWarning("[Feather] EnemyStateStunned not found - stun block off");
                    return;
                }
                var harmony = new Harmony("user.dronesmod.feather.stunblock");
                var prefix = new HarmonyMethod(typeof(FeatherNet).GetMethod(
                    "StunPrefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
                int n = 0;
                foreach (var m in stunned.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "Set") continue;
                    harmony.Patch(m, prefix);
                    n++;
                }
                log.LogInfo("[Feather] stun block installed on EnemyStateStunned.Set overloads: " + n);
            }
            catch (Exception e)
            {
                log.LogWarning("[Feather] stun block install failed: " + e.Message);
            }
        }

        // Skip a fresh stun on a light monster that is not held. __instance identifies the enemy.
        private static bool StunPrefix(object __instance)
        {
            // Harmony skips the original Set when this prefix returns false; every error path
            // returns true, so a failure never blocks a stun.
            try
            {
                // With Also stun on, every stun proceeds.
                if (StunDroneLogic.FeatherAlsoStun) return true;
                Component c = __instance as Component;
                if (c == null) return true;
                Transform root = StunDroneLogic.EnemyRootPublic(c);
                // Returns false only when the root is both light and not held. For example, a
                // light monster being carried by a player gets stunned, and a light one lying
                // loose does not.
                return !(IsLight(root) && !IsHeldRoot(root));
            }
            catch { return true; }
        }

        // grabStun / objectHurtStun are bool fields on per-enemy components that can
        // stun without going through EnemyStateStunned.Set. While an entry is light we
        // set every such field it declares to false and record (component, field,
        // original) so restoring is exact.
        private static void SuppressStunFlags(Entry en)
        {
            // Walks every MonoBehaviour in the tree, including inactive ones, and each class in
            // its inheritance chain up to MonoBehaviour. DeclaredOnly makes each field match only
            // on the class that declares it, so no field is handled twice.
            MonoBehaviour[] coms = en.root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < coms.Length; i++)
            {
                MonoBehaviour c = coms[i];
                if (c == null) continue;
                Type t = c.GetType();
                while (t != null && t != typeof(MonoBehaviour))
                {
                    foreach (string name in new string[] { "grabStun", "objectHurtStun" })
                    {
                        FieldInfo f = t.GetField(name, BF | BindingFlags.DeclaredOnly);
                        if (f == null || f.FieldType != typeof(bool)) continue;
                        // This is a linear search over stunOrig by component reference and
                        // FieldInfo identity.
                        bool seen = false;
                        foreach (object[] p in en.stunOrig)
                            if (ReferenceEquals(p[0], c) && p[1] == f) { seen = true; break; }
                        if (!seen) en.stunOrig.Add(new object[] { c, f, f.GetValue(c) });
                        // The value is forced to false on every call, even for recorded pairs, so
                        // the game resetting the flag is undone at the next pass.
                        f.SetValue(c, false);
                    }
                    t = t.BaseType;
                }
            }
        }

        /// <summary>
        /// Does nothing if the field is missing or not a float, so callers can name fields that may
        /// not exist.
        /// </summary>
        private static void SetF(object o, string name, float v)
        {
            FieldInfo f = o.GetType().GetField(name, BF);
            if (f != null && f.FieldType == typeof(float)) f.SetValue(o, v);
        }

        /// <summary>
        /// Matches on object reference plus FieldInfo identity, the same key layout as grabOrig
        /// entries.
        /// </summary>
        private static bool Recorded(Entry en, object o, FieldInfo f)
        {
            foreach (object[] r in en.grabOrig)
                if (ReferenceEquals(r[0], o) && r[1] == f) return true;
            return false;
        }

        // Make a light monster's pieces grabbable for everyone: grabForceUngrabbable=false,
        // grabForceNeeded scaled by the feather mass scale, and OverrideAlwaysGrabbable
        // (method if present, else field). Field originals are restored on unlight.
        private static void MakeGrabbable(Entry en)
        {
            // Runs every 0.2 s while light, and repeated runs must not stack changes; each field's
            // original is recorded once.
            Type pgoType = typeof(StatsManager).Assembly.GetType("PhysGrabObject");
            if (pgoType == null) return;
            foreach (Component c in en.root.GetComponentsInChildren(pgoType, true))
            {
                FieldInfo fU = pgoType.GetField("grabForceUngrabbable", BF);
                if (fU != null && fU.FieldType == typeof(bool))
                {
                    if (!Recorded(en, c, fU)) en.grabOrig.Add(new object[] { c, fU, fU.GetValue(c) });
                    fU.SetValue(c, false);
                }
                FieldInfo fN = pgoType.GetField("grabForceNeeded", BF);
                if (fN != null && fN.FieldType == typeof(float))
                {
                    // The recorded original, not the current value, is scaled, so repeated calls
                    // don't compound. With an original of 10 and a scale of 0.1, each pass writes
                    // 1, not 1, then 0.1, then 0.01.
                    if (!Recorded(en, c, fN)) en.grabOrig.Add(new object[] { c, fN, fN.GetValue(c) });
                    float o = 0f;
                    foreach (object[] r in en.grabOrig)
                        if (ReferenceEquals(r[0], c) && r[1] == fN) o = (float)r[2];
                    fN.SetValue(c, o * StunDroneLogic.FeatherMassScale);
                }

                // Only the first method named OverrideAlwaysGrabbable is tried. Its arguments are
                // filled by type: float 0.3, bool true, int 1, anything else null. If the invoke
                // throws, the loop still stops and the field fallback below is used instead.
                bool overrideUsed = false;
                foreach (MethodInfo m in pgoType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (m.Name != "OverrideAlwaysGrabbable") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        args[i] = ps[i].ParameterType == typeof(float) ? (object)0.3f
                                : ps[i].ParameterType == typeof(bool) ? (object)true
                                : ps[i].ParameterType == typeof(int) ? (object)1
                                : (object)null;
                    }
                    try
                    {
                        m.Invoke(c, args);
                        overrideUsed = true;
                    }
                    catch { }
                    break;
                }
                if (!overrideUsed)
                {
                    FieldInfo fA = pgoType.GetField("OverrideAlwaysGrabbable", BF);
                    if (fA != null && fA.FieldType == typeof(bool))
                    {
                        if (!Recorded(en, c, fA)) en.grabOrig.Add(new object[] { c, fA, fA.GetValue(c) });
                        fA.SetValue(c, true);
                    }
                }
                // logged is static, so this diagnostic prints once for the whole session, for the
                // first PhysGrabObject handled.
                if (!logged)
                {
                    logged = true;
                    UnityEngine.Debug.Log("[Feather] PhysGrabObject grab fields: ungrabbable="
                        + (fU != null)
                        + " needed=" + (fN != null)
                        + " alwaysGrabbable=" + overrideUsed);
                }
            }
        }

        private static bool logged;
        /// <summary>
        /// This maps the monster root's instance ID to the earliest Time.time at which the
        /// authority may broadcast again.
        /// </summary>
        private static readonly Dictionary<int, float> nextSend = new Dictionary<int, float>();
        /// <summary>
        /// Makes sure a MakeGrabbable failure is logged only once per session.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Offline, the lease is extended locally on every call. Online, non-authority callers do
        /// nothing here, and the authority sends a broadcast through MpNet.BroadcastFeather instead
        /// of calling Apply itself.
        /// </summary>
        public static void Lighten(Enemy e, bool authority)
        {
            Transform root = StunDroneLogic.EnemyRootPublic(e);
            if (root == null) return;
            bool online = false;
            // If Photon throws, the game is treated as offline.
            try { online = PhotonNetwork.InRoom; } catch { }
            if (!online)
            {
                Apply(root);
            }
            else
            {
                // Online, only the authority sends, at most once per 0.2 s for each monster.
                // Receivers extend the effect by 0.5 s, so a steady stream keeps it alive.
                float due;
                // With a send at t = 10.0, the next is due at 10.2; calls at 10.1 return early,
                // and a call at 10.25 sends again.
                if (!authority || (nextSend.TryGetValue(root.GetInstanceID(), out due) && Time.time < due)) return;
                nextSend[root.GetInstanceID()] = Time.time + 0.2f;
                MpNet.BroadcastFeather(e);
            }
        }

        /// <summary>
        /// The first call for a root snapshots every rigidbody and PhysGrabObject under it; later
        /// calls only push the lease end forward. Once an entry expires and Tick removes it, the
        /// next Apply takes a fresh snapshot from the restored values.
        /// </summary>
        public static void Apply(Transform root)
        {
            if (root == null) return;
            int key = root.GetInstanceID();
            Entry en;
            if (!active.TryGetValue(key, out en))
            {
                en = new Entry();
                en.root = root;
                foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
                {
                    en.rbs.Add(rb);
                    en.origMass.Add(rb.mass);
                    en.origMaxV.Add(rb.maxLinearVelocity);
                    en.origDamp.Add(rb.linearDamping);
                    en.origMaxAV.Add(rb.maxAngularVelocity);
                    en.origAngDamp.Add(rb.angularDamping);
                }
                try
                {
                    Type pgoType = typeof(StatsManager).Assembly.GetType("PhysGrabObject");
                    FieldInfo fMass = pgoType != null ? pgoType.GetField("massOriginal", BF) : null;
                    if (pgoType != null)
                        foreach (Component c in root.GetComponentsInChildren(pgoType, true))
                        {
                            // pgos and pgoMass are appended together so their indices stay paired.
                            en.pgos.Add(c);
                            en.pgoMass.Add(fMass != null && fMass.FieldType == typeof(float)
                                ? (float)fMass.GetValue(c) : 0f);
                        }
                }
                catch { }
                UnityEngine.Debug.Log("[Feather] monster " + root.name + " lightened: rigidbodies="
                    + en.rbs.Count + ", physGrabObjects=" + en.pgos.Count);
                active[key] = en;
            }
            // The lease is reset rather than added to, so a steady stream of calls keeps the
            // monster light, and it lapses 0.5 s after the last one.
            en.until = Time.time + 0.5f;
        }

        /// <summary>
        /// Must be called repeatedly, for example once per frame. For each entry, on decides
        /// between pushing the scaled values and restoring the originals; expired entries are
        /// restored during this call and removed after the loop, since a Dictionary can't be
        /// changed while it is being enumerated.
        /// </summary>
        public static void Tick()
        {
            if (active.Count == 0) return;
            var dead = new List<int>();
            foreach (var kv in active)
            {
                Entry en = kv.Value;
                // A destroyed root compares equal to null in Unity, so its entry takes the restore
                // path and is removed; destroyed parts are skipped by the null checks.
                bool on = en.root != null && Time.time < en.until;
                // The rescan picks up rigidbodies and PhysGrabObjects that appeared after Apply
                // and records their current, not yet scaled, values.
                if (on && Time.time >= en.nextScan)
                {
                    en.nextScan = Time.time + 0.5f;
                    foreach (Rigidbody rb in en.root.GetComponentsInChildren<Rigidbody>(true))
                    {
                        // Contains is a linear search, so each rescan costs grows with the square
                        // of the part count.
                        if (en.rbs.Contains(rb)) continue;
                        en.rbs.Add(rb);
                        en.origMass.Add(rb.mass);
                        en.origMaxV.Add(rb.maxLinearVelocity);
                        en.origDamp.Add(rb.linearDamping);
                        en.origMaxAV.Add(rb.maxAngularVelocity);
                        en.origAngDamp.Add(rb.angularDamping);
                    }
                    try
                    {
                        Type pgoType = typeof(StatsManager).Assembly.GetType("PhysGrabObject");
                        FieldInfo fMass = pgoType != null ? pgoType.GetField("massOriginal", BF) : null;
                        if (pgoType != null)
                            foreach (Component c in en.root.GetComponentsInChildren(pgoType, true))
                            {
                                if (en.pgos.Contains(c)) continue;
                                en.pgos.Add(c);
                                en.pgoMass.Add(fMass != null && fMass.FieldType == typeof(float)
                                    ? (float)fMass.GetValue(c) : 0f);
                            }
                    }
                    catch { }
                }

                // Values are rewritten on every Tick because the game may change them. For a mass
                // of 50 and a scale of 0.05 this writes 2.5, with 0.0005 as the floor; speed caps
                // take the lower of the original and the feather limit, and dampings the higher.
                for (int i = 0; i < en.rbs.Count; i++)
                {
                    Rigidbody rb = en.rbs[i];
                    if (rb == null) continue;
                    rb.mass = on ? Mathf.Max(0.0005f, en.origMass[i] * StunDroneLogic.FeatherMassScale)
                                 : en.origMass[i];
                    rb.maxLinearVelocity = on ? Mathf.Min(en.origMaxV[i], StunDroneLogic.FeatherMaxSpeed)
                                              : en.origMaxV[i];
                    rb.linearDamping = on ? Mathf.Max(en.origDamp[i], StunDroneLogic.FeatherDamping)
                                          : en.origDamp[i];
                    rb.maxAngularVelocity = on ? Mathf.Min(en.origMaxAV[i], 3f) : en.origMaxAV[i];
                    rb.angularDamping = on ? Mathf.Max(en.origAngDamp[i], StunDroneLogic.FeatherDamping)
                                           : en.origAngDamp[i];
                    // 9 is 3 squared: a spin above 3 rad/s is rescaled to exactly 3, and comparing
                    // squared magnitudes avoids a square root. Kinematic bodies are left alone.
                    if (on && !rb.isKinematic && rb.angularVelocity.sqrMagnitude > 9f)
                        rb.angularVelocity = rb.angularVelocity.normalized * 3f;
                    // Linear speed is clamped the same way, against FeatherMaxSpeed squared.
                    if (on && !rb.isKinematic
                        && rb.linearVelocity.sqrMagnitude > StunDroneLogic.FeatherMaxSpeed * StunDroneLogic.FeatherMaxSpeed)
                        rb.linearVelocity = rb.linearVelocity.normalized * StunDroneLogic.FeatherMaxSpeed;
                }

                for (int i = 0; i < en.pgos.Count; i++)
                {
                    Component c = en.pgos[i];
                    if (c == null) continue;
                    float om = en.pgoMass[i];
                    // A recorded value of 0 means massOriginal couldn't be read, so nothing is
                    // written back.
                    if (om <= 0f) continue;
                    // Scale massOriginal while light and put the original back afterwards;
                    // while light also keep the mass alteration running.
                    SetF(c, "massOriginal", on ? om * StunDroneLogic.FeatherMassScale : om);
                    if (on)
                    {
                        SetF(c, "alterMassValue", om * StunDroneLogic.FeatherMassScale);
                        // Both fields are written every Tick, so the 0.3 s timer never runs out
                        // while the entry is light.
                        SetF(c, "timerAlterMass", 0.3f);
                    }
                }

                if (on)
                {
                    if (Time.time >= en.nextLog)
                    {
                        // Logs the current rigidbody masses at most every 2 s, to show the scaling
                        // holding.
                        en.nextLog = Time.time + 2f;
                        string masses = "";
                        foreach (Rigidbody rb in en.rbs) if (rb != null) masses += rb.mass.ToString("0.##") + " ";
                        UnityEngine.Debug.Log("[Feather] holding " + en.root.name
                            + ", rigidbody masses now: " + masses);
                    }
                }

                // This check reads nextOv before the assignment further down, so it runs on the
                // same 0.2 s passes as MakeGrabbable, and only while nobody holds the monster.
                if (on && !StunDroneLogic.FeatherAlsoStun && Time.time >= en.nextOv
                    && !IsHeldRoot(en.root))
                {
                    try { SuppressStunFlags(en); }
                    catch { }
                }
                // Each restore has its own try, so one destroyed component doesn't stop the others
                // from getting their originals back.
                if (!on && en.stunOrig.Count > 0)
                {
                    foreach (object[] p in en.stunOrig)
                        try { ((FieldInfo)p[1]).SetValue(p[0], p[2]); } catch { }
                    en.stunOrig.Clear();
                }

                // grabOrig restores ungrabbable, grabForceNeeded and the OverrideAlwaysGrabbable
                // field; a value set through the OverrideAlwaysGrabbable method is not recorded
                // here.
                if (!on && en.grabOrig.Count > 0)
                {
                    foreach (object[] p in en.grabOrig)
                        try { ((FieldInfo)p[1]).SetValue(p[0], p[2]); } catch { }
                    en.grabOrig.Clear();
                }

                if (on && Time.time >= en.nextOv)
                {
                    en.nextOv = Time.time + 0.2f;
                    try { MakeGrabbable(en); }
                    catch (Exception e) { if (!warned) { warned = true; UnityEngine.Debug.LogWarning("[Feather] grab: " + e.Message); } }
                    try
                    {
                        Type pgoType = typeof(StatsManager).Assembly.GetType("PhysGrabObject");
                        if (pgoType != null)
                            foreach (Component c in en.root.GetComponentsInChildren(pgoType, true))
                            {
                                FieldInfo fMass = pgoType.GetField("massOriginal", BF);
                                // A recorded PhysGrabObject's massOriginal was already scaled
                                // above, so the recorded original is used.
                                int pi = en.pgos.IndexOf(c);
                                float om = pi >= 0 ? en.pgoMass[pi]
                                    : fMass != null && fMass.FieldType == typeof(float)
                                    ? (float)fMass.GetValue(c) : 0f;
                                if (om <= 0f) continue;
                                // This is called on every pass (0.2 s), and 0.3 s is passed as the
                                // second argument.
                                StunDroneLogic.CallMethodPublic(c, "OverrideMass",
                                    om * StunDroneLogic.FeatherMassScale, 0.3f);
                            }
                    }
                    catch { }
                }

                // Once removed, the monster behaves normally until a new Apply.
                if (!on) dead.Add(kv.Key);
            }
            // Removal happens after enumeration because active can't change while it is being
            // iterated.
            foreach (int k in dead) active.Remove(k);
        }
    }

    // Drone Shop appear chance (default 75%): each drone item is either offered in the
    // shop or skipped. Rolled once per shop open.
    public static class ShopChance
    {
        /// <summary>
        /// This is clamped to [0, 1] when used; a value of 0 or less makes every roll skip the
        /// item.
        /// </summary>
        public static float Chance = 0.75f;
        /// <summary>
        /// These must match an Item's itemName exactly; other items are never touched.
        /// </summary>
        private static readonly string[] Names = new string[] { "Stun Drone", "Heal Drone",
            "Defense Drone", "Lucky Drone", "Feather Monster Drone" };
        /// <summary>
        /// This maps each item name to the first maxAmountInShop seen, at least 1. It is kept for
        /// the session, so a later roll can restore an item that an earlier roll set to 0.
        /// </summary>
        private static readonly Dictionary<string, int> orig = new Dictionary<string, int>();
        private const BindingFlags BF =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Patches only parameterless ShopInitialize and GetAllItemsFromStatsManager declared on
        /// ShopManager. Roll runs before every call to either one, so each call rerolls.
        /// </summary>
        public static void Install(ManualLogSource log)
        {
            try
            {
                Type t = typeof(StatsManager).Assembly.GetType("ShopManager");
                if (t == null) { log.LogWarning("[ShopChance] ShopManager not found"); return; }
                var harmony = new Harmony("user.dronesmod.shopchance");
                var pre = new HarmonyMethod(typeof(ShopChance).GetMethod("Roll",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
                int n = 0;
                foreach (MethodInfo m in t.GetMethods(BF | BindingFlags.DeclaredOnly))
                {
                    string nm = m.Name;
                    if (nm != "ShopInitialize" && nm != "GetAllItemsFromStatsManager") continue;
                    if (m.GetParameters().Length != 0) continue;
                    harmony.Patch(m, pre);
                    n++;
                }
                log.LogInfo("[ShopChance] patched ShopManager methods: " + n
                    + ", appear chance " + Chance);
            }
            catch (Exception e)
            {
                log.LogWarning("[ShopChance] install failed: " + e.Message);
            }
        }

        /// <summary>
        /// Looks at every instance field of StatsManager.instance holding an IDictionary, and rolls
        /// separately for each value whose type is named Item and whose itemName is in Names. Every
        /// error is caught and logged, and the patched method still runs.
        /// </summary>
        private static void Roll()
        {
            try
            {
                var sm = StatsManager.instance;
                if (sm == null) return;
                string log = "";
                foreach (FieldInfo f in typeof(StatsManager).GetFields(BF))
                {
                    if (f.IsStatic) continue;
                    var dict = f.GetValue(sm) as System.Collections.IDictionary;
                    if (dict == null) continue;
                    foreach (object item in dict.Values)
                    {
                        if (item == null || item.GetType().Name != "Item") continue;
                        FieldInfo fn = item.GetType().GetField("itemName", BF);
                        string nm = fn != null ? fn.GetValue(item) as string : null;
                        if (nm == null || Array.IndexOf(Names, nm) < 0) continue;
                        FieldInfo fmax = item.GetType().GetField("maxAmountInShop", BF);
                        if (fmax == null || fmax.FieldType != typeof(int)) continue;
                        // Math.Max makes sure an item whose first seen count was 0 still gets 1
                        // when it is offered.
                        if (!orig.ContainsKey(nm)) orig[nm] = Math.Max(1, (int)fmax.GetValue(item));
                        // With Chance 0.75, a Random.value of 0.3 keeps the item (restored to its
                        // original count), while 0.8 sets maxAmountInShop to 0.
                        bool on = UnityEngine.Random.value < Mathf.Clamp01(Chance);
                        fmax.SetValue(item, on ? orig[nm] : 0);
                        log += nm + "=" + (on ? "in shop" : "skipped") + "; ";
                    }
                }
                // Logs only when at least one drone item was found and rolled.
                if (log.Length > 0) UnityEngine.Debug.Log("[ShopChance] " + log);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[ShopChance] roll: " + e.Message);
            }
        }
    }

}
