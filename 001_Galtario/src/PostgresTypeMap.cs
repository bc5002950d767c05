/*
 * Maps column type names such as serial, bytea and the long time-zone spellings, with their
 * precision variants, to System.Data.DbType values for the DbTypeLookup base class. BuildTypeMap
 * fills a new OrdinalIgnoreCase dictionary in one collection initializer on each call. Lookups
 * therefore match whole strings and ignore only letter case.
 */
using System.Data;

/// <summary>
/// bytea, blob, varbinary and binary varying all give Binary. char and character give
/// StringFixedLength, while varchar, character varying and text give String.
/// </summary>
internal class PostgresTypeMap : DbTypeLookup
{
    /// <summary>
    /// Precision forms here put the digits at the end of the name, as in "timestamp with time
    /// zone(3)", unlike the order OracleTypeMap uses. Only precisions 1 through 6 are listed, so
    /// "timestamp(0)" or "time(0)" finds no entry.
    /// </summary>
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // timestamp and timestamp without time zone map to DateTime for precision 1 to 3 and to
        // DateTime2 for 4 to 6. The with time zone variants of time and timestamp all give
        // DateTimeOffset. Plain time and time without time zone give Time at every listed
        // precision.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["integer"] = System.Data.DbType.Int32,
                     ["smallint"] = System.Data.DbType.Int16,
                     ["bigint"] = System.Data.DbType.Int64,
                     ["serial"] = System.Data.DbType.Int32,
                     ["smallserial"] = System.Data.DbType.Int16,
                     ["bigserial"] = System.Data.DbType.Int64,
                     ["boolean"] = System.Data.DbType.Boolean,
                     ["real"] = System.Data.DbType.Single,
                     ["double precision"] = System.Data.DbType.Double,
                     ["numeric"] = System.Data.DbType.Decimal,
                     ["decimal"] = System.Data.DbType.Decimal,
                     ["money"] = System.Data.DbType.Decimal,
                     ["date"] = System.Data.DbType.Date,
                     ["time"] = System.Data.DbType.Time,
                     ["time(1)"] = System.Data.DbType.Time,
                     ["time(2)"] = System.Data.DbType.Time,
                     ["time(3)"] = System.Data.DbType.Time,
                     ["time(4)"] = System.Data.DbType.Time,
                     ["time(5)"] = System.Data.DbType.Time,
                     ["time(6)"] = System.Data.DbType.Time,
                     ["time without time zone"] = System.Data.DbType.Time,
                     ["time without time zone(1)"] = System.Data.DbType.Time,
                     ["time without time zone(2)"] = System.Data.DbType.Time,
                     ["time without time zone(3)"] = System.Data.DbType.Time,
                     ["time without time zone(4)"] = System.Data.DbType.Time,
                     ["time without time zone(5)"] = System.Data.DbType.Time,
                     ["time without time zone(6)"] = System.Data.DbType.Time,
                     ["time with time zone"] = System.Data.DbType.DateTimeOffset,
                     ["time with time zone(1)"] = System.Data.DbType.DateTimeOffset,
                     ["time with time zone(2)"] = System.Data.DbType.DateTimeOffset,
                     ["time with time zone(3)"] = System.Data.DbType.DateTimeOffset,
                     ["time with time zone(4)"] = System.Data.DbType.DateTimeOffset,
                     ["time with time zone(5)"] = System.Data.DbType.DateTimeOffset,
                     ["time with time zone(6)"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp"] = System.Data.DbType.DateTime,
                     ["timestamp(1)"] = System.Data.DbType.DateTime,
                     ["timestamp(2)"] = System.Data.DbType.DateTime,
                     ["timestamp(3)"] = System.Data.DbType.DateTime,
                     ["timestamp(4)"] = System.Data.DbType.DateTime2,
                     ["timestamp(5)"] = System.Data.DbType.DateTime2,
                     ["timestamp(6)"] = System.Data.DbType.DateTime2,
                     ["timestamp without time zone"] = System.Data.DbType.DateTime,
                     ["timestamp without time zone(1)"] = System.Data.DbType.DateTime,
                     ["timestamp without time zone(2)"] = System.Data.DbType.DateTime,
                     ["timestamp without time zone(3)"] = System.Data.DbType.DateTime,
                     ["timestamp without time zone(4)"] = System.Data.DbType.DateTime2,
                     ["timestamp without time zone(5)"] = System.Data.DbType.DateTime2,
                     ["timestamp without time zone(6)"] = System.Data.DbType.DateTime2,
                     ["timestamp with time zone"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp with time zone(1)"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp with time zone(2)"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp with time zone(3)"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp with time zone(4)"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp with time zone(5)"] = System.Data.DbType.DateTimeOffset,
                     ["timestamp with time zone(6)"] = System.Data.DbType.DateTimeOffset,
                     ["varchar"] = System.Data.DbType.String,
                     ["character varying"] = System.Data.DbType.String,
                     ["char"] = System.Data.DbType.StringFixedLength,
                     ["character"] = System.Data.DbType.StringFixedLength,
                     ["text"] = System.Data.DbType.String,
                     ["UUID"] = System.Data.DbType.Guid,
                     ["interval"] = System.Data.DbType.String,
                     ["enum"] = System.Data.DbType.String,
                     ["blob"] = System.Data.DbType.Binary,
                     ["bytea"] = System.Data.DbType.Binary,
                     ["binary varying"] = System.Data.DbType.Binary,
                     ["varbinary"] = System.Data.DbType.Binary
                     };
        // The "UUID" key is upper case but still matches "uuid" through the comparer. serial,
        // smallserial and bigserial share the DbType of integer, smallint and bigint. money maps
        // to Decimal, and interval and enum are returned as String.
        return retVal;
    }
}
