/*
 * Adds three terrain operations to the current ObjectDB: levelling, smoothing and dirt painting.
 * Each is a renamed, reconfigured copy of a levelling piece taken from the first item table that
 * can both level and raise. The copies are made once and kept under a hidden holder that survives
 * scene loads. Every Register call adds them again to the live ObjectDB's op list and hash table,
 * and Ready and the stone properties call Register first. Level, Smooth and Earth spawn a copy at
 * a point, while Cultivate and Grass spawn the Cultivator's own matching piece instead.
 */
using System.Linq;

// Ground shaping for builders: level the ground, smooth it out and paint it back to dirt. The
// operations are cloned from the hoe's own TerrainOp pieces and registered lazily against the
// live ObjectDB. If no hoe is in this ObjectDB at all, the operations stay unregistered and
// builders build on the ground as it is.
namespace VikingColonies.Construction
{
    using System;
    using System.Linq;
    using UnityEngine;

    internal static class GroundShaper
    {
        public const string LevelName = "vc_ground_level";
        public const string SmoothName = "vc_ground_smooth";
        // paints cleared ground back to dirt, without levelling or raising
        public const string EarthName = "vc_ground_earth";

        // the earth op's paint radius
        public const float EarthRadius = 1.1f;
        public const float EarthSpacing = 1.5f;
        public const float SmoothRadius = 1.5f;

        // used until a raise piece's cost has been measured
        private const float DefaultStonePerCubicMetre = 1f;

        /// <summary>
        /// Inactive, persistent parent of the three copies, so they stay dormant templates rather
        /// than live operations.
        /// </summary>
        private static GameObject s_holder;
        private static GameObject s_level;
        private static GameObject s_smooth;
        private static GameObject s_earth;
        /// <summary>
        /// The rate and the item both keep their defaults when the raise piece has no priced
        /// requirement or too small a volume.
        /// </summary>
        private static float s_stoneRate = DefaultStonePerCubicMetre;
        private static string s_stoneItem = "Stone";
        /// <summary>
        /// Limits the missing-hoe warning to a single log line, however often Register retries.
        /// </summary>
        private static bool s_warned;

        public static bool Ready
        {
            get
            {
                // Registers first, so a freshly loaded ObjectDB is checked with the ops already
                // added. Ready is true only once the level op's name hash is in that table.
                Register();
                return s_level != null && ObjectDB.instance != null
                    && ObjectDB.instance.m_terrainOpsByHash.ContainsKey(LevelName.GetStableHashCode());
            }
        }

        // stone spent per cubic metre of raised ground, read off the hoe's raise piece
        public static float StonePerCubicMetre
        {
            get { Register(); return s_stoneRate; }
        }

        public static string StoneItem
        {
            get { Register(); return s_stoneItem; }
        }

        // a tool table with both a levelling and a raising piece, such as the hoe's
        public static bool IsGroundTable(PieceTable table)
        {
            return table != null && table.m_pieces != null
                && table.m_pieces.Any(IsLevelPiece)
                && table.m_pieces.Any(IsRaisePiece);
        }

        public static void Register()
        {
            ObjectDB db = ObjectDB.instance;
            // An ObjectDB with no items has not loaded yet, so nothing is created and the next
            // call tries again.
            if (db == null || db.m_items.Count == 0)
            {
                return;
            }
            // Creation is retried until it succeeds: after a failure s_level stays null, so each
            // later call rescans the items.
            if (s_level == null && !Create(db))
            {
                return;
            }
            // Runs on every call so that whichever ObjectDB is current holds the ops; Add makes
            // repeated calls harmless.
            Add(db, s_level);
            Add(db, s_smooth);
            Add(db, s_earth);
        }

        /// <summary>
        /// Each of these does nothing until Ready, so callers need not check first.
        /// </summary>
        public static void Level(Vector3 at) { Apply(s_level, at); }
        public static void Smooth(Vector3 at) { Apply(s_smooth, at); }
        public static void Earth(Vector3 at) { Apply(s_earth, at); }

