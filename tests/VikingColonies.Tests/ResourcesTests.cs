/*
 * Checks what the mod's DLL carries, inside the shared started world. The first test registers the
 * translations and gathers every vc_ key from the assembly's string literals and from the small
 * talk, conversation and byname token lists. It then requires each key to have an English text.
 * The second test walks every building type and level and requires a built-in blueprint that
 * places without a problem. Where HouseLevels has a row for that level, it also checks that the
 * required beds, chests, stations and table stand inside the room the plan's walls enclose.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>What ships inside the mod's DLL: its English texts and its built-in designs.</summary>
    [Collection("World")]
    public class ResourcesTests
    {
        /// <summary>
        /// The StartedWorld parameter makes the collection fixture start the world, with Jotunn's
        /// managers, before these tests run; nothing from it is kept.
        /// </summary>
        public ResourcesTests(StartedWorld world) { }

        [Fact]
        public void TextsRegisterAndCoverEveryKeyTheCodeUses()
        {
            Translations.Register();
            Assert.True(LocalizationManager.Instance.TryTranslate("$vc_hut_lumberjack", out string hut));
            Assert.Equal("Lumberjack's Hut", hut);

            // Every $vc_ key written in the mod's code (its string literals), and every key its lists of lines build.
            var keys = new HashSet<string>();
            // The DLL file is read from disk with PEReader, so the literals come straight from its
            // metadata.
            string dll = typeof(Translations).Assembly.Location;
            using (var pe = new PEReader(File.OpenRead(dll)))
            {
                MetadataReader md = pe.GetMetadataReader();
                // String literals live in the #US heap, whose first entry is at offset 1.
                // GetNextHandle steps through each one and returns a nil handle after the last.
                var handle = MetadataTokens.UserStringHandle(1);
                while (!handle.IsNil)
                {
                    foreach (Match m in Regex.Matches(md.GetUserString(handle), @"\$(vc_[A-Za-z0-9_]+)"))
                        if (!m.Groups[1].Value.EndsWith("_")) keys.Add(m.Groups[1].Value);
                    handle = md.GetNextHandle(handle);
                }
            }
            // Tokens may begin with $, and trimming it gives the same form the regex captures
            // without its $.
            foreach (string token in SmallTalk.AllTokens().Concat(Conversations.AllTokens()).Concat(Bynames.AllTokens()))
                keys.Add(token.TrimStart('$'));

            Dictionary<string, string> english = Translations.EnglishTexts;
            // Requiring one known key shows the scan found literals at all, so an empty set cannot
            // pass the next check without checking anything.
            Assert.Contains("vc_town_hall", keys);
            // Missing keys are sorted so a failure lists them in a stable order.
            Assert.Empty(keys.Where(k => !english.ContainsKey(k)).OrderBy(k => k));
        }

        [Fact]
        public void EveryBuildingHasABuiltInDesignThatHoldsWhatEachLevelAsksInsideItsRoom()
        {
            var at = new Vector3(10, 0, 10);
            foreach (BuildingType type in BuildingTypes.All)
                for (int level = 1; level <= HutLevels.MaxLevel; level++)
                {
                    // The source must be "built-in" for every type and level, not a design found
                    // elsewhere.
                    BlueprintFile design = BlueprintLibrary.For(type, level, out string source);
                    Assert.True(design != null, type.Id + " has no design for level " + level);
                    Assert.Equal("built-in", source);
                    Assert.True(BlueprintPlan.TryPlace(design, type.PrefabName, CoreVectors.V(at), new Quat(0, 0, 0, 1), out List<PlannedPiece> plan, out string problem), problem);
                    // Rows are zero-based while levels start at 1, so level 1 reads row 0. A type
                    // with no rows gives null through ?. and only its placement is checked.
                    HouseLevelRow row = HouseLevels.RowsOf(type.Id)?[level - 1];
                    if (row == null)
                        continue;
                    // The beds, chests, kitchen stations and table the level asks for stand inside the room its walls close in,
                    // where the hut's own code looks for them (the Mead Hall's kitchen on its floor).
                    Footprint room = SiteSurvey.RoomFootprint(plan, at, Quaternion.identity);
                    List<string> inside = plan.Where(p => room.Contains(p.Position)).Select(p => p.Prefab).ToList();
                    string what = type.Id + " level " + level + ": ";
                    // A piece counts as a bed when its prefab has a Bed component. A prefab lookup
                    // that gives null counts as no bed.
                    Assert.True(inside.Count(p => PiecePlacer.Prefab(p)?.GetComponent<Bed>() != null) >= row.Beds, what + "beds");
                    Assert.True(inside.Count(p => p == "piece_chest_wood") >= row.Chests, what + "chests");
                    Assert.All(row.Stations, s => Assert.True(inside.Contains(s), what + s));
                    // A level that needs no table passes; otherwise at least one piece inside the
                    // room must be a table by MeadHallModule.IsTable.
                    Assert.True(!row.Table || inside.Any(MeadHallModule.IsTable), what + "table");
                }
        }
    }
}
