/*
 * Finds the Hammer's build piece table through ObjectDB and turns each piece into one hand-built
 * JSON object with its collider boxes, bounds, snap points, costs, comfort, kind, lights, seats
 * and support values. Run writes those objects to pieces.json and then calls WriteItems.
 * WriteItems gathers trader stock from ZNetScene prefabs and recipes from ObjectDB. It then
 * follows recipe requirements out from the piece costs and writes items.json. All JSON text goes
 * through the Pair, Str, F, Vec and Rot helpers, so numbers are always invariant-culture and
 * strings are escaped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    // Design-time tooling: writes every Hammer piece to BepInEx/VikingColonies/pieces.json,
    // and the items they are made of (recipes, traders) to items.json beside it.

    internal sealed class PieceDumpCommand : ConsoleCommand
    {
        public override string Name => "vc_piecedump";

        public override string Help =>
            "VikingColonies (design tools): 'vc_piecedump' writes every Hammer piece's shape, " +
            "support, snap points and cost to BepInEx/VikingColonies/pieces.json";

        public override bool IsCheat => false;

        public static string FilePath =>
            Path.Combine(Path.Combine(Paths.BepInExRootPath, "VikingColonies"), "pieces.json");

        public override void Run(string[] args)
        {
            // A missing ObjectDB, Hammer prefab, ItemDrop or piece table all give a null table, so
            // none of the later code runs without one.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null)
            {
                BuildCommand.Print("vc_piecedump: no Hammer");
                return;
            }

            List<string> entries = new List<string>();
            int failed = 0;
            // Null slots in the piece table are skipped, so they add no entry and no failure.
            foreach (GameObject prefab in table.m_pieces.Where(p => p != null))
            {
                // A piece that throws is logged and counted, and the loop goes on. Its object is
                // left out of the array, so the file stays valid JSON with fewer entries.
                try
                {
                    entries.Add(Entry(prefab));
                }
                catch (Exception e)
                {
                    failed++;
                    Log.Warn("vc_piecedump: " + prefab.name + ": " + e.Message);
                }
            }

            // CreateDirectory does nothing when the folder already exists, so reruns overwrite the
            // two files in place.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The UTF8Encoding(false) writer adds no byte-order mark. With no entries the text is
            // "[\n\n]\n", which is still a valid empty array.
            File.WriteAllText(FilePath, "[\n" + string.Join(",\n", entries) + "\n]\n", new UTF8Encoding(false));
            BuildCommand.Print($"vc_piecedump: {entries.Count} pieces written to {FilePath}" +
                               (failed > 0 ? $" ({failed} failed, see the log)" : ""));

            // This runs after pieces.json is written, and it relies on ObjectDB.instance being
            // non-null, which the table check above already proved.
            int rows = WriteItems(table);
            BuildCommand.Print($"vc_piecedump: {rows} items (recipes, traders) written to {ItemsPath}");
        }

        public static string ItemsPath =>
            Path.Combine(Path.GetDirectoryName(FilePath), "items.json");

        /// <summary>
        /// Returns the number of rows in the "items" array, not the number of traders.
        /// </summary>
        private static int WriteItems(PieceTable table)
        {
            // Maps each item prefab name to the trader rows that sell it. The traders list keeps
            // one line per trader, naming what it sells.
            Dictionary<string, List<string>> sold = new Dictionary<string, List<string>>();
            List<string> traders = new List<string>();
            // Without a ZNetScene no prefabs are scanned, and the "traders" object is written
            // empty.
            foreach (GameObject prefab in ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>())
            {
                Trader t = prefab != null ? prefab.GetComponent<Trader>() : null;
                if (t == null || t.m_items == null)
                {
                    continue;
                }
                List<string> mine = new List<string>();
                foreach (Trader.TradeItem item in t.m_items.Where(x => x != null && x.m_prefab != null))
                {
                    string name = item.m_prefab.name;
                    // One row per sale carries the trader name, price, stack size and required
                    // global key. A null key is written as "".
                    string row = "{" + Pair("trader", Str(prefab.name)) + ", " + Pair("price", item.m_price.ToString(CultureInfo.InvariantCulture))
                        + ", " + Pair("stack", item.m_stack.ToString(CultureInfo.InvariantCulture))
                        + ", " + Pair("key", Str(item.m_requiredGlobalKey ?? "")) + "}";
                    // An item stocked by several traders builds up one row per trader under the
                    // same name.
                    if (!sold.TryGetValue(name, out List<string> list))
                    {
                        sold[name] = list = new List<string>();
                    }
                    list.Add(row);
                    mine.Add(Str(name));
                }
                // A trader whose items all have null prefabs still gets a line, with an empty
                // array.
                traders.Add("    " + Str(prefab.name) + ": [" + string.Join(", ", mine) + "]");
            }

            // Recipes, the first enabled one per result item.
            Dictionary<string, Recipe> recipes = new Dictionary<string, Recipe>();
            // Only the first enabled recipe for a given result name is kept. Later ones are
            // skipped by the ContainsKey check.
            foreach (Recipe r in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_enabled))
            {
                if (!recipes.ContainsKey(r.m_item.name))
                {
                    recipes[r.m_item.name] = r;
                }
            }

            // What the pieces are made of, and the recipes that make it, to the last leaf.
            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);
            // Breadth-first walk: the names set doubles as the visited set, so each name is queued
            // at most once and recipe cycles end. For example, if a piece needs Wood and Bronze
            // and Bronze needs Copper and Tin, names becomes Bronze, Copper, Tin, Wood.
            Queue<string> work = new Queue<string>();
            foreach (GameObject prefab in table.m_pieces.Where(p => p != null))
            {
                Piece piece = prefab.GetComponent<Piece>();
                foreach (Piece.Requirement req in (piece != null && piece.m_resources != null) ? piece.m_resources : new Piece.Requirement[0])
                {
                    if (req.m_resItem != null && names.Add(req.m_resItem.name))
                    {
                        work.Enqueue(req.m_resItem.name);
                    }
                }
            }
            while (work.Count > 0)
            {
                string name = work.Dequeue();
                // An item with no enabled recipe is a leaf. It stays in names but adds nothing
                // further.
                if (!recipes.TryGetValue(name, out Recipe recipe))
                {
                    continue;
                }
                foreach (Piece.Requirement req in recipe.m_resources ?? new Piece.Requirement[0])
                {
                    if (req.m_resItem != null && names.Add(req.m_resItem.name))
                    {
                        work.Enqueue(req.m_resItem.name);
                    }
                }
            }

            List<string> items = new List<string>();
            // The SortedSet uses ordinal order, so rows come out in ordinal name order and reruns
            // stay comparable.
            foreach (string name in names)
            {
                List<string> parts = new List<string> { Pair("item", Str(name)) };
                // If ObjectDB has no prefab or ItemDrop for the name, or Localization is absent,
                // the row simply has no "english" field.
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && Localization.instance != null)
                {
                    parts.Add(Pair("english", Str(Localization.instance.Localize(drop.m_itemData.m_shared.m_name))));
                }
                // The "recipe" field appears only for items with a kept recipe. A recipe without a
                // crafting station writes station "".
                if (recipes.TryGetValue(name, out Recipe r))
                {
                    string needs = "[" + string.Join(", ", (r.m_resources ?? new Piece.Requirement[0])
                        .Where(n => n.m_resItem != null)
                        .Select(n => "{" + Pair("item", Str(n.m_resItem.name)) + ", "
                                     + Pair("amount", n.m_amount.ToString(CultureInfo.InvariantCulture)) + "}")) + "]";
                    parts.Add(Pair("recipe", "{" + Pair("station", Str(r.m_craftingStation != null ? r.m_craftingStation.name : "")) + ", "
                        + Pair("level", r.m_minStationLevel.ToString(CultureInfo.InvariantCulture)) + ", "
                        + Pair("makes", r.m_amount.ToString(CultureInfo.InvariantCulture)) + ", "
                        + Pair("needs", needs) + "}"));
                }
                // Trader rows are attached only to items reached from piece costs. Other stock
                // shows up only under "traders".
                if (sold.TryGetValue(name, out List<string> buyers))
                {
                    parts.Add(Pair("sold", "[" + string.Join(", ", buyers) + "]"));
                }
                items.Add("    {" + string.Join(", ", parts) + "}");
            }

            string traderJson = string.Join(",\n", traders);
            // Output shape: an object with an "items" array and a "traders" object keyed by trader
            // prefab name.
            File.WriteAllText(ItemsPath,
                "{\n  \"items\": [\n" + string.Join(",\n", items) + "\n  ],\n  \"traders\": {\n" + traderJson + "\n  }\n}\n",
                new UTF8Encoding(false));
            return items.Count;
        }

        /// <summary>
        /// Builds one indented JSON object for a piece. Fields that need a component or a non-empty
        /// list are appended only when present, and the others are always written.
        /// </summary>
        private static string Entry(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            // Each box is written with center, half size, rotation quaternion and layer name, and
            // "mesh": true only when its Mesh flag is set.
            List<PieceShape.WorldBox> boxes = PieceShape.Of(prefab).ColliderBoxes().ToList();
            Bounds around = Around(boxes);

            List<string> parts = new List<string>
            {
                Pair("name", Str(prefab.name)),
                Pair("english", Str(piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : "")),
                Pair("boxes", "[" + string.Join(", ", boxes.Select(x =>
                    "{" + Pair("center", Vec(x.Center)) + ", " + Pair("half", Vec(x.Half))
                    + ", " + Pair("rot", Rot(x.Rotation))
                    + (x.Mesh ? ", " + Pair("mesh", "true") : "")
                    + ", " + Pair("layer", Str(LayerMask.LayerToName(x.Layer))) + "}")) + "]"),
                Pair("snaps", "[" + string.Join(", ", SnapPoints(prefab.transform)) + "]"),
                Pair("station", Str(piece != null && piece.m_craftingStation != null ? piece.m_craftingStation.name : "")),
                Pair("costs", "[" + string.Join(", ", (piece != null && piece.m_resources != null ? piece.m_resources : new Piece.Requirement[0])
                    .Where(r => r.m_resItem != null)
                    .Select(r => "{" + Pair("item", Str(r.m_resItem.name)) + ", "
                                 + Pair("amount", r.m_amount.ToString(CultureInfo.InvariantCulture)) + "}")) + "]"),
                Pair("comfort", (piece != null ? piece.m_comfort : 0).ToString(CultureInfo.InvariantCulture)),
                Pair("comfortGroup", Str(piece != null ? piece.m_comfortGroup.ToString() : "")),
                Pair("kind", Str(Kind(prefab)))
            };
            // Around returns an empty default Bounds at the origin when there are no boxes, so
            // "lo" and "hi" are left out rather than written as zeros.
            if (boxes.Count > 0)
            {
                parts.Add(Pair("lo", Vec(around.min)));
                parts.Add(Pair("hi", Vec(around.max)));
            }
            Bounds seen;
            // "seenLo"/"seenHi" are the rendered extent, kept apart from the collider extent
            // above.
            if (Visual(prefab, out seen))
            {
                parts.Add(Pair("seenLo", Vec(seen.min)));
                parts.Add(Pair("seenHi", Vec(seen.max)));
            }
            // Inactive children are included, and each light's position is converted into the
            // prefab root's local frame.
            List<string> lights = prefab.GetComponentsInChildren<Light>(true)
                .Select(l => Vec(prefab.transform.InverseTransformPoint(l.transform.position))).ToList();
            if (lights.Count > 0)
            {
                parts.Add(Pair("lights", "[" + string.Join(", ", lights) + "]"));
            }
            // The attach point is written only when the item stand has an attach transform, in
            // root-local coordinates.
            ItemStand stand = prefab.GetComponent<ItemStand>();
            if (stand != null && stand.m_attachOther != null)
            {
                parts.Add(Pair("attach", Vec(prefab.transform.InverseTransformPoint(stand.m_attachOther.position))));
            }
            StationExtension ext = prefab.GetComponent<StationExtension>();
            if (ext != null && ext.m_craftingStation != null)
            {
                parts.Add(Pair("extends", Str(ext.m_craftingStation.name)));
                parts.Add(Pair("reach", F(ext.m_maxStationDistance)));
            }
            // Seats without an attach point are dropped. Position and forward direction are both
            // given in the root's frame.
            List<string> seats = prefab.GetComponentsInChildren<Chair>(true)
                .Where(c => c.m_attachPoint != null)
                .Select(c => "{" + Pair("at", Vec(prefab.transform.InverseTransformPoint(c.m_attachPoint.position))) + ", "
                              + Pair("facing", Vec(prefab.transform.InverseTransformDirection(c.m_attachPoint.forward))) + "}").ToList();
            if (seats.Count > 0)
            {
                parts.Add(Pair("sits", "[" + string.Join(", ", seats) + "]"));
            }
            if (wnt != null)
            {
                // The support values are written through F, so NaN or infinite values become null.
                SupportMaterial m = SupportProbe.MaterialOf(wnt);
                parts.Add(Pair("material", Str(wnt.m_materialType.ToString())));
                parts.Add(Pair("com", Vec(wnt.m_comOffset)));
                parts.Add(Pair("supports", wnt.m_supports ? "true" : "false"));
                parts.Add(Pair("support", "{" + Pair("max", F(m.MaxSupport)) + ", " + Pair("min", F(m.MinSupport)) + ", "
                    + Pair("vertical", F(m.VerticalLoss)) + ", " + Pair("horizontal", F(m.HorizontalLoss)) + "}"));
            }
            return "  {" + string.Join(", ", parts) + "}";
        }

        // Smallest axis-aligned box that holds every collider box.
        private static Bounds Around(List<PieceShape.WorldBox> boxes)
        {
            // With an empty list the default Bounds is returned unchanged.
            Bounds around = new Bounds();
            // Stays false until the first corner resets the Bounds to a zero-size box at that
            // point, so the default origin box is never encapsulated.
            bool first = false;
            foreach (PieceShape.WorldBox box in boxes)
            {
                // The bits of corner pick each axis sign: bit 0 for x, bit 1 for y, bit 2 for z.
                // Corner 5 (binary 101) gives (+1, -1, +1). That offset is scaled by the half
                // size, rotated and added to the center.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 c = box.Center + box.Rotation * Vector3.Scale(box.Half,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    if (!first) { around = new Bounds(c, Vector3.zero); } else { around.Encapsulate(c); }
                    first = true;
                }
            }
            return around;
        }

        /// <summary>
        /// Returns false with an empty Bounds when no mesh qualifies.
        /// </summary>
        private static bool Visual(GameObject prefab, out Bounds bounds)
        {
            bounds = new Bounds();
            bool any = false;
            Transform root = prefab.transform;
            // Every enabled, active mesh, in the root's frame.
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled ||
                    !PieceShape.ActiveUpTo(filter.transform, root))
                {
                    continue;
                }
                // Mesh bounds are in the mesh's local space. Each corner goes to world space
                // through the filter's transform and then into the root's frame, so child scale
                // and rotation are accounted for.
                Bounds b = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 c = root.InverseTransformPoint(filter.transform.TransformPoint(local));
                    if (!any) { bounds = new Bounds(c, Vector3.zero); } else { bounds.Encapsulate(c); }
                    any = true;
                }
            }
            return any;
        }

        // A piece's own snap points are its direct children tagged "snappoint".
        private static IEnumerable<string> SnapPoints(Transform root)
        {
            // Grandchildren are not searched, and points are listed in child order in root-local
            // coordinates.
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.CompareTag("snappoint"))
                {
                    yield return Vec(root.InverseTransformPoint(child.position));
                }
            }
        }

        /// <summary>
        /// Checks run in this order and the first match wins, so a prefab with both a Door and a
        /// Container is "door". Pieces with none of these get "".
        /// </summary>
        private static string Kind(GameObject prefab)
        {
            if (prefab.GetComponent<Door>() != null) { return "door"; }
            if (prefab.GetComponent<Bed>() != null) { return "bed"; }
            if (prefab.GetComponent<Fireplace>() != null) { return "fire"; }
            if (prefab.GetComponent<Container>() != null) { return "container"; }
            if (prefab.GetComponent<ItemStand>() != null) { return "itemstand"; }
            if (prefab.GetComponent<CraftingStation>() != null) { return "station"; }
            if (prefab.GetComponent<StationExtension>() != null) { return "extension"; }
            if (prefab.GetComponent<Chair>() != null) { return "seat"; }
            return "";
        }

        /// <summary>
        /// Neither key nor value is escaped or quoted here, so callers must pass a value that is
        /// already JSON text.
        /// </summary>
        private static string Pair(string key, string value)
        {
            return "\"" + key + "\": " + value;
        }

        private static string F(float v)
        {
            // JSON has no NaN or Infinity literal, so these become null. Otherwise up to five
            // decimals with trailing zeros dropped: 2f gives "2", 1.5f gives "1.5", 0.123456f
            // gives "0.12346".
            return float.IsNaN(v) || float.IsInfinity(v)
                ? "null" : v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        private static string Vec(Vector3 v)
        {
            return "[" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + "]";
        }

        private static string Rot(Quaternion q)
        {
            // Components are written in x, y, z, w order.
            return "[" + F(q.x) + ", " + F(q.y) + ", " + F(q.z) + ", " + F(q.w) + "]";
        }

        private static string Str(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); }
                else if (c < 0x20) { sb.Append("\\u").Append(((int)c).ToString("x4")); }
                else { sb.Append(c); }
            }
            return sb.Append('"').ToString();
        }
    }
}
