/*
 * Saves extra creature state into a capture item's custom data and writes it back to the
 * creature's ZDO on release, including the OdinHorse coat, armor, waiting flag and saddlebag
 * cargo. Guard is meant to run first: it returns a refusal message, or null when capture may go
 * ahead. Save reads ZDO and AI fields and stores them as invariant-culture strings under
 * solrerix.valball keys. Restore parses those keys back and skips items that have no version key.
 * Horse support depends on HorseCache, which is located once in the loaded OdinHorse assembly
 * after that assembly's hash is verified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValBallCompatibility
{
    internal static class ExtraState
    {
        internal const string HorseId = "rae_OdinHorse";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        internal static readonly string[] AiBools = new[] { "huntplayer", "spawnday", "spawnnight" };
        /// <summary>
        /// Resolved in the type initializer, so a hash mismatch or a missing field makes the first
        /// use of ExtraState throw a TypeInitializationException. The value is null only when no
        /// loaded plugin defines the horse saddlebags type.
        /// </summary>
        internal static readonly FieldInfo HorseCache = FindHorseCache();

        private static FieldInfo FindHorseCache()
        {
            // Plugins without an instance are skipped, and the first assembly that defines the
            // type decides the result.
            foreach (BepInEx.PluginInfo info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null)
                    continue;
                Type type = info.Instance.GetType().Assembly.GetType("OdinHorse.HorseSaddlebags");
                if (type == null)
                    continue;
                Native.Verify(type.Assembly,
                    "0BF3291C9EB4F11F4CC72D00DF94C6C4C789B545BBDB2C66378F7BBABF2135FC");
                return AccessTools.Field(type, "s_containerCache") ??
                    throw new MissingFieldException("Horse cache");
            }
            return null;
        }

        internal static Container CachedHorseBag(Character c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            // The cache is a static dictionary keyed by the ZDO id, so the lookup needs a valid
            // network view.
            IDictionary cache = HorseCache?.GetValue(null) as IDictionary;
            return cache != null && view && view.IsValid() && cache.Contains(view.GetZDO().m_uid) ?
                cache[view.GetZDO().m_uid] as Container : null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins: summoned, ridden, attached to a
        /// cart, any child container open (inactive ones included), then the horse's cached
        /// saddlebag container open.
        /// </summary>
        internal static string Guard(Character c)
        {
            Tameable tame = c.GetComponent<Tameable>();
            if (tame && (tame.m_unsummonDistance > 0f || tame.m_unsummonOnOwnerLogoutSeconds > 0f))
                return "Summoned creatures cannot be transported.";
            if (tame && tame.m_saddle && tame.m_saddle.HaveValidUser())
                return "Dismount before capturing this animal.";
            // m_instances is read through reflection on each call, and any attached cart blocks
            // capture.
            foreach (Vagon vagon in (IEnumerable)AccessTools.Field(typeof(Vagon), "m_instances").GetValue(null))
                if (vagon && vagon.IsAttached(c))
                    return "Detach the cart before capturing this animal.";
            foreach (Container open in c.GetComponentsInChildren<Container>(true))
                if (open.IsInUse()) return "Close the animal's storage first.";
            Container cached = CachedHorseBag(c);
            return cached && cached.IsInUse() ? "Close the horse's saddlebags first." : null;
        }

        internal static void Save(Character c, ItemDrop.ItemData item)
        {
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            Dictionary<string, string> data = item.m_customData;
            data["solrerix.valball.version"] = "1";
            // The R format keeps the float round-trippable, so Restore parses back the exact
            // value.
            data["solrerix.valball.maxHealth"] =
                c.GetMaxHealth().ToString("R", Invariant);
            data["solrerix.valball.bred"] = zdo.GetBool("solrerix.valball.bred") ? "1" : "0";
            data["solrerix.valball.oceanDuration"] =
                zdo.GetFloat("solrerix.valball.oceanDuration").ToString("R", Invariant);
            Tameable tame = c.GetComponent<Tameable>();
            if (tame)
                data["solrerix.valball.tameRemaining"] =
                    zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime).ToString("R", Invariant);
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai)
                foreach (string name in new[] { "m_despawnInDay", "m_eventCreature" })
                {
                    FieldInfo field = AccessTools.Field(ai.GetType(), name);
                    // Only bool fields are saved, as 1 or 0, so an AI type that lacks a field, or
                    // declares it with another type, gets no key for it.
                    if (field != null && field.FieldType == typeof(bool))
                        data["solrerix.valball." + name] = (bool)field.GetValue(ai) ? "1" : "0";
                }

            string prefab = Rules.Name(c.gameObject.name);
            // Everything below is horse-only; other prefabs return with only the general keys
            // written.
            if (prefab != HorseId && prefab != "rae_Offspring_Normal")
                return;
            if (HorseCache == null)
                throw new NotSupportedException("Reviewed OdinHorse adapter is unavailable.");
            // A coat of -1 is written when the ZDO has no HorseMaterial value. Restore uses the
            // presence of this key to decide that horse state follows.
            data["solrerix.valball.coat"] = zdo.GetInt("HorseMaterial", -1).ToString(Invariant);
            data["solrerix.valball.armor"] = zdo.GetBool("HaveArmor") ? "1" : "0";
            data["solrerix.valball.waiting"] = zdo.GetBool("IsWaiting") ? "1" : "0";
            Container cached = CachedHorseBag(c);
            if (cached)
            {
                ZPackage package = new ZPackage();
                cached.GetInventory().Save(package);
                // The locally cached saddlebag contents are serialized and compared with the ZDO
                // string. A mismatch blocks capture only when the cache holds items, so an empty
                // local cache defers to the network value.
                if (package.GetBase64() != zdo.GetString("rae_saddlebags") &&
                    cached.GetInventory().NrOfItems() > 0)
                    throw new InvalidOperationException("Saddlebag cache differs from network state. Rejoin before capturing this horse.");
            }
            string cargo = zdo.GetString("rae_saddlebags");
            // Validate the cargo's size and item count before storing it.
            if (cargo.Length > 2097152)
                throw new System.IO.InvalidDataException("Horse cargo exceeds transport bound.");
            // Load throws on a bad size, a bad count or an unreadable item, which aborts the save
            // before the cargo key is written. An empty string skips decoding and is stored as
            // empty.
            if (cargo.Length > 0)
                Cargo.Load(cargo);
            data["solrerix.valball.cargo"] = cargo;
        }

        internal static void Restore(Character c, ItemDrop.ItemData item)
        {
            Dictionary<string, string> data = item.m_customData;
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            // Items without a version key carry none of this state, so nothing is restored.
            if (!data.ContainsKey("solrerix.valball.version"))
                return;
            // A missing value, or any value other than 1, restores as false.
            zdo.Set("solrerix.valball.bred", data.TryGetValue("solrerix.valball.bred", out string bred) && bred == "1");
            zdo.Set("solrerix.valball.oceanDuration",
                Rules.Number(data, "solrerix.valball.oceanDuration", 0f));
            if (data.ContainsKey("solrerix.valball.tameRemaining"))
                zdo.Set(ZDOVars.s_tameTimeLeft,
                    Math.Max(0f, Rules.Number(data, "solrerix.valball.tameRemaining", 0f)));
            BaseAI ai = c.GetComponent<BaseAI>();
            if (ai)
                foreach (string name in new[] { "m_despawnInDay", "m_eventCreature" })
                {
                    FieldInfo field = AccessTools.Field(ai.GetType(), name);
                    if (field != null && data.TryGetValue("solrerix.valball." + name, out string value))
                        if (ai is MonsterAI monster)
                        {
                            if (name == "m_eventCreature") monster.SetEventCreature(value == "1");
                            else monster.SetDespawnInDay(value == "1");
                        }
                        else field.SetValue(ai, value == "1");
                }
            if (data.TryGetValue("solrerix.valball.coat", out string coat))
            {
                // int.Parse throws on a malformed coat value, which stops the rest of the restore,
                // including max health.
                zdo.Set("HorseMaterial", int.Parse(coat, Invariant));
                zdo.Set("rae_saddlebags",
                    data.TryGetValue("solrerix.valball.cargo", out string cargo) ? cargo : "");
                bool armor = data.TryGetValue("solrerix.valball.armor", out string a) && a == "1";
                bool wait = data.TryGetValue("solrerix.valball.waiting", out string w) && w == "1";
                zdo.Set("HaveArmor", armor);
                zdo.Set("IsWaiting", wait);
                // The RPCs are sent only for the adult horse prefab; offspring keep just the ZDO
                // values.
                if (Rules.Name(c.gameObject.name) == HorseId)
                {
                    view.InvokeRPC(ZNetView.Everybody, "SetArmor", armor);
                    view.InvokeRPC(ZNetView.Everybody, "SetWait", wait);
                }
            }
            float hp = Rules.Number(data, "solrerix.valball.maxHealth", 0f);
            // Max health is applied only strictly between 0 and 10000000, and a missing value
            // defaults to 0, which leaves max health unchanged.
            if (hp > 0f && hp < 10000000f) c.SetMaxHealth(hp);
        }
    }
}
