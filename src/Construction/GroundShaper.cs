/*
 * Builds three terrain operations by cloning the level piece of the first item whose build table
 * has both a level and a raise piece, then edits each copy's settings and registers it in the item
 * database by name hash. Register is lazy and can run many times: every property and planting call
 * runs it, it waits until the database has items, creates the copies once, and re-adds them on
 * each call. Planting first claims unowned terrain compilers around the spot, then instantiates
 * the copy under an inactive holder and detaches it so it wakes in the world. The stone cost per
 * cubic metre is read from the raise piece when the copies are made. Paint skips the copies and
 * plants the cultivator's or hoe's own pieces.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Levels the ground for buildings, like the hoe: the operations are copies of the hoe's own
    /// level piece, planted at the spot.
    /// </summary>
    /// <remarks>
    /// A terrain operation only changes ground whose terrain compiler has an owner, so before one
    /// is planted every unowned compiler within its reach is claimed.
    /// </remarks>
    internal static class GroundShaper
    {
        /// <summary>The names the operations are registered under.</summary>
        public const string LevelName = "vc_ground_level";
        public const string SmoothName = "vc_ground_smooth";
        /// <summary>
        /// The settler's own small flatten: a cleared-ground paint with the hoe's radius.
        /// </summary>
        public const string EarthName = "vc_ground_earth";
        /// <summary>
        /// Used as the paint radius of the earth copy.
        /// </summary>
        public const float EarthRadius = 1.1f;
        public const float EarthSpacing = 1.5f;
        /// <summary>The radius of the smoothing pass.</summary>
        public const float SmoothRadius = 1.5f;
        /// <summary>
        /// The stone a cubic metre of raised ground costs, unless the hoe's own raise piece can
        /// be read from the live prefabs.
        /// </summary>
        private const float DefaultStonePerCubicMetre = 1f;

        /// <summary>What a cubic metre of raised ground costs, in what it costs in (see constant above).</summary>
        public static float StonePerCubicMetre
        {
            get
            {
                // Register runs first so that the rate is measured once the database has loaded;
                // until then the default of 1 is returned.
                Register();
                return s_stoneRate;
            }
        }

        /// <summary>The prefab of that stone — the hoe's, read the same way the rate was.</summary>
        public static string StoneItem
        {
            get
            {
                // Stays "Stone" until MeasureStone finds a raise piece with a resource.
                Register();
                return s_stoneItem;
            }
        }
        /// <summary>
        /// Changed only by MeasureStone, and only when the raise piece has a resource and a volume
        /// of at least 0.01.
        /// </summary>
        private static float s_stoneRate = DefaultStonePerCubicMetre;
        private static string s_stoneItem = "Stone";

        private static GameObject s_holder;      // inactive: only ever a source 'Instantiate()' copies from
        /// <summary>
        /// The three copies are children of the inactive holder, so they never act by themselves.
        /// They stay null until Create succeeds, and a null s_level is what makes Register try
        /// Create again.
        /// </summary>
        private static GameObject s_level;
        private static GameObject s_smooth;
        private static GameObject s_earth;

        /// <summary>True when the level operation is made and registered in the item database.</summary>
        public static bool Ready
        {
            get
            {
                Register();
                // The lookup uses the same stable hash that Add stores under, so this stays false
                // until Add has run for the level copy.
                return s_level != null &&
                       ObjectDB.instance != null &&
                       ObjectDB.instance.m_terrainOpsByHash.ContainsKey(LevelName.GetStableHashCode());
            }
        }

        /// <summary>Whether a table has the pieces whose operations this mod copies.</summary>
        public static bool IsGroundTable(PieceTable table)
        {
            // Both kinds are required: the level piece is the template for all three copies and
            // the raise piece gives the stone rate.
            return table != null &&
                   table.m_pieces != null &&
                   table.m_pieces.Any(IsLevelPiece) &&
                   table.m_pieces.Any(IsRaisePiece);
        }

        /// <summary>
        /// Makes the three operations once the item database is loaded, and registers them there.
        /// </summary>
        public static void Register()
        {
            var db = ObjectDB.instance;
            // An empty item list means the database has not loaded yet, so this returns and lets a
            // later call try again.
            if (db == null || db.m_items.Count == 0) return;

            // Create runs only while no level copy exists; later calls just re-add the existing
            // copies, and Add keeps the list free of duplicates.
            if (s_level == null && !Create(db)) return;
            Add(db, s_level);
            Add(db, s_smooth);
            Add(db, s_earth);
        }

        /// <summary>Flattens an area to where it is standing.</summary>
        public static void Level(Vector3 at)
        {
            // Does nothing until Ready is true.
            Apply(s_level, at);
        }

        /// <summary>Smooths an area.</summary>
        public static void Smooth(Vector3 at)
        {
            Apply(s_smooth, at);
        }

        /// <summary>A settler's own flatten: one cleared-ground paint at the spot.</summary>
        public static void Earth(Vector3 at)
        {
            Apply(s_earth, at);
        }

        /// <summary>
        /// Whether the terrain at the spot is this machine's or nobody's (or has no terrain compiler).
        /// </summary>
        public static bool OwnsGround(Vector3 at)
        {
            // No compiler means nothing can refuse the change, so the spot counts as owned.
            // Otherwise the spot counts as owned only through a valid view that is this machine's
            // or has no owner at all.
            var hmap = TerrainComp.FindTerrainCompiler(at);
            if (hmap == null) return true;
            var nview = hmap.GetComponent<ZNetView>();
            return nview != null && nview.IsValid() && (nview.IsOwner() || !nview.GetZDO().HasOwner());
        }

        /// <summary>The cultivator's own 'Cultivate' paint at the spot.</summary>
        public static bool Cultivate(Vector3 at)
        {
            return Paint(at, TerrainModifier.PaintType.Cultivate);
        }

        /// <summary>The cultivator's grass paint, which resets the ground at the spot.</summary>
        public static bool Grass(Vector3 at)
        {
            return Paint(at, TerrainModifier.PaintType.Reset);
        }

        /// <summary>The hoe's path stroke: a dirt paint at the spot.</summary>
        public static bool Path(Vector3 at)
        {
            return Paint(at, TerrainModifier.PaintType.Dirt, tool: "Hoe");
        }

        /// <summary>
        /// Plants a copy of the tool's own piece with the given paint at the spot; false when the
        /// tool or such a piece is not found.
        /// </summary>
        private static bool Paint(Vector3 at, TerrainModifier.PaintType paint, string tool = "Cultivator")
        {
            // The tool is looked up by prefab name, then its build table, then the first piece
            // whose operation paints the given type; any missing link gives null, and so false.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(tool) : null;
            var table = item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            var original = table != null ? table.m_pieces.FirstOrDefault(piece =>
            {
                var settings = Settings(piece);
                return settings != null && settings.m_paintType == paint;
            }) : null;
            if (original == null) return false;

            TakeUnownedGround(at, original.GetComponent<TerrainOp>());

            // The copy is made under an inactive holder so that its components do not wake while
            // parented. Detaching it with its world position kept activates it at the spot.
            // Destroying the holder in finally leaves the detached copy alive.
            var holder = new GameObject("vc_ground_op");
            holder.SetActive(false);
            try
            {
                var placed = Object.Instantiate(original, at, Quaternion.identity, holder.transform);
                placed.transform.SetParent(null, true);
            }
            finally
            {
                Object.Destroy(holder);
            }
            return true;
        }

        private static void Apply(GameObject operation, Vector3 at)
        {
            // Ready also runs Register, so the first call after the database loads creates the
            // copies.
            if (!Ready || operation == null) return;

            // Ownership is taken before planting, because the operation only changes ground whose
            // compiler has an owner.
            TakeUnownedGround(at, operation.GetComponent<TerrainOp>());

            // Same inactive-holder planting as in Paint.
            var holder = new GameObject("vc_ground_op");
            holder.SetActive(false);
            try
            {
                var placed = Object.Instantiate(operation, at, Quaternion.identity, holder.transform);
                placed.transform.SetParent(null, true);
            }
            finally
            {
                Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Claims every terrain compiler nobody owns within the operation's radius and a metre
        /// beyond it, so the operation has an owner to act on it.
        /// </summary>
        private static void TakeUnownedGround(Vector3 at, TerrainOp op)
        {
            // The reach is the operation's radius plus one metre; without a TerrainOp it is 2.6 +
            // 1 = 3.6.
            var reach = (op != null ? op.m_settings.GetRadius() : 2.6f) + 1f;
            // _maps is a shared static buffer, cleared before and after use so that no heightmap
            // stays referenced after the call.
            _maps.Clear();
            Heightmap.FindHeightmap(at, reach, _maps);
            foreach (var hmap in _maps)
            {
                // Each heightmap's compiler is found from its position. A view with no owner at
                // all is claimed; one owned by another machine is left alone.
                var compiler = hmap != null ? TerrainComp.FindTerrainCompiler(hmap.transform.position) : null;
                var nview = compiler != null ? compiler.GetComponent<ZNetView>() : null;
                if (nview != null && nview.IsValid() && !nview.GetZDO().HasOwner()) nview.ClaimOwnership();
            }
            _maps.Clear();
        }

        private static void Add(ObjectDB db, GameObject prefab)
        {
            // The operation is added to the list only once, while the hash entry is simply
            // overwritten, so repeated Register calls leave a single entry of each.
            var op = prefab.GetComponent<TerrainOp>();
            if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);

            db.m_terrainOpsByHash[prefab.name.GetStableHashCode()] = op;
        }

        /// <summary>
        /// The three operations, copied from the level piece of the first tool whose table has
        /// both a level and a raise piece; false when there is none.
        /// </summary>
        private static bool Create(ObjectDB db)
        {
            // The first item whose table qualifies wins; later tools are never looked at.
            foreach (var prefab in db.m_items)
            {
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var table = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
                if (!IsGroundTable(table)) continue;

                // A level piece that paints paved ground is only taken when there is no other.
                var level = table.m_pieces.Where(IsLevelPiece).OrderBy(piece => Settings(piece).m_paintType == TerrainModifier.PaintType.Paved ? 1 : 0).First();
                // Cannot throw either: IsGroundTable already found a raise piece.
                var raise = table.m_pieces.First(IsRaisePiece);

                // The holder is inactive and survives scene loads, so the copies under it never
                // act as live operations and last as templates for the whole session.
                s_holder = new GameObject("vc_ground_ops");
                s_holder.SetActive(false);
                Object.DontDestroyOnLoad(s_holder);

                // A round flatten to the spot's own height over a 2.6 radius, with no raise and no
                // smoothing; if the template paints cleared ground, that paint is widened to
                // match.
                s_level = Make(level, LevelName, delegate(TerrainOp.Settings s)
                {
                    s.m_level = true;
                    s.m_levelRadius = 2.6f;
                    s.m_levelOffset = 0f;
                    s.m_square = false;
                    s.m_raise = false;
                    s.m_smooth = false;
                    if (s.m_paintCleared) s.m_paintRadius = 2.6f;
                });

                // Smoothing only, with radius 1.5 and power 1, and no paint.
                s_smooth = Make(level, SmoothName, delegate(TerrainOp.Settings s)
                {
                    s.m_level = false;
                    s.m_levelOffset = 0f;
                    s.m_square = false;
                    s.m_raise = false;
                    s.m_smooth = true;
                    s.m_smoothRadius = SmoothRadius;
                    s.m_smoothPower = 1f;
                    s.m_paintCleared = false;
                });

                // Only a cleared-ground dirt paint with the hoe's radius, no height change.
                s_earth = Make(level, EarthName, delegate(TerrainOp.Settings s)
                {
                    s.m_level = false;
                    s.m_levelOffset = 0f;
                    s.m_raise = false;
                    s.m_smooth = false;
                    s.m_square = false;
                    s.m_paintCleared = true;
                    s.m_paintHeightCheck = false;
                    s.m_paintType = TerrainModifier.PaintType.Dirt;
                    s.m_paintRadius = EarthRadius;
                });

                // The earth copy places no effects and spawns nothing.
                var earth = s_earth.GetComponent<TerrainOp>();
                earth.m_onPlacedEffect = new EffectList();
                earth.m_spawnOnPlaced = null;

                // Measured after the copies exist, so a raise piece without a resource still
                // leaves working operations and the default rate.
                MeasureStone(raise);
                Log.Info($"Ground shaping: '{LevelName}', '{SmoothName}' and '{EarthName}' made from the {prefab.name}'s '{level.name}'; raising ground costs about {s_stoneRate:0.00} {s_stoneItem} per cubic metre (from '{raise.name}')");
                return true;
            }

            // _warned limits the warning to one, even though Register tries Create again on every
            // call while no tool is found.
            if (!_warned) Log.Warn("No hoe with level and raise ground found: builders build on the ground as it is.");
            _warned = true;
            return false;
        }

        private static GameObject Make(GameObject template, string name, System.Action<TerrainOp.Settings> change)
        {
            // The clone hangs under the inactive holder and takes the registered name that Add
            // hashes. The delegate then edits its settings in place.
            var prefab = Object.Instantiate(template, s_holder.transform);
            prefab.name = name;
            change(prefab.GetComponent<TerrainOp>().m_settings);
            return prefab;
        }

        /// <summary>
        /// Reads the stone rate off the raise piece: its first resource's amount over the volume
        /// the raise adds. Without a resource, or with a negligible volume, the default remains.
        /// </summary>
        private static void MeasureStone(GameObject raise)
        {
            var settings = Settings(raise);
            var piece = raise.GetComponent<Piece>();
            var refund = piece != null && piece.m_resources != null
                ? piece.m_resources.FirstOrDefault(r => r.m_resItem != null && r.m_amount > 0)
                : null;
            if (settings == null || refund == null) return;

            // The volume is half a cylinder: π·r²·delta/2. For example, radius 2 and delta 0.5
            // give π·4·0.5/2 ≈ 3.14 m³, so a resource of 2 stone sets the rate to about 0.64 per
            // cubic metre.
            var volume = (float)System.Math.PI * settings.m_raiseRadius * settings.m_raiseRadius * settings.m_raiseDelta / 2f;
            // Below 0.01 the division would give an enormous rate, so the default is kept.
            if (volume < 0.01f) return;

            s_stoneItem = Utils.GetPrefabName(refund.m_resItem.gameObject);
            s_stoneRate = refund.m_amount / volume;
        }

        /// <summary>A piece that levels or smooths without raising the ground and is not a cultivate paint.</summary>
        internal static bool IsLevelPiece(GameObject piece)
        {
            var settings = Settings(piece);
            return settings != null && !settings.m_raise && (settings.m_level || settings.m_smooth) && settings.m_paintType != TerrainModifier.PaintType.Cultivate;
        }

        /// <summary>A piece that raises the ground.</summary>
        private static bool IsRaisePiece(GameObject piece)
        {
            var settings = Settings(piece);
            // A zero or negative delta does not count, which also keeps MeasureStone's volume
            // above zero.
            return settings != null && settings.m_raise && settings.m_raiseDelta > 0f;
        }

        private static TerrainOp.Settings Settings(GameObject piece)
        {
            var op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            return op != null ? op.m_settings : null;
        }

        /// <summary>
        /// A reused buffer for FindHeightmap, so TakeUnownedGround allocates no list per call.
        /// </summary>
        private static readonly List<Heightmap> _maps = new List<Heightmap>();
        private static bool _warned;
    }
}
