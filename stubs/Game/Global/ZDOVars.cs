// Stand-in for the game's ZDOVars: the hashes of the ZDO keys the game's objects keep their state under.
public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_author = "author".GetStableHashCode();
    public static readonly int s_authorDisplayName = "authorDisplayName".GetStableHashCode();
    public static readonly int s_chestItem = "chestItem".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_hairColor = "hairColor".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_helmetItem = "helmetItem".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_legItem = "legItem".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_modelIndex = "modelIndex".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_shoulderItem = "shoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "shoulderItemQuality".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "shoulderItemVariant".GetStableHashCode();
    public static readonly int s_skinColor = "skinColor".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "tameTimeLeft".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_value = "value".GetStableHashCode();
}
