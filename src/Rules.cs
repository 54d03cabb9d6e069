using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ValBallCompatibility;

internal static class Rules
{
    /// <summary>
    /// The reviewed species by prefab name, with their default ValMaster level and world boss key.
    /// </summary>
    internal static readonly Dictionary<string, Species> Catalog = new[]
    {
        new Species("Boar", 0, "", false),
        new Species("Deer", 10, "", false),
        new Species("Wolf", 20, "defeated_bonemass", true, 40),
        new Species("Lox", 40, "defeated_dragon", false, 60, radius: 1.5f),
        new Species("Hen", 30, "defeated_goblinking", false, radius: .4f),
        new Species("Asksvin", 60, "defeated_queen", true, 80),
        new Species(ExtraState.HorseId, 30, "defeated_eikthyr", false, 40, radius: 1.2f),
        new Species("rae_Offspring_Normal", 30, "defeated_eikthyr", false, young: true),
        new Species("Serpent", 80, "defeated_dragon", true, 100, 4, 2.5f, 1800),
    }.ToDictionary(s => s.Name);

    internal static readonly string DefaultProgression = string.Join(";", Catalog.Values.Select(s => s.Name + ":" + s.Level + ":" + s.Boss));

    /// <summary>
    /// Reads prefab:level:bossKey entries separated by semicolons. Any bad or repeated entry throws, naming it.
    /// Each species keeps the catalog's other facts.
    /// </summary>
    internal static Dictionary<string, Species> Parse(string text)
    {
        var result = new Dictionary<string, Species>();
        foreach (string entry in (text ?? "").Split(';').Select(e => e.Trim()).Where(e => e.Length > 0))
        {
            string[] parts = entry.Split(':');
            if (parts.Length != 3 || !Catalog.TryGetValue(parts[0].Trim(), out Species known) || result.ContainsKey(known.Name) ||
                !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int level) || level > 100)
                throw new FormatException("Invalid species progression entry '" + entry + "'.");
            result[known.Name] = new Species(known.Name, level, parts[2].Trim(), known.Hostile, known.Xp, known.WaterDepth, known.Radius, known.TamingSeconds, known.Young);
        }
        return result;
    }

    /// <summary>
    /// The prefab name of a game object: "Boar(Clone)" gives "Boar".
    /// </summary>
    internal static string Name(string objectName)
    {
        int cut = objectName.IndexOf('(');
        return (cut < 0 ? objectName : objectName.Substring(0, cut)).Trim();
    }

    internal static float Number(Dictionary<string, string> data, string key, float fallback) =>
        data.TryGetValue(key, out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && float.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Tamed creatures bypass the skill and boss gates and are always caught. Proven or bred creatures give no XP.
    /// </summary>
    internal static Decision Evaluate(Species rule, bool tamed, bool proven, bool born, float skill, bool boss, float health, int stars,
        float multiplier, float xpMultiplier, int tameableXpFactor)
    {
        if (!tamed && skill < rule.Level) return new Decision { Refusal = "Requires ValMaster level " + rule.Level + "." };
        if (!tamed && !boss) return new Decision { Refusal = "A world boss must be defeated before this creature can be captured." };
        float xp = proven || born ? 0 : rule.Xp * xpMultiplier * (1 + stars);
        return new Decision
        {
            Chance = tamed ? 1 : Mathf.Clamp01(multiplier * (1.1f - health) / (1 + stars)),
            Xp = tamed ? xp / Math.Max(1, tameableXpFactor) : xp,
        };
    }
}
