using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;

/// <summary>Loads the objects of a database from its catalog.</summary>
internal abstract class DbLoader
{
    private readonly DatabaseServerInfo database;
    private DatabaseConnector connector;

    internal DatabaseServerInfo Database { get { return database; } }

    internal DbLoader(DatabaseServerInfo db)
    {
        database = db;
    }

    /// <summary>
    /// Loads the catalog through the connector with the queries of the server type: the version
    /// flags first, as they choose the query variants, then objects, columns, parameters and,
    /// once every column is there, primary, unique and foreign keys; the post-load hook runs
    /// last. Returns false when the objects cannot be read; the connector's LastError then tells
    /// why.
    /// </summary>
    internal bool Load(DatabaseConnector dbConnector)
    {
        connector = dbConnector;
        var queries = ProviderQueries.ForProvider(Database.ServerType.ToString());

        TryExecuteConnection(null, null, queries.GetFramework, ReadFramework, "GetFramework");

        var getObjects = (Database.IsSqlDataWarehouse ? queries.GetObjectsDW : null)
            ?? (Database.IsSqlServer2005 ? queries.GetObjects2005 : null)
            ?? (Database.IsPostgreSql8 ? queries.GetObjects8 : null)
            ?? queries.GetObjects;
        if (!TryExecuteConnection(null, null, getObjects, ReadObjects, "GetObjects"))
        {
            return false;
        }
        TryExecuteConnection(null, null, (Database.IsSqlServer2005 ? queries.GetColumns2005 : null) ?? queries.GetColumns, ReadColumns, "GetColumns");
        TryExecuteConnection(null, null, queries.GetParameters, ReadParameters, "GetParameters");
        TryExecuteConnection(null, null, (Database.IsSqlServer2005 ? queries.GetConstraints2005 : null) ?? queries.GetConstraints, ReadDefinitions, "GetConstraints");
        OnCatalogLoaded();
        Database.Loaded = true;
        return true;
    }

    /// <summary>
    /// Returns the name of the object that a parameter row belongs to; by default the name as read.
    /// </summary>
    protected virtual string ResolveObjectName(string objectType, string name)
    {
        return name;
    }

    /// <summary>
    /// Loads the code of an object on demand through a connection of its own; nothing to load by
    /// default.
    /// </summary>
    internal virtual void AddObject(string schema, string name, DbObject obj)
    {
    }

    /// <summary>
    /// Loads the code of an object on demand through an open command; nothing to load by default.
    /// </summary>
    internal virtual void AddObject(DbCommand dbCommand, DbObject dbObject)
    {
    }

    /// <summary>
    /// One row of GetObjects: schema, name, object type and code (the definition text).
    /// </summary>
    protected virtual void ReadObjects(IDataReader reader)
    {
        var obj = new DbObject(Database, GetString(reader, 0), GetString(reader, 1))
        {
            ObjectType = GetString(reader, 2),
            code = GetString(reader, 3),
        };
        Database.Objects.Add(obj);
    }

    /// <summary>
    /// One row of GetConstraints: schema, table, key name, key type (PRIMARY KEY, UNIQUE or
    /// FOREIGN KEY), column, position in the key, and for a foreign key the referenced schema,
    /// table and column. Rows of tables or referenced tables not loaded are skipped.
    /// </summary>
    protected virtual void ReadDefinitions(IDataReader reader)
    {
        DbObject table, referencedTable = null;
        KeyConstraintKind kind;

        var schema = GetString(reader, 0);
        if (!Database.Objects.TryGetObject(schema, GetString(reader, 1), out table))
        {
            return;
        }
        if (!Enum.TryParse((GetString(reader, 3) ?? string.Empty).Replace(" ", string.Empty), true, out kind))
        {
            return;
        }
        if (kind == KeyConstraintKind.ForeignKey && !Database.Objects.TryGetObject(GetString(reader, 6), GetString(reader, 7), out referencedTable))
        {
            return;
        }
        var key = table.CreateChildObject(schema, GetString(reader, 2), kind, referencedTable);
        // A child of another kind with the same name was returned, so the column is not attached.
        if (key.Type != kind)
        {
            return;
        }
        var position = GetInt(reader, 5);
        key.AddColumn(GetString(reader, 4), position, position, GetString(reader, 8));
    }

    /// <summary>
    /// Runs once the catalog is loaded; nothing to do by default.
    /// </summary>
    protected virtual void OnCatalogLoaded()
    {
    }

    /// <summary>
    /// The single row of GetFramework holds the server version flags as 0 or 1: SQL Server 2005 or
    /// later, SQL Data Warehouse, PostgreSQL 8.x.
    /// </summary>
    private void ReadFramework(IDataReader reader)
    {
        Database.IsSqlServer2005 = GetInt(reader, 0) == 1;
        Database.IsSqlDataWarehouse = GetInt(reader, 1) == 1;
        Database.IsPostgreSql8 = GetInt(reader, 2) == 1;
    }

