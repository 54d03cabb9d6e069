// The host's part, for the start and the tests alike: a small world in the stand-in game (a server or a client,
// the scene with its prefabs, the zone, a player) under ./valheim, and the mods loaded as BepInEx loads them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ValBall;
using Object = UnityEngine.Object;

public sealed class World
{
    public readonly ZNetScene Scene;
    public readonly ZoneSystem Zone;
    public readonly Player Player;
    private readonly GameObject prefabs = new GameObject("Prefabs");

    public World(bool server = true)
    {
        string root = Path.Combine(Directory.GetCurrentDirectory(), "valheim");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Paths.SetExecutablePath(Path.Combine(root, "valheim.exe"));
        Chainloader.PluginInfos.Clear();
        Character.GetAllCharacters().Clear();
        ItemDrop.s_instances.Clear();

        var host = new GameObject("_NetSceneRoot");
        host.AddComponent<ZNet>().m_isServer = server;
        Scene = host.AddComponent<ZNetScene>();
        Zone = host.AddComponent<ZoneSystem>();
        // Prefabs live under an inactive object, so they never wake.
        prefabs.SetActive(false);
        foreach (var tier in ValBallPlugin.Tiers)
        {
            Item(tier.EmptyPrefab, 1);
            Item(tier.FullPrefab, 1);
        }
        Creature("Boar", 100);
        var view = new GameObject("Player");
        view.AddComponent<ZNetView>();
        Player = view.AddComponent<Player>();
    }

    public string Log => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

    /// <summary>
    /// Loads the mods, then the plugin, through the chainloader.
    /// </summary>
    public void Load(params Assembly[] mods)
    {
        foreach (var mod in mods) Chainloader.Load(mod);
        Chainloader.Load(typeof(ValBallCompatibility.Plugin).Assembly);
    }

    public GameObject Item(string name, float weight, bool teleportable = true)
    {
        var drop = Prefab(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_weight = weight, m_teleportable = teleportable };
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop.gameObject;
    }

    public GameObject Creature(string name, float health, params Type[] more)
    {
        var creature = Prefab(name);
        creature.layer = LayerMask.NameToLayer("character");
        creature.AddComponent<ZNetView>();
        var character = creature.AddComponent<Character>();
        character.m_name = name;
        character.m_health = health;
        foreach (var type in new[] { typeof(BoxCollider), typeof(MonsterAI), typeof(Tameable) }.Concat(more)) creature.AddComponent(type);
        return creature;
    }

    private GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(prefabs.transform);
        Scene.m_prefabs.Add(prefab);
        return prefab;
    }

    public T Spawn<T>(string prefab, Vector3 at) => Object.Instantiate(Scene.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

    /// <summary>
    /// The player's ball hits the target at the point, as a thrown ValBall does.
    /// </summary>
    public ValBallProjectile Throw(ItemDrop.ItemData ball, Collider target, Vector3 at)
    {
        var thrown = new GameObject("ValBall_projectile");
        thrown.AddComponent<ZNetView>();
        var projectile = thrown.AddComponent<Projectile>();
        projectile.m_weapon = ball;
        projectile.m_owner = Player;
        var valBall = thrown.AddComponent<ValBallProjectile>();
        valBall.m_tier = ValBallPlugin.Tiers.First(t => t.EmptyPrefab == ball.m_dropPrefab.name || t.FullPrefab == ball.m_dropPrefab.name);
        valBall.OnHit(target, at, false);
        return valBall;
    }
}
