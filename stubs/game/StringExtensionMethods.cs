// Stand-in for the game's string extension GetStableHashCode (Valheim, not served by any registry):
// a hash of a name that is the same in every process and every run (unlike string.GetHashCode), so
// prefab names and ZDO keys can be compared across peers and saved worlds. Here: 32-bit FNV-1a
// over the UTF-16 code units.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
