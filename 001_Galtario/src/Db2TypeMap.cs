/*
 * Maps upper-case column type names such as DECFLOAT, VARGRAPHIC and DBCLOB to System.Data.DbType
 * values for the DbTypeLookup base class. BuildTypeMap fills the whole table in one collection
 * initializer and returns it. The class holds no state of its own, and each call yields a new
 * dictionary.
 */
using System.Data;

/// <summary>
/// The class's only member is the BuildTypeMap override. CHARACTER and GRAPHIC give
/// StringFixedLength, and the varying and large-object text types give String.
/// </summary>
internal class Db2TypeMap : DbTypeLookup
{
    /// <summary>
    /// Precision variants are separate keys matched as whole strings. TIMESTAMP(0) through
    /// TIMESTAMP(3) give DateTime and TIMESTAMP(4) through TIMESTAMP(12) give DateTime2. A name
    /// such as TIMESTAMP(13), or one with a space before the parenthesis, has no entry.
    /// </summary>
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // OrdinalIgnoreCase lets a lookup of "bigint" or "Timestamp(6)" find the upper-case keys.
        // BOOLEAN maps to Byte rather than Boolean, and XML and DATALINK map to the general Object
        // member.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["INTEGER"] = System.Data.DbType.Int32,
                     ["TINYINT"] = System.Data.DbType.Byte,
                     ["SMALLINT"] = System.Data.DbType.Int16,
                     ["BIGINT"] = System.Data.DbType.Int64,
                     ["BOOLEAN"] = System.Data.DbType.Byte,
                     ["DOUBLE"] = System.Data.DbType.Double,
                     ["DECIMAL"] = System.Data.DbType.Decimal,
                     ["DECFLOAT"] = System.Data.DbType.Decimal,
                     ["REAL"] = System.Data.DbType.Single,
                     ["VARCHAR"] = System.Data.DbType.String,
                     ["CHARACTER"] = System.Data.DbType.StringFixedLength,
                     ["VARGRAPHIC"] = System.Data.DbType.String,
                     ["GRAPHIC"] = System.Data.DbType.StringFixedLength,
                     ["CLOB"] = System.Data.DbType.String,
                     ["DBCLOB"] = System.Data.DbType.String,
                     ["LONG VARCHAR"] = System.Data.DbType.String,
                     ["LONG VARGRAPHIC"] = System.Data.DbType.String,
                     ["TIME"] = System.Data.DbType.Time,
                     ["DATE"] = System.Data.DbType.Date,
                     ["TIMESTAMP"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(0)"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(1)"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(2)"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(3)"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(4)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(5)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(6)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(7)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(8)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(9)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(10)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(11)"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(12)"] = System.Data.DbType.DateTime2,
                     ["XML"] = System.Data.DbType.Object,
                     ["BLOB"] = System.Data.DbType.Binary,
                     ["DATALINK"] = System.Data.DbType.Object
                     };
        return retVal;
    }
}
