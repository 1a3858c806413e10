using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DronesMod
{
    /// <summary>
    /// Registers the new drones as ITEMS next to the vanilla drones, without editing assets:
    ///  1. clone the vanilla drone shop prefab, add our logic script
    ///  2. clone the vanilla drone Item (so it shows in the shop)
    ///  3. fill REPOLib's ItemAttributes, register, hand it to StatsManager
    /// Retries until StatsManager and REPOLib are ready.
    /// </summary>
    internal static class Registrar
    {
        /// <summary>
        /// DeclaredOnly returns only the members a type declares itself, so Fld and ExtractGO walk
        /// BaseType by hand to reach inherited fields.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic |
                                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        public static string Prefer = "";   // choose the drone to clone
        // price range of the vanilla drones (Normal value 40000-75000);
        // PriceScale: 0 = auto (for the usual 'steep' scales), >0 = fixed factor
        public static float PriceMin = 40000f, PriceMax = 75000f, PriceScale = 0f, ShopMultiplier = 0f;
        // price ranges for the other new drones ($)
        public static float HealPriceMin = 25000f, HealPriceMax = 50000f;
        public static float DefPriceMin = 30000f, DefPriceMax = 60000f;
        public static float LuckPriceMin = 35000f, LuckPriceMax = 70000f;
        public static float FeatherPriceMin = 60000f, FeatherPriceMax = 100000f;

        public static int Tries;
        private static bool StunDone, HealDone, DefDone, LuckDone, FeatherDone;
        public static bool Done { get { return StunDone && HealDone && DefDone && LuckDone && FeatherDone; } }
        public static bool AnyDone { get { return StunDone || HealDone || DefDone || LuckDone || FeatherDone; } }

        private static string lastMsg = null;
        private static void Say(ManualLogSource log, string m)
        {
            // Consecutive identical messages are logged once, so the retry loop does not flood the
            // log; any other message in between lets it print again.
            if (m == lastMsg) return; lastMsg = m;
            log.LogInfo("[Register] " + m);
        }

        // ---------- reflection helpers ----------
        private static FieldInfo Fld(Type t, string name)
        {
            Type c = t;
            while (c != null) { var f = c.GetField(name, BF); if (f != null) return f; c = c.BaseType; }
            return null;
        }
        private static string GetS(object o, string name)
        {
            FieldInfo f = Fld(o.GetType(), name);
            return f != null ? f.GetValue(o) as string : null;
        }
        private static void SetS(object o, string name, string v)
        {
            FieldInfo f = Fld(o.GetType(), name);
            if (f != null && f.FieldType == typeof(string)) f.SetValue(o, v);
        }
        internal static Type FindType(string full)
        {
            Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // An assembly that throws while being searched is skipped and the search goes on.
                try { Type t = asms[i].GetType(full); if (t != null) return t; } catch { }
            }
            return null;
        }

        private static GameObject ExtractGO(object o)
        {
            if (o == null) return null;
            GameObject direct = o as GameObject;
            if (direct != null) return direct;
            Type c = o.GetType();
            while (c != null)
            {
                PropertyInfo[] props = c.GetProperties(BF);
                for (int i = 0; i < props.Length; i++)
                {
                    PropertyInfo p = props[i];
                    // Indexers and write-only properties are skipped, and a getter that throws is
                    // ignored.
                    if (p.PropertyType != typeof(GameObject) || !p.CanRead || p.GetIndexParameters().Length > 0) continue;
                    try { GameObject g = p.GetValue(o, null) as GameObject; if (g != null) return g; } catch { }
                }
                FieldInfo[] flds = c.GetFields(BF);
                for (int i = 0; i < flds.Length; i++)
                {
                    FieldInfo f = flds[i];
                    if (f.FieldType != typeof(GameObject)) continue;
                    // The first non-null GameObject wins, checking properties before fields and
                    // the most derived class first.
                    GameObject g = f.GetValue(o) as GameObject; if (g != null) return g;
                }
                c = c.BaseType;
            }
            return null;
        }

        private static bool GetB(object o, string name)
        {
            FieldInfo f = Fld(o.GetType(), name);
            // False when the field is missing or is not a bool.
            return f != null && f.FieldType == typeof(bool) && (bool)f.GetValue(o);
        }

        private static object[] Args(MethodInfo m, params object[] first)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] a = new object[ps.Length];
            // Parameters past the given arguments get their default when optional, otherwise null.
            for (int i = 0; i < ps.Length; i++) a[i] = i < first.Length ? first[i] : (ps[i].IsOptional ? ps[i].DefaultValue : null);
            return a;
        }

        // ---------- entry point ----------

        public static void TryRegister(ManualLogSource log)
        {
            if (Done) return;
            Tries++;
            // Tries = 999 marks a failure that retrying cannot fix. After that only the Stun Drone
            // is still attempted and the other four are skipped. A drone that is done stays done.
            if (!StunDone) StunDone = RegisterOne(log, "Stun Drone", "Item Drone Stun", typeof(StunDroneLogic), PriceMin, PriceMax);
            if (!HealDone && Tries < 999) HealDone = RegisterOne(log, "Heal Drone", "Item Drone Heal", typeof(HealDroneLogic), HealPriceMin, HealPriceMax);
            if (!DefDone && Tries < 999) DefDone = RegisterOne(log, "Defense Drone", "Item Drone Defense", typeof(DefenseDroneLogic), DefPriceMin, DefPriceMax);
            if (!LuckDone && Tries < 999) LuckDone = RegisterOne(log, "Lucky Drone", "Item Drone Luck", typeof(LuckDroneLogic), LuckPriceMin, LuckPriceMax);
            if (!FeatherDone && Tries < 999) FeatherDone = RegisterOne(log, "Feather Monster Drone", "Item Drone MonsterFeather", typeof(FeatherDroneLogic), FeatherPriceMin, FeatherPriceMax);
        }

        private static bool RegisterOne(ManualLogSource log, string NewName, string NewAsset, Type logicType, float pMin, float pMax)
        {
            try
            {
                // ---- find StatsManager (held in a static field) ----
                FieldInfo fi = typeof(StatsManager).GetField("instance", BF);
                // The static instance is null until the game creates it; false here means retry on
                // a later call.
                object sm = fi != null ? fi.GetValue(null) : null;
                if (sm == null) { Say(log, "waiting for StatsManager"); return false; }

                // ---- find a vanilla DRONE item by actual type (not by name) and evaluate it ----
                object best = null; GameObject bestGo = null; int bestScore = -1;
                int seen = 0; string dbg = "";
                FieldInfo[] sf = typeof(StatsManager).GetFields(BF);
                for (int k = 0; k < sf.Length; k++)
                {
                    // Every instance field of StatsManager that holds a dictionary is searched,
                    // and only values whose type is named "Item" count.
                    FieldInfo f = sf[k]; if (f.IsStatic) continue;
                    IDictionary dict = f.GetValue(sm) as IDictionary; if (dict == null) continue;
                    foreach (object item in dict.Values)
                    {
                        if (item == null || item.GetType().Name != "Item") continue;
                        seen++;
                        string iname = GetS(item, "itemName") ?? "";
                        string objn = item as UnityEngine.Object != null ? ((UnityEngine.Object)item).name : "";
                        // Returning true here stops a retry or reload from registering the same
                        // drone twice.
                        if (iname == NewName) { Say(log, NewName + " already registered"); return true; }
                        // skip the drones we add ourselves (so retries don't clone them)
                        if (iname == "Stun Drone" || iname == "Heal Drone" || iname == "Defense Drone" ||
                            iname == "Lucky Drone" || iname == "Feather Monster Drone") continue;
                        // a drone = its name says so and its prefab has an ItemDrone component somewhere
                        bool isDrone = iname.ToLower().IndexOf("drone") >= 0 || objn.ToLower().IndexOf("drone") >= 0;
                        if (!isDrone) continue;
                        FieldInfo pf = Fld(item.GetType(), "prefab");
                        GameObject possible = pf != null ? ExtractGO(pf.GetValue(item)) : null;
                        bool hasDrone = possible != null && possible.GetComponentInChildren<ItemDrone>(true) != null;
                        dbg += "[" + iname + "/" + objn + " go=" + (possible != null) + " drone=" + hasDrone + "] ";
                        if (!hasDrone) continue;
                        // rank: which targets does this drone hit
                        ItemDrone drone = possible.GetComponentInChildren<ItemDrone>(true);
                        int score = (GetB(drone, "targetPlayers") ? 1 : 0) + (GetB(drone, "targetEnemies") ? 1 : 0);
                        dbg += "(players=" + GetB(drone, "targetPlayers") + " enemies=" + GetB(drone, "targetEnemies") + " valuables=" + GetB(drone, "targetValuables") + ") ";
                        // Prefer is a case-insensitive substring test over the item and object
                        // names; an empty Prefer adds nothing.
                        if (Prefer.Length > 0 && (iname + " " + objn).ToLower().IndexOf(Prefer.ToLower()) >= 0) score += 10;
                        // Strict > keeps the first candidate on a tie. The score is one point each
                        // for targeting players and enemies (0-2). A Prefer match adds 10, so it
                        // outranks any target score.
                        if (best == null || score > bestScore) { best = item; bestGo = possible; bestScore = score; }
                    }
                }
                // The candidate list is logged only when no usable drone was found.
                if (best == null && seen > 0) Say(log, "items in StatsManager: " + seen + ", drone-like: " + dbg);
                if (best == null) { Say(log, "no vanilla drone Item found yet (try " + Tries + ")"); return false; }
                log.LogInfo("[Register] source item: " + GetS(best, "itemName") + "  candidates: " + dbg);

                // ---- step 1: our own prefabs object (clone + logic) ----
                GameObject holder = new GameObject(NewAsset + " Prefabs");
                // The holder is made inactive first, so the clone made under it is inactive too.
                // Neither the stock drone scripts nor the added logic run their Awake while the
                // clone only serves as a prefab.
                holder.SetActive(false);
                // Keeps the prefab across scene loads; the holder is a root object, which this
                // requires.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                GameObject ourGo = UnityEngine.Object.Instantiate(bestGo, holder.transform);
                ourGo.name = NewAsset;
                ourGo.AddComponent(logicType);

                // ---- step 2: clone the item so the shop shows our drone ----
                UnityEngine.Object ourItem = UnityEngine.Object.Instantiate(best as UnityEngine.Object);
                ourItem.name = NewAsset;
                SetS(ourItem, "itemName", NewName);
                SetS(ourItem, "itemAssetName", NewAsset);
                // set our own price range (keep the vanilla drones' shape, shift it up)
                try
                {
                    FieldInfo valF = Fld(ourItem.GetType(), "value");
                    UnityEngine.Object origVal = valF != null ? valF.GetValue(ourItem) as UnityEngine.Object : null;
                    if (origVal != null)
                    {
                        // The value object is cloned before writing, so the new range does not
                        // change the price of the drone it was copied from.
                        object ourVal = UnityEngine.Object.Instantiate(origVal);
                        FieldInfo vmin = Fld(ourVal.GetType(), "valueMin");
                        FieldInfo vmax = Fld(ourVal.GetType(), "valueMax");
                        float origMin = vmin != null ? (float)vmin.GetValue(ourVal) : 0f;
                        float origMax = vmax != null ? (float)vmax.GetValue(ourVal) : 0f;
                        // A vanilla max between 0 and 1000 means the raw range is counted in
                        // thousands, so 0.001 is used; otherwise 1.
                        float scale = PriceScale > 0f ? PriceScale : (origMax > 0f && origMax < 1000f ? 0.001f : 1f);   // old or new scale
                        // the shop charges valueMin * valueMultiplier (vanilla multiplier 4); our drone
                        // must get the vanilla drones' REAL price, not just the same raw range
                        float mult = ShopMultiplier > 0f ? ShopMultiplier : 4f;   // 0 = auto: ShopManager.itemValueMultiplier
                        // The ShopManager's own multiplier replaces 4 only when its instance
                        // exists and holds a positive float. If ShopManager is not up yet at this
                        // point, 4 stays.
                        if (ShopMultiplier <= 0f)
                        {
                            try
                            {
                                Type shopType = typeof(StatsManager).Assembly.GetType("ShopManager");
                                FieldInfo instF = shopType != null ? shopType.GetField("instance", BF) : null;
                                object shop = instF != null ? instF.GetValue(null) : null;
                                FieldInfo mulF = shopType != null ? shopType.GetField("itemValueMultiplier", BF) : null;
                                if (shop != null && mulF != null && mulF.FieldType == typeof(float))
                                {
                                    float m0 = (float)mulF.GetValue(shop); if (m0 > 0f) mult = m0;
                                }
                            }
                            catch { }
                        }
                        // Dividing by the shop multiplier makes the shown price equal pMin..pMax.
                        // Example: scale 0.001 and multiplier 4 give 0.00025, so 40000 becomes
                        // valueMin 10, and the shop shows 10 x 4 = 40 thousand.
                        scale /= mult;
                        log.LogInfo("[Register] shop multiplier: " + mult);
                        log.LogInfo("[Register] vanilla price raw: " + origMin + " - " + origMax + "  -> scale " + scale);
                        // Only float fields are written; a missing bound keeps the cloned vanilla
                        // value.
                        if (vmin != null && vmin.FieldType == typeof(float)) vmin.SetValue(ourVal, pMin * scale);
                        if (vmax != null && vmax.FieldType == typeof(float)) vmax.SetValue(ourVal, pMax * scale);
                        valF.SetValue(ourItem, ourVal);
                        log.LogInfo("[Register] " + NewName + " price set: $" + pMin + " - $" + pMax + " (valueMin=" + (vmin != null) + ", valueMax=" + (vmax != null) + ")");
                    }
                    else log.LogWarning("[Register] Item.value not found - price not changed");
                }
                catch (Exception pe) { log.LogWarning("[Register] price: " + pe.Message); }
                // drop any cached localized name so the displayed name updates
                FieldInfo lf = Fld(ourItem.GetType(), "itemNameLocalized");
                if (lf != null) lf.SetValue(ourItem, null);
                // fix backlinks on ItemAttributes (and anything else pointing at the source)
                MonoBehaviour[] mbs = ourGo.GetComponentsInChildren<MonoBehaviour>(true);
                // Components on the clone still point at the source Item. Every Item-typed field
                // of each ItemAttributes, children included, is pointed at the new Item.
                for (int i = 0; i < mbs.Length; i++)
                {
                    MonoBehaviour mb = mbs[i];
                    if (mb == null || mb.GetType().Name != "ItemAttributes") continue;
                    SetS(mb, "itemName", NewName);
                    SetS(mb, "cachedItemName", NewName);
                    FieldInfo[] flds = mb.GetType().GetFields(BF);
                    for (int j = 0; j < flds.Length; j++)
                        if (flds[j].FieldType.Name == "Item") flds[j].SetValue(mb, ourItem);
                }

                // ---- step 3: hand it to REPOLib ----
                Type items = FindType("REPOLib.Modules.Items");
                // A missing REPOLib returns false without setting 999, so the next call tries
                // again.
                if (items == null) { Say(log, "REPOLib not found (is REPOLib installed?)"); return false; }
                ItemAttributes atts = ourGo.GetComponent<ItemAttributes>();
                // A missing ItemAttributes on the root or a missing RegisterItem overload will not
                // change on retry, so Tries is set to 999.
                if (atts == null) { log.LogError("[Register] ItemAttributes is not on prefab root"); Tries = 999; return false; }

                MethodInfo m = null;
                foreach (MethodInfo cand in items.GetMethods())
                {
                    if (cand.Name != "RegisterItem") continue;
                    ParameterInfo[] ps = cand.GetParameters();
                    // Only the overload taking exactly one ItemAttributes is accepted.
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(ItemAttributes)) { m = cand; break; }
                }
                if (m == null) { log.LogError("[Register] Items.RegisterItem(ItemAttributes) not found"); Tries = 999; return false; }
                object registered = m.Invoke(null, new object[] { atts });
                if (registered == null) { log.LogError("[Register] REPOLib refused to register the item (see REPOLib lines above)"); Tries = 999; return false; }
                log.LogInfo("[Register] DONE: item '" + NewName + "' registered");
                return true;
            }
            catch (Exception e)
            {
                // Invoke wraps exceptions thrown inside the called method, so the inner exception,
                // when present, carries the real cause.
                string full = e.ToString(); if (e.InnerException != null) full = e.InnerException.ToString();
                Say(log, "ERROR " + NewName + " (try " + Tries + "): " + full);
                return false;
            }
        }
    }

    /// <summary>
    /// Makes sure our new drones are in the run admin menu's item list: the admin menu keeps
    /// its own catalogue (RepoAdminMenu.Utils.ItemUtil.items) built at game load and is not
    /// re-read from StatsManager, so a drone registered later has to be added there too.
    /// </summary>
    internal static class AdminSync
    {
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly string[] Names = new string[] { "Stun Drone", "Heal Drone", "Defense Drone", "Lucky Drone", "Feather Monster Drone" };
        private static int attempts;
        private static bool ok;
        private static bool warnedNoAdmin, warnedNoItem;

        private static bool HasItem(System.Collections.Generic.IEnumerable<Item> vals, string name)
        {
            foreach (Item it in vals)
                if (it != null && it.itemName == name) return true;
            return false;
        }

        public static void Run(ManualLogSource log)
        {
            // Gives up after more than 30 rebuilds or errors; 999 stops it at once when ItemUtil
            // lacks items or Init.
            if (attempts > 30) return;
            try
            {
                StatsManager sm = StatsManager.instance;
                // Unity's null check also treats a destroyed object as null.
                if (sm == null) return;   // retry
                var present = new List<string>();
                foreach (string n in Names)
                    if (HasItem(sm.itemDictionary.Values, n)) present.Add(n);
                // Only drones already registered are looked for, and the warning is logged once.
                if (present.Count == 0) { if (!warnedNoItem) { warnedNoItem = true; log.LogWarning("[AdminSync] our drones are not in StatsManager.itemDictionary"); } return; }
                Type ut = Registrar.FindType("RepoAdminMenu.Utils.ItemUtil");
                if (ut == null) { if (!warnedNoAdmin) { warnedNoAdmin = true; log.LogInfo("[AdminSync] RepoAdminMenu not installed - nothing to do"); } return; }
                FieldInfo itemsF = ut.GetField("items", BF);
                MethodInfo initM = ut.GetMethod("Init", BF);
                if (itemsF == null || initM == null) { log.LogWarning("[AdminSync] ItemUtil.items/Init not found"); attempts = 999; return; }
                IDictionary dict = itemsF.GetValue(null) as IDictionary;
                if (dict != null)
                {
                    bool allThere = true;
                    foreach (string n in present)
                    {
                        bool found = false;
                        foreach (object o in dict.Values)
                        {
                            Item it = o as Item;
                            if (it != null && it.itemName == n) { found = true; break; }
                        }
                        if (!found) { allThere = false; break; }
                    }
                    // ok only keeps the success message from repeating; it is reset whenever a
                    // rebuild is needed.
                    if (allThere) { if (!ok) { ok = true; log.LogInfo("[AdminSync] our drones are in the admin menu item list"); } return; }
                }
                ok = false;
                attempts++;
                // Each rebuild counts toward the 30-attempt limit.
                initM.Invoke(null, null);   // rebuilds the list
                log.LogInfo("[AdminSync] admin item list rebuilt (try " + attempts + ")");
            }
            catch (Exception e) { attempts++; log.LogWarning("[AdminSync] " + e.Message); }
        }
    }

    /// <summary>
    /// Remembers how many times each of our drones was bought, per save file, and puts the
    /// count back into StatsManager.itemsPurchased at every (re)start of a run.
    /// Without this the 'bought' mark is simply lost when a save is loaded.
    /// </summary>
    internal static class PurchaseKeeper
    {
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly string[] Names = new string[] { "Stun Drone", "Heal Drone", "Defense Drone", "Lucky Drone", "Feather Monster Drone" };
        private static readonly Dictionary<string, int> saved = new Dictionary<string, int>();
        /// <summary>
        /// Example key for a save named s1: "s1|itemsPurchased|Heal Drone".
        /// </summary>
        private static readonly HashSet<string> restoredFor = new HashSet<string>();   // "file|field|drone", once per load of the save
        private static readonly HashSet<string> seenPresent = new HashSet<string>();   // purchased in the previous tick (run is running)
        private static bool loaded, dirty;
        private static float next;
        private static string path;

        private static void Load()
        {
            // Set before reading, so a failing read is not retried every tick and the counts start
            // empty.
            loaded = true;
            try
            {
                path = Path.Combine(Paths.ConfigPath, "DronesMod_purchases.txt");
                if (!File.Exists(path)) return;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string l = lines[i];
                    // Split at the last '=' so a key containing '=' still parses. Lines without
                    // '=', with an empty key or with a non-number value are skipped, and a
                    // repeated key keeps its last value.
                    int eq = l.LastIndexOf('=');
                    int v;
                    if (eq > 0 && int.TryParse(l.Substring(eq + 1), out v)) saved[l.Substring(0, eq)] = v;
                }
            }
            catch { }
        }

        private static void Write()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var kv in saved)
                    if (kv.Value > 0) sb.AppendLine(kv.Key + "=" + kv.Value);
                // The whole file is rewritten each time. dirty stays set if the write throws, so a
                // later tick tries again.
                File.WriteAllText(path, sb.ToString());
                dirty = false;
            }
            catch { }
        }

        /// <summary>Runs at most about once a second.</summary>
        public static void Tick(ManualLogSource log)
        {
            // Unscaled time keeps the one-second throttle running while the game's time scale is
            // 0.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            try
            {
                if (!loaded) Load();
                StatsManager sm = StatsManager.instance;
                if (sm == null) return;

                // run is running: every drone is in the dictionary
                var inGame = new HashSet<string>();
                foreach (Item it in sm.itemDictionary.Values)
                    if (it != null) inGame.Add(it.itemName);
                // Nothing is saved or restored unless all five drones are in the dictionary.
                foreach (string n in Names) if (!inGame.Contains(n)) return;

                // which save
                string file = "default";
                FieldInfo ff = typeof(StatsManager).GetField("saveFileCurrent", BF);
                // Falls back to "default" when the field is missing, not a string, or empty.
                if (ff != null && ff.FieldType == typeof(string)) { string s = ff.GetValue(sm) as string; if (!string.IsNullOrEmpty(s)) file = s; }

                // each itemsPurchased dictionary
                foreach (FieldInfo f in typeof(StatsManager).GetFields(BF))
                {
                    if (f.Name.IndexOf("itemsPurchased", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    IDictionary d = f.GetValue(sm) as IDictionary;
                    if (d == null) continue;
                    // Only fields with string keys and int values are used, since counts are cast
                    // to and stored as int.
                    if (!f.FieldType.IsGenericType || f.FieldType.GetGenericArguments().Length != 2 ||
                        f.FieldType.GetGenericArguments()[1] != typeof(int) || f.FieldType.GetGenericArguments()[0] != typeof(string)) continue;
                    foreach (string n in Names)
                    {
                        string key = file + "|" + f.Name + "|" + n;
                        // A drone missing from the dictionary counts as 0.
                        int cur = d.Contains(n) ? (int)d[n] : 0;

                        // 1) drone purchased: remember the count (by file)
                        if (cur > 0)
                        {
                            seenPresent.Add(key);
                            restoredFor.Add(key);
                            int old; saved.TryGetValue(key, out old);
                            if (old != cur) { saved[key] = cur; dirty = true; }   // (by file, decreased counts too)
                            continue;
                        }

                        // 2) drone disappeared after a purchase => this save (the key holds its
                        //    name) was loaded again, which resets the count: restore it below
                        if (seenPresent.Contains(key))
                        {
                            seenPresent.Remove(key);
                            restoredFor.Remove(key);
                        }
                        // 3) everything else: a fresh Restart, or a save loaded back after a
                        //    while - restore once per load of the save if it had a purchase
                        if (restoredFor.Contains(key)) continue;
                        // Marked before the lookup and cleared only by a drop to 0 above, so a
                        // key is restored once each time its save is loaded, even when nothing
                        // was saved.
                        restoredFor.Add(key);
                        int v;
                        if (saved.TryGetValue(key, out v) && v > 0)
                        {
                            // Added to seenPresent so a later drop to 0 (the save loaded again)
                            // is restored once more.
                            d[n] = v;
                            seenPresent.Add(key);
                            log.LogInfo("[PurchaseKeeper] restored " + n + " x" + v + " into " + f.Name + " (save '" + file + "')");
                        }
                    }
                }
                if (dirty) Write();
            }
            catch (Exception e) { log.LogWarning("[PurchaseKeeper] " + e.Message); }
        }
    }
}
