/*
 * Unit tests for the pure rules: parsing the species progression string, evaluating whether a
 * capture is allowed and with what chance and XP, trimming clone names, and reading numbers from
 * custom data. No world or plugin is started, so no teardown is needed.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ValBallCompatibility.Tests
{
    public sealed class RulesTests
    {
        [Fact]
        public void ParseReadsEntriesAndRejectsBadOnes()
        {
            // Spaces and empty segments are ignored; Hostile and Xp are not in the string, yet
            // Wolf comes back hostile with XP 40.
            var wolf = Rules.Parse(" ; Wolf : 5 : defeated_elder ;")["Wolf"];
            Assert.Equal((5, "defeated_elder", true, 40), (wolf.Level, wolf.Boss, wolf.Hostile, wolf.Xp));
            Assert.Empty(Rules.Parse(""));
            // The default string must list exactly the catalog's species.
            Assert.Equal(Rules.Catalog.Keys, Rules.Parse(Rules.DefaultProgression).Keys);
            // Each bad input throws a FormatException quoting its last ;-separated entry: unknown
            // or lower-case species, wrong field counts, levels 101 and -1, non-numbers and
            // duplicates.
            foreach (string bad in new[] { "Troll:0:", "boar:0:", "Boar:0", "Boar:0::", "Boar:101:", "Boar:-1:", "Boar:x:", "Boar:0:;Boar:1:" })
                Assert.Contains("'" + bad.Split(';')[^1] + "'", Assert.Throws<FormatException>(() => Rules.Parse(bad)).Message);
        }

        [Fact]
        public void EvaluateGatesSkillAndBossUnlessTamed()
        {
            var wolf = Rules.Catalog["Wolf"];
            // At skill 19 the level gate refuses; at 20, with the sixth argument false, a world
            // boss refusal follows; a tamed wolf passes at skill 0 with chance 1.
            Assert.Equal("Requires ValMaster level 20.", Rules.Evaluate(wolf, false, false, false, 19, true, .5f, 0, 1, 1, 2).Refusal);
            Assert.Contains("world boss", Rules.Evaluate(wolf, false, false, false, 20, false, .5f, 0, 1, 1, 2).Refusal);
            var tamed = Rules.Evaluate(wolf, true, false, false, 0, false, 1, 0, 1, 1, 2);
            Assert.True(tamed.Allowed);
            Assert.Equal(1, tamed.Chance);
        }

        [Fact]
        public void EvaluateChanceAndXp()
        {
            var wolf = Rules.Catalog["Wolf"];
            var wild = Rules.Evaluate(wolf, false, false, false, 20, true, .5f, 1, 2, 1.5f, 2);
            // The test expects chance 2 × .6 / 2 and XP 40 × 1.5 × 2 for these arguments, a chance
            // of 1 when the health argument is 0, and no XP when either flag after the tamed one
            // is set.
            Assert.Equal(2 * .6f / 2, wild.Chance, 4);
            Assert.Equal(40 * 1.5f * 2, wild.Xp);
            Assert.Equal(1, Rules.Evaluate(wolf, false, false, false, 20, true, 0, 0, 3, 1, 2).Chance);
            Assert.Equal(0, Rules.Evaluate(wolf, false, true, false, 20, true, .5f, 0, 1, 1, 2).Xp);
            Assert.Equal(0, Rules.Evaluate(wolf, false, false, true, 20, true, .5f, 0, 1, 1, 2).Xp);
            // A tamed wolf is expected to give 20 XP with a last argument of 2, and the full 40
            // when it is 0.
            Assert.Equal(20, Rules.Evaluate(wolf, true, false, false, 0, true, .5f, 0, 1, 1, 2).Xp);
            Assert.Equal(40, Rules.Evaluate(wolf, true, false, false, 0, true, .5f, 0, 1, 1, 0).Xp);
        }

        [Fact]
        public void NameAndNumber()
        {
            Assert.Equal("Boar", Rules.Name("Boar(Clone)"));
            // Name drops the clone suffix as well as a space-separated index in parentheses.
            Assert.Equal("Wolf", Rules.Name("Wolf (1)"));
            var data = new Dictionary<string, string> { ["a"] = "1.5", ["b"] = "x", ["c"] = "NaN", ["d"] = "Infinity" };
            Assert.Equal(1.5f, Rules.Number(data, "a", 0));
            // Unparsable, NaN, infinite and missing values all fall back to the given default.
            foreach (string key in new[] { "b", "c", "d", "missing" }) Assert.Equal(7, Rules.Number(data, key, 7));
        }
    }
}
