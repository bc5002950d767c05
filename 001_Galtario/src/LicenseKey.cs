/*
 * Validates 18-character product keys and derives and checks machine-bound activation codes from
 * them. LicenseKey decodes a key once in its constructor into a product code, serial number,
 * stored checksum and check byte, and IsValid reports whether the length and check byte held.
 * VerifyChecksum then tests the stored checksum against a SHA-1 hash of the serial and product.
 * KeyGenerator combines a key's serial and product with one-byte XOR digests of a caller context
 * string, two identifier strings and an Ethernet MAC address into a 23-digit activation code.
 * MatchesKey compares a presented code with that, either exactly or field by field.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Globalization;
internal class LicenseKey
{
    /// <summary>
    /// Seven-character field decoded by Parse and read back only by VerifyChecksum.
    /// </summary>
    private uint checksum;
    private readonly bool isValid;

    internal LicenseKey(string key)
    {
        // Parse runs only here, so the decoded properties are fixed for the object's life; after a
        // failed parse they keep whatever was set before the failing step.
        isValid = Parse(key);
    }

    internal bool IsValid
    {
        get { return isValid; }
    }

    internal byte ProductCode { get; private set; }

    internal uint SerialNumber { get; private set; }

    private bool Parse(string key)
    {
        byte check = default;
        if (string.IsNullOrEmpty(key.Trim()))
        {
            return false;
        }
        // Dashes are ignored, so any grouping is accepted; only the remaining characters count
        // toward the length of 18.
        key = key.Replace("-", "");
        switch (key.Length)
        {
            case 18:
                break;
            default:
                return false;
        }
        try
        {
            // Layout after removing dashes: 2 characters of product, 7 of serial, 7 of checksum
            // and 2 of check byte, each read as base 24.
            ProductCode = (byte)DecodeBase24(key.Substring(0, 2));
            SerialNumber = DecodeBase24(key.Substring(2, 7));
            checksum = DecodeBase24(key.Substring(9, 7));
            check = (byte)DecodeBase24(key.Substring(16, 2));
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
        // The check byte must equal the XOR of the ASCII codes of the first 16 characters, so
        // changing any single one of them makes this comparison fail.
        return (check == ComputeCheckByte(key));
    }

    internal bool VerifyChecksum()
    {
        byte[] data = BitConverter.GetBytes(SerialNumber);
        if (!IsValid)
        {
            return false;
        }
        // The hash input is five bytes: the serial in the machine's byte order, followed by the
        // product code.
        Array.Resize(ref data, 5);
        data[4] = ProductCode;
        var sha = new SHA1CryptoServiceProvider();
        try
        {
            byte[] buffer = sha.ComputeHash(data);
            // Four hash bytes starting at offset 1, not 0, are compared with the stored checksum.
            if (BitConverter.ToUInt32(buffer, 1) != checksum)
            {
                return false;
            }
        }
        finally
        {
            sha.Dispose();
        }
        return true;
    }

    private static byte ComputeCheckByte(string key)
    {
        if (key == null)
        {
            return 0;
        }
        // Cutting off the last two characters leaves out the check byte field itself, so it is not
        // part of its own XOR.
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(key.Substring(0, key.Length - 2).Replace("-", ""));
        byte result = 0;
        for (int i = 0; i <= bytes.Length - 1; i++)
        {
            result = (byte)(result ^ bytes[i]);
        }
        return result;
    }

    /// <summary>
    /// Reads the text as a number over the 24-symbol alphabet, most significant symbol first, where
    /// '2' is 0 and 'Y' is 23; for example "33" gives 1*24+1 = 25.
    /// </summary>
    private static uint DecodeBase24(string text)
    {
        uint result = 0;
        const string alphabet = "2346789BCDFGHJKMPQRTVWXY";
        for (int i = 0; i <= text.Length - 1; i++)
        {
            result = (uint)(result * alphabet.Length);
            result = (uint)(result + alphabet.IndexOf(text[i]));
        }
        return result;
    }
}
internal sealed class KeyGenerator
{
    private KeyGenerator()
    {
    }

    private static string PrimaryId
    {
        get
        {
            string value = null;
            if (value == null)
            {
                return string.Empty;
            }
            return value;
        }
    }

    private static string SecondaryId
    {
        get
        {
            string value = null;
            if (value == null)
            {
                return string.Empty;
            }
            return value;
        }
    }

    /// <summary>
    /// Returns the MAC bytes of the first interface reported as Ethernet, or null when enumeration
    /// fails or there is no such interface; XorChecksum turns null into 0.
    /// </summary>
    private static byte[] EthernetAddress
    {
        get
        {
            byte[] address;
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                address = null;
                return address;
            }
            if (interfaces == null)
            {
                return null;
            }
            if (interfaces.Length >= 1)
            {
                NetworkInterface[] nics = interfaces;
                int i = 0;
                NetworkInterface nic;
                while (true)
                {
                    if (i >= nics.Length)
                    {
                        return null;
                    }
                    nic = nics[i];
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        break;
                    }
                    i++;
                }
                PhysicalAddress pa = nic.GetPhysicalAddress();
                return pa.GetAddressBytes();
            }
            return null;
        }
    }

    /// <summary>
    /// The eight code bytes interleave the serial with digests: bytes 0–1 hold the low serial
    /// bytes, 2 the context, 3 PrimaryId, 4–5 the high serial bytes, 6 SecondaryId and 7 the
    /// Ethernet address.
    /// </summary>
    internal static string GenerateKey(string licenseKey, string context)
    {
        byte[] code;
        code = new byte[8];
        var key = new LicenseKey(licenseKey);
        var buf = BitConverter.GetBytes(key.SerialNumber);
        code[0] = buf[0];
        code[1] = buf[1];
        code[2] = XorChecksum(context);
        code[3] = XorChecksum(PrimaryId);
        code[4] = buf[2];
        code[5] = buf[3];
        code[6] = XorChecksum(SecondaryId);
        code[7] = XorChecksum(EthernetAddress);
        byte product = key.ProductCode;
        // The product becomes 3 digits (7 gives "007") and each four-byte half becomes 10 digits,
        // so the body is always 23 digits long.
        string productText = product.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0');
        uint part = BitConverter.ToUInt32(code, 0);
        string firstText = part.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
        part = BitConverter.ToUInt32(code, 4);
        string secondText = part.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
        // Dashes are inserted from the right so that the earlier offsets stay valid, giving groups
        // of 5-5-5-5-3.
        return (productText + firstText + secondText).Insert(20, "-").Insert(15, "-").Insert(10, "-").Insert(5, "-");
    }

    internal static bool MatchesKey(string licenseKey, string activationKey, string context)
    {
        try
        {
            string expected = GenerateKey(licenseKey, context);
            if (expected == activationKey)
            {
                return true;
            }
            // On the field-by-field path, byte 3 of each half is never compared, so the PrimaryId
            // and Ethernet digests may differ.
            activationKey = activationKey.Replace("-", "");
            byte product = byte.Parse(activationKey.Substring(0, 3), CultureInfo.InvariantCulture);
            uint first = uint.Parse(activationKey.Substring(3, 10), CultureInfo.InvariantCulture);
            uint second = uint.Parse(activationKey.Substring(13, 10), CultureInfo.InvariantCulture);
            byte[] buf = BitConverter.GetBytes(first);
            byte[] high = BitConverter.GetBytes(second);
            byte contextCode = buf[2];
            byte secondaryCode = high[2];
            // Rebuilds the serial from bytes 0–1 of each half, which undoes the interleaving done
            // in GenerateKey.
            buf[2] = high[0];
            buf[3] = high[1];
            uint serial = BitConverter.ToUInt32(buf, 0);
            var key = new LicenseKey(licenseKey);
            if (product != key.ProductCode)
            {
                return false;
            }
            // Each matching field adds its own bit to the base of 1, so the score reaches 15 only
            // when the serial, context and SecondaryId all match.
            int score = 1;
            score += serial == key.SerialNumber ? 2 : 0;
            score += contextCode == XorChecksum(context) ? 4 : 0;
            score += secondaryCode == XorChecksum(SecondaryId) ? 8 : 0;
            if (score == 15)
            {
                return true;
            }
        }
        catch (ArgumentException)
        {
            // Codes that are too short make Substring throw ArgumentOutOfRangeException, which is
            // caught here as an ArgumentException, so they count as a mismatch.
            return false;
        }
        catch (NullReferenceException)
        {
            return false;
        }
        catch (InvalidCastException)
        {
            return false;
        }
        catch (FormatException)
        {
            // Non-numeric digit groups cause byte.Parse or uint.Parse to throw FormatException.
            return false;
        }
        catch (OverflowException)
        {
            // Groups that exceed the range of byte or uint cause OverflowException, which also
            // counts as a mismatch.
            return false;
        }
        return false;
    }

    private static byte XorChecksum(string text)
    {
        if (text == null)
        {
            return 0;
        }
        // Spaces are removed before the ASCII bytes are XORed, so spacing does not change the
        // digest; null and empty text both give 0.
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text.Replace(" ", ""));
        byte result = 0;
        for (int i = 0; i <= bytes.Length - 1; i++)
        {
            result = (byte)(result ^ bytes[i]);
        }
        return result;
    }

    private static byte XorChecksum(byte[] data)
    {
        if (data == null)
        {
            return 0;
        }
        byte result = 0;
        for (int i = 0; i <= data.Length - 1; i++)
        {
            result = (byte)(result ^ data[i]);
        }
        return result;
    }

    internal static int GetDateCode(DateTime date)
    {
        return XorChecksum(BitConverter.GetBytes(date.ToBinary())) << 8 + XorChecksum(PrimaryId);
    }

    internal static bool IsDateCodeMatch(DateTime date, int code)
    {
        // Recomputes the code for the same date and compares, so the result also depends on
        // PrimaryId, as in GetDateCode.
        return code == GetDateCode(date);
    }
}
