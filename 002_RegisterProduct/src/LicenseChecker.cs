/*
 * Reads user counts from licence strings and checks licences against a product key with an RSA
 * signature. A licence is dot-separated: an optional version, optional user-count or expiry
 * fields, and a Base64 signature after the last dot. ValidateLicense uses the key's first three
 * digits to decide whether a version prefix is required, then checks the layout and expiry.
 * Finally it verifies a SHA-1 PKCS#1 signature over the licence text up to the last dot, joined
 * with the product key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class LicenseChecker
{
    /// <summary>
    /// Returns the number before "users" in the second dot-separated part, for example 25 from
    /// "7.25users.sig". It returns 0 for empty input, for fewer than two or more than four parts,
    /// or when that prefix doesn't parse.
    /// </summary>
    internal static int ParseUserCount(string s)
    {
        switch (s + "")
        {
            case null:
            case { } t when string.IsNullOrEmpty(t):
                {
                    return 0;
                }

            default:
                {
                    string[] parts = s.Split('.');
                    if (parts.Length < 2)
                    {
                        return 0;
                    }

                    if (parts.Length > 4)
                    {
                        return 0;
                    }

                    if (parts[1].EndsWith("users", StringComparison.Ordinal))
                    {
                        int users;
                        if (!int.TryParse(parts[1].Substring(0, parts[1].Length - 5), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out users))
                        {
                            return 0;
                        }

                        return users;
                    }
                    else
                    {
                        // Licence key is not valid
                        return 0;
                    }
                }
        }
    }
    internal static bool ValidateLicense(string productKey, string license, int version)
    {
        switch (productKey + "")
        {
            case null:
            case { } t when string.IsNullOrEmpty(t):
                {
                    return false;
                }
        }
        if (string.IsNullOrEmpty(license))
        {
            return false;
        }

        byte groupCode;
        // The first three characters are read as a decimal group code from 0 to 255, and anything
        // else rejects the licence.
        if (!byte.TryParse(productKey.Substring(0, 3), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out groupCode))
        {
            return false;
        }

        // Each listed group requires the version prefix only from a given version upward. Unlisted
        // groups and the last list always require it.
        bool needsVersionedLicense = true;
        switch (groupCode)
        {
            case 100:
            case 101:
            case 102:
            case 104:
                {
                    needsVersionedLicense = version >= 7;
                    break;
                }

            case 120:
            case 121:
            case 122:
            case 124:
            case 145:
            case 146:
            case 147:
            case 149:
                {
                    needsVersionedLicense = version >= 5;
                    break;
                }

            case 151:
            case 152:
            case 153:
            case 155:
            case 156:
            case 157:
                {
                    needsVersionedLicense = version >= 4;
                    break;
                }

            case 168:
            case 169:
            case 172:
            case 174:
            case 180:
            case 181:
            case 182:
                {
                    needsVersionedLicense = version >= 2;
                    break;
                }

            case 195:
            case 196:
            case 197:
            case 200:
            case 201:
            case 202:
            case 216:
            case 217:
            case 218:
            case 223:
            case 224:
            case 228:
            case 229:
            case 230:
                {
                    needsVersionedLicense = true;
                    break;
                }
        }

        int lastDot = license.LastIndexOf('.');
        // With no dot, or only a leading one, the whole licence is taken as the signature, which
        // is allowed only when no version prefix is required.
        if (lastDot <= 0)
        {
            if (needsVersionedLicense)
            {
                return false;
            }
        }
        else
        {
            if (needsVersionedLicense && !license.StartsWith(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.", version), StringComparison.Ordinal))
            {
                return false;
            }

            var parts = license.Split('.');
            if (parts.Length > 4)
            {
                return false;
            }

            int dateIndex;
            // Picks the expiry field. With four parts it is parts[2], and a user count in parts[1]
            // means there is no date. With three parts it is parts[1]. With two parts it is
            // parts[0] only when no prefix is required, since otherwise parts[0] is the version.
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
            else
            {
                dateIndex = needsVersionedLicense ? -1 : 0;
            }

            if (dateIndex >= 0)
            {
                DateTime expiry;
                if (!DateTime.TryParseExact(parts[dateIndex], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out expiry))
                {
                    return false;
                }

                // The date parses as midnight, so adding a day keeps the licence valid through the
                // whole expiry day in local time.
                if (DateTime.Now > expiry.AddDays(1d))
                {
                    return false;
                }
            }

            // The signed text is everything up to and including the last dot, followed by the
            // product key. For example, licence "7.25users.SIG" with key K signs "7.25users.K" and
            // leaves "SIG" as the signature.
            productKey = license.Substring(0, lastDot + 1) + productKey;
            license = license.Substring(lastDot + 1);
        }

        byte[] data = Encoding.ASCII.GetBytes(productKey);
        byte[] hash;
        using (var sha = new SHA1CryptoServiceProvider())
        {
            hash = sha.ComputeHash(data);
        }

        // Bad Base64 or a key or signature error ends in false instead of throwing.
        const string publicKey = "<RSAKeyValue><Modulus>7o6uruuK/iBp1yv4PqXM6TgC6BwThrvW6mWrS73xcK4hmtRQiaKIPSyfDXc4blALHIyWivWSaLhfpxKLz281WJQpR0PJPZjEzOO0F8QHNhiHIo4te89Qi5egYowl5Y9rErKq/j28WBkjDw2VYt2s+mPYEI/tgN9NdpVyKZ9G1R8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        try
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                deformatter.SetHashAlgorithm("SHA1");
                byte[] signature = Convert.FromBase64String(license);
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
