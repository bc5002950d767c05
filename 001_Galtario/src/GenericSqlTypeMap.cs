/*
 * Maps lower-case, engine-neutral SQL type names to System.Data.DbType values for the DbTypeLookup
 * base class. BuildTypeMap returns a new case-insensitive dictionary on each call.
 */
using System.Data;

internal class GenericSqlTypeMap : DbTypeLookup
{
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // float, double and number all map to Double, while numeric and decimal map to Decimal.
        // "binary varying" is one key with a space inside, so it matches only that exact spacing,
        // ignoring case.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["integer"] = System.Data.DbType.Int32,
                     ["smallint"] = System.Data.DbType.Int16,
                     ["bigint"] = System.Data.DbType.Int64,
                     ["boolean"] = System.Data.DbType.Boolean,
                     ["float"] = System.Data.DbType.Double,
                     ["double"] = System.Data.DbType.Double,
                     ["number"] = System.Data.DbType.Double,
                     ["numeric"] = System.Data.DbType.Decimal,
                     ["decimal"] = System.Data.DbType.Decimal,
                     ["time"] = System.Data.DbType.Time,
                     ["date"] = System.Data.DbType.Date,
                     ["timestamp"] = System.Data.DbType.DateTime,
                     ["varchar"] = System.Data.DbType.String,
                     ["nvarchar"] = System.Data.DbType.String,
                     ["char"] = System.Data.DbType.StringFixedLength,
                     ["nchar"] = System.Data.DbType.StringFixedLength,
                     ["string"] = System.Data.DbType.String,
                     ["text"] = System.Data.DbType.String,
                     ["clob"] = System.Data.DbType.String,
                     ["enum"] = System.Data.DbType.String,
                     ["blob"] = System.Data.DbType.Binary,
                     ["binary"] = System.Data.DbType.Binary,
                     ["binary varying"] = System.Data.DbType.Binary,
                     ["varbinary"] = System.Data.DbType.Binary
                     };
        // enum, text and clob come back as String, and blob, binary and varbinary as Binary.
        return retVal;
    }
}
