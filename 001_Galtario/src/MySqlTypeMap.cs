/*
 * Maps column type names such as mediumint, longtext and the spatial names to System.Data.DbType
 * values for the DbTypeLookup base class. On each call BuildTypeMap builds a new dictionary with
 * an OrdinalIgnoreCase comparer from a single collection initializer. "INT" and "int" therefore
 * find the same entry, and no state is shared between calls.
 */
using System.Data;

internal class MySqlTypeMap : DbTypeLookup
{
    /// <summary>
    /// datetime and timestamp both yield DateTime, bit yields Boolean, and enum and set yield
    /// String. Every spatial name from geometry to geometrycollection maps to Object.
    /// </summary>
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // "mediumint" maps to Int64 and "year" maps to Int16. Like the other integer names, the
        // bare "tinyint" is the signed type, so it maps to SByte.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["int"] = System.Data.DbType.Int32,
                     ["tinyint"] = System.Data.DbType.SByte,
                     ["smallint"] = System.Data.DbType.Int16,
                     ["mediumint"] = System.Data.DbType.Int64,
                     ["bigint"] = System.Data.DbType.Int64,
                     ["year"] = System.Data.DbType.Int16,
                     ["bit"] = System.Data.DbType.Boolean,
                     ["decimal"] = System.Data.DbType.Decimal,
                     ["float"] = System.Data.DbType.Double,
                     ["double"] = System.Data.DbType.Double,
                     ["time"] = System.Data.DbType.Time,
                     ["date"] = System.Data.DbType.Date,
                     ["datetime"] = System.Data.DbType.DateTime,
                     ["timestamp"] = System.Data.DbType.DateTime,
                     ["varchar"] = System.Data.DbType.String,
                     ["char"] = System.Data.DbType.StringFixedLength,
                     ["tinytext"] = System.Data.DbType.String,
                     ["text"] = System.Data.DbType.String,
                     ["mediumtext"] = System.Data.DbType.String,
                     ["longtext"] = System.Data.DbType.String,
                     ["enum"] = System.Data.DbType.String,
                     ["set"] = System.Data.DbType.String,
                     ["blob"] = System.Data.DbType.Binary,
                     ["tinyblob"] = System.Data.DbType.Binary,
                     ["mediumblob"] = System.Data.DbType.Binary,
                     ["longblob"] = System.Data.DbType.Binary,
                     ["binary"] = System.Data.DbType.Binary,
                     ["varbinary"] = System.Data.DbType.Binary,
                     ["geometry"] = System.Data.DbType.Object,
                     ["point"] = System.Data.DbType.Object,
                     ["linestring"] = System.Data.DbType.Object,
                     ["polygon"] = System.Data.DbType.Object,
                     ["multipoint"] = System.Data.DbType.Object,
                     ["multilinestring"] = System.Data.DbType.Object,
                     ["multipolygon"] = System.Data.DbType.Object,
                     ["geometrycollection"] = System.Data.DbType.Object
                     };
        // Keys carry no size or precision suffix, so a full column type such as "varchar(255)" or
        // "tinyint(1)" finds no entry unless the caller first reduces it to the bare name.
        return retVal;
    }
}
