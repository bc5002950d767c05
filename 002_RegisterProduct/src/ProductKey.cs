/*
 * Parses an 18-character product key, with dashes ignored, written in a 24-symbol alphabet, into a
 * group code, a serial number and a stored checksum. The constructor runs Parse once and keeps the
 * outcome in IsValid. VerifyChecksum is a separate check that compares the stored checksum against
 * a SHA-1 hash of the serial and group.
 */
using System;

internal class ProductKey
{
    private uint checksum;
    private readonly bool valid;

    private byte groupCode;

    private uint serialNumber;
    internal ProductKey(string s)
    {
        valid = Parse(s);
    }
    internal bool IsValid
    {
        get
        {
            return valid;
        }
    }

    internal byte GroupCode
    {
        get
        {
            return groupCode;
        }

        private set
        {
            groupCode = value;
        }
    }

    internal uint SerialNumber
    {
        get
        {
            return serialNumber;
        }

        private set
        {
            serialNumber = value;
        }
    }

    private bool Parse(string s)
    {
        if (!string.IsNullOrEmpty(s.Trim()))
        {
            s = s.Replace("-", "");
            // After dashes are removed, the layout is 2 characters of group, 7 of serial, 7 of
            // checksum and 2 of check byte. Only the check byte is compared here; the checksum is
            // compared in VerifyChecksum.
            if (s.Length != 18)
            {
                return false;
            }
            try
            {
                GroupCode = (byte)DecodeBase24(s.Substring(0, 2));
                SerialNumber = DecodeBase24(s.Substring(2, 7));
                checksum = DecodeBase24(s.Substring(9, 7));
                return (byte)DecodeBase24(s.Substring(16, 2)) == ComputeCheckByte(s);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
            catch (NullReferenceException)
            {
                return false;
            }
        }
        return false;
    }
    internal bool VerifyChecksum()
    {
        byte[] s;
        if (IsValid)
        {
            // The hash input is the four serial bytes in BitConverter order followed by the group
            // byte, and the stored checksum must equal the uint at hash bytes 1-4.
            s = BitConverter.GetBytes(SerialNumber);
            Array.Resize(ref s, 5);
            s[4] = GroupCode;
        }
        else
        {
            return false;
        }
        using (var sha = new System.Security.Cryptography.SHA1CryptoServiceProvider())
        {
            if (BitConverter.ToUInt32(sha.ComputeHash(s), 1) != checksum)
            {
                return false;
            }
        }
        return true;
    }
    private static byte ComputeCheckByte(string s)
    {
        switch (s)
        {
            case null:
                return 0;
        }
        // XOR of the ASCII codes of every character except the last two.
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s.Substring(0, s.Length - 2).Replace("-", ""));
        byte result = 0;
        for (int i = 0; i <= bytes.Length - 1; i++)
        {
            result = (byte)(result ^ bytes[i]);
        }

        return result;
    }
    /// <summary>
    /// Reads the string as big-endian base 24 over this alphabet; for example "BC" is 7 * 24 + 8 =
    /// 176. Two characters reach up to 575, which is more than a byte holds.
    /// </summary>
    private static uint DecodeBase24(string s)
    {
        string alphabet = "2346789BCDFGHJKMPQRTVWXY";
        uint result = 0;
        for (int i = 0; i <= s.Length - 1; i++)
        {
            result = (uint)(result * alphabet.Length);
            result = (uint)(result + alphabet.IndexOf(s[i]));
        }

        return result;
    }
}
