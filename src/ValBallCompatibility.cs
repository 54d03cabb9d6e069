/*
 * Lets ValBall projectiles capture and release creatures only under server-synced species rules,
 * by patching the projectile, taming, spawning, breeding and item-weight code through Harmony.
 * Awake binds and syncs the settings, finds the ValBall assembly and applies every patch, and sets
 * ready only after all of them succeed. Evaluate turns sync state, target checks, the species
 * rule, the thrower's skill and the world key into a Decision that feeds both the chance label and
 * the capture roll. Capture and Release replace the ValBall methods outright and record Journal
 * phases. An exception after a world or inventory change sets faulted, and nothing shown clears
 * it, so all later captures and throws are blocked. Deliver is the one path by which a ball goes
 * back to the inventory or the ground.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValBallCompatibility;

/// <summary>
/// Per-species capture rule: the reviewed prefab name, the required level, the world key that must
/// be set, hostility and XP. It also holds the water depth and body radius used for aquatic
/// release, the taming duration, and whether the rule was derived for a young animal.
/// </summary>
internal sealed class Species
{
    internal string Name, Boss;
    internal int Level, Xp;
    internal bool Hostile, Young;
    internal float WaterDepth, Radius, TamingSeconds;

    /// <summary>
    /// A WaterDepth of 0 marks a land creature, because Taming and Release only apply their aquatic
    /// handling when WaterDepth is above 0.
    /// </summary>
    internal Species(string name, int level, string boss, bool hostile, int xp = 20, float waterDepth = 0, float radius = 0.6f, float taming = 0, bool young = false)
    {
        Name = name; Level = level; Boss = boss; Hostile = hostile; Xp = xp; WaterDepth = waterDepth; Radius = radius; TamingSeconds = taming; Young = young;
    }
}

/// <summary>
/// Result of Evaluate: a null Refusal means capture may proceed. Chance is a 0 to 1 probability,
/// compared against Random.value and shown as a percentage.
/// </summary>
internal sealed class Decision
{
    internal string Refusal;
    internal float Chance, Xp;
    internal bool Allowed => Refusal == null;
}

internal static class PortalPolicyBridge
{
    /// <summary>
    /// Cached binding for the last API type seen, so reflection runs only when a different type is
    /// passed in.
    /// </summary>
    private static Type boundType;
    private static Func<string, bool> allows;

    /// <summary>
    /// Binds a public static IsPrefabAllowedV1(string) declared on the given type and calls it. A
    /// null type, an empty name, a signature mismatch or any exception gives false.
    /// </summary>
    internal static bool Allows(Type api, string prefabName)
    {
        if (api == null || string.IsNullOrEmpty(prefabName)) return false;
        try
        {
            if (boundType != api)
            {
                // boundType is set before the signature checks, so a failed bind is remembered and
                // later calls with the same type return false without retrying.
                boundType = api; allows = null;
                var method = api.GetMethod("IsPrefabAllowedV1", BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
                if (method == null || method.ReturnType != typeof(bool) || method.ContainsGenericParameters ||
                    method.GetParameters().Length != 1 || method.GetParameters()[0].ParameterType != typeof(string)) return false;
                allows = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), method);
            }
            return allows != null && allows(prefabName);
        }
        catch { return false; }
    }
}

/// <summary>
/// The two hard dependencies must be present at the given minimum versions; the soft ones only
/// affect load order when they are installed.
/// </summary>
[BepInPlugin(Id, "ValBall Compatibility", Version)]
[BepInDependency("gokbe.valball", "1.6.0")]
[BepInDependency("_shudnal.ConditionalConfigSync", "1.0.9")]
[BepInDependency("solrerix.AdventureBackpackCompatibility", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "solrerix.ValBallCompatibility", Version = "0.1.5";

    /// <summary>
    /// Harmony calls the static patch methods, so they reach the live plugin's state through this
    /// field.
    /// </summary>
    private static Plugin instance;
    private Native native;
    private Dictionary<string, Species> species = new();
    private Harmony harmony;
    private ConditionalConfigSync.ConfigSync sync;
    private ConfigEntry<string> progression;
    private bool ready, faulted;
    /// <summary>
    /// Nesting depth of Procreate and GrowUpdate on the current thread; Spawned marks creatures
    /// created while it is above zero.
    /// </summary>
    [ThreadStatic] private static int breeding;

    private void Awake()
    {
        instance = this;
        harmony = new Harmony(Id);
        progression = Config.Bind("Capture", "Species progression", Rules.DefaultProgression,
            "Exact reviewed prefab:ValMasterLevel:worldBossKey entries separated by semicolons. Omit a species to disable new capture. Already-filled balls remain releasable. Already-tamed supported pets bypass skill and boss gates.");
        // Setting CurrentVersion and MinimumRequiredVersion to the same value means clients must
        // run exactly this version to join.
        sync = new(Id) { DisplayName = "ValBall Compatibility", CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true };
        sync.AddLockingConfigEntry(Config.Bind("General", "Lock server settings", true,
            "Enforce this helper and ValBall gameplay settings from the server. Map/UI preferences remain local."));
        sync.AddConfigEntry(progression, ConditionalConfigSync.ConfigSyncMode.ServerToClient);
        // Re-parses the rules whenever the server pushes a new value, so each change takes effect
        // without a restart.
        progression.SettingChanged += (_, _) => ReadRules();
        ReadRules();

        try
        {
            // Passing true makes GetType throw if the projectile type is absent, which lands in
            // the catch and leaves ready false.
            var projectileType = Chainloader.PluginInfos["gokbe.valball"].Instance.GetType().Assembly.GetType("ValBall.ValBallProjectile", true);
            Patch(projectileType, "OnHit", "OnHitGuard");
            native = new Native();
            // Mirrors every ValBall setting into server-to-client sync except the Map and Debug
            // sections and ShowChanceLabel. The generic AddConfigEntry overload is found by
            // reflection because each entry's value type differs, and Single throws unless exactly
            // one overload matches.
            foreach (var pair in native.Mod.Config)
            {
                if (pair.Key.Section == "Map" || pair.Key.Section == "Debug" || pair.Key.Key == "ShowChanceLabel") continue;
                typeof(ConditionalConfigSync.ConfigSync).GetMethods().Single(m => m.Name == "AddConfigEntry" && m.IsGenericMethodDefinition &&
                    m.GetParameters().Length == 2 && m.GetParameters()[1].ParameterType == typeof(ConditionalConfigSync.ConfigSyncMode))
                    .MakeGenericMethod(pair.Value.SettingType).Invoke(sync, new object[] { pair.Value, ConditionalConfigSync.ConfigSyncMode.ServerToClient });
            }
            Patch(native.Projectile, "Capture", "Capture");
            Patch(native.Projectile, "Release", "Release");
            Patch(native.Capture, "GetLabel", "Label");
            Patch(typeof(Tameable), "TamingUpdate", "Taming");
            Patch(typeof(Character), "Awake", null, "Spawned");
            foreach (var method in new[] { Tuple.Create(typeof(Procreation), "Procreate"), Tuple.Create(typeof(Growup), "GrowUpdate") })
                harmony.Patch(AccessTools.Method(method.Item1, method.Item2), new HarmonyMethod(typeof(Plugin), "BreedingStart"), null, null, new HarmonyMethod(typeof(Plugin), "BreedingEnd"));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetWeight"), postfix: new HarmonyMethod(typeof(Cargo), "Weight"));
            // Priority.Last lets this postfix see the result left by the other postfixes on
            // IsTeleportable.
            harmony.Patch(AccessTools.Method(typeof(Inventory), "IsTeleportable", new[] { typeof(bool) }),
                postfix: new HarmonyMethod(typeof(Cargo), "Teleportable") { priority = Priority.Last });
            // Set only after every patch is in place; if any step throws, the patches already
            // applied stay active while ready remains false, and OnHitGuard refunds throws.
            ready = true;
            Logger.LogInfo("ACTIVE: reviewed ValBall 1.6.0 capture rules, animal state, horse cargo and aquatic release guards. Multiplayer gameplay validation pending.");
        }
        catch (Exception e)
        {
            ready = false;
            Logger.LogError("Capture helper initialization failed. Do not throw ValBalls until this is resolved. " + e);
        }
    }

    private void Patch(Type type, string method, string prefix = null, string postfix = null)
    {
        // Throwing here, instead of handing Harmony a null method, routes a missing target into
        // Awake's catch.
        harmony.Patch(AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method),
            prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix), postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
    }

    /// <summary>
    /// The server is always considered synced. A client counts only after its initial sync and
    /// while the server is the source of truth. Without ZNet, for example before joining a world,
    /// this is false.
    /// </summary>
    private bool Synced => ZNet.instance && (ZNet.instance.IsServer() || (sync.InitialSyncDone && !sync.IsSourceOfTruth));

    private void ReadRules()
    {
        // On a parse error the dictionary is emptied, so SpeciesFor returns null and every new
        // capture is refused until a valid value arrives.
        try { species = Rules.Parse(progression.Value); }
        catch (Exception e) { species.Clear(); Logger.LogError("Capture rules rejected; new captures disabled. " + e.Message); }
    }

    /// <summary>
    /// Looks for an exact rule on the normalized object name first. If there is none and the
    /// creature grows into a prefab with a non-hostile land rule, it builds a young rule that keeps
    /// that rule's level, world key and XP but uses radius 0.6, no taming time and the young flag.
    /// </summary>
    private Species SpeciesFor(Character target)
    {
        var name = Rules.Name(target.gameObject.name);
        if (species.TryGetValue(name, out Species rule)) return rule;
        var growth = target.GetComponent<Growup>();
        if (growth && AccessTools.Field(typeof(Growup), "m_grownPrefab").GetValue(growth) is GameObject g && g &&
            species.TryGetValue(Rules.Name(g.name), out Species grown) && !grown.Hostile && grown.WaterDepth == 0)
            return new Species(name, grown.Level, grown.Boss, false, grown.Xp, 0, .6f, 0, young: true);
        return null;
    }

    private Decision Evaluate(Character target, Player player, float multiplier)
    {
        // The checks run from cheapest to most specific: sync and fault state, then target
        // validity, then the rule, then network state, then the extra-state guard.
        if (!ready || faulted || !Synced) return new Decision { Refusal = "Capture is waiting for matching server settings or requires log review." };
        if (!target || target.IsPlayer() || target.IsDead() || target.IsBoss()) return new Decision { Refusal = "This target cannot be captured." };
        var rule = SpeciesFor(target); if (rule == null) return new Decision { Refusal = "This creature is not supported for capture." };
        var view = target.GetComponent<ZNetView>(); if (!view || !view.IsValid()) return new Decision { Refusal = "Creature network state is unavailable." };
        var guard = ExtraState.Guard(target); if (guard != null) return new Decision { Refusal = guard };
        var zdo = view.GetZDO();
        // A creature counts as proven if ValBall marked it bonded or this plugin marked it seen on
        // an earlier release.
        bool proven = zdo.GetBool("valball_bonded", false) || zdo.GetBool("solrerix.valball.seen", false);
        bool born = zdo.GetBool("solrerix.valball.bred", false);
        // With no player the skill counts as 0.
        float skill = player ? player.GetSkills().GetSkillLevel(native.Skill) : 0;
        // An empty world key means the species needs no boss kill.
        bool boss = rule.Boss.Length == 0 || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(rule.Boss));
        // GetLevel() - 1 turns the creature level into extra stars: a level 3 creature passes 2.
        return Rules.Evaluate(rule, target.IsTamed(), proven, born, skill, boss, target.GetHealthPercentage(), target.GetLevel() - 1, multiplier,
            native.Config<float>("Val Master", "XpMultiplier"), native.Config<int>("Val Master", "TameableXpFactor"));
    }

    /// <summary>
    /// Returning false replaces ValBall's label entirely. A chance of 0.456 shows as "Capture:
    /// 46%"; a refusal shows its message instead, and an exception shows the fallback text.
    /// </summary>
    private static bool Label(Character __0, Player __1, float __2, ref string __result)
    {
        try
        {
            var d = instance.Evaluate(__0, __1, __2);
            __result = d.Allowed ? "Capture: " + Mathf.RoundToInt(d.Chance * 100) + "%" : d.Refusal;
        }
        catch { __result = "Capture unavailable; check the compatibility log."; }
        return false;
    }

    private static bool OnHitGuard(object __instance, Collider __0, Vector3 __1, bool __2)
    {
        // When the plugin is ready and synced, ValBall's own hit handling runs unchanged.
        if (instance.ready && !instance.faulted && instance.Synced) return true;
        // m_resolved stops a second hit of the same projectile from refunding the ball again.
        if (Native.Read<bool>(__instance, "m_resolved")) return false;
        // Only the projectile's network owner refunds, so one throw cannot produce a copy on every
        // peer.
        var component = (Component)__instance; var view = component.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !view.IsOwner()) return false;
        AccessTools.Field(__instance.GetType(), "m_resolved").SetValue(__instance, true);
        var projectile = component.GetComponent<Projectile>();
        var ball = (ItemDrop.ItemData)AccessTools.Field(typeof(Projectile), "m_weapon").GetValue(projectile);
        var player = AccessTools.Field(typeof(Projectile), "m_owner").GetValue(projectile) as Player;
        // A clone of the thrown weapon item is returned at the hit point, and the original ValBall
        // handling is skipped.
        try { Deliver(ball.Clone(), __1, player); Tell(player, "ValBall transport is unavailable. Check server sync and the compatibility log."); }
        catch (Exception e) { instance.Logger.LogError("Could not refund blocked throw: " + e); }
        return false;
    }

    private static void BreedingStart() => breeding++;
    /// <summary>
    /// Math.Max keeps the depth from going below zero if an end ever arrives without a matching
    /// start.
    /// </summary>
    private static Exception BreedingEnd(Exception __exception) { breeding = Math.Max(0, breeding - 1); return __exception; }
    /// <summary>
    /// Postfix on Character.Awake: a creature created during breeding or growing up gets the bred
    /// flag, written only by its network owner.
    /// </summary>
    private static void Spawned(Character __instance)
    {
        if (breeding <= 0) return;
        var view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set("solrerix.valball.bred", true);
    }

    /// <summary>
    /// Taming prefix that applies only to catalog species with WaterDepth above 0; a configured
    /// rule of the same name overrides the catalog values.
    /// </summary>
    private static bool Taming(Tameable __instance)
    {
        if (!instance || !instance.ready) return true;
        var key = Rules.Name(__instance.gameObject.name);
        if (!Rules.Catalog.TryGetValue(key, out Species rule) || rule.WaterDepth <= 0) return true;
        if (instance.species.TryGetValue(key, out Species configured)) rule = configured;
        // Until the settings are synced, taming of these species does not advance at all.
        if (!instance.Synced) return false;
        var view = __instance.GetComponent<ZNetView>(); var character = __instance.GetComponent<Character>();
        if (!view || !view.IsValid() || !view.IsOwner() || !character || character.IsTamed()) return true;
        var zdo = view.GetZDO();
        var previous = zdo.GetFloat("solrerix.valball.oceanDuration", 0);
        // When the taming duration changes, the remaining time is rescaled to keep the same
        // fraction. For example, with no stored duration, m_tamingTime 1800, 900 seconds left and
        // a new duration of 600, total is 1800, the fraction is 0.5 and the time left becomes 300.
        // Math.Max(1, …) avoids dividing by zero.
        if (previous != rule.TamingSeconds)
        {
            var left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime);
            var total = previous > 0 ? previous : Math.Max(1, __instance.m_tamingTime);
            zdo.Set(ZDOVars.s_tameTimeLeft, rule.TamingSeconds * Mathf.Clamp01(left / total));
            zdo.Set("solrerix.valball.oceanDuration", rule.TamingSeconds);
        }
        __instance.m_tamingTime = rule.TamingSeconds;
        // The original taming update runs only once the world key is set; before that, progress
        // stays paused.
        return rule.Boss.Length == 0 || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(rule.Boss));
    }

    private static void Tell(Player player, string text)
    {
        // Messaging is best effort, and its errors never interrupt a capture or release.
        try { if (player) player.Message(MessageHud.MessageType.Center, text); } catch { }
    }

    private void OnDestroy()
    {
        ready = false; harmony?.UnpatchSelf();
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Replaces ValBall's capture. The empty ball is prepared first so every refusal can refund it.
    /// delivered is set before each Deliver, so a failing delivery counts as uncertain rather than
    /// being retried.
    /// </summary>
    private static bool Capture(object __instance, Collider __0, Vector3 __1, Player __2)
    {
        var self = instance; Journal journal = null; bool committedDestroy = false, delivered = false; ItemDrop.ItemData returned = null;
        try
        {
            returned = self.native.Empty(__instance);
            var target = __0 ? __0.GetComponentInParent<Character>() : null;
            var decision = self.Evaluate(target, __2, self.native.Multiplier(__instance));
            if (!decision.Allowed) { delivered = true; Deliver(returned, __1, __2); Tell(__2, decision.Refusal); return false; }
            var view = target.GetComponent<ZNetView>(); view.ClaimOwnership();
            if (!view.IsOwner()) { delivered = true; Deliver(returned, __1, __2); Tell(__2, "Creature ownership is busy. Try again when it has settled."); return false; }
            // The guard is repeated after ownership changes and before it can consume the ball.
            var late = ExtraState.Guard(target); if (late != null) { delivered = true; Deliver(returned, __1, __2); Tell(__2, late); return false; }
            // A roll fails when Random.value is above the chance: with chance 0.3, a roll of 0.5
            // fails. When BreakOnFail is on, the ball is not returned.
            if (UnityEngine.Random.value > decision.Chance)
            {
                if (!self.native.Config<bool>("Capture", "BreakOnFail")) { delivered = true; Deliver(returned, __1, __2); }
                Tell(__2, "The creature broke free."); return false;
            }

            // The snapshot and extra state are written into the filled ball before the creature is
            // removed, and a fresh transaction id makes each filled ball distinct.
            var snapshot = self.native.Snapshot(target);
            var filled = self.native.Full(__instance); filled.m_stack = 1; self.native.Write(snapshot, filled); ExtraState.Save(target, filled);
            filled.m_customData["solrerix.valball.transaction"] = Guid.NewGuid().ToString("N");
            // The prefab is checked before destruction so that a ball which could never be
            // released never consumes a creature.
            if (!ZNetScene.instance.GetPrefab(filled.m_customData["valball.prefab"])) throw new InvalidOperationException("Creature prefab cannot be released.");
            journal = new Journal("capture", filled, view.GetZDO().m_uid.ToString()); journal.Phase("before-destroy");
            // committedDestroy is set before Destroy, so an exception from that point on is
            // treated as uncertain and not refunded.
            committedDestroy = true; ZNetScene.instance.Destroy(target.gameObject); journal.Phase("creature-destroyed");
            Deliver(filled, __1, __2); journal.Phase("filled-ball-delivered"); journal.Complete(); journal = null;
            // XP failure only logs a warning, because the creature and ball have already been
            // exchanged.
            try { self.native.Xp(__2, decision.Xp); } catch (Exception e) { self.Logger.LogWarning("Captured successfully; XP callback failed: " + e.Message); }
            self.Logger.LogInfo("CAPTURE COMMITTED: " + filled.m_customData["valball.prefab"] + "; cargo/state saved; xp=" + decision.Xp);
            // After Destroy the target may compare as null in Unity, in which case the stored
            // display name is used.
            Tell(__2, "Captured " + Localization.instance.Localize(target ? target.m_name : filled.m_customData["valball.display"]) + ".");
        }
        catch (Exception e)
        {
            // After any world or inventory change, nothing is undone and faulted blocks further
            // use; otherwise the empty ball is refunded once.
            if (committedDestroy || delivered)
            {
                self.faulted = true;
                self.Logger.LogError("Capture stopped after an uncertain world/inventory operation. Do not retry or restore automatically. Recovery record: " + journal?.PathName + "\n" + e);
                Tell(__2, "Capture stopped. Keep the session unchanged and review the recovery log.");
            }
            else
            {
                self.Logger.LogError("Capture refused before creature removal: " + e);
                try { if (returned != null) { delivered = true; Deliver(returned, __1, __2); } journal?.Complete(); }
                catch (Exception refundError) { self.faulted = true; self.Logger.LogError("Refund uncertain; no retry: " + refundError); }
                Tell(__2, "Capture refused; animal was not removed. Check the log.");
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces ValBall's release; __0 carries the stored snapshot and __1 the filled ball.
    /// </summary>
    private static bool Release(object __instance, object __0, ItemDrop.ItemData __1, Vector3 __2, Player __3)
    {
        var self = instance; GameObject creature = null; Journal journal = null; bool committed = false, unavailableReturn = false;
        try
        {
            string prefab = Native.Read<string>(__0, "Prefab"); GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
            // When the prefab is missing, a copy of the filled ball is returned and nothing else
            // is written.
            if (!prefabObject || !prefabObject.GetComponent<Character>())
            {
                // Missing mod: the filled, uncommitted ball is preserved exactly; no storage, XP or creature overwrite occurs.
                unavailableReturn = true; Deliver(Single(__1), __2, __3); Tell(__3, "Creature mod is missing. Filled ball returned."); return false;
            }
            Rules.Catalog.TryGetValue(prefab, out Species rule);
            // Land creatures appear 0.2 above the hit point; aquatic ones must pass WaterPosition,
            // which also chooses their height.
            Vector3 at = __2 + Vector3.up * .2f;
            if (rule != null && rule.WaterDepth > 0 && !WaterPosition(__2, rule, out at, out string why))
            { unavailableReturn = true; Deliver(Single(__1), __2, __3); Tell(__3, why); return false; }
            if (__1.m_customData.TryGetValue("solrerix.valball.cargo", out string cargo) && cargo.Length > 0) Cargo.Load(cargo);
            if (__1.m_customData.ContainsKey("solrerix.valball.coat") && ExtraState.HorseCache == null) throw new InvalidOperationException("OdinHorse state adapter missing.");
            journal = new Journal("release", Single(__1), "not-spawned");

            // Facing is flattened to the horizontal. When there is no player, or the player looks
            // almost straight up or down, identity rotation is used.
            Vector3 forward = __3 ? __3.transform.forward : Vector3.forward; forward.y = 0;
            creature = UnityEngine.Object.Instantiate(prefabObject, at, forward.sqrMagnitude > .01f ? Quaternion.LookRotation(forward) : Quaternion.identity);
            var character = creature.GetComponent<Character>(); var view = creature.GetComponent<ZNetView>();
            // Restoring state needs an owned, valid ZDO; otherwise the catch rolls back.
            if (!character || !view || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Released creature has no owned network state.");
            var zdo = view.GetZDO(); journal.Phase("spawned-" + zdo.m_uid);
            // The seen flag lets Evaluate treat this creature as proven if it is captured again.
            character.SetLevel(Native.Read<int>(__0, "Level")); zdo.Set("valball_bonded", true); zdo.Set("solrerix.valball.seen", true);
            if (__3) zdo.Set("valball_owner", __3.GetPlayerID());
            bool tame = Native.Read<bool>(__0, "Tamed");
            if (tame)
            {
                var ai = creature.GetComponent<MonsterAI>();
                // MakeTame is preferred when MonsterAI exists; otherwise only the tamed flag is
                // set.
                if (ai) ai.MakeTame(); else character.SetTamed(true);
            }
            else character.SetTamed(false);

            self.native.Timers(__0, zdo); ExtraState.Restore(character, __1);
            // Health is restored as a fraction clamped to 0.01 to 1, with at least 1 point: a max
            // of 200 with a stored 0.005 gives 2.
            float healthPct = Native.Read<float>(__0, "HealthPct"); character.SetHealth(Mathf.Max(1, character.GetMaxHealth() * Mathf.Clamp(healthPct, .01f, 1f)));
            zdo.Set(ZDOVars.s_tamedName, Native.Read<string>(__0, "TamedName") ?? ""); zdo.Set(ZDOVars.s_tamedNameAuthor, Native.Read<string>(__0, "TamedNameAuthor") ?? "");

            var growth = self.native.Plugin.Assembly.GetType("ValBall.Growth", true);
            var breeding = self.native.Plugin.Assembly.GetType("ValBall.Breeding", true);
            // Growth and breeding counters are stored under hash keys read from ValBall's static
            // fields.
            zdo.Set((int)AccessTools.Field(growth, "GrowthHash").GetValue(null), Native.Read<float>(__0, "GrowthPoints"));
            zdo.Set((int)AccessTools.Field(growth, "KillsHash").GetValue(null), Native.Read<int>(__0, "Kills"), false);
            zdo.Set((int)AccessTools.Field(breeding, "BirthsHash").GetValue(null), Native.Read<int>(__0, "Births"), false);
            var tameable = creature.GetComponent<Tameable>();
            // A saddle is restored only for a tame creature whose prefab supports one.
            if (tame && Native.Read<bool>(__0, "Saddle") && tameable && tameable.m_saddle) view.InvokeRPC("AddSaddle");
            journal.Phase("creature-state-restored");
            // committed is set before the empty ball is delivered, so a delivery failure is not
            // rolled back into a second creature.
            committed = true; Deliver(self.native.Empty(__instance), __2, __3); journal.Phase("empty-ball-delivered"); journal.Complete(); journal = null;
            self.Logger.LogInfo("RELEASE COMMITTED: " + prefab + "; tame=" + tame + "; one creature restored.");
            Tell(__3, "Released " + Localization.instance.Localize(character.m_name) + ".");
        }
        catch (Exception e)
        {
            // Before commit, the spawned creature is destroyed only if it is owned. An invalid
            // view afterwards confirms removal, and then the filled ball is returned. Any failure
            // here falls through to faulted.
            if (!committed && !unavailableReturn)
            {
                try
                {
                    if (creature)
                    {
                        var rollbackView = creature.GetComponent<ZNetView>();
                        if (!rollbackView || !rollbackView.IsValid() || !rollbackView.IsOwner())
                            throw new InvalidOperationException("Cannot confirm rollback ownership.");
                        ZNetScene.instance.Destroy(creature);
                        if (rollbackView.IsValid()) throw new InvalidOperationException("Rollback did not remove creature network state.");
                    }
                    unavailableReturn = true; Deliver(Single(__1), __2, __3); journal?.Complete();
                    self.Logger.LogError("Release rolled back; filled ball returned. " + e); Tell(__3, "Release failed; filled ball returned. Check the log before retrying."); return false;
                }
                catch (Exception rollbackError) { self.Logger.LogError("Release rollback uncertain: " + rollbackError); }
            }
            self.faulted = true;
            self.Logger.LogError("Release stopped after an uncertain operation; no automatic replay/refund. Recovery record: " + journal?.PathName + "\n" + e);
            Tell(__3, "Release stopped. Review the recovery log before continuing.");
        }
        return false;
    }

    private static ItemDrop.ItemData Single(ItemDrop.ItemData item)
    {
        // Works on a clone with a stack of 1, so the source item's own stack is left untouched.
        var copy = item.Clone(); copy.m_stack = 1; return copy;
    }

    /// <summary>
    /// Goes to the inventory only for a live, owning player with ReturnToInventory on; a null
    /// native, as after failed setup, also allows it. Otherwise the ball is dropped 0.3 above the
    /// hit point, and a failed drop throws so callers treat it as uncertain.
    /// </summary>
    private static void Deliver(ItemDrop.ItemData ball, Vector3 hitPoint, Player player)
    {
        if (ball == null) throw new InvalidOperationException("No return item.");
        ball.m_stack = 1;
        if (player && !player.IsDead() && player.IsOwner() &&
            (instance.native == null || instance.native.Config<bool>("General", "ReturnToInventory")))
        {
            var inventory = player.GetInventory();
            if (inventory.CanAddItem(ball, 1) && inventory.AddItem(ball)) return;
        }
        var drop = ItemDrop.DropItem(ball, 1, hitPoint + Vector3.up * .3f, Quaternion.identity);
        if (!drop || drop.m_itemData == null) throw new InvalidOperationException("Item delivery did not produce an item drop.");
    }

    /// <summary>
    /// Finds the water surface at the hit point and casts five rays down from 1 above it: one at
    /// the centre and four at the body radius. Each ray must find a floor at least WaterDepth below
    /// the surface.
    /// </summary>
    private static bool WaterPosition(Vector3 hit, Species s, out Vector3 position, out string why)
    {
        position = hit; why = "Release this animal in deeper, unobstructed water."; float level = Floating.GetLiquidLevel(hit, 1f, LiquidType.Water);
        if (float.IsNaN(level) || float.IsInfinity(level)) return false;
        int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "Default_small", "vehicle");
        foreach (var offset in new[] { Vector3.zero, Vector3.right * s.Radius, Vector3.left * s.Radius, Vector3.forward * s.Radius, Vector3.back * s.Radius })
        {
            if (!Physics.Raycast(new Vector3(hit.x + offset.x, level + 1, hit.z + offset.z), Vector3.down, out RaycastHit floor, 1000, mask, QueryTriggerInteraction.Ignore) ||
                level - floor.point.y < s.WaterDepth) return false;
        }
        // The spawn point sits below the surface by half the depth or the radius, whichever is
        // smaller: a depth of 3 and a radius of 0.6 give 0.6.
        position.y = level - Math.Min(s.WaterDepth * .5f, s.Radius);
        // The body sphere at that point must touch no solid collider on the listed layers.
        return !Physics.OverlapSphere(position, s.Radius, mask, QueryTriggerInteraction.Ignore).Any(c => c && !c.isTrigger);
    }
}
