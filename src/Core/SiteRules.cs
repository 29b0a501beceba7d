/*
 * Side-effect-free rules that take facts the caller has already measured about an object and
 * return yes or no, or a RockOnSite choice. The ground rules build on each other: IsGroundLook and
 * Covers give the inputs named groundLook and covers in NeighbourIsGround. IsInTheWay is reused
 * inside KeepsGroundOff.
 */
namespace VikingColonies.Core
{
    // The colony's site rules, as pure choices: what counts, what is ground, what is in the way and what is cleared.
    public static class SiteRules
    {
        // A trigger collider on a piece does not count.
        public static bool Counts(bool isTrigger, bool isPiece) { return !(isTrigger && isPiece); }

        // An object that does not move, is at least this wide and this tall, and is not ground, cannot be broken.
        public const float UnbreakableAcross  = 1f;
        public const float UnbreakableTall    = 0.5f;
        // The shader the terrain is drawn with.
        public const string GroundShader = "Custom/Heightmap";

        /// <summary>
        /// Both sizes are inclusive: 1 m across and 0.5 m tall is unbreakable, 0.99 m across is
        /// not. Ground is never unbreakable, and isGround is false unless given.
        /// </summary>
        public static bool Unbreakable(bool isTrigger, bool moves, float across, float aboveGround, bool isGround = false)
        {
            return !isGround && !isTrigger && !moves && across >= UnbreakableAcross && aboveGround >= UnbreakableTall;
        }

        // Drawn as ground: the terrain shader, or a material whose name starts with Heightmap_.
        public static bool IsGroundLook(string shaderName, string materialName)
        {
            // The shader name must match exactly, and the material prefix is matched with case.
            return shaderName == GroundShader
                || (materialName != null && materialName.StartsWith("Heightmap_", System.StringComparison.Ordinal));
        }

        /// <summary>
        /// True whenever gameGroundUnder is false, whatever the look; otherwise only when drawn as
        /// ground.
        /// </summary>
        public static bool IsGround(bool gameGroundUnder, bool drawnAsGround) { return !gameGroundUnder || drawnAsGround; }

        // A neighbour drawn as ground, that is not the game's ground and whose parent holds none, and that covers.
        public static bool NeighbourIsGround(bool groundLook, bool neighbourIsGameGround, bool parentHoldsGameGround, bool covers)
        {
            return groundLook && !neighbourIsGameGround && !parentHoldsGameGround && covers;
        }

        // The collider's centre lies inside the mesh's box, and the two are of like width and depth.
        public static bool Covers(Vec3 meshCentre, Vec3 meshSize, Vec3 colliderCentre, Vec3 colliderSize)
        {
            // Each centre axis allows half the mesh size plus 1 cm: a mesh 4 wide centred at 0
            // accepts collider centres up to 2.01 off on X. Height is not compared for likeness.
            return System.Math.Abs(colliderCentre.X - meshCentre.X) <= meshSize.X/2f + 0.01f
                && System.Math.Abs(colliderCentre.Y - meshCentre.Y) <= meshSize.Y/2f + 0.01f
                && System.Math.Abs(colliderCentre.Z - meshCentre.Z) <= meshSize.Z/2f + 0.01f
                && Similar(meshSize.X, colliderSize.X)
                && Similar(meshSize.Z, colliderSize.Z);
        }

        private static bool Similar(float a, float b)
        {
            // Both must be positive and within a factor of two either way: widths 2 and 4 are
            // alike, 2 and 4.1 are not, and a zero width never is.
            return a > 0f && b > 0f && a <= 2f*b && b <= 2f*a;
        }

        // A rock on a site: it blocks when it holds another's piece inside the building, is cleared when it holds
        // nothing, and is left alone otherwise.
        public static RockOnSite Rock(bool holdsAnother, bool holdsOwn, bool inTheBuilding)
        {
            // Another's piece outside the building does not block. That case, like a rock holding
            // only its own piece, falls through to LeftAlone.
            if (holdsAnother && inTheBuilding) return RockOnSite.Blocks;
            if (!holdsAnother && !holdsOwn)    return RockOnSite.Clear;
            return RockOnSite.LeftAlone;
        }

        // Everything but leftovers is cleared in front of a door.
        public static bool ClearsInFrontOfDoor(ClearKind kind)
        {
            // None is never cleared either.
            return kind != ClearKind.None && kind != ClearKind.Leftover;
        }

        // In the way when its middle is on the site, or when a stump, log or rock reaches into it.
        public static bool InTheWay(ClearKind kind, bool middleOnSite, bool reachesIn)
        {
            // A kind other than stump, log or rock counts only when its middle is on the site.
            return middleOnSite || (reachesIn && (kind == ClearKind.Stump || kind == ClearKind.Log || kind == ClearKind.Rock));
        }

        public static bool OwnField(bool isFieldMarker, string fieldsFarm, string thisSite)
        {
            // A null or empty site never matches, even when the field's farm is equal to it.
            return isFieldMarker && !string.IsNullOrEmpty(thisSite) && fieldsFarm == thisSite;
        }

        public static bool ClearsPlants(OrderKind kind)
        {
            // Any other kind of order leaves plants standing.
            return kind == OrderKind.Build || kind == OrderKind.Upgrade;
        }

        // A piece that is not this hut's chest, belongs to another site and does not match the plan.
        public static bool IsInTheWay(bool isThisHutsChest, string pieceSite, string thisSite, bool matchesPlan)
        {
            // Site names are compared with ordinal equality, so a null pieceSite differs from any
            // named site but equals a null thisSite.
            return !isThisHutsChest && pieceSite != thisSite && !matchesPlan;
        }

        public static bool KeepsGroundOff(bool isThisHutsChest, string pieceSite, string thisSite, bool matchesPlan,
                                          bool vegetation, bool looseItem)
        {
            // Plants and loose items never keep ground off, even when they are in the way.
            return !vegetation && !looseItem && IsInTheWay(isThisHutsChest, pieceSite, thisSite, matchesPlan);
        }

        // An item lying about that was placed neither as a piece nor by a player.
        public static bool IsLooseItem(bool isItem, bool placedAsPiece, bool placedByPlayer)
        {
            return isItem && !placedAsPiece && !placedByPlayer;
        }

        // A piece of another site whose hut no longer exists.
        public static bool IsLeftover(string pieceSite, string thisSite, bool siteHutExists)
        {
            // A piece with a null or empty site is never a leftover.
            return !string.IsNullOrEmpty(pieceSite) && pieceSite != thisSite && !siteHutExists;
        }

        // Only a stackable, plain item that is neither worn nor crafted is carried off.
        public static bool CanCarryOff(int maxStack, int quality, bool worn, bool crafted)
        {
            // A maxStack of 1 means the item doesn't stack, so it is never carried off. Quality 0
            // and 1 both pass.
            return maxStack > 1 && quality <= 1 && !worn && !crafted;
        }
    }
}
