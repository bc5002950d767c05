using System;
using System.Collections.Generic;
using System.Data;

/// <summary>A table, view, procedure or function of a database.</summary>
class DbObject : DatabaseObject
{
    private readonly ObjectCollection<Column> columns = new ObjectCollection<Column>(new OrdinalPositionComparer());
    private readonly ObjectCollection<ProcedureParameter> parameters = new ObjectCollection<ProcedureParameter>(new ParameterOrdinalComparer());
    private readonly List<TableMetadata> constraints = new List<TableMetadata>();
    private readonly Dictionary<string, DbType> dataTypes = new Dictionary<string, DbType>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> doNotChangeColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> doNotSortColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> doNotTranslateColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    internal DbObject(DatabaseServerInfo database, string schema, string name) : base(database, schema, name)
    {
    }

    /// <summary>Set by the parser once the object's code has been parsed.</summary>
    internal bool IsParsed { get; set; }

    /// <summary>Set by a loader once it has fetched the object's code.</summary>
    internal bool IsCodeLoaded { get; set; }

    internal bool IsHidden { get; set; }

    internal bool IsInQueryList => Database.QueryLists.Contains(FriendlyName);

    /// <summary>The table a view or procedure reads from and writes to.</summary>
    internal DbObject UnderlyingTable { get; set; }

    internal string InsertProcedure { get; set; }
    internal string UpdateProcedure { get; set; }
    internal string DeleteProcedure { get; set; }

    /// <summary>The procedure objects are resolved by name on each read, so they may be loaded later than this object.</summary>
    internal DbObject InsertObject => Database.Objects.Find(InsertProcedure);
    internal DbObject UpdateObject => Database.Objects.Find(UpdateProcedure);
    internal DbObject DeleteObject => Database.Objects.Find(DeleteProcedure);

    /// <summary>Columns in ordinal order.</summary>
    internal IList<Column> Columns => columns.Objects;

    /// <summary>Ordinal positions start at 1.</summary>
    internal int NextColumnPosition => columns.Objects.Count + 1;

    internal void AddColumn(Column column)
    {
        columns.Add(column.Name, column);
    }

    internal Column FindColumn(string name)
    {
        return columns.Find(name);
    }

    internal bool TryGetColumn(string name, out Column column)
    {
        return columns.TryGetObject(name, out column);
    }

    /// <summary>Parameters in ordinal order.</summary>
    internal IList<ProcedureParameter> Parameters => parameters.Objects;

    internal void AddParameter(ProcedureParameter parameter)
    {
        parameters.Add(parameter.Name, parameter);
    }

    internal bool TryGetParameter(string name, out ProcedureParameter parameter)
    {
        return parameters.TryGetObject(name, out parameter);
    }

    internal IList<TableMetadata> Constraints => constraints.AsReadOnly();

    /// <summary>
    /// Returns the key or index of that name when the object has one already, whatever its kind;
    /// otherwise adds a new one.
    /// </summary>
    internal TableMetadata CreateChildObject(string schema, string name, KeyConstraintKind type, DbObject referentialTable)
    {
        foreach (TableMetadata constraint in constraints)
        {
            if (string.Equals(constraint.Name, name, StringComparison.OrdinalIgnoreCase))
                return constraint;
        }
        TableMetadata result = new TableMetadata() { Schema = schema, Name = name, Type = type, Table = this, ReferentialTable = referentialTable };
        constraints.Add(result);
        return result;
    }

    /// <summary>Column types forced by data-type handlers, by column name.</summary>
    internal IDictionary<string, DbType> DataTypes => dataTypes;

    /// <summary>The handlers registered for this object, or null when it has none.</summary>
    internal IList<DbEventHandler> Handlers => Database.Handlers.Get(FriendlyName);

    internal bool DoNotSelect { get; set; }
    internal bool DoNotChange { get; set; }
    internal bool DoNotSave { get; set; }
    internal bool DoNotSort { get; set; }
    internal bool DoNotTranslate { get; set; }
    internal bool ProtectRows { get; set; }

    internal ISet<string> DoNotChangeColumns => doNotChangeColumns;
    internal ISet<string> DoNotSortColumns => doNotSortColumns;
    internal ISet<string> DoNotTranslateColumns => doNotTranslateColumns;
}