        // whether this client may change the terrain here: no terrain compiler yet, or one
        // this client owns
        public static bool OwnsGround(Vector3 at)
        {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(at);
            if ((UnityEngine.Object)comp == null)
            {
                return true;
            }
            ZNetView view = comp.GetComponent<ZNetView>();
            return (UnityEngine.Object)view != null && view.IsValid() && view.IsOwner();
        }

        // the cultivator's results, read off its own table by paint type
        // (paintType 1 = cultivated, 3 = reset)
        public static bool Cultivate(Vector3 at) { return Paint(at, TerrainModifier.PaintType.Cultivate); }
        public static bool Grass(Vector3 at) { return Paint(at, TerrainModifier.PaintType.Reset); }

        /// <summary>
        /// Returns false when no Cultivator is loaded or its table has no piece with that paint
        /// type. Otherwise it spawns the first match at the point and returns true.
        /// </summary>
        private static bool Paint(Vector3 at, TerrainModifier.PaintType paint)
        {
            GameObject prefab = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            PieceTable table = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            GameObject pick = table != null ? table.m_pieces.FirstOrDefault(piece =>
            {
                TerrainOp.Settings s = Settings(piece);
                return s != null && s.m_paintType == paint;
            }) : null;
            if (pick == null)
            {
                return false;
            }
            GameObject holder = new GameObject("vc_ground_op");
            holder.SetActive(false);
            try
            {
                // The copy only wakes once it is unparented into the active scene, so its scripts
                // start with its position already set to the target point.
                UnityEngine.Object.Instantiate(pick, at, Quaternion.identity, holder.transform).transform.SetParent(null, true);
            }
            finally
            {
                // The finally block destroys the emptied holder even if instantiation throws.
                UnityEngine.Object.Destroy(holder);
            }
            return true;
        }

        private static void Apply(GameObject operation, Vector3 at)
        {
            if (!Ready || operation == null)
            {
                return;
            }
            // instantiated under an inactive holder, then unparented so the op stands on its own
            GameObject holder = new GameObject("vc_ground_op");
            holder.SetActive(false);
            try
            {
                UnityEngine.Object.Instantiate(operation, at, Quaternion.identity, holder.transform).transform.SetParent(null, true);
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }
        }

        private static void Add(ObjectDB db, GameObject prefab)
        {
            TerrainOp op = prefab.GetComponent<TerrainOp>();
            // The list check keeps repeated Register calls from adding duplicates. The hash entry
            // is keyed by the name's stable hash, as Ready looks it up, and is simply overwritten.
            if (!db.m_terrainOps.Contains(op))
            {
                db.m_terrainOps.Add(op);
            }
            db.m_terrainOpsByHash[prefab.name.GetStableHashCode()] = op;
        }

