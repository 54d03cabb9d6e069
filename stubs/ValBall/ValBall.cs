// Stand-in for the ValBall mod (gokbe.valball 1.6.0), written from what the compatibility plugin calls: the
// plugin with its settings and ball tiers, the thrown ball, the capture rules and the creature a filled ball holds.
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ValBall
{
    public sealed class Tier
    {
        public string EmptyPrefab, FullPrefab;
        public float DefaultMultiplier;
        public ConfigEntry<float> Multiplier;
    }

    [BepInPlugin("gokbe.valball", "ValBall", "1.6.0")]
    public sealed class ValBallPlugin : BaseUnityPlugin
    {
        public static Skills.SkillType ValMasterSkill = (Skills.SkillType)"ValMaster".GetStableHashCode();
        public static readonly Tier[] Tiers =
        {
            new Tier { EmptyPrefab = "ValBall", FullPrefab = "ValBall_Full", DefaultMultiplier = 1 },
            new Tier { EmptyPrefab = "GreatBall", FullPrefab = "GreatBall_Full", DefaultMultiplier = 1.5f },
        };

        private void Awake()
        {
            Config.Bind("General", "ReturnToInventory", true, "Balls come back to the thrower's inventory instead of dropping.");
            Config.Bind("Capture", "BreakOnFail", false, "A failed capture breaks the ball.");
            Config.Bind("Val Master", "XpMultiplier", 1f, "Multiplies the ValMaster XP of a capture.");
            Config.Bind("Val Master", "TameableXpFactor", 2, "Tamed creatures give their XP divided by this.");
            Config.Bind("Map", "ShowCapturedPins", true, "Pins released creatures on the map.");
            Config.Bind("Debug", "VerboseLogging", false, "Logs every throw.");
            Config.Bind("UI", "ShowChanceLabel", true, "Shows the capture chance over the aimed creature.");
            foreach (var tier in Tiers)
                tier.Multiplier = Config.Bind("Balls", tier.EmptyPrefab + " multiplier", tier.DefaultMultiplier, "Capture chance multiplier of this ball.");
        }

        public static ItemDrop.ItemData NewItem(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
    }

    public sealed class ValBallProjectile : MonoBehaviour
    {
        public Tier m_tier;
        public bool m_resolved;

        // A filled ball releases its creature; an empty one tries to catch what it hit.
        public void OnHit(Collider collider, Vector3 hitPoint, bool water)
        {
            if (m_resolved) return;
            m_resolved = true;
            var projectile = GetComponent<Projectile>();
            var player = projectile.m_owner as Player;
            if (projectile.m_weapon.m_customData.ContainsKey("valball.prefab"))
                Release(CapturedCreature.FromItem(projectile.m_weapon), projectile.m_weapon, hitPoint, player);
            else Capture(collider, hitPoint, player);
        }

        public void Capture(Collider collider, Vector3 hitPoint, Player player)
        {
            var target = collider ? collider.GetComponentInParent<Character>() : null;
            var ball = ValBallPlugin.NewItem(target ? m_tier.FullPrefab : m_tier.EmptyPrefab);
            if (target)
            {
                CaptureRules.AwardXp(player, 10);
                CapturedCreature.FromCharacter(target).Write(ball);
                ZNetScene.instance.Destroy(target.gameObject);
            }
            player.GetInventory().AddItem(ball);
        }

        public void Release(CapturedCreature creature, ItemDrop.ItemData ball, Vector3 hitPoint, Player player)
        {
            var spawned = Instantiate(ZNetScene.instance.GetPrefab(creature.Prefab), hitPoint, Quaternion.identity).GetComponent<Character>();
            spawned.SetLevel(creature.Level);
            spawned.SetTamed(creature.Tamed);
            creature.ApplyTimers(spawned.GetComponent<ZNetView>().GetZDO());
            player.GetInventory().AddItem(ValBallPlugin.NewItem(m_tier.EmptyPrefab));
        }
    }

    public static class CaptureRules
    {
        public static string GetLabel(Character target, Player player, float multiplier) =>
            "Capture: " + Mathf.RoundToInt(Mathf.Clamp01(multiplier * (1.1f - target.GetHealthPercentage())) * 100) + "%";

        public static void AwardXp(Player player, float xp)
        {
            if (player) player.GetSkills().RaiseSkill(ValBallPlugin.ValMasterSkill, xp);
        }
    }

    public static class Growth
    {
        public static readonly int GrowthHash = "valball_growth".GetStableHashCode(), KillsHash = "valball_kills".GetStableHashCode();
    }

    public static class Breeding
    {
        public static readonly int BirthsHash = "valball_births".GetStableHashCode();
    }

    // Each field is kept in the ball's custom data as "valball.<field name in lower case>".
    public sealed class CapturedCreature
    {
        public string Prefab, Display, TamedName, TamedNameAuthor;
        public int Level, Kills, Births;
        public bool Tamed, Saddle;
        public float HealthPct, GrowthPoints, TameTimeLeft;

        public static CapturedCreature FromCharacter(Character c)
        {
            var zdo = c.GetComponent<ZNetView>().GetZDO();
            var tameable = c.GetComponent<Tameable>();
            return new CapturedCreature
            {
                Prefab = c.gameObject.name.Replace("(Clone)", ""), Display = c.m_name, Level = c.GetLevel(), Tamed = c.IsTamed(),
                HealthPct = c.GetHealthPercentage(), TamedName = zdo.GetString(ZDOVars.s_tamedName), TamedNameAuthor = zdo.GetString(ZDOVars.s_tamedNameAuthor),
                GrowthPoints = zdo.GetFloat(Growth.GrowthHash), Kills = zdo.GetInt(Growth.KillsHash), Births = zdo.GetInt(Breeding.BirthsHash),
                Saddle = zdo.GetBool(ZDOVars.s_haveSaddle), TameTimeLeft = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable ? tameable.m_tamingTime : 0),
            };
        }

        public static CapturedCreature FromItem(ItemDrop.ItemData item)
        {
            var creature = new CapturedCreature();
            foreach (var field in typeof(CapturedCreature).GetFields())
                if (item.m_customData.TryGetValue("valball." + field.Name.ToLowerInvariant(), out string text))
                    field.SetValue(creature, System.Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
            return creature;
        }

        public void Write(ItemDrop.ItemData item)
        {
            foreach (var field in GetType().GetFields().Where(f => f.GetValue(this) != null))
                item.m_customData["valball." + field.Name.ToLowerInvariant()] = System.Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture);
        }

        public void ApplyTimers(ZDO zdo) => zdo.Set(ZDOVars.s_tameTimeLeft, TameTimeLeft);
    }
}
