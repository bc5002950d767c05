/*
 * Maps CLR type names, in the form Type.ToString() produces, to System.Data.DbType values for the
 * DbTypeLookup base class. BuildTypeMap builds a fresh case-insensitive dictionary on each call,
 * one indexer assignment per type. It covers the built-in numeric types, bool, char, string, Guid,
 * the date and time structs, byte[] and the Nullable form of each value type. No state is kept
 * between calls.
 */
using System.Data;

internal class DotNetTypeMap : DbTypeLookup
{
    /// <summary>
    /// Keys are full type names, not C# aliases. typeof(int) gives "System.Int32", typeof(byte[])
    /// gives "System.Byte[]" and typeof(int?) gives "System.Nullable`1[System.Int32]", so a caller
    /// passing "int" finds no entry.
    /// </summary>
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // Each Nullable key maps to the same DbType as its underlying type, so
        // "System.Nullable`1[System.DateTime]" yields DateTime just as "System.DateTime" does.
        // char and char? map to StringFixedLength, and TimeSpan and TimeSpan? map to Time. The
        // indexer would overwrite a repeated key, but every type assigned here is distinct.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase);
        // int
        retVal[typeof(int).ToString()] = System.Data.DbType.Int32;

        // uint
        retVal[typeof(uint).ToString()] = System.Data.DbType.UInt32;

        // short
        retVal[typeof(short).ToString()] = System.Data.DbType.Int16;

        // ushort
        retVal[typeof(ushort).ToString()] = System.Data.DbType.UInt16;

        // long
        retVal[typeof(long).ToString()] = System.Data.DbType.Int64;

        // ulong
        retVal[typeof(ulong).ToString()] = System.Data.DbType.UInt64;

        // bool
        retVal[typeof(bool).ToString()] = System.Data.DbType.Boolean;

        // byte
        retVal[typeof(byte).ToString()] = System.Data.DbType.Byte;

        // sbyte
        retVal[typeof(sbyte).ToString()] = System.Data.DbType.SByte;

        // double
        retVal[typeof(double).ToString()] = System.Data.DbType.Double;

        // float
        retVal[typeof(float).ToString()] = System.Data.DbType.Single;

        // decimal
        retVal[typeof(decimal).ToString()] = System.Data.DbType.Decimal;

        // char
        retVal[typeof(char).ToString()] = System.Data.DbType.StringFixedLength;

        // Guid
        retVal[typeof(System.Guid).ToString()] = System.Data.DbType.Guid;

        // DateTime
        retVal[typeof(System.DateTime).ToString()] = System.Data.DbType.DateTime;

        // DateTimeOffset
        retVal[typeof(System.DateTimeOffset).ToString()] = System.Data.DbType.DateTimeOffset;

        // TimeSpan
        retVal[typeof(System.TimeSpan).ToString()] = System.Data.DbType.Time;

        // byte[]
        retVal[typeof(byte[]).ToString()] = System.Data.DbType.Binary;

        // string
        retVal[typeof(string).ToString()] = System.Data.DbType.String;

        // Nullable<bool>
        retVal[typeof(bool?).ToString()] = System.Data.DbType.Boolean;

        // Nullable<sbyte>
        retVal[typeof(sbyte?).ToString()] = System.Data.DbType.SByte;

        // Nullable<short>
        retVal[typeof(short?).ToString()] = System.Data.DbType.Int16;

        // Nullable<ushort>
        retVal[typeof(ushort?).ToString()] = System.Data.DbType.UInt16;

        // Nullable<int>
        retVal[typeof(int?).ToString()] = System.Data.DbType.Int32;

        // Nullable<uint>
        retVal[typeof(uint?).ToString()] = System.Data.DbType.UInt32;

        // Nullable<long>
        retVal[typeof(long?).ToString()] = System.Data.DbType.Int64;

        // Nullable<ulong>
        retVal[typeof(ulong?).ToString()] = System.Data.DbType.UInt64;

        // Nullable<double>
        retVal[typeof(double?).ToString()] = System.Data.DbType.Double;

        // Nullable<float>
        retVal[typeof(float?).ToString()] = System.Data.DbType.Single;

        // Nullable<decimal>
        retVal[typeof(decimal?).ToString()] = System.Data.DbType.Decimal;

        // Nullable<byte>
        retVal[typeof(byte?).ToString()] = System.Data.DbType.Byte;

        // Nullable<Guid>
        retVal[typeof(System.Guid?).ToString()] = System.Data.DbType.Guid;

        // Nullable<DateTime>
        retVal[typeof(System.DateTime?).ToString()] = System.Data.DbType.DateTime;

        // Nullable<DateTimeOffset>
        retVal[typeof(System.DateTimeOffset?).ToString()] = System.Data.DbType.DateTimeOffset;

        // Nullable<TimeSpan>
        retVal[typeof(System.TimeSpan?).ToString()] = System.Data.DbType.Time;

        // Nullable<char>
        retVal[typeof(char?).ToString()] = System.Data.DbType.StringFixedLength;

        // The ignore-case comparer also accepts "system.int32". Signed and unsigned types keep
        // separate DbType members, for example SByte and Byte, or Int16 and UInt16.
        return retVal;
    }
}
