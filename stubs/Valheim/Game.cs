// Stand-in for Valheim's own classes (global namespace), not the game: network views with ZDOs kept in this
// process, creatures, items and inventories, taming, breeding and growing up, the zone's global keys and water
// level, and the prefab registry of the scene. Only the members that the plugin, the ValBall and OdinHorse
// stand-ins and the start call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same number for the same name in every process.
    public static int GetStableHashCode(this string text)
    {
        // This hash differs from Valheim's own GetStableHashCode, so these numbers won't match the
        // keys the game computes for the same names.
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode(),
        s_level = "level".GetStableHashCode(), s_tamed = "tamed".GetStableHashCode(), s_tameTimeLeft = "TameTimeLeft".GetStableHashCode(),
        s_tamedName = "TamedName".GetStableHashCode(), s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode(),
        s_haveSaddle = "HaveSaddle".GetStableHashCode(), s_user = "user".GetStableHashCode();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private static uint s_nextId;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDOID m_uid;
    internal long m_owner;

    public ZDO(long owner)
    {
        m_owner = owner;
        m_uid = new ZDOID { UserID = owner, ID = ++s_nextId };
    }

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, object value, bool okForNotOwner = false) => m_values[hash] = value;

    private T Get<T>(int hash, T fallback) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : fallback;
    public bool GetBool(string name, bool fallback = false) => Get(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public float GetFloat(int hash, float fallback = 0) => Get(hash, fallback);
    public string GetString(string name, string fallback = "") => Get(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());
}

public class ZNet : MonoBehaviour
{
    private static readonly long s_uid = DateTime.UtcNow.Ticks;
    public static ZNet instance { get; private set; }
    public bool m_isServer = true;
    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public static long GetUID() => s_uid;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    private void Awake()
    {
        m_zdo = new ZDO(ZNet.GetUID());
        m_functions = new Dictionary<string, Delegate>();
    }

    public bool IsValid() => this && m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.m_owner == ZNet.GetUID();
    public void ClaimOwnership() { if (IsValid()) m_zdo.m_owner = ZNet.GetUID(); }
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> handler) => m_functions[name] = handler;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // This process is every peer, so the handler runs here.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

public enum GlobalKeys { TeleportAll }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30;
    private HashSet<string> m_globalKeys;

    private void Awake()
    {
        instance = this;
        m_globalKeys = new HashSet<string>();
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
}

public enum LiquidType { Water, Tar, All = 10 }

public static class Floating
{
    // The sea: the zone's water level everywhere.
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1, LiquidType type = LiquidType.All) =>
        ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : float.NaN;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    // Plain names stand as they are; this stand-in holds no translations.
    public string Localize(string text) => text;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Skills
{
    public enum SkillType { None = 0 }
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float level) ? level : 0;
    /// <summary>
    /// Here the level rises by the factor itself, so RaiseSkill(type, 10) takes a skill from 0 to
    /// 10; the game adds to an accumulator scaled by the skill's step and raises the level only at
    /// thresholds.
    /// </summary>
    public void RaiseSkill(SkillType type, float factor = 1) => m_levels[type] = GetSkillLevel(type) + factor;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 10;
    public bool m_boss;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    private void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsDead() => GetHealth() <= 0;
    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
    public void SetLevel(int level) => m_nview.GetZDO().Set(ZDOVars.s_level, level);
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    public void SetMaxHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public bool IsTamed() => m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
}

public class Player : Character
{
    public List<string> m_messages;
    private Inventory m_inventory;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_messages = new List<string>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_skills = new Skills();
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview.GetZDO().m_uid.UserID;
    public Inventory GetInventory() => m_inventory;
    public Skills GetSkills() => m_skills;
    /// <summary>
    /// The message is only recorded in the list, where the game shows it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(msg);
}

public class BaseAI : MonoBehaviour
{
    public bool m_despawnInDay, m_eventCreature;
}

public class MonsterAI : BaseAI
{
    public void MakeTame() => GetComponent<Character>().SetTamed(true);
    public void SetDespawnInDay(bool despawn) => m_despawnInDay = despawn;
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
}

public class Sadle : MonoBehaviour
{
    public bool HaveValidUser() => GetComponentInParent<ZNetView>().GetZDO().GetLong(ZDOVars.s_user) != 0;
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800, m_unsummonDistance, m_unsummonOnOwnerLogoutSeconds;
    public Sadle m_saddle;
    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_nview.Register("AddSaddle", sender => m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, m_saddle != null));
    }

    // The game runs this every three seconds: a fed animal's taming time counts down in its ZDO.
    private void TamingUpdate()
    {
        // The countdown runs whether or not the animal is hungry, unlike the game, which skips the
        // tick while it is hungry.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsTamed()) return;
        float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - 3;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Math.Max(0, left));
        if (left <= 0) m_character.SetTamed(true);
    }
}

public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;

    private void Procreate()
    {
        var view = GetComponent<ZNetView>();
        // Offspring appears on the first call, with none of the partner check, pregnancy time or
        // creature limit the game uses.
        if (view.IsValid() && view.IsOwner()) Instantiate(m_offspring, transform.position + Vector3.forward, Quaternion.identity);
    }
}

public class Growup : MonoBehaviour
{
    public GameObject m_grownPrefab;

    private void GrowUpdate()
    {
        var view = GetComponent<ZNetView>();
        // The creature grows up on the first call, without waiting for the growth time the game
        // measures from its spawn.
        if (!view.IsValid() || !view.IsOwner()) return;
        var grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        grown.SetLevel(GetComponent<Character>().GetLevel());
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();
    private GameObject m_attachedObject;
    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
    public void AttachTo(GameObject go) => m_attachedObject = go;
    public bool IsAttached(Character character) => m_attachedObject && m_attachedObject == character.gameObject;
}

public class Container : MonoBehaviour
{
    public int m_width = 4, m_height = 2;
    private Inventory m_inventory;
    private bool m_inUse;
    private void Awake() => m_inventory = new Inventory(name, null, m_width, m_height);
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
}

public class Projectile : MonoBehaviour
{
    public ItemDrop.ItemData m_weapon;
    public Character m_owner;
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1;
            public bool m_teleportable = true;
            public int m_toolTier;
        }
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_width = w; m_height = h;
    }

    /// <summary>
    /// Only the number of items counts here; the game also tries to stack onto a matching item and
    /// looks for a free grid slot.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => m_inventory.Count < m_width * m_height;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight());

    public bool IsTeleportable(bool ignoreItemFlags) =>
        ignoreItemFlags || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll) || m_inventory.All(item => item.m_shared.m_teleportable);

    // Version 106: the count as an int, then each item's prefab name, stack and custom data.
    public void Save(ZPackage pkg)
    {
        // The game also writes each item's durability, grid position, quality and further fields,
        // so these packages don't follow its format.
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    // Each item comes from the prefab the scene holds under its name; one the scene lacks is dropped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) data[pkg.ReadString()] = pkg.ReadString();
            var prefab = ZNetScene.instance.GetPrefab(name);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            var item = drop.m_itemData.Clone();
            item.m_stack = stack;
            item.m_customData = data;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
    }
}
