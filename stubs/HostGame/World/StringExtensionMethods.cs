// Stand-in for the host game: the stable string hash used for prefab names and ZDO keys.
public static class StringExtensionMethods
{
    // 32-bit FNV-1a over the UTF-16 code units: the same text gives the same number in every run.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text ?? "")
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}
