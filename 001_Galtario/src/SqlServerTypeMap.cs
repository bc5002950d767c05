/*
 * Maps column type names such as datetime2, money and uniqueidentifier, with precision-qualified
 * spellings, to System.Data.DbType values for the DbTypeLookup base class. BuildTypeMap returns a
 * new OrdinalIgnoreCase dictionary built from one collection initializer on each call. Matching is
 * on the whole string apart from case, so each precision variant is its own key.
 */
using System.Data;

/// <summary>
/// The class's only member is the BuildTypeMap override. money and smallmoney map to Decimal
/// alongside numeric and decimal, and sysname is a String.
/// </summary>
internal class SqlServerTypeMap : DbTypeLookup
{
    /// <summary>
    /// Unlike the timestamp families in Db2TypeMap, OracleTypeMap and PostgresTypeMap, precision
    /// never changes the result here. datetime2 is DateTime2 with or without (0) to (7), and
    /// datetimeoffset is always DateTimeOffset. time is always Time.
    /// </summary>
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // Only the "(-1)" length forms of varchar and nvarchar have keys. "varchar(-1)" gives
        // AnsiString while bare varchar gives String, and a length such as "varchar(50)" finds no
        // entry. timestamp and rowversion give Binary, not a date type.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["int"] = System.Data.DbType.Int32,
                     ["tinyint"] = System.Data.DbType.Byte,
                     ["smallint"] = System.Data.DbType.Int16,
                     ["bigint"] = System.Data.DbType.Int64,
                     ["bit"] = System.Data.DbType.Boolean,
                     ["float"] = System.Data.DbType.Double,
                     ["numeric"] = System.Data.DbType.Decimal,
                     ["decimal"] = System.Data.DbType.Decimal,
                     ["real"] = System.Data.DbType.Single,
                     ["smallmoney"] = System.Data.DbType.Decimal,
                     ["money"] = System.Data.DbType.Decimal,
                     ["date"] = System.Data.DbType.Date,
                     ["smalldatetime"] = System.Data.DbType.DateTime,
                     ["datetime"] = System.Data.DbType.DateTime,
                     ["datetime2"] = System.Data.DbType.DateTime2,
                     ["datetime2(0)"] = System.Data.DbType.DateTime2,
                     ["datetime2(1)"] = System.Data.DbType.DateTime2,
                     ["datetime2(2)"] = System.Data.DbType.DateTime2,
                     ["datetime2(3)"] = System.Data.DbType.DateTime2,
                     ["datetime2(4)"] = System.Data.DbType.DateTime2,
                     ["datetime2(5)"] = System.Data.DbType.DateTime2,
                     ["datetime2(6)"] = System.Data.DbType.DateTime2,
                     ["datetime2(7)"] = System.Data.DbType.DateTime2,
                     ["datetimeoffset"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(0)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(1)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(2)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(3)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(4)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(5)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(6)"] = System.Data.DbType.DateTimeOffset,
                     ["datetimeoffset(7)"] = System.Data.DbType.DateTimeOffset,
                     ["time"] = System.Data.DbType.Time,
                     ["time(0)"] = System.Data.DbType.Time,
                     ["time(1)"] = System.Data.DbType.Time,
                     ["time(2)"] = System.Data.DbType.Time,
                     ["time(3)"] = System.Data.DbType.Time,
                     ["time(4)"] = System.Data.DbType.Time,
                     ["time(5)"] = System.Data.DbType.Time,
                     ["time(6)"] = System.Data.DbType.Time,
                     ["time(7)"] = System.Data.DbType.Time,
                     ["nvarchar"] = System.Data.DbType.String,
                     ["varchar"] = System.Data.DbType.String,
                     ["nchar"] = System.Data.DbType.StringFixedLength,
                     ["char"] = System.Data.DbType.StringFixedLength,
                     ["sysname"] = System.Data.DbType.String,
                     ["varchar(-1)"] = System.Data.DbType.AnsiString,
                     ["nvarchar(-1)"] = System.Data.DbType.String,
                     ["text"] = System.Data.DbType.String,
                     ["ntext"] = System.Data.DbType.String,
                     ["xml"] = System.Data.DbType.Xml,
                     ["sql_variant"] = System.Data.DbType.Object,
                     ["uniqueidentifier"] = System.Data.DbType.Guid,
                     ["hierarchyid"] = System.Data.DbType.Binary,
                     ["timestamp"] = System.Data.DbType.Binary,
                     ["rowversion"] = System.Data.DbType.Binary,
                     ["binary"] = System.Data.DbType.Binary,
                     ["varbinary"] = System.Data.DbType.Binary,
                     ["image"] = System.Data.DbType.Binary,
                     ["table"] = System.Data.DbType.Object,
                     ["cursor"] = System.Data.DbType.Object,
                     ["geography"] = System.Data.DbType.Object,
                     ["geometry"] = System.Data.DbType.Object
                     };

        // xml maps to the Xml member, whereas Db2TypeMap sends XML to Object. hierarchyid gives
        // Binary, and sql_variant, table, cursor, geography and geometry give Object.
        // smalldatetime and datetime both give DateTime.
        return retVal;
    }
}
