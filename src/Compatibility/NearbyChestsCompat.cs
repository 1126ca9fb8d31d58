using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SmarterHoe.Compatibility
{
    /// <summary>
    /// Counts and takes seeds and stone from the player's inventory first, then from containers
    /// within Plugin.NearbyChestRange of the player, nearest first. An item is looked up by its
    /// token name ("$item_stone"); an inventory that holds none under that name is searched by
    /// the prefab name instead, as the single-plant check does.
    /// </summary>
    public static class NearbyChestsCompat
    {
        // Mods that already let the game's own consumption draw from containers; with one loaded
        // the original ConsumeResources is left to charge the cost.
        private static readonly string[] ExternalContainerModIds = { "craftfromcontainers", "craftyboxes" };

        private static readonly Collider[] _containerColliderBuffer = new Collider[256];
        private static int _containerMask;

        /// <summary>
        /// The loaded container mod, or null.
        /// </summary>
        public static BepInPlugin ChestsMod
        {
            get
            {
                foreach (var kvp in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    string name = kvp.Value?.Metadata?.Name ?? "";
                    foreach (string id in ExternalContainerModIds)
                    {
                        if (kvp.Key.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)
                            return kvp.Value.Metadata;
                    }
                }
                return null;
            }
        }

        public static bool IsExternalContainerModLoaded() => ChestsMod != null;

        /// <summary>
        /// Containers are only searched when the inventory alone is short of required, so the
        /// result is exact below required and may stop at the inventory's count above it.
        /// </summary>
        public static int CountTotalSeeds(Player player, string itemName, string prefabName, int required)
        {
            int inventoryCount = Count(player?.GetInventory(), itemName, prefabName);
            return inventoryCount >= required ? inventoryCount : inventoryCount + CountContainerSeeds(player, itemName, prefabName);
        }

        public static int CountContainerSeeds(Player player, string itemName, string prefabName)
        {
            int total = 0;
            foreach (Container container in FindNearbyContainers(player))
                total += Count(container.GetInventory(), itemName, prefabName);
            return total;
        }

        /// <summary>
        /// The chest share is 0 while pulling from nearby chests is switched off.
        /// </summary>
        public static void CountSeedsBreakdown(Player player, string itemName, string prefabName, out int inventoryCount, out int containerCount)
        {
            inventoryCount = Count(player?.GetInventory(), itemName, prefabName);
            containerCount = Plugin.PullSeedsFromNearbyChests ? CountContainerSeeds(player, itemName, prefabName) : 0;
        }

        /// <summary>
        /// Takes up to amount, inventory first; returns what was taken, which is less than amount
        /// only when inventory and containers together hold less.
        /// </summary>
        public static int PullSeeds(Player player, string itemName, string prefabName, int amount, out int fromInventory, out int fromContainers)
        {
            fromInventory = Take(player?.GetInventory(), itemName, prefabName, amount);
            fromContainers = 0;
            if (fromInventory < amount)
            {
                foreach (Container container in FindNearbyContainers(player))
                {
                    fromContainers += Take(container.GetInventory(), itemName, prefabName, amount - fromInventory - fromContainers);
                    if (fromInventory + fromContainers >= amount)
                        break;
                }
            }
            return fromInventory + fromContainers;
        }

        private static string NameIn(Inventory inventory, string itemName, string prefabName)
        {
            return inventory.CountItems(itemName) > 0 || string.IsNullOrEmpty(prefabName) ? itemName : prefabName;
        }

        private static int Count(Inventory inventory, string itemName, string prefabName)
        {
            return inventory == null || string.IsNullOrEmpty(itemName) ? 0 : inventory.CountItems(NameIn(inventory, itemName, prefabName));
        }

        private static int Take(Inventory inventory, string itemName, string prefabName, int amount)
        {
            if (inventory == null || string.IsNullOrEmpty(itemName) || amount <= 0)
                return 0;
            string name = NameIn(inventory, itemName, prefabName);
            int taken = Mathf.Min(amount, inventory.CountItems(name));
            if (taken > 0)
                inventory.RemoveItem(name, taken);
            return taken;
        }

        /// <summary>
        /// Containers whose centre lies within range of the player, nearest first; a container
        /// with several colliders is listed once.
        /// </summary>
        private static List<Container> FindNearbyContainers(Player player)
        {
            var containers = new List<Container>();
            if (player == null)
                return containers;
            if (_containerMask == 0)
                _containerMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid");

            Vector3 center = player.transform.position;
            float range = Plugin.NearbyChestRange;
            int count = Physics.OverlapSphereNonAlloc(center, range, _containerColliderBuffer, _containerMask);
            for (int i = 0; i < count; i++)
            {
                Container container = _containerColliderBuffer[i].GetComponentInParent<Container>();
                if (container != null && !containers.Contains(container) && Vector3.Distance(center, container.transform.position) <= range)
                    containers.Add(container);
            }
            containers.Sort((a, b) => Vector3.Distance(center, a.transform.position).CompareTo(Vector3.Distance(center, b.transform.position)));
            return containers;
        }
    }
}
