// The host's part of the game's start: the looks and ground tools of the game's prefabs that the mod's looks and
// ground work read (blank meshes and materials, no art), the props its posts are dressed with, and the hoe's and
// cultivator's terrain pieces with the TerrainOp settings the mod reads.
using UnityEngine;

namespace Host
{
    public static class VanillaLooks
    {
        /// <summary>Adds the looks to the prefabs made so far, and the props and terrain pieces to the tables.</summary>
        public static void AddTo(ZNetScene scene, ObjectDB db, PieceTable hammer, PieceTable cultivator, PieceTable hoe)
        {
            // Looks of prefabs already made: the sign's wood, the shield, the stone floor, the pole.
            Model(scene.GetPrefab("sign"), new Vector3(1f, 0.5f, 0.1f), "Custom/Piece");
            Model(scene.GetPrefab("ShieldWood"), new Vector3(0.8f, 0.8f, 0.1f), "Custom/Creature");
            Model(scene.GetPrefab("stone_floor_2x2"), new Vector3(2f, 0.2f, 2f), "Custom/Piece");
            Model(scene.GetPrefab("wood_pole2"), new Vector3(0.2f, 2f, 0.2f), "Custom/Piece");

            // The props the guard post and the work area post are dressed with.
            var spear = VanillaPrefabs.Item("SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            Model(spear.gameObject, new Vector3(0.1f, 2.2f, 0.1f), "Custom/Creature");
            Model(VanillaPrefabs.BuildPiece("wood_pole_log", "$piece_woodpole", hammer, new Vector3(0.3f, 2f, 0.3f),
                Piece.PieceCategory.BuildingWorkbench, ("Wood", 1)).gameObject, new Vector3(0.3f, 2f, 0.3f), "Custom/Piece");
            foreach (var name in new[] { "piece_banner01", "piece_banner04", "piece_banner11" })
                Model(VanillaPrefabs.BuildPiece(name, "$piece_banner", hammer, new Vector3(1f, 2f, 0.1f), Piece.PieceCategory.Furniture,
                    ("Wood", 2), ("LeatherScraps", 2)).gameObject, new Vector3(1f, 2f, 0.05f), "Custom/Piece");
            var stone = VanillaPrefabs.Networked("Pickable_Stone", new Vector3(0.3f, 0.2f, 0.3f)).AddComponent<Pickable>();
            stone.m_itemPrefab = db.GetItemPrefab("Stone");
            Model(stone.gameObject, new Vector3(0.3f, 0.2f, 0.3f), "Custom/Piece");
            var torch = VanillaPrefabs.BuildPiece("piece_groundtorch_wood", "$piece_groundtorchwood", hammer, new Vector3(0.2f, 1.2f, 0.2f),
                Piece.PieceCategory.Furniture, ("Wood", 2), ("Resin", 2)).gameObject.AddComponent<Fireplace>();
            torch.m_name = "$piece_groundtorchwood";
            torch.m_fuelItem = db.GetItemPrefab("Resin")?.GetComponent<ItemDrop>();
            Model(torch.gameObject, new Vector3(0.2f, 1.2f, 0.2f), "Custom/Piece");
            var flame = new GameObject("_enabled");
            flame.transform.SetParent(torch.transform, false);
            flame.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            flame.AddComponent<Light>();
            torch.m_enabledObject = flame;

            // The hoe's ground pieces: a path paint, level ground, raise ground and a paved level.
            Ground(db, "path_v2", "$piece_path", hoe, s => { s.m_paintType = TerrainModifier.PaintType.Dirt; });
            Ground(db, "mud_road_v2", "$piece_mud_road", hoe, s =>
            {
                s.m_level = true;
                s.m_levelRadius = 2f;
                s.m_smooth = true;
                s.m_paintType = TerrainModifier.PaintType.Dirt;
            });
            Ground(db, "raise_v2", "$piece_raise", hoe, s =>
            {
                s.m_raise = true;
                s.m_raiseRadius = 2f;
                s.m_raisePower = 1f;
                s.m_raiseDelta = 0.5f;
                s.m_paintCleared = false;
            }, ("Stone", 2));
            Ground(db, "paved_road_v2", "$piece_pavedroad", hoe, s =>
            {
                s.m_level = true;
                s.m_smooth = true;
                s.m_paintType = TerrainModifier.PaintType.Paved;
            }, ("Stone", 2));
            // The cultivator's: cultivated ground and grass.
            Ground(db, "cultivate_v2", "$piece_cultivate", cultivator, s => { s.m_paintType = TerrainModifier.PaintType.Cultivate; });
            Ground(db, "replant_v2", "$piece_replant", cultivator, s => { s.m_paintType = TerrainModifier.PaintType.Reset; });
        }

        /// <summary>
        /// A blank model under the prefab: a child holding a box mesh of the given size (no art) and a
        /// material on the given shader; it is the piece's "new" look.
        /// </summary>
        private static void Model(GameObject prefab, Vector3 size, string shader)
        {
            if (prefab == null) return;
            var model = new GameObject("new");
            model.transform.SetParent(prefab.transform, false);
            // The box's eight corners, standing on the prefab's origin, so the mesh has the prefab's size and shape.
            var corners = new Vector3[8];
            for (var k = 0; k < 8; k++)
                corners[k] = new Vector3(((k & 1) - 0.5f) * size.x, ((k >> 1) & 1) * size.y, (((k >> 2) & 1) - 0.5f) * size.z);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefab.name, vertices = corners };
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader)) { name = prefab.name + "_mat" };
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null) wear.m_new = model;
        }

        /// <summary>A terrain tool's piece: a placed TerrainOp with the given settings.</summary>
        private static void Ground(ObjectDB db, string name, string displayName, PieceTable table, System.Action<TerrainOp.Settings> settings,
            params (string item, int amount)[] costs)
        {
            var go = VanillaPrefabs.Networked(name, Vector3.zero);
            var piece = go.AddComponent<Piece>();
            piece.m_name = displayName;
            piece.m_resources = System.Array.ConvertAll(costs, c => new Piece.Requirement
            {
                m_resItem = db.GetItemPrefab(c.item)?.GetComponent<ItemDrop>(),
                m_amount = c.amount,
            });
            settings(go.AddComponent<TerrainOp>().m_settings);
            table.m_pieces.Add(go);
        }
    }
}
