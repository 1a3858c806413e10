// The host program: a plain stand-in for the game that loads the plug-in. It starts BepInEx's
// loader on ROOT, builds the game world from the game stand-ins (stats and shop managers with the
// stock items, HUD, sounds, camera), runs the frame loop and turns typed commands into what a
// player does in the game. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using DronesMod;
using Photon.Pun;
using RepoAdminMenu.Utils;
using UnityEngine;
using UnityEngine.UI;

public class Host
{
    public const float Frame = 0.02f;
    /// <summary>Every log line, as BepInEx prints it.</summary>
    public readonly List<string> Log = new List<string>();
    public System.IO.TextWriter Out;
    readonly Dictionary<string, GameObject> things = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    readonly List<KeyValuePair<string, GameObject>> spawned = new List<KeyValuePair<string, GameObject>>();
    PlayerAvatar local;
    int slot;

    public static void Main(string[] args)
    {
        var host = new Host(args.Length > 0 ? args[0] : "BepInEx", true, Console.Out);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            Console.WriteLine(host.Run(line));
        }
    }

    /// <summary>Loads the plug-ins on ROOT and, unless told not to, builds the world at once.</summary>
    public Host(string root, bool world = true, System.IO.TextWriter output = null)
    {
        Out = output;
        Engine.LogWritten += (level, source, text) =>
        {
            string l = string.Format("[{0,-7}:{1,10}] {2}", level, source, text);
            Log.Add(l);
            Out?.WriteLine(l);
        };
        Chainloader.Start(root, "REPOLib", "RepoAdminMenu", "DronesMod");
        if (world) BuildWorld();
    }

    public void BuildWorld()
    {
        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("Stats Manager").AddComponent<StatsManager>();
        new GameObject("Shop Manager").AddComponent<ShopManager>();
        Prefabs.Hud();
        AudioClip.Create("extraction point surplus done ding lvl4", 88200, 1, 44100, false);
        AudioClip.Create("extraction point alarm", 88200, 1, 44100, false);
        ItemUtil.Init();
    }

    /// <summary>A player, monster or valuable by name; "me" is the local player.</summary>
    public GameObject Find(string name)
    {
        if (name.Equals("me", StringComparison.OrdinalIgnoreCase) && local != null) return local.gameObject;
        return things.TryGetValue(name, out GameObject go) ? go : null;
    }

    /// <summary>The last spawned item with this name.</summary>
    public GameObject Item(string name)
    {
        return spawned.LastOrDefault(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase) && kv.Value != null).Value;
    }

    public void Wait(float seconds) { for (int i = 0, n = (int)Math.Round(seconds / Frame); i < n; i++) Engine.Step(Frame); }

    public string Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", w.Skip(1));
        try
        {
            switch (w[0].ToLowerInvariant())
            {
                case "wait": Wait(Num(w[1])); return "waited " + w[1] + " s";
                case "key": Engine.PressKey(Enum.Parse<KeyCode>(w[1], true)); Engine.Step(Frame); return "pressed " + w[1];
                case "room":
                    // Both flags are assigned straight from the command, while in Photon PUN
                    // InRoom and IsMasterClient are read-only and come from the connection. "on"
                    // gives a room with this client as master, "off" gives no room, and any other
                    // word gives a room without being master.
                    PhotonNetwork.InRoom = w[1] != "off";
                    PhotonNetwork.IsMasterClient = w[1] == "on";
                    return "room " + w[1];
                case "player": return Player(w);
                case "enemy": things[w[1]] = Prefabs.Enemy(w[1], NextSlot()).gameObject; return "monster " + w[1];
                case "valuable": things[w[1]] = Prefabs.Valuable(w[1], Num(w[2]), NextSlot()).gameObject; return "valuable " + w[1] + " $" + w[2];
                case "shop": return Shop();
                case "buy": return Buy(string.Join(" ", w.Skip(1).Take(w.Length - 2)), w[w.Length - 1]);
                case "on":
                case "off":
                    GameObject item = Item(rest) ?? throw new ArgumentException("no item " + rest);
                    item.GetComponent<ItemToggle>().ToggleItem(w[0] == "on", -1);
                    return rest + " " + w[0];
                case "grab":
                case "drop": return Grab(w[0] == "grab", w[1], string.Join(" ", w.Skip(2)));
                case "hurt":
                    PlayerHealth h = Player(w[1]).playerHealth;
                    h.Hurt((int)Num(w[2]), false);
                    return w[1] + " hp " + h.health;
                case "load":
                    StatsManager.instance.saveFileCurrent = w[1];
                    StatsManager.instance.itemsPurchased.Clear();
                    return "loaded save " + w[1];
                case "items": return Items();
                case "admin": return "admin menu items: " + string.Join(", ", ItemUtil.items.Values.Select(i => i.itemName));
                case "state": return State();
                default: return "unknown command " + w[0];
            }
        }
        catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException)
        {
            return "error: " + e.Message;
        }
    }

    static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    Vector3 NextSlot() { return new Vector3(10f * slot++, 0f, 0f); }
    PlayerAvatar Player(string name) { return (Find(name) ?? throw new ArgumentException("no player " + name)).GetComponent<PlayerAvatar>(); }

    string Player(string[] w)
    {
        bool remote = w.Contains("remote") || local != null;
        int hp = w.Length > 2 && w[2] != "remote" ? (int)Num(w[2]) : 100;
        PlayerAvatar p = Prefabs.Player(w[1], hp, NextSlot(), !remote);
        things[w[1]] = p.gameObject;
        if (!remote)
        {
            local = p;
            Camera.main.transform.SetParent(p.transform, false);
            Camera.main.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        }
        return "player " + w[1] + " hp " + hp + (remote ? " (remote)" : " (local)");
    }

    string Shop()
    {
        ShopManager.instance.ShopInitialize();
        return "shop offers:\n" + string.Join("\n", ShopManager.instance.offers.Select(o => "  " + o.Key.itemName + " $" + o.Value.ToString("N0", CultureInfo.InvariantCulture)));
    }

    string Buy(string name, string near)
    {
        StatsManager sm = StatsManager.instance;
        Item item = sm.itemDictionary.Values.FirstOrDefault(i => i.itemName.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no item " + name);
        GameObject target = Find(near) ?? throw new ArgumentException("nothing named " + near);
        sm.itemsPurchased.TryGetValue(item.itemName, out int n);
        sm.itemsPurchased[item.itemName] = n + 1;
        GameObject go = REPOLib.Modules.Items.SpawnItem(item, target.transform.position + new Vector3(1f, 1f, 0f), Quaternion.identity);
        if (go == null) return "bought " + item.itemName + " (purchases " + (n + 1) + "), not spawned";
        spawned.Add(new KeyValuePair<string, GameObject>(item.itemName, go));
        return "bought " + item.itemName + " (purchases " + (n + 1) + "), spawned next to " + near;
    }

    string Grab(bool grab, string who, string what)
    {
        PlayerAvatar p = Player(who);
        GameObject thing = Find(what) ?? Item(what) ?? throw new ArgumentException("nothing named " + what);
        PhysGrabObject g = thing.GetComponentInChildren<PhysGrabObject>();
        if (grab && !g.Grabbable) return who + " cannot grab " + what;
        g.playerGrabbing.Remove(p);
        if (grab) g.playerGrabbing.Add(p);
        if (p == local) g.grabbedLocal = grab;
        return who + (grab ? " grabs " : " drops ") + what;
    }

    string Items()
    {
        StatsManager sm = StatsManager.instance;
        if (sm == null) return "no StatsManager";
        return "items:\n" + string.Join("\n", sm.itemDictionary.Values.Select(i =>
        {
            sm.itemsPurchased.TryGetValue(i.itemName, out int n);
            return string.Format(CultureInfo.InvariantCulture, "  {0} ({1}) value {2:0.###}-{3:0.###}, in shop {4}, purchased {5}",
                i.itemName, i.itemAssetName, i.value.valueMin, i.value.valueMax, i.maxAmountInShop, n);
        }));
    }

    /// <summary>What a player would see of the world.</summary>
    string State()
    {
        var sb = new StringBuilder("state:");
        foreach (var kv in things)
        {
            GameObject go = kv.Value;
            PlayerAvatar p = go.GetComponent<PlayerAvatar>();
            EnemyParent e = go.GetComponent<EnemyParent>();
            ValuableObject v = go.GetComponent<ValuableObject>();
            if (p != null)
            {
                DefenseHighlight glow = go.GetComponent<DefenseHighlight>();
                bool lit = glow != null && go.GetComponentsInChildren<Light>().Any(l => l.enabled);
                sb.AppendFormat("\n  player {0}: hp {1}/{2}, tumbling {3}, glow {4}", kv.Key, p.playerHealth.health, p.playerHealth.maxHealth, p.tumble.isTumbling, lit);
            }
            else if (e != null)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "\n  monster {0}: stunned {1}, masses {2}, grabbable {3}", kv.Key, go.GetComponentInChildren<Enemy>().IsStunned(),
                    string.Join(" ", go.GetComponentsInChildren<Rigidbody>().Select(r => r.mass.ToString("0.##", CultureInfo.InvariantCulture))),
                    go.GetComponentInChildren<PhysGrabObject>().Grabbable);
            }
            else if (v != null) sb.AppendFormat(CultureInfo.InvariantCulture, "\n  valuable {0}: ${1}", kv.Key, v.dollarValueCurrent);
        }
        foreach (var kv in spawned.Where(kv => kv.Value != null))
        {
            GameObject go = kv.Value;
            ItemDrone d = go.GetComponent<ItemDrone>();
            StunDroneLogic logic = go.GetComponent<StunDroneLogic>();
            ItemBattery b = go.GetComponent<ItemBattery>();
            sb.AppendFormat(CultureInfo.InvariantCulture, "\n  item {0}: name '{1}', on {2}", kv.Key, go.GetComponent<ItemAttributes>().itemName, go.GetComponent<ItemToggle>().toggleState);
            if (logic != null) sb.AppendFormat(" charge {0}/{1}", logic.charge, b.batteryBars);
            if (b != null) sb.AppendFormat(CultureInfo.InvariantCulture, ", batteryLife {0:0.#}", b.batteryLife);
            if (d != null)
            {
                PhysGrabObject t = d.magnetTargetPhysGrabObject;
                sb.AppendFormat(", target {0}, light {1}, icon {2}", t != null ? t.transform.root.name : "none",
                    go.GetComponentInChildren<Light>(true).color, d.droneIcon != null);
            }
            sb.Append(", scripts ").Append(string.Join(" ", go.GetComponents<MonoBehaviour>().Select(m => m.GetType().Name)));
        }
        RectTransform health = UnityEngine.Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).FirstOrDefault(r => r.name == "Health");
        if (health != null)
        {
            Graphic hp = health.GetComponentsInChildren<Graphic>().First();
            bool badge = health.GetComponentsInChildren<RawImage>().Any(r => r.name == "DefenseDroneShieldIcon");
            sb.AppendFormat("\n  hud: health colour {0}, shield badge {1}", hp.color, badge);
        }
        foreach (TextMesh t in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Where(t => t.color.a > 0f && t.color.r + t.color.g + t.color.b > 0f))
            sb.AppendFormat("\n  text '{0}' {1}", t.text, t.color);
        int popups = UnityEngine.Object.FindObjectsByType<LuckIconPopup>(FindObjectsSortMode.None).Length;
        if (popups > 0) sb.Append("\n  luck icon popups: " + popups);
        foreach (AudioSource a in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.isPlaying))
            sb.AppendFormat(CultureInfo.InvariantCulture, "\n  sound '{0}' volume {1}", a.clip.name, a.volume);
        return sb.ToString();
    }
}
