/*
 * Builds and checks activation codes that bind a product key to a machine, and derives a short
 * code from a date. ComposeKey packs the key's group code and serial number, together with
 * one-byte XOR checksums of the machine id, two tag strings and an Ethernet hardware address, into
 * 23 dash-grouped digits. VerifyKey accepts an exact match, or unpacks those digits and compares
 * the fields it can recover.
 */
using System;

internal static class KeyCodec
{
    private static string PrimaryTag
    {
        get
        {
            string s = null;
            if (s is null)
            {
                s = string.Empty;
            }

            return s;
        }
    }

    private static string SecondaryTag
    {
        get
        {
            string s = null;
            if (s is null)
            {
                s = string.Empty;
            }

            return s;
        }
    }

    /// <summary>
    /// Returns the address of the first adapter of type Ethernet, in enumeration order. It is null
    /// when no such adapter is found or when enumeration throws NetworkInformationException, and
    /// Checksum turns null into 0.
    /// </summary>
    private static byte[] MacAddressBytes
    {
        get
        {
            try
            {
                System.Net.NetworkInformation.NetworkInterface[] s = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                if (s is null)
                {
                    return null;
                }

                if (s.Length < 1)
                {
                    return null;
                }

                System.Net.NetworkInformation.NetworkInterface[] interfaces = s;
                for (int i = 0; i < interfaces.Length; i += 1)
                {
                    System.Net.NetworkInformation.NetworkInterface adapter = interfaces[i];
                    if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
                    {
                        return adapter.GetPhysicalAddress().GetAddressBytes();
                    }
                }

                return null;
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
            }

            return null;
        }
    }
    internal static string ComposeKey(string productKey, string machineId)
    {
        var key = new ProductKey(productKey);
        byte[] serialBytes = BitConverter.GetBytes(key.SerialNumber);
        // Bytes 0-1 and 4-5 hold the serial in BitConverter order, byte 2 the machine id checksum,
        // bytes 3 and 6 the tag checksums, and byte 7 the adapter checksum; VerifyKey relies on
        // these positions.
        byte[] code = new byte[8];
        code[0] = serialBytes[0];
        code[1] = serialBytes[1];
        code[2] = (byte)Checksum(machineId);
        code[3] = (byte)Checksum(PrimaryTag);
        code[4] = serialBytes[2];
        code[5] = serialBytes[3];
        code[6] = (byte)Checksum(SecondaryTag);
        code[7] = (byte)Checksum(MacAddressBytes);
        // Padding to 3 and 10 digits (a uint has at most 10) gives a fixed 23 digits. Dashes are
        // inserted from the right so earlier positions don't shift, giving groups of 5, 5, 5, 5
        // and 3 digits.
        return string.Concat(key.GroupCode.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3, '0'), BitConverter.ToUInt32(code, 0).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(10, '0'), BitConverter.ToUInt32(code, 4).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(10, '0')).Insert(20, "-").Insert(15, "-").Insert(10, "-").Insert(5, "-");
    }
    internal static bool VerifyKey(string productKey, string activationCode, string machineId)
    {
        try
        {
            if (ComposeKey(productKey, machineId) == activationCode)
            {
                return true;
            }
            else
            {
                activationCode = activationCode.Replace("-", "");
            }

            // The field-by-field check never looks at code bytes 3 and 7, so a code whose primary
            // tag or adapter checksum differs can still pass here.
            byte group = byte.Parse(activationCode.Substring(0, 3), System.Globalization.CultureInfo.InvariantCulture);
            byte[] first = BitConverter.GetBytes(uint.Parse(activationCode.Substring(3, 10), System.Globalization.CultureInfo.InvariantCulture));
            byte[] second = BitConverter.GetBytes(uint.Parse(activationCode.Substring(13, 10), System.Globalization.CultureInfo.InvariantCulture));
            // first holds code bytes 0-3 and second holds bytes 4-7, so the serial is rebuilt from
            // first[0..1] and second[0..1].
            byte machineByte = first[2];
            byte tagByte = second[2];
            first[2] = second[0];
            first[3] = second[1];
            uint serial = BitConverter.ToUInt32(first, 0);

            var key = new ProductKey(productKey);
            // Each matching field adds one bit (1 group, 2 serial, 4 machine, 8 secondary tag);
            // only all four together, 0xF, passes.
            short matches;
            if (group != key.GroupCode)
            {
                return false;
            }
            else
            {
                matches = 1;
            }
            if (serial == key.SerialNumber)
            {
                matches += 2;
            }
            if (machineByte == Checksum(machineId))
            {
                matches += 4;
            }
            if (tagByte == Checksum(SecondaryTag))
            {
                matches += 8;
            }

            return matches == 0xf;
        }
        catch (ArgumentException)
        {
        }
        catch (NullReferenceException)
        {
        }
        catch (InvalidCastException)
        {
        }

        // Too-short codes and null inputs end up here through the caught exceptions.
        return false;
    }
    /// <summary>
    /// XORs the ASCII bytes after spaces are removed, and null gives 0; for example "AB" gives 0x41
    /// ^ 0x42 = 0x03.
    /// </summary>
    private static byte Checksum(string s)
    {
        switch (s)
        {
            case null:
                return 0;
        }
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s.Replace(" ", ""));
        byte result = 0;
        int index = 0;
        for (int i = 0; i <= bytes.Length - 1; i++)
        {
            result = (byte)(result ^ bytes[index]);
            index += 1;
        }

        return result;
    }
    private static byte Checksum(byte[] s)
    {
        if (s is null)
        {
            return 0;
        }

        byte result = 0;
        int index = 0;
        for (int i = 0; i <= s.Length - 1; i++)
        {
            result = (byte)(result ^ s[index]);
            index += 1;
        }

        return result;
    }
    internal static int ComputeDateCode(DateTime s)
    {
        // The high byte is the XOR of ToBinary's eight bytes, which include the DateTime's Kind,
        // so the same clock time with another Kind can give a different code. The low byte is the
        // primary tag checksum.
        return ((((Checksum(BitConverter.GetBytes(s.ToBinary())) << 8) + Checksum(PrimaryTag))));
    }
    internal static bool MatchesDateCode(DateTime s, int code)
    {
        return code == ComputeDateCode(s);
    }
}
