/*
 * Decides whether a license string is a valid RSA signature over product data, and reads a user
 * count from such a string. A license is dot-separated: optional version, users and yyyyMMdd
 * expiry segments come before a final Base64 signature. VerifyLicenseSignature takes the first
 * three characters of data as a product code. That code and the version decide whether the license
 * must start with "version.". It then checks the segment count and expiry and verifies an RSA
 * PKCS#1 SHA-1 signature over the prefix followed by data. ParseUserCount reads the same layout on
 * its own.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

internal sealed class LicenseValidator
{
    private LicenseValidator()
    {
    }

    /// <summary>
    /// Returns the number before "users" in the second segment, so "7.25users.SIG" gives 25. It
    /// returns 0 when the key is empty, has fewer than two or more than four segments, or that
    /// segment doesn't parse.
    /// </summary>
    internal static int ParseUserCount(string key)
    {
        if (!string.IsNullOrEmpty(key))
        {
            var parts = key.Split('.');
            if (parts.Length >= 2)
            {
                if (parts.Length <= 4)
                {
                    if (parts[1].EndsWith("users", StringComparison.Ordinal))
                    {
                        if (int.TryParse(parts[1].Substring(0, parts[1].Length - 5), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var userCount))
                        {
                            return userCount;
                        }
                    }
                }
            }
        }

        return 0;
    }

    internal static bool VerifyLicenseSignature(string data, string license,
        int version)
    {
        if (string.IsNullOrEmpty(data))
        {
            return false;
        }

        if (string.IsNullOrEmpty(license))
        {
            return false;
        }

        if (!byte.TryParse(data.Substring(0, 3), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var productCode))
        {
            return false;
        }

        // Product codes not listed below keep this true, so they always need the prefix; the
        // listed codes need it only from the given version up.
        var requiresVersionPrefix = true;
        switch (productCode)
        {
            case 100:
            case 101:
            case 102:
            case 104:
                requiresVersionPrefix = version >= 7;
                break;
            case 120:
            case 121:
            case 122:
            case 124:
            case 145:
            case 146:
            case 147:
            case 149:
                requiresVersionPrefix = version >= 5;
                break;
            case 151:
            case 152:
            case 153:
            case 155:
            case 156:
            case 157:
                requiresVersionPrefix = version >= 4;
                break;
            case 168:
            case 169:
            case 172:
            case 174:
            case 180:
            case 181:
            case 182:
                requiresVersionPrefix = version >= 2;
                break;
        }

        // lastDot > 0 means at least one segment precedes the signature; with no dot, or only a
        // leading one, the whole license is treated as the signature.
        var lastDot = license.LastIndexOf('.');
        if (lastDot > 0)
        {
            var hasVersionPrefix = license.StartsWith(string.Format(CultureInfo.InvariantCulture, "{0}.",
                version), StringComparison.Ordinal);
            if (requiresVersionPrefix && !hasVersionPrefix)
            {
                return false;
            }

            var parts = license.Split('.');
            if (parts.Length > 4)
            {
                return false;
            }

            // Picks the segment holding the expiry date, or -1 for none. Four segments put it
            // third, a users segment means no date, and three segments put it second. Two segments
            // hold the version if it is required, or else the date first.
            int dateIndex;
            if (parts.Length == 4)
            {
                dateIndex = 2;
            }
            else if (parts[1].EndsWith("users", StringComparison.Ordinal))
            {
                dateIndex = -1;
            }
            else if (parts.Length == 3)
            {
                dateIndex = 1;
            }
            else if (requiresVersionPrefix)
            {
                dateIndex = -1;
            }
            else
            {
                dateIndex = 0;
            }

            if (dateIndex >= 0)
            {
                if (DateTime.TryParseExact(parts[dateIndex], "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var expiryDate))
                {
                    // The parsed date is midnight, so adding a day keeps the license valid through
                    // the whole expiry day.
                    if (DateTime.Now > expiryDate.AddDays(1))
                    {
                        return false;
                    }
                }
                else
                    return false;
            }

            // The signed text is the license up to and including its last dot, followed by data:
            // "7.25users.SIG" with data "100X" checks "SIG" against "7.25users.100X".
            data = license.Substring(0, lastDot + 1) + data;
            license = license.Substring(lastDot + 1);
        }
        else if (requiresVersionPrefix)
        {
            // With no segment before the signature, the required version prefix cannot be present.
            return false;
        }

        try
        {
            var publicKey = @"<RSAKeyValue><Modulus>7o6uruuK/iBp1yv4PqXM6TgC6BwThrvW6mWrS73xcK4hmtRQiaKIPSyfDXc4blALHIyWivWSaLhfpxKLz281WJQpR0PJPZjEzOO0F8QHNhiHIo4te89Qi5egYowl5Y9rErKq/j28WBkjDw2VYt2s+mPYEI/tgN9NdpVyKZ9G1R8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            var dataBytes = Encoding.ASCII.GetBytes(data);
            byte[] hash;
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                hash = sha1.ComputeHash(dataBytes);
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);

                var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                deformatter.SetHashAlgorithm("SHA1");

                // A signature that isn't valid Base64 throws FormatException, which is caught
                // below, so the method returns false.
                var signature = Convert.FromBase64String(license);

                return deformatter.VerifySignature(hash, signature);
            }
        }
        catch (CryptographicException)
        {
        }
        catch (ArgumentException)
        {
        }
        catch (FormatException)
        {
        }

        return false;
    }
}
