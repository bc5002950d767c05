/*
 * Describes one column of a database object: its name, ordinal position, declared type text,
 * length, precision and scale, plus values derived from them on demand. DisplayDataType turns the
 * declared type and its size facets into a readable string. When no type is declared, it falls
 * back to the owner's DataTypes map keyed by column name. DbType resolves the declared type
 * through DbTypeResolver for the owner's server type and caches any non-null result, and
 * IsFixedLength builds on it. Translation and ValueSelect query the owner's database on every
 * read, while CopyTo and the copy constructor carry type facets from one column to another.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;

[DebuggerDisplay("{" + nameof(Name) + "}")]
internal class ColumnSchema
{
    /// <summary>
    /// Owning object. The DbType, DelimitedName, Translation and ValueSelect getters reach through
    /// it, so these need it to be non-null.
    /// </summary>
    private readonly DbObject _dbTable;
    private object _tag;
    private string _name;
    private int _ordinalPosition;
    private string _dataType;
    private long? _maxLength;
    private int? _precision;
    private int? _scale;
    private string _delimitedName;
    /// <summary>
    /// A null value means not yet resolved; the DbType getter retries resolution on each read until
    /// it gets a value.
    /// </summary>
    private DbType? _dbType;
    private bool? _isFixedLength;
    private DbEventHandler _validationList;

    internal ColumnSchema(DbObject dbTable)
    {
        _dbTable = dbTable;
    }
    /// <summary>
    /// Copies the name and type facets only. Ordinal, tag, fixed-length override and validation
    /// list stay at their defaults.
    /// </summary>
    internal ColumnSchema(DbObject dbTable, ColumnSchema src)
    {
        _dbTable = dbTable;
        Name = src.Name;
        DataType = src.DataType;
        MaxLength = src.MaxLength;
        _dbType = src._dbType;
        Precision = src.Precision;
        Scale = src.Scale;
    }

    internal DbObject DbObject { get { return _dbTable; } }

    internal object Tag { get { return _tag; } set { _tag = value; } }

    public string Name { get { return _name; } set { _name = value; _delimitedName = null; } }
    public string TranslatedName => Translation?.Name ?? _name;

    public int OrdinalPosition { get { return _ordinalPosition; } set { _ordinalPosition = value; } }

    public string DisplayDataType
    {
        get
        {
            // A declared type of "Object" counts as no type. For a column "Id" mapped to Int32 in
            // DataTypes, this returns "Int32".
            if (String.IsNullOrEmpty(_dataType) || _dataType == "Object")
            {
                DbType dbType;
                if (String.IsNullOrEmpty(_name) || _dbTable == null || !_dbTable.DataTypes.TryGetValue(_name, out dbType))
                    return DataType;

                return dbType.ToString();
            }

            // The first group never gets a size suffix. Time types show precision, so DATETIME2
            // with Precision 7 gives "DATETIME2(7)"; a null Precision formats as empty, giving
            // "DATETIME2()". The declared casing is kept.
            switch (_dataType.ToUpperInvariant())
            {
                case "INT":
                case "INTEGER":
                case "SMALLINT":
                case "BIGINT":
                case "MONEY":
                case "SMALLMONEY":
                case "DOUBLE":
                case "DATE":
                case "XML":
                case "GEOGRAPHY":
                case "GEOMETRY":
                case "HIERARCHYID":
                    return DataType;
                case "DATETIME2":
                case "DATETIMEOFFSET":
                case "TIME":
                    return String.Format(CultureInfo.InvariantCulture, "{0}({1})", DataType, Precision);
                case "DECIMAL":
                case "NUMERIC":
                    if (Precision > 0)
                        return String.Format(CultureInfo.InvariantCulture, "{0}({1},{2})", DataType, Precision, Scale);

                    return DataType;
            }

            // For other types, a MaxLength of 50 gives "varchar(50)" and -1 gives "varchar(max)".
            // A length above 10000, zero or null shows the bare type.
            if (MaxLength > 10000)
                return DataType;
            if (MaxLength > 0)
                return String.Format(CultureInfo.InvariantCulture, "{0}({1})", DataType, MaxLength);
            if (MaxLength == -1)
                return String.Format(CultureInfo.InvariantCulture, "{0}(max)", DataType);

            return DataType;
        }
    }

    public string DataType { get { return _dataType; } set { _dataType = value; } }

    public long? MaxLength { get { return _maxLength; } set { _maxLength = value; } }

    public int? Precision { get { return _precision; } set { _precision = value; } }

    public int? Scale { get { return _scale; } set { _scale = value; } }

    internal string DelimitedName
    {
        get
        {
            // Built lazily with the database's delimiter character; an empty result is rebuilt on
            // each read.
            if (String.IsNullOrEmpty(_delimitedName))
                _delimitedName = TypeNameHelper.EscapeQualifiedName(null, Name, DbObject.Database.DelimitedChar);
            return _delimitedName;
        }
        set
        {
            // The Name setter clears _delimitedName again, so the next read rebuilds the delimited
            // form from the unquoted name.
            _delimitedName = value;
            Name = TypeNameHelper.Unquote(value);
        }
    }

    internal System.Data.DbType DbType
    {
        get
        {
            DbType dbType;
            if (_dbType == null)
            {
                if (String.IsNullOrEmpty(_dataType))
                {
                    if (!String.IsNullOrEmpty(_name) && _dbTable != null && _dbTable.DataTypes.TryGetValue(_name, out dbType))
                        _dbType = dbType;
                }
                else
                {
                    _dbType = DbTypeResolver.ResolveDbType(_dataType, _dbTable.Database.ServerType);
                    // An exact numeric with scale 0, such as numeric(10,0), is reported as Int64.
                    // Because the result is cached, a later change to Scale does not alter it.
                    if (_dbType == System.Data.DbType.Decimal && Scale.HasValue && Scale.Value == 0)
                        _dbType = System.Data.DbType.Int64;
                }
            }

            // With no declared type and no DataTypes entry the type is unknown: Object, as
            // DbTypeResolver gives for an empty name.
            return _dbType ?? System.Data.DbType.Object;
        }
        set { _dbType = value; }
    }

    internal bool IsFixedLength
    {
        get
        {
            if (_isFixedLength != null)
                return _isFixedLength.Value;

            var dbType = DbType;
            if (dbType == System.Data.DbType.AnsiStringFixedLength || dbType == System.Data.DbType.StringFixedLength)
                return true;
            // Binary counts as fixed only for lengths 1 to 9999. A null length, 0, -1 or any
            // length of 10000 and above is variable.
            if (dbType != System.Data.DbType.Binary || MaxLength == null)
                return false;

            return MaxLength.Value >= 0 && MaxLength.Value < 10000 && MaxLength.Value != 0;
        }
        set { _isFixedLength = value; }
    }

    /// <summary>
    /// Looked up by schema, object and column name on every read, not cached.
    /// </summary>
    internal DbEventHandler ValueSelect { get { return _dbTable.Database.ValueSelects.Get(_dbTable.Schema, _dbTable.Name, _name); } }

    internal DbEventHandler ValidationList { get { return _validationList; } set { _validationList = value; } }

    internal DescriptionEntry Translation { get { return _dbTable.Database.Translations.FindNamedEntry(_dbTable.Schema, _dbTable.Name, _name); } }

    [Conditional("DEBUG")]
    internal virtual void AppendDescription(StringBuilder sb)
    {
        // Writes the ordinal padded to 2, then the name padded to 25, then a newline; calls
        // compile away outside DEBUG builds.
        sb.AppendFormat(CultureInfo.InvariantCulture, "    {2,-2} {0,-25}{1}", _name, Environment.NewLine, _ordinalPosition);
    }

    internal void CopyTo(ColumnSchema target)
    {
        // Zero is treated as unset, so a target that already has an ordinal keeps it.
        if (target.OrdinalPosition == 0)
            target.OrdinalPosition = _ordinalPosition;

        target.DataType = _dataType;
        target.MaxLength = MaxLength;
        // Copies the backing fields directly, so a cached or explicitly set type and fixed-length
        // flag move across without being resolved again.
        target._dbType = _dbType;
        target._isFixedLength = _isFixedLength;
        target.Precision = Precision;
        target.Scale = Scale;
    }
}
