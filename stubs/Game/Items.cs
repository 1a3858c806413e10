// Stand-in for the game's item classes: items and their values, the stats and shop managers, and
// the scripts of a drone item (attributes, toggle, battery, the drone's magnet beam). Names and
// fields are the ones the plug-in reads; the behaviour is written from its calls, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Value : ScriptableObject
{
    public float valueMin, valueMax;
}

public class Item : ScriptableObject
{
    public string itemName, itemAssetName, itemNameLocalized;
    public GameObject prefab;
    public Value value;
    public int maxAmountInShop = 1;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public string saveFileCurrent = "";

    /// <summary>The stock items: two drones (one of them Torque) and one item that is no drone.</summary>
    void Awake()
    {
        instance = this;
        var holder = new GameObject("Stock Item Prefabs");
        holder.SetActive(false);
        Add("Zero Gravity Drone", Prefabs.Drone("Item Drone Zero Gravity", false, holder.transform), 10f, 18.75f);
        Add("Torque Drone", Prefabs.Drone("Item Drone Torque", true, holder.transform), 10f, 18.75f);
        var pack = new GameObject("Item Health Pack");
        pack.transform.SetParent(holder.transform, false);
        pack.AddComponent<ItemAttributes>();
        Add("Health Pack", pack, 2f, 3f);
    }

    void Add(string itemName, GameObject prefab, float min, float max)
    {
        Item item = Prefabs.Item(itemName, prefab.name, min, max, prefab);
        prefab.GetComponent<ItemAttributes>().item = item;
        itemDictionary[itemName] = item;
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public float itemValueMultiplier = 4f;
    /// <summary>What the last opening offers, with the price in $.</summary>
    public List<KeyValuePair<Item, int>> offers = new List<KeyValuePair<Item, int>>();

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize() { GetAllItemsFromStatsManager(); }

    /// <summary>Every item with maxAmountInShop above 0, priced from its value range (thousands) x the multiplier.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        offers.Clear();
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.maxAmountInShop <= 0) continue;
            float v = item.value.valueMin + UnityEngine.Random.value * (item.value.valueMax - item.value.valueMin);
            offers.Add(new KeyValuePair<Item, int>(item, Mathf.RoundToInt(v * itemValueMultiplier) * 1000));
        }
    }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName, instanceName, cachedItemName;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public void ToggleItem(bool toggle, int player = -1) { toggleState = toggle; }
}

public class ItemBattery : MonoBehaviour
{
    public int batteryBars = 4;
    public float batteryLife = 100f;
    public int batteryLifeInt = 4;
    public float batteryDrainRate = 2f;

    void Update()
    {
        ItemToggle t = GetComponent<ItemToggle>();
        if (t != null && t.toggleState) batteryLife = Math.Max(0f, batteryLife - batteryDrainRate * Time.deltaTime);
        batteryLifeInt = (int)Math.Ceiling(batteryLife * batteryBars / 100f);
    }
}

/// <summary>Spins the Torque drone while it is on.</summary>
public class ItemDroneTorque : MonoBehaviour
{
    public float torqueStrength = 5f;
    public Vector3 spinAxis = Vector3.up;

    void FixedUpdate()
    {
        ItemToggle t = GetComponent<ItemToggle>();
        if (t != null && t.toggleState) GetComponent<Rigidbody>().angularVelocity = spinAxis * torqueStrength;
    }
}

/// <summary>
/// While on, holds the nearest allowed target in range with its magnet: not its holder, not
/// drone-disabled, of a kind its target flags allow. The "Line" child is drawn from drone to target.
/// </summary>
public class ItemDrone : MonoBehaviour
{
    public bool targetPlayers, targetEnemies, targetValuables, targetNonValuables;
    public Texture droneIcon;
    public float range = 4f;
    public float customGravity = 10f;
    public bool magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;

    void Update()
    {
        ItemToggle t = GetComponent<ItemToggle>();
        if (t == null || !t.toggleState) { if (magnetActive) DeactivateMagnet(); return; }
        if (!magnetActive || !Allowed(magnetTargetPhysGrabObject))
        {
            magnetTargetPhysGrabObject = FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).Where(Allowed)
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            magnetActive = magnetTargetPhysGrabObject != null;
        }
        DrawLine();
    }

    public void DeactivateMagnet()
    {
        magnetActive = false;
        magnetTargetPhysGrabObject = null;
        DrawLine();
    }

    bool Allowed(PhysGrabObject p)
    {
        if (p == null || !p.gameObject.activeInHierarchy || p.transform.IsChildOf(transform) || p.timerDroneTargetDisable > 0f) return false;
        if (Vector3.Distance(p.transform.position, transform.position) > range) return false;
        PlayerAvatar player = p.GetComponentInParent<PlayerAvatar>();
        PhysGrabObject own = GetComponent<PhysGrabObject>();
        if (player != null) return targetPlayers && (own == null || !own.playerGrabbing.Contains(player));
        if (p.GetComponentInParent<EnemyParent>() != null) return targetEnemies;
        return p.GetComponent<ValuableObject>() != null ? targetValuables : targetNonValuables;
    }

    void DrawLine()
    {
        LineRenderer line = GetComponentsInChildren<LineRenderer>(true).FirstOrDefault(l => l.name == "Line");
        if (line == null) return;
        line.gameObject.SetActive(magnetActive);
        if (!magnetActive) return;
        line.positionCount = 2;
        line.SetPosition(0, transform.position);
        line.SetPosition(1, magnetTargetPhysGrabObject.transform.position);
    }
}
