/// <summary>
/// FNV-1a hashing over whole UTF-16 chars rather than bytes, with 32-bit wraparound; null returns
/// 0.
/// </summary>
internal sealed class Fnv1aHash {
    internal static uint ComputeHash(string s)
    {
      if (s == null)
        return 0;
      uint hash = 2166136261U;
      for (int index = 0; index < s.Length; ++index)
        hash = ((uint) s[index] ^ hash) * 16777619U;
      return hash;
    }
}
