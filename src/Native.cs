/*
 * Binds to the ValBall plugin's internal types by reflection after checking its assembly hash, and
 * wraps the calls and fields the compatibility code needs. The constructor throws if the plugin, a
 * type, the skill field or any of the three projectile methods is missing, so an instance exists
 * only for a verified, complete binding. The helper members resolve fields and methods through
 * AccessTools on every call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ValBallCompatibility
{
    internal sealed class Native
    {
        internal const string Hash = "0D81F59CD0B57FD038460F679DEA164B9C077A0B6E6111A641AE9D57222B3AF0";
        internal readonly Type Projectile, Capture, Captured, Plugin;
        internal readonly BaseUnityPlugin Mod;
        internal readonly Skills.SkillType Skill;

        internal Native()
        {
            // The indexer throws when the plugin is not loaded, so construction fails instead of
            // yielding a partial binding.
            Mod = Chainloader.PluginInfos["gokbe.valball"].Instance;
            // The hash is checked before any type is looked up.
            Verify(Mod.GetType().Assembly, Hash);
            Assembly a = Mod.GetType().Assembly;
            Projectile = a.GetType("ValBall.ValBallProjectile", true);
            Capture = a.GetType("ValBall.CaptureRules", true);
            Captured = a.GetType("ValBall.CapturedCreature", true);
            Plugin = a.GetType("ValBall.ValBallPlugin", true);
            Skill = (Skills.SkillType)AccessTools.Field(Plugin, "ValMasterSkill").GetValue(null);
            foreach (string name in new[] { "Capture", "Release", "OnHit" })
                if (AccessTools.Method(Projectile, name) == null) throw new MissingMethodException(name);
        }

        internal static void Verify(Assembly a, string expected)
        {
            using (FileStream raw = File.OpenRead(a.Location))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter produces uppercase hex pairs joined by dashes. Removing the dashes
                // yields the 64-character uppercase form the expected strings use, and the
                // comparison is case-sensitive.
                string actual = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "");
                if (actual != expected) throw new NotSupportedException("Unreviewed " + a.GetName().Name + " binary.");
            }
        }

        /// <summary>
        /// The field is looked up on the runtime type of the object passed in.
        /// </summary>
        internal static object Field(object o, string name) { return AccessTools.Field(o.GetType(), name).GetValue(o); }
        internal static T Read<T>(object o, string name) { return (T)Field(o, name); }
        internal static object Call(Type t, string name, object o, params object[] args)
        { return AccessTools.Method(t, name).Invoke(o, args); }
        internal ItemDrop.ItemData Item(string prefab)
        { return (ItemDrop.ItemData)Call(Plugin, "NewItem", null, prefab); }
        internal object Snapshot(Character c) { return Call(Captured, "FromCharacter", null, c); }
        internal void Write(object snapshot, ItemDrop.ItemData item) { Call(Captured, "Write", snapshot, item); }
        internal void Timers(object snapshot, ZDO zdo) { Call(Captured, "ApplyTimers", snapshot, zdo); }
        internal void Xp(Player p, float amount) { Call(Capture, "AwardXp", null, p, amount); }
        internal T Config<T>(string section, string key)
        { return ((ConfigEntry<T>)Mod.Config[new ConfigDefinition(section, key)]).Value; }
        internal object Tier(object projectile) { return Field(projectile, "m_tier"); }
        /// <summary>
        /// The empty and full ball items are created from prefab names held on the projectile's
        /// tier object.
        /// </summary>
        internal ItemDrop.ItemData Empty(object projectile) { return Item(Read<string>(Tier(projectile), "EmptyPrefab")); }
        internal ItemDrop.ItemData Full(object projectile) { return Item(Read<string>(Tier(projectile), "FullPrefab")); }
        internal float Multiplier(object projectile)
        { return Read<ConfigEntry<float>>(Tier(projectile), "Multiplier").Value; }
    }
}
