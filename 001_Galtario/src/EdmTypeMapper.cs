/*
 * Maps database DbType values and .NET runtime types to OData primitive type kinds, and reshapes
 * raw values to suit a kind. Each GetEdmKind overload builds its own lookup table on its first
 * call, reuses it afterwards, and returns None for any input the table lacks. ConvertValue takes a
 * value and a kind. It widens integers, turns doubles into decimals and byte arrays into Base64
 * text, and turns DateTime into a date string, a TimeSpan or a DateTimeOffset; every other value
 * passes through unchanged.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Galtario.Data.ODataModel;

/// <summary>
/// Lookup converter.
/// 
/// Lookup from a given data type to the corresponding OData primitive type kind.
/// 
/// </summary>
internal sealed class EdmTypeMapper
{
    /// <summary>
    /// Filled on the first call to GetEdmKind(DbType); several DbTypes share a kind, e.g. the four
    /// string types and Xml all give String.
    /// </summary>
    static Dictionary<DbType, EdmPrimitiveTypeKind> ofDbTypeMap;
    /// <summary>
    /// Filled on the first call to GetEdmKind(Type); keys match exact types only, so typeof(int?)
    /// finds no entry.
    /// </summary>
    static Dictionary<System.Type, EdmPrimitiveTypeKind> ofDotNetTypeMap;

    private EdmTypeMapper()
    {
    }

    /// <summary>
    /// Convert DbType to its model input type
    /// </summary>
    /// <param name="dbType">SQL Database field DbType</param>
    /// <returns>OData Canonical type</returns>
    internal static EdmPrimitiveTypeKind GetEdmKind(DbType dbType)
    {
        if (ofDbTypeMap == null)
        {
            // DateTime and DateTime2 become DateTimeOffset, Currency becomes Decimal and Time
            // becomes TimeOfDay.
            ofDbTypeMap = new Dictionary<DbType, EdmPrimitiveTypeKind>
            {
                {DbType.Int32, EdmPrimitiveTypeKind.Int32},
                {DbType.Int16, EdmPrimitiveTypeKind.Int16},
                {DbType.Int64, EdmPrimitiveTypeKind.Int64},
                {DbType.SByte, EdmPrimitiveTypeKind.SByte},
                {DbType.Byte, EdmPrimitiveTypeKind.Byte},
                {DbType.Boolean, EdmPrimitiveTypeKind.Boolean},
                {DbType.Double, EdmPrimitiveTypeKind.Double},
                {DbType.Single, EdmPrimitiveTypeKind.Single},
                {DbType.Decimal, EdmPrimitiveTypeKind.Decimal},
                {DbType.Currency, EdmPrimitiveTypeKind.Decimal},
                {DbType.Guid, EdmPrimitiveTypeKind.Guid},
                {DbType.DateTimeOffset, EdmPrimitiveTypeKind.DateTimeOffset},
                {DbType.AnsiString, EdmPrimitiveTypeKind.String},
                {DbType.AnsiStringFixedLength, EdmPrimitiveTypeKind.String},
                {DbType.String, EdmPrimitiveTypeKind.String},
                {DbType.StringFixedLength, EdmPrimitiveTypeKind.String},
                {DbType.Binary, EdmPrimitiveTypeKind.Binary},
                {DbType.Xml, EdmPrimitiveTypeKind.String},
                {DbType.DateTime, EdmPrimitiveTypeKind.DateTimeOffset},
                {DbType.DateTime2, EdmPrimitiveTypeKind.DateTimeOffset},
                {DbType.Date, EdmPrimitiveTypeKind.Date},
                {DbType.Time, EdmPrimitiveTypeKind.TimeOfDay}
            };
        }
        // DbTypes left out of the table, such as Object, UInt32 or VarNumeric, give None rather
        // than an exception.
        return ofDbTypeMap.TryGetValue(dbType, out var val) ? val : EdmPrimitiveTypeKind.None;
    }

    /// <summary>
    /// Convert Type  to its model input type
    /// </summary>
    /// <param name="type">SQL Database field converted dot.net type</param>
    /// <returns>OData Canonical type</returns>
    internal static EdmPrimitiveTypeKind GetEdmKind(System.Type type)
    {
        if (ofDotNetTypeMap == null)
        {
            var map = new Dictionary<System.Type, EdmPrimitiveTypeKind>();

            map[typeof(int)] = EdmPrimitiveTypeKind.Int32;
            map[typeof(short)] = EdmPrimitiveTypeKind.Int16;
            map[typeof(long)] = EdmPrimitiveTypeKind.Int64;
            map[typeof(sbyte)] = EdmPrimitiveTypeKind.SByte;
            map[typeof(byte)] = EdmPrimitiveTypeKind.Byte;
            map[typeof(bool)] = EdmPrimitiveTypeKind.Boolean;
            map[typeof(double)] = EdmPrimitiveTypeKind.Double;
            map[typeof(float)] = EdmPrimitiveTypeKind.Single;
            map[typeof(decimal)] = EdmPrimitiveTypeKind.Decimal;
            map[typeof(System.Guid)] = EdmPrimitiveTypeKind.Guid;
            map[typeof(System.DateTimeOffset)] = EdmPrimitiveTypeKind.DateTimeOffset;
            map[typeof(string)] = EdmPrimitiveTypeKind.String;
            // A single char is exposed as a String.
            map[typeof(char)] = EdmPrimitiveTypeKind.String;
            map[typeof(byte[])] = EdmPrimitiveTypeKind.Binary;
            map[typeof(System.DateTime)] = EdmPrimitiveTypeKind.DateTimeOffset;
            // Published only once filled, so another thread never reads a partial map.
            ofDotNetTypeMap = map;
        }
        // Types outside the table, including enums and arrays other than byte[], give None.
        return ofDotNetTypeMap.TryGetValue(type, out var val) ? val : EdmPrimitiveTypeKind.None;
    }

    /// <summary>
    /// Null input returns null; otherwise the cases are tried in order and the first match wins.
    /// </summary>
    internal static object ConvertValue(object value, EdmPrimitiveTypeKind kind)
    {
        if (value != null)
        {
            switch (value)
            {
                // Only widening is done; an int paired with Int32 matches nothing and comes back
                // as is.
                case int _ when kind == EdmPrimitiveTypeKind.Int64:
                    value = (long)(int)value;
                    break;

                case short _ when kind == EdmPrimitiveTypeKind.Int32:
                    value = (int)(short)value;
                    break;

                case short _ when kind == EdmPrimitiveTypeKind.Int64:
                    value = (long)(short)value;
                    break;

                // The cast throws OverflowException for NaN, infinity or values beyond decimal
                // range.
                case double _ when kind == EdmPrimitiveTypeKind.Decimal:
                    value = (decimal)(double)value;
                    break;

                // Applies whatever the kind; bytes 1, 2, 3 become "AQID".
                case byte[] _:
                    value = System.Convert.ToBase64String((byte[])value);
                    break;

                case System.DateTime val when kind == EdmPrimitiveTypeKind.Date:
                    // Drops the time part; invariant culture keeps the text hyphenated whatever
                    // the thread culture.
                    value = val.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;

                case System.DateTime val when kind == EdmPrimitiveTypeKind.TimeOfDay:
                    // Yields the TimeSpan since midnight, so 14:30 gives 14:30:00.
                    value = val.TimeOfDay;
                    break;

                case System.DateTime val when kind == EdmPrimitiveTypeKind.DateTimeOffset:
                    // This constructor takes the offset from Kind: Utc gives offset zero, while
                    // Local and Unspecified get the local zone's offset.
                    value = new System.DateTimeOffset(val);
                    break;

                case System.DateTime val:
                    // For any other kind the clock time is relabelled as UTC without shifting, so
                    // the offset is zero even for local values.
                    value = new System.DateTimeOffset(System.DateTime.SpecifyKind(val, System.DateTimeKind.Utc));
                    break;
            }
        }
        return value;
    }
}
