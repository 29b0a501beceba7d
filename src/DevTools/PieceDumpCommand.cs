/*
 * Dumps build data for every piece in the Hammer's piece table into two JSON files. Run walks the
 * table and turns each prefab into one object through Entry, which reads the piece's colliders,
 * rendered bounds, direct-child snap points and costs, plus any lights, seats, station, placement
 * and support data it carries. A prefab that fails is counted and logged, and the rest are still
 * written. WriteItems then follows the pieces' costs through the enabled recipes down to items
 * that have no recipe, adds each item's trader offers, and writes items.json beside pieces.json.
 * All JSON is built by hand through Pair, Str, F, Vec and Rot, so every value handed to Pair must
 * already be valid JSON text.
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
using Object = UnityEngine.Object;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Reference data for the piece viewer and the build helper: every Hammer piece prefab's
    /// geometry, support and snap points, into BepInEx/VikingColonies/pieces.json, plus the items
    /// behind their costs into items.json. Plain data, no pictures.
    /// </summary>
    internal sealed class PieceDumpCommand : ConsoleCommand
    {
        public override string Name => "vc_piecedump";
        public override string Help =>
            "VikingColonies (design tools): 'vc_piecedump' writes every Hammer piece's shape, support, snap points " +
            "and cost to BepInEx/VikingColonies/pieces.json";
        public override bool IsCheat => false;

        /// <summary>Where the file lands.</summary>
        public static string FilePath => Path.Combine(Path.Combine(Paths.BepInExRootPath, "VikingColonies"), "pieces.json");

        public override void Run(string[] args)
        {
            // A missing ObjectDB, Hammer prefab or ItemDrop each ends in a null table, and the
            // command stops after one message without touching either file.
            var hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) { Construction.BuildCommand.Print("vc_piecedump: no Hammer"); return; }
            var entries = new List<string>();
            var failed = 0;
            // Null slots in the piece list are skipped. Each prefab is built inside its own try,
            // so a prefab that throws is logged and counted while the others are still written.
            foreach (var prefab in table.m_pieces.Where(p => p != null))
            {
                try { entries.Add(Entry(prefab)); }
                catch (Exception e) { failed++; Log.Warn("vc_piecedump: " + prefab.name + ": " + e.Message); }
            }
            // Creates the VikingColonies folder under the BepInEx root when it is missing; an
            // existing file is overwritten whole.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Writes one object per line inside a JSON array; UTF8Encoding(false) writes no
            // byte-order mark. An empty table gives an array holding only a blank line, which is
            // still valid JSON.
            File.WriteAllText(FilePath,
                "[\n" + string.Join(",\n", entries) + "\n]\n",
                new UTF8Encoding(false));
            Construction.BuildCommand.Print("vc_piecedump: " + entries.Count + " pieces written to " + FilePath +
                (failed > 0 ? " (" + failed + " failed, see the log)" : ""));
            // The item file is built from the same table once pieces.json is on disk, and the
            // count it returns is of items, not pieces.
            var items = WriteItems(table);
            Construction.BuildCommand.Print("vc_piecedump: " + items + " items (recipes, traders) written to " + ItemsPath);
        }

        /// <summary>Raw items and how they are made: recipes, costs, trader offers.</summary>
        public static string ItemsPath => Path.Combine(Path.GetDirectoryName(FilePath), "items.json");

        /// <summary>
        /// Returns the number of item objects written. It gathers trader offers first, then the
        /// recipe closure of the build costs, then writes one object per item of that closure.
        /// </summary>
        private static int WriteItems(PieceTable table)
        {
            // Every trader offer among the loaded prefabs, grouped by the item.
            var soldBy = new Dictionary<string, List<string>>();
            // soldBy maps an item prefab name to its offer objects; traders holds one ready-made
            // line per trader prefab naming what it sells.
            var traders = new List<string>();
            // Without a ZNetScene there are no prefabs to scan, so soldBy stays empty, no item
            // gets a sold field and the traders object is empty.
            var prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>();
            foreach (var prefab in prefabs)
            {
                var t = prefab != null ? prefab.GetComponent<Trader>() : null;
                // Prefabs without a Trader, or whose Trader has no item list, add nothing, not
                // even an empty traders entry.
                if (t == null || t.m_items == null) continue;
                var sells = new List<string>();
                foreach (var item in t.m_items.Where(i => i != null && i.m_prefab != null))
                {
                    var name = item.m_prefab.name;
                    // A null required global key is written as an empty string, so every offer has
                    // the same four fields. The offer is then appended to that item's list, which
                    // is created on first sight; the assignment inside the conditional yields the
                    // new list, so both branches end in the same Add.
                    var offer = "{" + Pair("trader", Str(prefab.name)) + ", " + Pair("price", item.m_price.ToString(CultureInfo.InvariantCulture)) +
                        ", " + Pair("stack", item.m_stack.ToString(CultureInfo.InvariantCulture)) +
                        ", " + Pair("key", Str(item.m_requiredGlobalKey ?? "")) + "}";
                    (soldBy.TryGetValue(name, out var offers) ? offers : soldBy[name] = new List<string>()).Add(offer);
                    sells.Add(Str(name));
                }
                // A trader is listed even when none of its items passed the null filter, with an
                // empty array.
                traders.Add("    " + Str(prefab.name) + ": [" + string.Join(", ", sells) + "]");
            }
            // The recipe closure: the build costs, then what those cost, down to the raw ends.
            var recipes = new Dictionary<string, Recipe>();
            // Only enabled recipes with an item count. When several make the same item name, the
            // first one in m_recipes wins and later ones are ignored.
            foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r != null && r.m_item != null && r.m_enabled))
                if (!recipes.ContainsKey(recipe.m_item.name)) recipes[recipe.m_item.name] = recipe;
            // raws is both the result and the visited set. Add returns false for a name already
            // present, so each item is queued at most once and a recipe cycle cannot loop.
            var raws = new SortedSet<string>(StringComparer.Ordinal);
            var queue = new Queue<string>();
            // Seeds the queue with every direct build cost; a prefab with no Piece or no resources
            // adds nothing.
            foreach (var prefab in table.m_pieces.Where(p => p != null))
            {
                var piece = prefab.GetComponent<Piece>();
                foreach (var req in piece != null && piece.m_resources != null ? piece.m_resources : new Piece.Requirement[0])
                    if (req.m_resItem != null && raws.Add(req.m_resItem.name)) queue.Enqueue(req.m_resItem.name);
            }
            // Breadth-first walk: if a piece costs A and A's recipe needs B and C, then A, B and C
            // all land in raws. B and C are dequeued in turn, and one with no enabled recipe
            // simply ends its branch.
            while (queue.Count > 0)
            {
                if (!recipes.TryGetValue(queue.Dequeue(), out var recipe)) continue;
                foreach (var req in recipe.m_resources ?? new Piece.Requirement[0])
                    if (req.m_resItem != null && raws.Add(req.m_resItem.name)) queue.Enqueue(req.m_resItem.name);
            }
            var entries = new List<string>();
            // The ordinal SortedSet gives output in name order, whatever the table or recipe
            // order.
            foreach (var name in raws)
            {
                var parts = new List<string> { Pair("item", Str(name)) };
                // A name with no item prefab or ItemDrop still gets an entry, only without the
                // english field.
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && Localization.instance != null)
                    parts.Add(Pair("english", Str(Localization.instance.Localize(drop.m_itemData.m_shared.m_name))));
                // station is an empty string for a recipe with no crafting station; level is the
                // minimum station level and makes is how many one craft yields.
                if (recipes.TryGetValue(name, out var r))
                    parts.Add(Pair("recipe", "{" + Pair("station", Str(r.m_craftingStation != null ? r.m_craftingStation.name : "")) +
                        ", " + Pair("level", r.m_minStationLevel.ToString(CultureInfo.InvariantCulture)) +
                        ", " + Pair("makes", r.m_amount.ToString(CultureInfo.InvariantCulture)) +
                        ", " + Pair("needs", "[" + string.Join(", ", (r.m_resources ?? new Piece.Requirement[0])
                            .Where(n => n.m_resItem != null)
                            .Select(n => "{" + Pair("item", Str(n.m_resItem.name)) + ", " + Pair("amount", n.m_amount.ToString(CultureInfo.InvariantCulture)) + "}")) + "]") + "}"));
                // sold appears only for items that some trader offers.
                if (soldBy.TryGetValue(name, out var offers)) parts.Add(Pair("sold", "[" + string.Join(", ", offers) + "]"));
                entries.Add("    {" + string.Join(", ", parts) + "}");
            }
            // items is an array and traders is an object keyed by trader prefab name. With no
            // traders it holds only a blank line, which is still valid JSON.
            File.WriteAllText(ItemsPath,
                "{\n  \"items\": [\n" + string.Join(",\n", entries) + "\n  ],\n  \"traders\": {\n" +
                    string.Join(",\n", traders) + "\n  }\n}\n",
                new UTF8Encoding(false));
            return entries.Count;
        }

        /// <summary>One piece as a JSON object: shape, snap points, costs, comfort, kind, and whatever
        /// of lights, attach points, station data, placement rules, seats and support it carries.</summary>
        private static string Entry(GameObject prefab)
        {
            // p and piece below are the same component. A prefab without one still yields an
            // entry, with an empty english and station, no costs and comfort 0.
            var p = prefab.GetComponent<Piece>();
            var wear = prefab.GetComponent<WearNTear>();
            // The boxes are written once as listed and reused by Around for the lo and hi extent.
            var boxes = Construction.PieceShape.Of(prefab).ColliderBoxes().ToList();
            var around = Around(boxes);
            var parts = new List<string>
            {
                Pair("name", Str(prefab.name)),
                Pair("english", Str(p != null && Localization.instance != null ? Localization.instance.Localize(p.m_name) : "")),
                // The colliders, not the meshes.
                Pair("boxes", "[" + string.Join(", ", boxes.Select(x =>
                    "{" + Pair("center", Vec(x.Center)) + ", " + Pair("half", Vec(x.Half)) +
                    ", " + Pair("rot", Rot(x.Rotation)) + (x.Mesh ? ", " + Pair("mesh", "true") : "") +
                    ", " + Pair("layer", Str(LayerMask.LayerToName(x.Layer))) + "}")) + "]"),
                Pair("snaps", "[" + string.Join(", ", SnapPoints(prefab.transform)) + "]"),
                Pair("station", Str(p != null && p.m_craftingStation != null ? p.m_craftingStation.name : "")),
                Pair("costs", "[" + string.Join(", ", (p != null && p.m_resources != null ? p.m_resources : new Piece.Requirement[0])
                    .Where(r => r.m_resItem != null)
                    .Select(r => "{" + Pair("item", Str(r.m_resItem.name)) + ", " + Pair("amount", r.m_amount.ToString(CultureInfo.InvariantCulture)) + "}")) + "]"),
                Pair("comfort", (p != null ? p.m_comfort : 0).ToString(CultureInfo.InvariantCulture)),
                Pair("comfortGroup", Str(p != null ? p.m_comfortGroup.ToString() : "")),
                Pair("kind", Str(Kind(prefab)))
            };
            // The extent of the colliders.
            if (boxes.Count > 0)
            {
                // lo and hi are left out when there are no boxes, because Around then returns a
                // default Bounds at the origin.
                parts.Add(Pair("lo", Vec(around.min)));
                parts.Add(Pair("hi", Vec(around.max)));
            }
            // The extent of what is rendered, next to the collider numbers.
            Bounds seen;
            // seenLo and seenHi beside lo and hi show how far the drawn mesh reaches past, or
            // falls short of, the colliders. Both are absent when no mesh qualifies.
            if (Visual(prefab, out seen))
            {
                parts.Add(Pair("seenLo", Vec(seen.min)));
                parts.Add(Pair("seenHi", Vec(seen.max)));
            }
            // Where the lights are, in the piece's space.
            var lights = prefab.GetComponentsInChildren<Light>(true)
                .Select(l => Vec(prefab.transform.InverseTransformPoint(l.transform.position))).ToList();
            // The true flag includes lights on inactive children; each light is given as a
            // position relative to the prefab root.
            if (lights.Count > 0) parts.Add(Pair("lights", "[" + string.Join(", ", lights) + "]"));
            // An item stand's attach point.
            var stand = prefab.GetComponent<ItemStand>();
            if (stand != null && stand.m_attachOther != null)
                parts.Add(Pair("attach", Vec(prefab.transform.InverseTransformPoint(stand.m_attachOther.position))));
            // The station's roof check point and whether it needs a roof.
            var station = prefab.GetComponent<CraftingStation>();
            if (station != null)
            {
                // A station with no roof check point writes the zero vector, which reads the same
                // as a point at the piece's origin.
                parts.Add(Pair("coverAt", Vec(station.m_roofCheckPoint != null ? prefab.transform.InverseTransformPoint(station.m_roofCheckPoint.position) : Vector3.zero)));
                parts.Add(Pair("needsRoof", station.m_craftRequireRoof ? "true" : "false"));
            }
            // Which station a piece extends, and how far it may stand from it.
            var extension = prefab.GetComponent<StationExtension>();
            if (extension != null && extension.m_craftingStation != null)
            {
                parts.Add(Pair("extends", Str(extension.m_craftingStation.name)));
                // reach goes through F, so a NaN or infinite distance is written as null.
                parts.Add(Pair("reach", F(extension.m_maxStationDistance)));
            }
            // Where it may stand: the placement rules the piece carries in data.
            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                var rules = new List<string>();
                // Only the flags that are set are listed, and place is omitted when none are.
                if (piece.m_notOnWood) rules.Add("notOnWood");
                if (piece.m_groundOnly) rules.Add("groundOnly");
                if (piece.m_groundPiece) rules.Add("groundPiece");
                if (piece.m_notOnFloor) rules.Add("notOnFloor");
                if (rules.Count > 0) parts.Add(Pair("place", "[" + string.Join(", ", rules.Select(Str)) + "]"));
            }
            // The seats: one spot and facing per attach transform.
            var cushions = prefab.GetComponentsInChildren<Chair>(true).Where(x => x.m_attachPoint != null)
                .Select(x => "{" + Pair("at", Vec(prefab.transform.InverseTransformPoint(x.m_attachPoint.position))) +
                    ", " + Pair("facing", Vec(prefab.transform.InverseTransformDirection(x.m_attachPoint.forward))) + "}").ToList();
            // Chairs on inactive children count too, and a chair with no attach point is dropped.
            // facing is a direction, so InverseTransformDirection turns it into root space without
            // any position offset.
            if (cushions.Count > 0) parts.Add(Pair("sits", "[" + string.Join(", ", cushions) + "]"));
            if (wear != null)
            {
                // The resolved support profile.
                var profile = Construction.SupportProbe.MaterialOf(wear);
                // The four numbers under support come from the profile MaterialOf resolves; they
                // sit alongside the raw WearNTear fields.
                parts.Add(Pair("material", Str(wear.m_materialType.ToString())));
                parts.Add(Pair("rainWear", wear.m_noRoofWear ? "true" : "false"));
                parts.Add(Pair("com", Vec(wear.m_comOffset)));
                parts.Add(Pair("supports", wear.m_supports ? "true" : "false"));
                parts.Add(Pair("support", "{" + Pair("max", F(profile.MaxSupport)) + ", " + Pair("min", F(profile.MinSupport)) +
                    ", " + Pair("vertical", F(profile.VerticalLoss)) + ", " + Pair("horizontal", F(profile.HorizontalLoss)) + "}"));
            }
            // Two-space indent and no trailing comma; Run supplies the commas between entries.
            return "  {" + string.Join(", ", parts) + "}";
        }

        /// <summary>
        /// Builds one axis-aligned box around all the collider boxes, in the space their centers
        /// and rotations are given in. For each box it takes all 8 corners: bit 0 of i picks the x
        /// sign, bit 1 the y sign and bit 2 the z sign, so i = 5 gives (+1, -1, +1). The signed
        /// half-size is turned by the box rotation and added to the center.
        /// </summary>
        private static Bounds Around(List<Construction.PieceShape.WorldBox> boxes)
        {
            var bounds = new Bounds();
            var seen = false;
            foreach (var box in boxes)
                for (var i = 0; i < 8; i++)
                {
                    var corner = box.Center + box.Rotation * Vector3.Scale(box.Half,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // The first corner starts a zero-size Bounds; starting from new Bounds()
                    // instead would pull the origin into the result. An empty list returns that
                    // default, which Entry does not write.
                    if (!seen) bounds = new Bounds(corner, Vector3.zero); else bounds.Encapsulate(corner);
                    seen = true;
                }
            return bounds;
        }

        /// <summary>The rendered silhouette, in the piece's space: every enabled, active mesh,
        /// each corner of its bounds through its transform chain.</summary>
        private static bool Visual(GameObject prefab, out Bounds bounds)
        {
            // bounds stays default when the method returns false, and the caller reads it only on
            // true.
            bounds = default(Bounds);
            var any = false;
            var root = prefab.transform;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Skips a filter with no mesh, with no MeshRenderer on the same object, or with a
                // disabled renderer. Inactive children were gathered by the true flag and are
                // filtered next through ActiveUpTo.
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled) continue;
                if (!Construction.PieceShape.ActiveUpTo(filter.transform, root)) continue;
                var mesh = filter.sharedMesh.bounds;
                // Corner by corner through the matrix: exact, however the chain scales or turns.
                for (var i = 0; i < 8; i++)
                {
                    // Corners use the same bit-to-sign scheme as Around. The mesh bounds are in
                    // the filter's own space, so each corner goes out to world space and then back
                    // into the prefab root's space.
                    var corner = filter.transform.TransformPoint(mesh.center +
                        Vector3.Scale(mesh.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    var local = root.InverseTransformPoint(corner);
                    // As in Around, the first point starts a zero-size Bounds so the root origin
                    // is not pulled in.
                    if (!any) bounds = new Bounds(local, Vector3.zero); else bounds.Encapsulate(local);
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Only direct children of the root are checked, so an object tagged snappoint that is
        /// nested deeper is not listed. Points come out in child order relative to the root, and
        /// are produced only when string.Join enumerates them.
        /// </summary>
        private static IEnumerable<string> SnapPoints(Transform root)
        {
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (child.CompareTag("snappoint"))
                    yield return Vec(root.InverseTransformPoint(child.position));
            }
        }

        /// <summary>The kind of the piece, from the components it carries.</summary>
        private static string Kind(GameObject prefab)
        {
            // The first matching component wins in this order: a prefab with both a Container and
            // a CraftingStation is "container". A prefab with none of these gets an empty string.
            if (prefab.GetComponent<Door>() != null) return "door";
            if (prefab.GetComponent<Bed>() != null) return "bed";
            if (prefab.GetComponent<Fireplace>() != null) return "fire";
            if (prefab.GetComponent<Container>() != null) return "container";
            if (prefab.GetComponent<ItemStand>() != null) return "itemstand";
            if (prefab.GetComponent<CraftingStation>() != null) return "station";
            if (prefab.GetComponent<StationExtension>() != null) return "extension";
            if (prefab.GetComponent<Chair>() != null) return "seat";
            return "";
        }

        // --- tiny JSON writer -------------

        private static string Pair(string key, string value) => "\"" + key + "\": " + value;

        // Invalid numbers print as 'null'.
        private static string F(float v) => !float.IsNaN(v) && !float.IsInfinity(v)
            ? v.ToString("0.#####", CultureInfo.InvariantCulture) : "null";
        /// <summary>
        /// F prints at most five decimals, drops trailing zeros and always uses a dot: 1.234567
        /// gives 1.23457 and 2.0 gives 2. A NaN component makes Vec print something like [1, null,
        /// 0].
        /// </summary>
        private static string Vec(Vector3 v) => "[" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + "]";
        /// <summary>
        /// Components are written in x, y, z, w order.
        /// </summary>
        private static string Rot(Quaternion q) => "[" + F(q.x) + ", " + F(q.y) + ", " + F(q.z) + ", " + F(q.w) + "]";

        private static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
