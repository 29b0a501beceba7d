/*
 * Builds a small game world by hand and checks that GroundShaper.Level flattens nearby ground to a
 * spot's height while ground farther off stays as it was. The world is an inactive holder of
 * prefabs, an ObjectDB holding Stone and a Hoe, and a ZoneSystem; the hoe's piece table holds a
 * level piece and a raise piece that costs Stone. The finally block destroys the heightmap and
 * terrain-edit object found at the spot and every object the test made, so later tests do not
 * inherit them.
 */
using UnityEngine;
using VikingColonies.Construction;
using Xunit;

namespace VikingColonies.Tests
{
    public class GroundWorkTests
    {
        // The builder's levelling: with a hoe whose table has a level and a raise piece, the copy of
        // the level piece is made and planted, and the zone's terrain edits take the spot's height.
        [Fact]
        public void LevelFlattensTheGroundToTheSpotsHeightWithTheHoesLevelPiece()
        {
            // Children of an inactive object are inactive in the hierarchy, so the prefabs
            // parented here do not run as live scene objects.
            var holder = new GameObject("ground_test_prefabs");
            holder.SetActive(false);
            var dbObject = new GameObject("ground_test_db");
            var terrain = new GameObject("ground_test_terrain");
            try
            {
                var db = dbObject.AddComponent<ObjectDB>();
                var stone = new GameObject("Stone");
                stone.transform.SetParent(holder.transform, false);
                stone.AddComponent<ItemDrop>();
                var table = new GameObject("_HoePieceTable").AddComponent<PieceTable>();
                table.transform.SetParent(holder.transform, false);
                var level = new GameObject("mud_road_v2");
                level.transform.SetParent(holder.transform, false);
                level.AddComponent<TerrainOp>().m_settings.m_level = true;
                var raise = new GameObject("raise_v2");
                raise.transform.SetParent(holder.transform, false);
                var raising = raise.AddComponent<TerrainOp>().m_settings;
                raising.m_raise = true;
                raising.m_raiseDelta = 0.5f;
                // The raise piece costs 2 Stone, and Stone is itself registered in the ObjectDB
                // below, so the requirement points at a known item.
                raise.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = 2 } };
                table.m_pieces.Add(level);
                table.m_pieces.Add(raise);
                var hoe = new GameObject("Hoe");
                hoe.transform.SetParent(holder.transform, false);
                // The piece table is reached through the hoe's shared item data, so the table is
                // found only once the hoe is in the ObjectDB.
                hoe.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
                db.m_items.Add(stone);
                db.m_items.Add(hoe);

                var zones = terrain.AddComponent<ZoneSystem>();
                // The height at x = 9 is read before levelling and must match afterwards, so x = 9
                // lies outside the levelled patch and x = 4 inside it.
                var far = zones.GetGroundHeight(new Vector3(9f, 0f, 3f));
                Assert.True(GroundShaper.Ready);

                // The spot's y of 2 is the height the ground at x = 4 is then expected to have.
                GroundShaper.Level(new Vector3(3f, 2f, 3f));

                // The third argument is the precision in decimal places, so 2.0004 passes and
                // 2.002 fails.
                Assert.Equal(2f, zones.GetGroundHeight(new Vector3(4f, 0f, 3f)), 3);
                Assert.Equal(far, zones.GetGroundHeight(new Vector3(9f, 0f, 3f)), 3);
            }
            finally
            {
                // Each of these may be null if the test failed before any terrain was edited,
                // hence the checks before destroying.
                var map = Heightmap.FindHeightmap(new Vector3(3f, 0f, 3f));
                var edits = TerrainComp.FindTerrainCompiler(new Vector3(3f, 0f, 3f));
                if (edits != null) Object.DestroyImmediate(edits.gameObject);
                if (map != null) Object.DestroyImmediate(map.gameObject);
                Object.DestroyImmediate(terrain);
                Object.DestroyImmediate(dbObject);
                Object.DestroyImmediate(holder);
            }
        }
    }
}
