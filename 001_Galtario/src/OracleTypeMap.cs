/*
 * Maps column type names such as VARCHAR2, NUMBER and the precision-qualified TIMESTAMP and
 * INTERVAL spellings to System.Data.DbType values for the DbTypeLookup base class. BuildTypeMap
 * creates a new OrdinalIgnoreCase dictionary on each call from one collection initializer and
 * returns it unchanged. Every precision appears as its own key, so lookups are whole-string
 * matches apart from letter case.
 */
using System.Data;

/// <summary>
/// The class's only member is the BuildTypeMap override. CHAR and NCHAR give StringFixedLength,
/// while VARCHAR2, NVARCHAR2, CLOB, NCLOB and LONG give String.
/// </summary>
internal class OracleTypeMap : DbTypeLookup
{
    /// <summary>
    /// Timestamp mapping depends on the precision in parentheses: 0 through 3 give DateTime, 4
    /// through 9 give DateTime2, and the bare name gives DateTime. WITH LOCAL TIME ZONE follows the
    /// same split, so "TIMESTAMP(6) WITH LOCAL TIME ZONE" yields DateTime2. Every WITH TIME ZONE
    /// spelling yields DateTimeOffset whatever its precision.
    /// </summary>
    protected internal override System.Collections.Generic.Dictionary<string, System.Data.DbType>
        BuildTypeMap()
    {
        // The precision sits right after TIMESTAMP or YEAR and before the suffix, as in
        // "TIMESTAMP(3) WITH TIME ZONE". A name with the digits placed elsewhere, or with extra
        // spaces, has no entry. FLOAT maps to Single, and NUMBER, with no precision form listed,
        // maps to Decimal.
        var retVal = new System.Collections.Generic.Dictionary<string, System.Data.DbType>(System.StringComparer.OrdinalIgnoreCase)
                     {
                     ["FLOAT"] = System.Data.DbType.Single,
                     ["BINARY_FLOAT"] = System.Data.DbType.Single,
                     ["BINARY_DOUBLE"] = System.Data.DbType.Double,
                     ["NUMBER"] = System.Data.DbType.Decimal,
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
                     ["TIMESTAMP WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(0) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(1) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(2) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(3) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime,
                     ["TIMESTAMP(4) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(5) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(6) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(7) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(8) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP(9) WITH LOCAL TIME ZONE"] = System.Data.DbType.DateTime2,
                     ["TIMESTAMP WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(0) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(1) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(2) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(3) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(4) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(5) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(6) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(7) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(8) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["TIMESTAMP(9) WITH TIME ZONE"] = System.Data.DbType.DateTimeOffset,
                     ["NVARCHAR2"] = System.Data.DbType.String,
                     ["VARCHAR2"] = System.Data.DbType.String,
                     ["NCHAR"] = System.Data.DbType.StringFixedLength,
                     ["CHAR"] = System.Data.DbType.StringFixedLength,
                     ["CLOB"] = System.Data.DbType.String,
                     ["NCLOB"] = System.Data.DbType.String,
                     ["LONG"] = System.Data.DbType.String,
                     ["RAW"] = System.Data.DbType.Binary,
                     ["RAW(16)"] = System.Data.DbType.Binary,
                     ["ROWID"] = System.Data.DbType.Object,
                     ["UROWID"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(0) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(1) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(2) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(3) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(4) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(5) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(6) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(7) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(8) TO MONTH"] = System.Data.DbType.Object,
                     ["INTERVAL YEAR(9) TO MONTH"] = System.Data.DbType.Object,
                     ["BLOB"] = System.Data.DbType.Binary,
                     ["LONG RAW"] = System.Data.DbType.Binary,
                     ["BFILE"] = System.Data.DbType.Object,
                     ["INTERVAL DAY TO SECOND"] = System.Data.DbType.Object
                     };
        // INTERVAL YEAR TO MONTH is listed bare and for YEAR(0) through YEAR(9), all as Object,
        // while INTERVAL DAY TO SECOND appears only in its bare form. RAW and RAW(16) give Binary
        // like BLOB and LONG RAW, and ROWID, UROWID and BFILE give Object.
        return retVal;
    }
}