        private static bool Create(ObjectDB db)
        {
            // Items are scanned in ObjectDB order, and the first table holding both kinds of piece
            // wins; later tables are never examined.
            foreach (GameObject item in db.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (IsGroundTable(table))
                {
                    // the first levelling piece, preferring one that doesn't pave, and the
                    // first raising piece
                    GameObject lightLevel = table.m_pieces
                        .Where(IsLevelPiece)
                        .OrderBy(p => Settings(p).m_paintType == TerrainModifier.PaintType.Paved ? 1 : 0)
                        .First();
                    // OrderBy is stable, so the table's first non-paving level piece is chosen,
                    // and a paving one only when every level piece paves. The raise piece is only
                    // measured for stone, never copied.
                    GameObject raise = table.m_pieces.First(IsRaisePiece);
                    s_holder = new GameObject("vc_ground_ops");
                    // The inactive holder keeps the copies' TerrainOp from running, and
                    // DontDestroyOnLoad keeps them across scene loads so later Register calls
                    // reuse them.
                    s_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(s_holder);
                    // Level op: flat levelling over a 2.6 m radius with no offset, raising or
                    // smoothing. A template that paints cleared ground has its paint radius
                    // widened to match.
                    s_level = Make(lightLevel, LevelName, s => {
                        s.m_level = true;
                        s.m_levelRadius = 2.6f;
                        s.m_levelOffset = 0f;
                        s.m_square = false;
                        s.m_raise = false;
                        s.m_smooth = false;
                        if (s.m_paintCleared)
                        {
                            s.m_paintRadius = 2.6f;
                        }
                    });
                    // Smooth op: smoothing only, at radius 1.5 and full power, without painting
                    // the cleared ground.
                    s_smooth = Make(lightLevel, SmoothName, s => {
                        s.m_level = false;
                        s.m_levelOffset = 0f;
                        s.m_square = false;
                        s.m_raise = false;
                        s.m_smooth = true;
                        s.m_smoothRadius = SmoothRadius;
                        s.m_smoothPower = 1f;
                        s.m_paintCleared = false;
                    });
                    s_earth = Make(lightLevel, EarthName, s => {
                        s.m_level = false;
                        s.m_levelOffset = 0f;
                        s.m_raise = false;
                        s.m_smooth = false;
                        s.m_square = false;
                        s.m_paintCleared = true;
                        // paint whatever the ground's height
                        s.m_paintHeightCheck = false;
                        s.m_paintType = TerrainModifier.PaintType.Dirt;
                        s.m_paintRadius = EarthRadius;
                    });
                    // the earth op spawns no effects and no pieces
                    TerrainOp earth = s_earth.GetComponent<TerrainOp>();
                    earth.m_onPlacedEffect = new EffectList();
                    earth.m_spawnOnPlaced = null;
                    MeasureStone(raise);
                    Log.Info("Ground shaping: '" + LevelName + "', '" + SmoothName + "' and '" + EarthName + "' made from the "
                        + item.name + "'s '" + lightLevel.name + "'; raising ground costs about "
                        + s_stoneRate.ToString("0.00") + " " + s_stoneItem + " per cubic metre (from '" + raise.name + "')");
                    return true;
                }
            }
            if (!s_warned)
            {
                Log.Warn("No hoe with level and raise ground found: builders build on the ground as it is.");
            }
            s_warned = true;
            return false;
        }

        private static GameObject Make(GameObject template, string name, Action<TerrainOp.Settings> change)
        {
            // a renamed, reconfigured copy under the inactive holder
            GameObject copy = UnityEngine.Object.Instantiate(template, s_holder.transform);
            // The copy is renamed so its stable hash becomes the key that Add registers and Ready
            // checks.
            copy.name = name;
            change(copy.GetComponent<TerrainOp>().m_settings);
            return copy;
        }

        private static void MeasureStone(GameObject raise)
        {
            TerrainOp.Settings s = Settings(raise);
            Piece piece = raise.GetComponent<Piece>();
            // The first requirement that has an item and a positive amount is taken as the stone,
            // whatever item it is.
            Piece.Requirement stone = piece != null && piece.m_resources != null
                ? piece.m_resources.FirstOrDefault(r => r.m_resItem != null && r.m_amount > 0) : null;
            if (s == null || stone == null)
            {
                return;
            }
            // Raised volume is taken as a cylinder of the raise radius and height, halved. Radius
            // 2 and delta 0.5 give π·4·0.5/2 ≈ 3.14 m³, so a cost of 2 makes a rate near 0.64 per
            // cubic metre.
            float per = Mathf.PI * s.m_raiseRadius * s.m_raiseRadius * s.m_raiseDelta / 2f;
            // Near-zero volumes would produce an enormous rate, so the defaults are kept instead.
            if (per < 0.01f)
            {
                return;
            }
            s_stoneItem = Utils.GetPrefabName(stone.m_resItem.gameObject);
            s_stoneRate = stone.m_amount / per;
        }

        // levels or smooths without raising, and is no cultivating piece
        private static bool IsLevelPiece(GameObject piece)
        {
            TerrainOp.Settings s = Settings(piece);
            return s != null && !s.m_raise && (s.m_level || s.m_smooth)
                && s.m_paintType != TerrainModifier.PaintType.Cultivate;
        }

        private static bool IsRaisePiece(GameObject piece)
        {
            // Only pieces that raise by a positive delta count, since that delta feeds the stone
            // volume.
            TerrainOp.Settings s = Settings(piece);
            return s != null && s.m_raise && s.m_raiseDelta > 0f;
        }

        private static TerrainOp.Settings Settings(GameObject piece)
        {
            // Returns null for a missing object or one without a TerrainOp. Callers either check
            // for null or have already filtered to pieces that have settings.
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            return op != null ? op.m_settings : null;
        }
    }
}
