internal static class FnvHasher
{
    /// <summary>String hashing extension.</summary>
    /// <param name="str">String to hash.</param>
    /// <returns>A FNV-1a hash value, or 0 for a null string.</returns>
    internal static uint ComputeFnv1aHash(this string str)
    {
        uint hashedValue = 0;
        if (str != null)
        {
            // 0x811C9DC5 is the FNV-1a 32-bit offset basis and 0x01000193 is the prime; each
            // character is XORed in before the multiply, and overflow wraps silently.
            hashedValue = 0x811C9DC5;
            for (var i = 0; i < str.Length; i++)
                hashedValue = (str[i] ^ hashedValue) * 0x01000193;
        }
        return hashedValue;
    }
}
