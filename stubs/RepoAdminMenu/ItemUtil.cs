// Stand-in for RepoAdminMenu's item list (an admin-menu plug-in of the game). Written for this
// project from the calls its code makes, not RepoAdminMenu's code.
using System.Collections.Generic;

namespace RepoAdminMenu.Utils
{
    public static class ItemUtil
    {
        public static Dictionary<string, Item> items = new Dictionary<string, Item>();

        /// <summary>Rebuilds the list from StatsManager's items, as the menu does at game load.</summary>
        public static void Init()
        {
            items = new Dictionary<string, Item>();
            foreach (Item i in StatsManager.instance.itemDictionary.Values) items[i.itemName] = i;
        }
    }
}
