// Stand-in for the game's ZDOVars (Valheim, not served by any registry): the hashed ZDO keys the
// game's own components read and write (player id on a character, ward state, piece creator and
// structural health).
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
}
