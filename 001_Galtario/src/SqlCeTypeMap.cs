/*
 * Maps column type names such as nvarchar, ntext and uniqueidentifier to System.Data.DbType values
 * for the DbTypeLookup base class, returning a new case-insensitive dictionary from BuildTypeMap
 * on each call.
 */
using System.Data;

internal class SqlCeTypeMap : DbTypeLookup
{
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // timestamp and rowversion map to Binary rather than a date type, and datetime is the only
        // date or time entry. Only the Unicode forms nvarchar, nchar and ntext are listed, so
        // "varchar" finds no entry.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["int"] = System.Data.DbType.Int32,
                     ["tinyint"] = System.Data.DbType.Byte,
                     ["smallint"] = System.Data.DbType.Int16,
                     ["bigint"] = System.Data.DbType.Int64,
                     ["bit"] = System.Data.DbType.Boolean,
                     ["float"] = System.Data.DbType.Double,
                     ["numeric"] = System.Data.DbType.Decimal,
                     ["real"] = System.Data.DbType.Single,
                     ["money"] = System.Data.DbType.Decimal,
                     ["datetime"] = System.Data.DbType.DateTime,
                     ["nvarchar"] = System.Data.DbType.String,
                     ["nchar"] = System.Data.DbType.StringFixedLength,
                     ["ntext"] = System.Data.DbType.String,
                     ["uniqueidentifier"] = System.Data.DbType.Guid,
                     ["timestamp"] = System.Data.DbType.Binary,
                     ["rowversion"] = System.Data.DbType.Binary,
                     ["binary"] = System.Data.DbType.Binary,
                     ["varbinary"] = System.Data.DbType.Binary,
                     ["image"] = System.Data.DbType.Binary
                     };

        return retVal;
    }
}
