// Stand-in for the game itself: StringExtensionMethods.GetStableHashCode, the hash that names ZDO keys, prefabs and RPCs.
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs and machines (FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}