    /// <summary>
    /// One row of GetColumns: schema, object name, column name, ordinal position, data type,
    /// maximum length, precision, scale, and 0 or 1 for nullable, identity and computed, then the
    /// default.
    /// </summary>
    private void ReadColumns(IDataReader reader)
    {
        DbObject obj;

        if (!Database.Objects.TryGetObject(GetString(reader, 0), GetString(reader, 1), out obj))
        {
            return;
        }
        obj.AddColumn(new Column(obj)
        {
            Name = GetString(reader, 2),
            OrdinalPosition = GetInt(reader, 3),
            DataType = GetString(reader, 4),
            MaxLength = GetNullableLong(reader, 5),
            Precision = (int?)GetNullableLong(reader, 6),
            Scale = (int?)GetNullableLong(reader, 7),
            IsNullable = GetInt(reader, 8) == 1,
            IsIdentity = GetInt(reader, 9) == 1,
            IsComputed = GetInt(reader, 10) == 1,
            ColumnDefault = GetString(reader, 11),
        });
    }

    /// <summary>
    /// One row of GetParameters: schema, routine name (resolved by ResolveObjectName), routine
    /// type, parameter name, ordinal position, mode, data type, maximum length, precision and
    /// scale.
    /// </summary>
    private void ReadParameters(IDataReader reader)
    {
        DbObject obj;

        var name = ResolveObjectName(GetString(reader, 2), GetString(reader, 1));
        if (!Database.Objects.TryGetObject(GetString(reader, 0), name, out obj))
        {
            return;
        }
        obj.AddParameter(new ProcedureParameter(obj)
        {
            Name = GetString(reader, 3),
            OrdinalPosition = GetInt(reader, 4),
            ParameterMode = GetString(reader, 5),
            DataType = GetString(reader, 6),
            MaxLength = GetNullableLong(reader, 7),
            Precision = (int?)GetNullableLong(reader, 8),
            Scale = (int?)GetNullableLong(reader, 9),
        });
    }

    /// <summary>
    /// Numbers the columns of every object 1, 2, 3... in their list order, so that a column's
    /// ordinal position minus one is its index in Columns.
    /// </summary>
    protected void CheckObjectColumnLayouts()
    {
        foreach (var obj in Database.Objects.Objects)
        {
            var columns = obj.Columns;
            for (var i = 0; i < columns.Count; i++)
            {
                if (columns[i].OrdinalPosition != i + 1)
                {
                    columns[i].OrdinalPosition = i + 1;
                }
            }
        }
    }

    /// <summary>
    /// Runs the query on a connection of the loader's connector and hands each row to readRow.
    /// Returns false, tracing the error, when there is no query or it fails.
    /// </summary>
    protected bool TryExecuteConnection(string schema, string name, string commandText, Action<IDataReader> readRow, string description)
    {
        object state = null;

        if (connector == null || string.IsNullOrEmpty(commandText))
        {
            return false;
        }
        if (connector.ExecuteReader<object>(commandText, CommandType.Text, false, (DbDataReader reader, ref object value) => ReadRows(reader, readRow), ref state))
        {
            return true;
        }
        Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}: {2}", description, TypeNameHelper.JoinQualifiedName(schema, name), connector.LastError));
        return false;
    }

    /// <summary>
    /// Runs the query on a command sharing the open connection of dbCommand and hands each row to
    /// readRow. Returns false, tracing the error, when it fails.
    /// </summary>
    protected bool TryExecuteReader(DbCommand dbCommand, string commandText, Action<IDataReader> readRow, string description)
    {
        try
        {
            using (var command = DatabaseConnector.CloneCommand(dbCommand))
            {
                command.CommandText = commandText;
                command.CommandType = CommandType.Text;
                using (var reader = command.ExecuteReader())
                {
                    ReadRows(reader, readRow);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", description, DatabaseConnector.BuildErrorMessage(ex, null)));
            return false;
        }
    }

    private static void ReadRows(IDataReader reader, Action<IDataReader> readRow)
    {
        while (reader.Read())
        {
            readRow(reader);
        }
    }

    /// <summary>
    /// The value at index as text; null when it is DBNull or the row has no such column.
    /// </summary>
    protected static string GetString(IDataReader reader, int index)
    {
        if (index >= reader.FieldCount || reader.IsDBNull(index))
        {
            return null;
        }
        return Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value at index as a number; 0 when it is DBNull or the row has no such column.
    /// </summary>
    protected static int GetInt(IDataReader reader, int index)
    {
        return (int)(GetNullableLong(reader, index) ?? 0);
    }

    private static long? GetNullableLong(IDataReader reader, int index)
    {
        if (index >= reader.FieldCount || reader.IsDBNull(index))
        {
            return null;
        }
        return Convert.ToInt64(reader.GetValue(index), CultureInfo.InvariantCulture);
    }
}
