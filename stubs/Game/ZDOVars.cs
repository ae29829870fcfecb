// Stand-in for the game's ZDO key hashes (ZDOVars).
public static class ZDOVars
{
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_overrideHoverName = "OverrideHoverName".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_piece = "piece".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
}
