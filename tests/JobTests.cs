/*
 * Drives the compatibility plugin end to end through a scripted game world. Each test builds a
 * fresh world with Start, which can patch out the native verification before the plugin loads. The
 * test then spawns creatures, throws balls, and checks inventory, player messages, network data
 * and the log. Harmony patches under the test id, the plugin instance registered in Chainloader
 * and the horse saddlebag cache are all static, so Dispose tears each down before the next test.
 * Helpers build items, filled balls and serialised bag payloads, which the tests compare with what
 * capture and release write.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using OdinHorse;
using UnityEngine;
using ValBall;
using ValBallCompatibility;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdventureBackpackCompatibility
{
    /// <summary>
    /// Loading this assembly through Chainloader is the step CargoWithForbiddenItemsMayNotTeleport
    /// takes to make the portal policy below available.
    /// </summary>
    [BepInPlugin("solrerix.AdventureBackpackCompatibility", "Portal policy", "1.0.0")]
    public sealed class PortalPolicyPlugin : BaseUnityPlugin { }

    public static class PortalPolicyApi
    {
        /// <summary>
        /// Allows only the prefab named CopperOre; any other name, including null, returns false.
        /// </summary>
        public static bool IsPrefabAllowedV1(string prefab) => prefab == "CopperOre";
    }
}

namespace ValBallCompatibility.Tests
{
    // The plugin, the horse cache and the stand-ins keep static state, so these run one at a time, each in a new world.
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Every patch the tests make shares this id, so Dispose can remove them all with
        /// UnpatchAll and leave the plugin's own patches to the plugin's shutdown.
        /// </summary>
        private static readonly Harmony checks = new Harmony("tests.reviewed-binary");
        private World world;
        private Player Player => world.Player;
        /// <summary>
        /// Looked up from the Chainloader registry on each access rather than cached; the indexer
        /// throws if nothing is registered under Plugin.Id.
        /// </summary>
        private Plugin Plugin => (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;

        // Only here does the reviewed-binary check get skipped; the plugin is then loaded as the start loads it.
        private void Start(bool server = true, bool behindCheck = true)
        {
            // server picks whether the world acts as host; the unsynced-client test passes false
            // and expects capture to wait.
            world = new World(server);
            // The prefix has to be in place before Load, because the verification runs while the
            // plugin loads; without it the plugin starts disabled.
            if (behindCheck) checks.Patch(AccessTools.Method(typeof(Native), "Verify"), new HarmonyMethod(typeof(JobTests), nameof(Skip)));
            // Loads the ValBall and horse assemblies into the world; the compatibility plugin is
            // then reached through Plugin.Id.
            world.Load(typeof(ValBallPlugin).Assembly, typeof(HorseSaddlebags).Assembly);
        }

        /// <summary>
        /// As a Harmony prefix, returning false stops the patched original from running.
        /// </summary>
        private static bool Skip() => false;
        /// <summary>
        /// Prefix that replaces the patched method with an IOException, so the failure reaches its
        /// caller mid-capture.
        /// </summary>
        private static bool FailDrop() => throw new IOException("Disk full.");

        public void Dispose()
        {
            // Destroying the plugin lets it remove its own patches, as ShutdownRemovesThePatches
            // checks; TryGetValue covers tests where nothing was registered.
            if (Chainloader.PluginInfos.TryGetValue(Plugin.Id, out PluginInfo info)) Object.Destroy(info.Instance);
            // The cache is static and keyed by ZDO id, so a leftover entry would make a later
            // horse capture compare against a container from an earlier test.
            HorseSaddlebags.s_containerCache.Clear();
            // Removes only patches owned by the test id, including FailDrop when a test added it.
            checks.UnpatchAll(checks.Id);
        }

        /// <summary>
        /// health is a fraction of max health, so the default .1 leaves a tenth; x moves the
        /// creature sideways while z stays at 5 in front of the origin.
        /// </summary>
        private Character Spawn(string prefab, float health = .1f, float x = 0)
        {
            var creature = world.Spawn<Character>(prefab, new Vector3(x, 0, 5));
            creature.SetHealth(creature.GetMaxHealth() * health);
            return creature;
        }

        /// <summary>
        /// A null target throws at a point instead of a collider; Unity's bool conversion also
        /// treats a destroyed creature as null here.
        /// </summary>
        private ValBallProjectile Throw(ItemDrop.ItemData ball, Character target, Vector3 at = default) =>
            world.Throw(ball, target ? target.GetComponent<Collider>() : null, target ? target.transform.position : at);

        /// <summary>
        /// Matches on drop prefab name, so empty and filled balls are counted separately.
        /// </summary>
        private ItemDrop.ItemData[] Held(string prefab) => Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).ToArray();
        private string Label(Character target) => CaptureRules.GetLabel(target, Player, 1);
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Serialises a 4 by 2 inventory holding the given items into base64, the form the horse
        /// tests store as saddlebag cargo and expect back unchanged.
        /// </summary>
        private static string Bag(params ItemDrop.ItemData[] items)
        {
            var bag = new Inventory("bag", null, 4, 2);
            foreach (var item in items) bag.AddItem(item);
            var package = new ZPackage();
            bag.Save(package);
            return package.GetBase64();
        }

        /// <summary>
        /// Writes the custom data directly without a capture, so a test can give a ball any prefab
        /// or cargo, including unreadable cargo.
        /// </summary>
        private ItemDrop.ItemData FilledBall(string prefab, string cargo)
        {
            var ball = ValBallPlugin.NewItem("ValBall_Full");
            ball.m_customData["valball.prefab"] = prefab;
            ball.m_customData["solrerix.valball.cargo"] = cargo;
            return ball;
        }

        [Fact]
        public void StartIsActiveBehindTheCheckAndSyncsGameplaySettings()
        {
            Start();
            Assert.Contains("ACTIVE: reviewed ValBall 1.6.0", world.Log);
            // Reads the private sync field by reflection; the test expects gameplay settings among
            // the synced entries and map, debug and the label display setting left out.
            var entries = ((ConfigSync)AccessTools.Field(typeof(Plugin), "sync").GetValue(Plugin)).Entries.Select(e => e.Definition).ToList();
            Assert.Contains(entries, d => d.Key == "Species progression");
            Assert.Contains(entries, d => d.Key == "BreakOnFail");
            Assert.DoesNotContain(entries, d => d.Section == "Map" || d.Section == "Debug" || d.Key == "ShowChanceLabel");
        }

        [Fact]
        public void UnreviewedValBallRefusesToStartAndRefundsTheThrowOnce()
        {
            // Without the patch the real verification runs and fails, so the plugin is expected to
            // log the failure and refuse captures.
            Start(behindCheck: false);
            Assert.Contains("Capture helper initialization failed", world.Log);
            Assert.Contains("Unreviewed ValBall binary", world.Log);
            var boar = Spawn("Boar");
            var thrown = Throw(ValBallPlugin.NewItem("ValBall"), boar);
            // A second hit on the same projectile must not refund again: exactly one ValBall is
            // expected afterwards, and the boar is still alive.
            thrown.OnHit(boar.GetComponent<Collider>(), boar.transform.position, false);
            Assert.True(boar);
            Assert.Single(Held("ValBall"));
            Assert.Equal(new[] { "ValBall transport is unavailable. Check server sync and the compatibility log." }, Player.m_messages);
        }

        [Fact]
        public void UnsyncedClientWaitsAndRefunds()
        {
            // A client world without matching server settings shows the waiting label, and a throw
            // leaves the boar and returns the ball.
            Start(server: false);
            var boar = Spawn("Boar");
            Assert.Equal("Capture is waiting for matching server settings or requires log review.", Label(boar));
            Throw(ValBallPlugin.NewItem("ValBall"), boar);
            Assert.True(boar);
            Assert.Single(Held("ValBall"));
        }

        [Fact]
        public void LabelShowsTheChanceOrWhyNot()
        {
            Start();
            // Registers Troll and Wolf prefabs with the given max health so the labels below can
            // be checked against them.
            world.Creature("Troll", 800);
            world.Creature("Wolf", 80);
            // At half health the expected chance is 60%; Troll gets the unsupported message, Wolf
            // the level gate a fresh player has not reached, and the player itself is never a
            // target.
            Assert.Equal("Capture: 60%", Label(Spawn("Boar", .5f)));
            Assert.Equal("This creature is not supported for capture.", Label(Spawn("Troll")));
            Assert.Equal("Requires ValMaster level 20.", Label(Spawn("Wolf")));
            Assert.Equal("This target cannot be captured.", Label(Player));
        }

        [Fact]
        public void CaptureFillsTheBallOrDropsItOrRefuses()
        {
            Start();
            var boar = Spawn("Boar");
            Throw(ValBallPlugin.NewItem("ValBall"), boar);
            // A destroyed Unity object converts to false, so this shows the boar was removed from
            // the world.
            Assert.False(boar);
            var ball = Assert.Single(Held("ValBall_Full"));
            Assert.Equal("Boar", ball.m_customData["valball.prefab"]);
            Assert.Equal("1", ball.m_customData["solrerix.valball.version"]);
            // Besides the prefab and a data version, the ball carries a 32-character transaction
            // id, and the test expects skill level 20 and an empty recovery folder afterwards.
            Assert.Equal(32, ball.m_customData["solrerix.valball.transaction"].Length);
            Assert.Equal(20, Player.GetSkills().GetSkillLevel(ValBallPlugin.ValMasterSkill));
            Assert.Empty(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "ValBallRecovery")));
            Assert.Equal("Captured Boar.", Player.m_messages.Last());

            var carted = Spawn("Boar");
            // An attached cart blocks capture: the animal stays, and the ball is refunded with a
            // message.
            new GameObject("Cart").AddComponent<Vagon>().AttachTo(carted.gameObject);
            Throw(ValBallPlugin.NewItem("ValBall"), carted);
            Assert.True(carted);
            Assert.Single(Held("ValBall"));
            Assert.Equal("Detach the cart before capturing this animal.", Player.m_messages.Last());

            // Fills every free slot so the filled ball cannot go into the inventory; the test then
            // expects it among the dropped items in the world.
            while (Player.GetInventory().AddItem(ValBallPlugin.NewItem("ValBall"))) { }
            Throw(ValBallPlugin.NewItem("ValBall"), Spawn("Boar"));
            Assert.Contains(ItemDrop.s_instances, d => d.m_itemData.m_customData.TryGetValue("valball.prefab", out string p) && p == "Boar");
        }

        [Fact]
        public void ReleaseRestoresTheCreatureOrReturnsTheBall()
        {
            Start();
            var boar = Spawn("Boar", .5f);
            boar.SetLevel(3);
            boar.SetTamed(true);
            Zdo(boar).Set(ZDOVars.s_tamedName, "Bacon");
            // Capture and then release at a point: level, tame state, health fraction and tamed
            // name must survive the round trip, and the empty ball comes back.
            Throw(ValBallPlugin.NewItem("ValBall"), boar);
            Throw(Held("ValBall_Full").Single(), null, new Vector3(0, 0, 10));
            var released = Assert.Single(Character.GetAllCharacters(), c => c.name == "Boar(Clone)");
            Assert.Equal(3, released.GetLevel());
            Assert.True(released.IsTamed());
            Assert.Equal(.5f, released.GetHealthPercentage(), 3);
            Assert.Equal("Bacon", Zdo(released).GetString(ZDOVars.s_tamedName));
            Assert.Single(Held("ValBall"));
            Assert.Equal("Released Boar.", Player.m_messages.Last());

            // Troll was never registered in this world, so the release is refused and the filled
            // ball is handed back.
            Throw(FilledBall("Troll", ""), null);
            Assert.Contains(Held("ValBall_Full"), b => b.m_customData["valball.prefab"] == "Troll");
            Assert.Equal("Creature mod is missing. Filled ball returned.", Player.m_messages.Last());
        }

        [Fact]
        public void AquaticReleaseNeedsDeepClearWater()
        {
            Start();
            world.Creature("Serpent", 600);
            // Two seabed boxes, 2 high: the one at x 0 has its top at 28, just under the throw
            // height 30, while the one at x 100 has its top at 10.
            foreach (float x in new[] { 0f, 100f })
            {
                var seabed = new GameObject("Seabed") { layer = LayerMask.NameToLayer("terrain") };
                seabed.transform.position = new Vector3(x, x == 0 ? 27 : 9, 0);
                seabed.AddComponent<BoxCollider>().size = new Vector3(20, 2, 20);
            }
            var ball = ValBallPlugin.NewItem("ValBall_Full");
            // Writes the serpent's data straight into the ball without a capture; that serpent
            // stays in the world at x -50, away from both seabeds.
            CapturedCreature.FromCharacter(Spawn("Serpent", 1, -50)).Write(ball);
            // Over the shallow bed, the release is refused and the ball stays full.
            Throw(ball, null, new Vector3(0, 30, 0));
            Assert.Single(Held("ValBall_Full"));
            Assert.Equal("Release this animal in deeper, unobstructed water.", Player.m_messages.Last());

            Throw(ball, null, new Vector3(100, 30, 0));
            var serpent = Assert.Single(Character.GetAllCharacters(), c => c.name == "Serpent(Clone)" && c.transform.position.x == 100);
            // Over the deep bed, the test expects the serpent at height 28 rather than at the
            // throw height 30.
            Assert.Equal(28, serpent.transform.position.y, 3);
        }

        [Fact]
        public void HorseKeepsCoatArmourWaitingAndCargo()
        {
            Start();
            world.Creature("rae_OdinHorse", 300);
            world.Item("Wood", 2);
            var horse = Spawn("rae_OdinHorse");
            horse.SetTamed(true);
            // Horse state lives in ZDO keys; capture copies coat, armour, waiting and cargo into
            // the ball as strings, with true as "1", and release writes them back with their
            // original types.
            string cargo = Bag(ValBallPlugin.NewItem("Wood"));
            Zdo(horse).Set("HorseMaterial", 2);
            Zdo(horse).Set("HaveArmor", true);
            Zdo(horse).Set("IsWaiting", true);
            Zdo(horse).Set("rae_saddlebags", cargo);
            Throw(ValBallPlugin.NewItem("ValBall"), horse);
            var ball = Held("ValBall_Full").Single();
            Assert.Equal(("2", "1", "1", cargo), (ball.m_customData["solrerix.valball.coat"], ball.m_customData["solrerix.valball.armor"],
                ball.m_customData["solrerix.valball.waiting"], ball.m_customData["solrerix.valball.cargo"]));
            Throw(ball, null, new Vector3(0, 0, 10));
            var zdo = Zdo(Character.GetAllCharacters().Single(c => c.name == "rae_OdinHorse(Clone)"));
            Assert.Equal((2, true, true, cargo), (zdo.GetInt("HorseMaterial"), zdo.GetBool("HaveArmor"), zdo.GetBool("IsWaiting"), zdo.GetString("rae_saddlebags")));

            var other = Spawn("rae_OdinHorse");
            other.SetTamed(true);
            // A cached saddlebag container holding wood, while this horse's network cargo is
            // unset, must make capture refuse before the horse is removed.
            var open = new GameObject("Saddlebags").AddComponent<Container>();
            open.GetInventory().AddItem(ValBallPlugin.NewItem("Wood"));
            HorseSaddlebags.s_containerCache[Zdo(other).m_uid] = open;
            Throw(ValBallPlugin.NewItem("ValBall"), other);
            Assert.True(other);
            Assert.Equal("Capture refused; animal was not removed. Check the log.", Player.m_messages.Last());
            Assert.Contains("Saddlebag cache differs from network state", world.Log);
        }

        [Fact]
        public void CargoWeighsWithItsBall()
        {
            Start();
            // Wood weighs 2 each, so a ball holding a stack of 3 is expected to weigh 1 + 6.
            world.Item("Wood", 2);
            var wood = ValBallPlugin.NewItem("Wood");
            wood.m_stack = 3;
            Assert.Equal(1 + 6, FilledBall("rae_OdinHorse", Bag(wood)).GetWeight());
            // Cargo that is not valid base64 is expected to weigh 100000 rather than nothing.
            Assert.Equal(100000, FilledBall("rae_OdinHorse", "not base64").GetWeight());
            var nested = FilledBall("rae_OdinHorse", Bag(wood));
            // Nests the ball inside bags four more times; the outermost ball is expected to weigh
            // at least 100000 as well.
            for (int depth = 0; depth < 4; depth++) nested = FilledBall("rae_OdinHorse", Bag(nested));
            Assert.True(nested.GetWeight() >= 100000);
        }

        [Fact]
        public void CargoWithForbiddenItemsMayNotTeleport()
        {
            Start();
            world.Item("CopperOre", 10, teleportable: false);
            var inventory = Player.GetInventory();
            inventory.AddItem(FilledBall("rae_OdinHorse", Bag(ValBallPlugin.NewItem("CopperOre"))));
            // Non-teleportable ore inside cargo makes the whole inventory non-teleportable; the
            // TeleportAll key lifts that.
            Assert.False(inventory.IsTeleportable(false));
            world.Zone.SetGlobalKey("TeleportAll");
            Assert.True(inventory.IsTeleportable(false));
            world.Zone.RemoveGlobalKey("TeleportAll");
            // After the key is removed, loading the portal policy assembly, whose API allows
            // CopperOre, is expected to make the inventory teleportable again.
            Chainloader.Load(typeof(AdventureBackpackCompatibility.PortalPolicyApi).Assembly);
            Assert.True(inventory.IsTeleportable(false));
        }

        [Fact]
        public void AquaticTamingKeepsTheFractionLeftAndWaitsForTheBoss()
        {
            Start();
            // With taming time 600 and 300 left, one update before the boss key is expected to
            // leave 900, and one after defeated_dragon is expected to leave 897.
            world.Creature("Serpent", 600).GetComponent<Tameable>().m_tamingTime = 600;
            var serpent = Spawn("Serpent", 1);
            Zdo(serpent).Set(ZDOVars.s_tameTimeLeft, 300f);
            var update = AccessTools.Method(typeof(Tameable), "TamingUpdate");
            update.Invoke(serpent.GetComponent<Tameable>(), null);
            Assert.Equal(900, Zdo(serpent).GetFloat(ZDOVars.s_tameTimeLeft));
            world.Zone.SetGlobalKey("defeated_dragon");
            update.Invoke(serpent.GetComponent<Tameable>(), null);
            Assert.Equal(897, Zdo(serpent).GetFloat(ZDOVars.s_tameTimeLeft));
        }

        [Fact]
        public void BredCreaturesAreMarkedAndGiveNoXp()
        {
            Start();
            var piglet = world.Creature("Boar_piggy", 30, typeof(Growup));
            piglet.GetComponent<Growup>().m_grownPrefab = world.Scene.GetPrefab("Boar");
            world.Scene.GetPrefab("Boar").AddComponent<Procreation>().m_offspring = piglet;
            // Invokes the private Procreate so the boar spawns a piglet, which must carry the bred
            // flag; capturing it then stores the flag and gives no ValMaster XP.
            AccessTools.Method(typeof(Procreation), "Procreate").Invoke(Spawn("Boar").GetComponent<Procreation>(), null);
            var born = Character.GetAllCharacters().Single(c => c.name == "Boar_piggy(Clone)");
            Assert.True(Zdo(born).GetBool("solrerix.valball.bred"));
            born.SetHealth(1);
            Throw(ValBallPlugin.NewItem("ValBall"), born);
            Assert.Equal("1", Held("ValBall_Full").Single().m_customData["solrerix.valball.bred"]);
            Assert.Equal(0, Player.GetSkills().GetSkillLevel(ValBallPlugin.ValMasterSkill));

            // A piglet spawned directly is not bred, yet the adult that GrowUpdate creates at x 20
            // is expected to carry the flag.
            var young = Spawn("Boar_piggy", 1, 20);
            Assert.False(Zdo(young).GetBool("solrerix.valball.bred"));
            AccessTools.Method(typeof(Growup), "GrowUpdate").Invoke(young.GetComponent<Growup>(), null);
            Assert.True(Zdo(Character.GetAllCharacters().Single(c => c.name == "Boar(Clone)" && c.transform.position.x == 20)).GetBool("solrerix.valball.bred"));
        }

        [Fact]
        public void ProgressionChangesApplyAtOnceAndAnInvalidListStopsCapture()
        {
            Start();
            var boar = Spawn("Boar");
            var setting = (ConfigEntry<string>)Plugin.Config[new ConfigDefinition("Capture", "Species progression")];
            // Setting changes take effect without a restart: the next label reads the new level.
            setting.Value = "Boar:5:";
            Assert.Equal("Requires ValMaster level 5.", Label(boar));
            // An unparsable level disables new captures and logs the bad entry, yet a ball filled
            // earlier can still be released.
            setting.Value = "Boar:five:";
            Assert.Contains("Capture rules rejected; new captures disabled. Invalid species progression entry 'Boar:five:'", world.Log);
            Assert.Equal("This creature is not supported for capture.", Label(boar));

            var ball = ValBallPlugin.NewItem("ValBall_Full");
            CapturedCreature.FromCharacter(boar).Write(ball);
            Throw(ball, null, new Vector3(0, 0, 10));
            Assert.Equal("Released Boar.", Player.m_messages.Last());
        }

        [Fact]
        public void FailureAfterRemovalLeavesTheRecoveryRecordAndFaults()
        {
            Start();
            // Together with the full inventory, this makes the overflow drop throw after the boar
            // has already been destroyed.
            checks.Patch(AccessTools.Method(typeof(ItemDrop), "DropItem"), new HarmonyMethod(typeof(JobTests), nameof(FailDrop)));
            while (Player.GetInventory().AddItem(ValBallPlugin.NewItem("ValBall"))) { }
            var boar = Spawn("Boar");
            Throw(ValBallPlugin.NewItem("ValBall"), boar);
            Assert.False(boar);
            Assert.Equal("Capture stopped. Keep the session unchanged and review the recovery log.", Player.m_messages.Last());
            // One recovery file remains, its path is logged, and it records the phase reached;
            // every creature then shows the waiting label.
            string record = Assert.Single(Directory.GetFiles(Path.Combine(Paths.BepInExRootPath, "ValBallRecovery")));
            Assert.Contains("Recovery record: " + record, world.Log);
            Assert.Contains("Phase=creature-destroyed", File.ReadAllText(record));
            Assert.Equal("Capture is waiting for matching server settings or requires log review.", Label(Spawn("Boar")));
        }

        [Fact]
        public void ShutdownRemovesThePatches()
        {
            Start();
            // Counts methods that have a patch owned by the plugin's id; destroying the plugin
            // must leave none.
            bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));
            Assert.True(Patched());
            Object.Destroy(Plugin);
            Assert.False(Patched());
        }
    }
}
