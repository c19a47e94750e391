// Stand-in for the game's simulation distance setting (Valheim, not served by any registry): how
// many zones around a point the game keeps simulated. OriginalDistance is the unmodified setting,
// in zones (ZoneSystem's 64 m grid), as passed to ZDOMan.FindSectorObjects.
public static class SimulationDistance
{
    public const int OriginalDistance = 4;
}
