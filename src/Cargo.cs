/*
 * Reads horse cargo, stored as a base64 inventory string in an item's custom data, so that carried
 * items count toward weight and toward portal checks. Has decides whether an item carries cargo.
 * Get decodes the cargo once per distinct string through a weak per-item cache, and Load applies
 * size and count bounds before decoding. Weight and Teleportable take Harmony-style __instance and
 * __result parameters and adjust the result they are given; both turn any decoding failure into a
 * blocking outcome, either a weight of 100000 or a refused teleport. ContentsPortable walks nested
 * cargo and Adventure Backpacks inventories up to a fixed depth.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValBallCompatibility
{
    internal static class Cargo
    {
        /// <summary>
        /// Keyed weakly on the item object, so an entry goes away with its item and never keeps the
        /// item alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cached> cache =
            new ConditionalWeakTable<ItemDrop.ItemData, Cached>();

        private sealed class Cached
        {
            internal string Data;
            internal Inventory Inventory;
            /// <summary>
            /// Failed is set before Load and cleared after it, so a throw from Load leaves it true
            /// for that data string.
            /// </summary>
            internal bool Failed;
        }

        /// <summary>
        /// Reloads only when the stored string changes. Data is updated before Load runs, so once
        /// Load fails for a string, every later call with that same string throws at once without
        /// decoding again; a different string resets the entry and tries again.
        /// </summary>
        private static Inventory Get(ItemDrop.ItemData item, string data)
        {
            Cached cached = cache.GetOrCreateValue(item);
            if (cached.Data != data)
            {
                cached.Data = data;
                cached.Inventory = null;
                cached.Failed = true;
                cached.Inventory = Load(data);
                cached.Failed = false;
            }
            if (cached.Failed || cached.Inventory == null)
                throw new InvalidOperationException("Invalid cached horse cargo.");
            return cached.Inventory;
        }

        internal static Inventory Load(string text)
        {
            // The decode is bounded at 2097152 base64 characters, and the decoded bytes are then
            // bounded at 1048576 separately.
            if (text.Length > 2097152)
                throw new InvalidOperationException("Cargo size exceeds limit.");
            byte[] bytes = Convert.FromBase64String(text);
            if (bytes.Length > 1048576)
                throw new InvalidOperationException("Cargo size exceeds limit.");
            int count;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
                count = reader.ReadInt32() >= 108 ? reader.ReadUInt16() : reader.ReadInt32();
            if (count < 0 || count > 256)
                throw new InvalidOperationException("Cargo item count exceeds limit.");
            // A 16 by 16 grid gives 256 slots, which matches the upper count bound checked above.
            Inventory inventory = new Inventory("Transport saddlebags", null, 16, 16);
            inventory.Load(new ZPackage(bytes));
            // Comparing the loaded item count with the header count rejects data whose header
            // names items that did not load.
            if (inventory.GetAllItems().Count != count)
                throw new InvalidOperationException("Cargo contains missing or unreadable items.");
            return inventory;
        }

        /// <summary>
        /// True only when the item has the valball prefab key and a non-empty cargo entry.
        /// </summary>
        internal static bool Has(ItemDrop.ItemData item, out string data)
        {
            data = null;
            return item?.m_customData != null &&
                item.m_customData.ContainsKey("valball.prefab") &&
                item.m_customData.TryGetValue("solrerix.valball.cargo", out data) &&
                !string.IsNullOrEmpty(data);
        }

        /// <summary>
        /// Per-thread counter of nested Weight calls, so each thread tracks its own recursion.
        /// </summary>
        [ThreadStatic]
        private static int weightDepth;
        internal static void Weight(ItemDrop.ItemData __instance, ref float __result)
        {
            string data;
            if (!Has(__instance, out data))
                return;
            // Bound recursion through nested cargo.
            if (++weightDepth > 4)
            {
                --weightDepth;
                // On the fifth nested call the counter reaches 5, and the weight becomes a fixed
                // 100000 without decoding further.
                __result = 100000f;
                return;
            }
            try
            {
                // Cargo weight is added to whatever weight the result already holds.
                __result += Get(__instance, data).GetTotalWeight();
            }
            catch
            {
                // Undecodable cargo makes the item weigh 100000 in place of its computed weight.
                __result = 100000f;
            }
            finally
            {
                --weightDepth;
            }
        }

        /// <summary>
        /// Only narrows a true result to false; a false result is left as it is.
        /// </summary>
        internal static void Teleportable(Inventory __instance, bool __0, ref bool __result)
        {
            if (!__result)
                return;
            // Per-item portability is waived when the argument is true or the world has the
            // TeleportAll global key, but the tool tier and nested checks still apply.
            bool all = __0 || (ZoneSystem.instance &&
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));
            try
            {
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    string data;
                    if (Has(item, out data) && !ContentsPortable(Get(item, data), all, 0))
                    {
                        __result = false;
                        return;
                    }
                }
            }
            catch
            {
                // Any exception, including a failed cargo decode or a failed reflection call,
                // refuses the teleport.
                __result = false;
            }
        }

        /// <summary>
        /// Depth counts cargo levels from 0, so five levels are checked and a sixth is refused.
        /// </summary>
        private static bool ContentsPortable(Inventory inv, bool all, int depth)
        {
            if (depth > 4)
                return false;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // A missing shared data block, or a tool tier of 1000 or more, blocks transport
                // outright, even when all items are allowed.
                if (item?.m_shared == null || item.m_shared.m_toolTier >= 1000)
                    return false;
                string nested;
                if (!all && !item.m_shared.m_teleportable && !ServerAllows(item))
                    return false;
                if (Has(item, out nested) && !ContentsPortable(Get(item, nested), all, depth + 1))
                    return false;
                PluginInfo adventureInfo;
                if (Chainloader.PluginInfos.TryGetValue("vapok.mods.adventurebackpacks", out adventureInfo))
                {
                    // GetType is called with throwOnError true, so a backpack mod that lacks this
                    // type throws, and the catch in Teleportable turns that into a refusal.
                    Type api = adventureInfo.Instance.GetType().Assembly
                        .GetType("AdventureBackpacks.API.ABAPI", true);
                    MethodInfo isBackpack = AccessTools.Method(api, "IsBackpack", new[] { typeof(ItemDrop.ItemData) });
                    if (isBackpack != null && (bool)isBackpack.Invoke(null, new object[] { item }))
                    {
                        Inventory backpack = (Inventory)AccessTools.Method(api,
                            "GetBackpackInventory", new[] { typeof(ItemDrop.ItemData) })
                            .Invoke(null, new object[] { item });
                        // A backpack whose inventory comes back null is treated as not portable.
                        if (backpack == null || !ContentsPortable(backpack, all, depth + 1))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Allows an item only when it has a drop prefab and the AdventureBackpackCompatibility
        /// plugin is loaded. The decision is then left to PortalPolicyBridge, given that plugin's
        /// policy type (which may be null) and the prefab name.
        /// </summary>
        private static bool ServerAllows(ItemDrop.ItemData item)
        {
            PluginInfo info;
            if (!item.m_dropPrefab ||
                !Chainloader.PluginInfos.TryGetValue(
                    "solrerix.AdventureBackpackCompatibility", out info))
                return false;
            return PortalPolicyBridge.Allows(
                info.Instance.GetType().Assembly.GetType(
                    "AdventureBackpackCompatibility.PortalPolicyApi", false),
                item.m_dropPrefab.name);
        }
    }
}
