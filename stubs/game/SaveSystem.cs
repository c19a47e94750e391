// Stand-in for the game's SaveSystem session flags (Valheim, not served by any registry): conditions
// found during this session that make saving unsafe. PlayerProfile sets CloudRelatedError when a
// cloud write fails. Host-only: SetSessionFlag (the game sets them from its platform checks).
using System;

[Flags]
public enum SaveSystemSessionFlags
{
    SaveNotSupported = 1,
    CloudRelatedError = 2
}

public static class SaveSystem
{
    static SaveSystemSessionFlags s_flags;

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_flags & flag) != 0;

    public static void SetSessionFlag(SaveSystemSessionFlags flag, bool value)
        => s_flags = value ? s_flags | flag : s_flags & ~flag;
}
