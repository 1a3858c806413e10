// Stand-in for REPOLib's item module (a library plug-in of the game that registers modded items).
// Written for this project from the calls its code makes, not REPOLib's code.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        static readonly ManualLogSource log = new ManualLogSource("REPOLib");
        static readonly List<Item> registered = new List<Item>();

        /// <summary>
        /// Takes the attributes' item, with their GameObject as its prefab, into
        /// StatsManager.itemDictionary. Null when refused: no item or StatsManager, or the name or
        /// asset name is registered already.
        /// </summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes.item;
            StatsManager sm = StatsManager.instance;
            if (item == null || sm == null) { log.LogError("RegisterItem: no item or StatsManager yet"); return null; }
            if (sm.itemDictionary.ContainsKey(item.itemName) || registered.Any(i => i.itemAssetName == item.itemAssetName))
            {
                log.LogError("RegisterItem: '" + item.itemName + "' (" + item.itemAssetName + ") is already registered");
                return null;
            }
            item.prefab = itemAttributes.gameObject;
            registered.Add(item);
            sm.itemDictionary[item.itemName] = item;
            log.LogInfo("Registered item '" + item.itemName + "'");
            return item;
        }

        /// <summary>Instantiates the item's prefab; null on a client in a room that is not the master.</summary>
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) { log.LogError("SpawnItem: only the host can spawn items"); return null; }
            return Object.Instantiate(item.prefab, position, rotation);
        }
    }
}
