using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace DronesMod
{
    /// <summary>
    /// One-time diagnostic dump: every item StatsManager knows, with its value range and shop
    /// count, and the component types of each drone item's prefab, so a user can pick
    /// SourceDroneName.
    /// </summary>
    internal static class Dumper
    {
        public static void Run(ManualLogSource log)
        {
            StatsManager sm = StatsManager.instance;
            if (sm == null) { log.LogInfo("[Dump] StatsManager is not up - nothing to dump"); return; }
            foreach (Item item in sm.itemDictionary.Values)
            {
                if (item == null) continue;
                string range = item.value != null ? item.value.valueMin + " - " + item.value.valueMax : "?";
                log.LogInfo("[Dump] item '" + item.itemName + "' (" + item.itemAssetName + ") value " + range + ", maxAmountInShop " + item.maxAmountInShop);
                if (item.prefab == null || item.prefab.GetComponentInChildren<ItemDrone>(true) == null) continue;
                var sb = new StringBuilder("[Dump]   drone prefab components:");
                foreach (Component c in item.prefab.GetComponentsInChildren<Component>(true))
                    sb.Append(' ').Append(c.gameObject.name).Append(':').Append(c.GetType().Name);
                log.LogInfo(sb.ToString());
            }
        }
    }
}
