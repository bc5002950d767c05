/*
 * Translates type-name strings into System.Data.DbType values: one map covers SQL and
 * desktop-database names, and the other covers names with the "Edm." prefix. Each class overrides
 * BuildTypeMap and returns a new dictionary on every call. Keys compare case-insensitively, so
 * "NVARCHAR" and "nvarchar" resolve the same way.
 */
using System.Collections.Generic;
using System;
using System.Data;

class SqlTypeNameMap : DbTypeLookup
{
    /// <summary>
    /// Several names collapse onto one DbType: "text", "memo" and "xml" all give String, while
    /// "nchar" and "char" give StringFixedLength. "timestamp" gives DateTime, "identity" and
    /// "counter" give Int64, and "real" gives Double rather than Single. Dictionary.Add throws
    /// ArgumentException on a duplicate key, and the comparer ignores case, so a new name that
    /// differs only in case from an existing one throws when the map is built.
    /// </summary>
    protected internal override Dictionary<string, DbType> BuildTypeMap() { var map = new Dictionary<string, DbType>(StringComparer.OrdinalIgnoreCase); var returnValue = map; map.Add("integer", DbType.Int32); map.Add("int", DbType.Int32); map.Add("tinyint", DbType.Byte); map.Add("smallint", DbType.Int16); map.Add("bigint", DbType.Int64); map.Add("identity", DbType.Int64); map.Add("counter", DbType.Int64); map.Add("bit", DbType.Boolean); map.Add("logical", DbType.Boolean); map.Add("yesno", DbType.Boolean); map.Add("bool", DbType.Boolean); map.Add("boolean", DbType.Boolean); map.Add("float", DbType.Double); map.Add("double", DbType.Double); map.Add("numeric", DbType.Decimal); map.Add("decimal", DbType.Decimal); map.Add("real", DbType.Double); map.Add("single", DbType.Single); map.Add("smallmoney", DbType.Decimal); map.Add("money", DbType.Decimal); map.Add("currency", DbType.Decimal); map.Add("date", DbType.Date); map.Add("smalldate", DbType.Date); map.Add("smalldatetime", DbType.DateTime); map.Add("datetime", DbType.DateTime); map.Add("timestamp", DbType.DateTime); map.Add("time", DbType.Time); map.Add("datetime2", DbType.DateTime2); map.Add("datetimeoffset", DbType.DateTimeOffset); map.Add("nvarchar", DbType.String); map.Add("varchar", DbType.String); map.Add("nchar", DbType.StringFixedLength); map.Add("char", DbType.StringFixedLength); map.Add("sysname", DbType.String); map.Add("string", DbType.String); map.Add("text", DbType.String); map.Add("ntext", DbType.String); map.Add("longtext", DbType.String); map.Add("memo", DbType.String); map.Add("note", DbType.String); map.Add("xml", DbType.String); map.Add("guid", DbType.Guid); map.Add("uniqueidentifier", DbType.Guid); map.Add("binary", DbType.Binary); map.Add("varbinary", DbType.Binary); map.Add("image", DbType.Binary); map.Add("blob", DbType.Binary); map.Add("oleobject", DbType.Binary); map.Add("general", DbType.Binary); return returnValue; }
}
class EdmTypeNameMap : DbTypeLookup
{
    /// <summary>
    /// Keys keep their "Edm." prefix, so a bare "Int32" finds no entry. "Edm.Float" gives Double,
    /// and both "Edm.Time" and "Edm.TimeOfDay" give Time.
    /// </summary>
    protected internal override Dictionary<string, DbType> BuildTypeMap() { var map = new Dictionary<string, DbType>(StringComparer.OrdinalIgnoreCase); var returnValue = map; map.Add("Edm.Int32", DbType.Int32); map.Add("Edm.Int16", DbType.Int16); map.Add("Edm.Int64", DbType.Int64); map.Add("Edm.SByte", DbType.SByte); map.Add("Edm.Byte", DbType.Byte); map.Add("Edm.Boolean", DbType.Boolean); map.Add("Edm.Double", DbType.Double); map.Add("Edm.Float", DbType.Double); map.Add("Edm.Single", DbType.Single); map.Add("Edm.Decimal", DbType.Decimal); map.Add("Edm.Guid", DbType.Guid); map.Add("Edm.Date", DbType.Date); map.Add("Edm.DateTime", DbType.DateTime); map.Add("Edm.DateTimeOffset", DbType.DateTimeOffset); map.Add("Edm.Time", DbType.Time); map.Add("Edm.TimeOfDay", DbType.Time); map.Add("Edm.String", DbType.String); map.Add("Edm.Binary", DbType.Binary); return returnValue; }
}
