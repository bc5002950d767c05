/*
 * Converts database metadata to and from a System.Data DataSet with five named tables: Objects,
 * Columns, Parameters, Handlers and Translations. BuildDataSet first widens the requested object
 * names to the objects they depend on. It then writes the tables one after another, and each step
 * collects names (schemas, column and parameter names, code-only handler names) that later steps
 * filter on, so the call order matters. PopulateDataSet works the other way, reading those tables
 * back into a DatabaseServerInfo and registering objects before the columns, parameters and
 * handlers that look them up. Both directions address tables and columns by the same literal
 * names, and AsObject turns DBNull into default values on reading.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Galtario.Data.DbModel;

internal static class DataSetBuilder {
  /// <summary>
  /// Returns null when database is null. The caller's objectNames set is changed in place:
  /// SortDependencies adds dependencies and AddDbHandlers adds code-only handler names, so the set
  /// can hold more names afterwards than were passed in.
  /// </summary>
  internal static DataSet BuildDataSet(DatabaseServerInfo database, ISet<string> objectNames) {
    DataSet dataSet = null;
    HashSet<string> schemaNames = null;
    HashSet<string> columnNames = null;

    if (database != null) {
      dataSet = new DataSet("Database") { Locale = CultureInfo.InvariantCulture };
      SortDependencies(database, objectNames);
      // Schema and column name sets compare without regard to case. objectNames keeps whatever
      // comparer the caller gave it, so object filtering may still be case-sensitive.
      schemaNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      columnNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
      dataSet.AddEoTables(database, objectNames, schemaNames);
      // AddDbColumns and AddDbParameters read their objects from the rows of the Objects table, so
      // AddEoTables must run first.
      dataSet.AddDbColumns(database, columnNames);
      dataSet.AddDbParameters(database, columnNames);
      dataSet.AddDbHandlers(database, objectNames);
      // FillTranslations runs last because it filters on all three sets, including the handler
      // names that AddDbHandlers has just added to objectNames.
      dataSet.FillTranslations(database, schemaNames, objectNames, columnNames);
    }

    return dataSet;
  }

  /// <summary>
  /// Any table missing from dataSet is skipped. Objects are added first because columns, parameters
  /// and handlers attach to objects looked up by schema and name, and rows whose object cannot be
  /// found are dropped.
  /// </summary>
  internal static void PopulateDataSet(DataSet dataSet, DatabaseServerInfo database) {
    dataSet.AddDbObjects(database);
    dataSet.FillColumns(database);
    dataSet.FillParameters(database);
    dataSet.FillHandlers(database);
    dataSet.FillTranslationsFromTable(database);
  }

  /// <summary>
  /// Expands objectNames in place, breadth first. For each name it follows handlers backed by a
  /// database object, the underlying table, and the insert, update and delete procedures. A name is
  /// added to the set when it is queued, so each newly found name is queued once. For example, a
  /// requested view whose underlying table is T and whose insert procedure is P queues T and P, and
  /// their own links are followed on later turns.
  /// </summary>
  private static void SortDependencies(DatabaseServerInfo database, ISet<string> objectNames) {
    Queue<string> pending = new Queue<string>(objectNames);

    while (pending.Count > 0) {
      string objectName = pending.Dequeue();

      // The return value is ignored here; the obj != null test below decides whether object links
      // are followed, while handlers are looked up for every name.
      database.Objects.TryGetObject(objectName, out DbObject obj);

      if (database.Handlers.TryGetValues(objectName, out IList<DbEventHandler> handlers)) {
        foreach (DbEventHandler handler in handlers) {
          if (handler.HasDbObject) {
            // Handler targets are joined into the same qualified form as the names in the set, so
            // the Contains check compares like with like.
            string handlerName = TypeNameHelper.JoinQualifiedName(handler.HandlerSchema, handler.HandlerName);

            if (!objectNames.Contains(handlerName)) {
              pending.Enqueue(handlerName);
              objectNames.Add(handlerName);
            }
          }
        }
      }

      if (obj != null) {
        if (obj.UnderlyingTable != null && !objectNames.Contains(obj.UnderlyingTable.FriendlyName)) {
          pending.Enqueue(obj.UnderlyingTable.FriendlyName);
          objectNames.Add(obj.UnderlyingTable.FriendlyName);
        }

        // Procedure names that do not resolve to a known object are not followed. The found
        // object's FriendlyName is queued rather than the stored procedure name.
        if (database.Objects.TryGetObject(obj.InsertProcedure, out DbObject insertProcedure) && !objectNames.Contains(insertProcedure.FriendlyName)) {
          pending.Enqueue(insertProcedure.FriendlyName);
          objectNames.Add(insertProcedure.FriendlyName);
        }

        if (database.Objects.TryGetObject(obj.UpdateProcedure, out DbObject updateProcedure) && !objectNames.Contains(updateProcedure.FriendlyName)) {
          pending.Enqueue(updateProcedure.FriendlyName);
          objectNames.Add(updateProcedure.FriendlyName);
        }

        if (database.Objects.TryGetObject(obj.DeleteProcedure, out DbObject deleteProcedure) && !objectNames.Contains(deleteProcedure.FriendlyName)) {
          pending.Enqueue(deleteProcedure.FriendlyName);
          objectNames.Add(deleteProcedure.FriendlyName);
        }
      }
    }
  }

  /// <summary>
  /// Builds the Objects table and records the schema of every exported object in schemaNames, for
  /// use by the translation filter.
  /// </summary>
  private static void AddEoTables(this DataSet dataSet, DatabaseServerInfo database, ISet<string> objectNames, ISet<string> schemaNames) {
    DataTable table = new DataTable("Objects") { Locale = CultureInfo.InvariantCulture };
    table.Columns.Add("Schema", typeof(string));
    table.Columns.Add("Name", typeof(string));
    table.Columns.Add("Type", typeof(string));
    table.Columns.Add("Code", typeof(string));
    table.Columns.Add("InsertProcedure", typeof(string));
    table.Columns.Add("UpdateProcedure", typeof(string));
    table.Columns.Add("DeleteProcedure", typeof(string));
    table.Columns.Add("UnderlyingTable", typeof(string));

    // Rows follow the order of database.Objects.Objects, not the order of names in objectNames.
    foreach (DbObject obj in database.Objects.Objects) {
      if (objectNames.Contains(obj.FriendlyName)) {
        schemaNames.Add(obj.Schema);

        // The underlying table is stored by its friendly name, or null when there is none, and is
        // resolved back into an object reference by AddDbObjects.
        table.Rows.Add(obj.Schema,
                       obj.Name,
                       obj.ObjectType,
                       obj.code,
                       obj.InsertProcedure,
                       obj.UpdateProcedure,
                       obj.DeleteProcedure,
                       obj.UnderlyingTable?.FriendlyName);
      }
    }

    dataSet.Tables.Add(table);
  }

  private static void AddDbObjects(this DataSet dataSet,
                                   DatabaseServerInfo database) {
    DataTable table = dataSet.Tables["Objects"];

    if (table == null) {
      return;
    }

    // A table without an UnderlyingTable column is accepted; its objects then get no underlying
    // table.
    bool hasUnderlyingTable = table.Columns["UnderlyingTable"] != null;

    // Resolution waits until every row has been added, because an object's underlying table may
    // appear in a later row.
    List<System.Tuple<DbObject, string>> underlyingTables = new List<System.Tuple<DbObject, string>>();

    foreach (System.Data.DataRow row in table.Rows) {
      string schema = row["Schema"].AsObject<string>();

      DbObject obj = new DbObject(database, schema, row["Name"].AsObject<string>()) {
        ObjectType = row["Type"].AsObject<string>(),
        code = row["Code"].AsObject<string>(),
        InsertProcedure = row["InsertProcedure"].AsObject<string>(),
        UpdateProcedure = row["UpdateProcedure"].AsObject<string>(),
        DeleteProcedure = row["DeleteProcedure"].AsObject<string>()
      };

      database.Objects.Add(obj);

      if (hasUnderlyingTable) {
        string underlyingTable = row["UnderlyingTable"].AsObject<string>();

        if (!string.IsNullOrEmpty(underlyingTable)) {
          underlyingTables.Add(new System.Tuple<DbObject, string>(obj, underlyingTable));
        }
      }
    }

    foreach (System.Tuple<DbObject, string> entry in underlyingTables) {
      // Names that do not resolve leave UnderlyingTable unset without error.
      if (database.Objects.TryGetObject(entry.Item2, out DbObject underlying)) {
        entry.Item1.UnderlyingTable = underlying;
      }
    }
  }

  private static void AddDbColumns(this DataSet dataSet,
                                   DatabaseServerInfo database,
                                   ISet<string> columnNames) {
    DataTable table = new DataTable("Columns") { Locale = CultureInfo.InvariantCulture };
    table.Columns.Add("Schema", typeof(string));
    table.Columns.Add("Name", typeof(string));
    table.Columns.Add("ColumnName", typeof(string));
    table.Columns.Add("OrdinalPosition", typeof(int));
    table.Columns.Add("IsPrimaryKey", typeof(bool));
    table.Columns.Add("IsNullable", typeof(bool));
    table.Columns.Add("IsIdentity", typeof(bool));
    table.Columns.Add("IsComputed", typeof(bool));
    table.Columns.Add("ColumnDefault", typeof(string));
    table.Columns.Add("DataType", typeof(string));
    table.Columns.Add("MaxLength", typeof(long));
    table.Columns.Add("Precision", typeof(int));
    table.Columns.Add("Scale", typeof(int));

    table.Columns["MaxLength"].AllowDBNull = true;
    table.Columns["Precision"].AllowDBNull = true;
    table.Columns["Scale"].AllowDBNull = true;

    // The Objects table is read without a null check, so this relies on AddEoTables having added
    // it. Only exported objects contribute columns.
    foreach (System.Data.DataRow row in dataSet.Tables["Objects"].Rows) {
      string schema = row["Schema"].AsObject<string>();
      string name = row["Name"].AsObject<string>();

      if (database.Objects.TryGetObject(schema, name, out DbObject obj)) {
        foreach (Column column in obj.Columns) {
          // columnNames is one set across all objects, so a translation for a column named Id
          // passes the filter if any exported object has an Id column.
          columnNames.Add(column.Name);
          table.Rows.Add(schema,
                         name,
                         column.Name,
                         column.OrdinalPosition,
                         column.IsPrimaryKey,
                         column.IsNullable,
                         column.IsIdentity,
                         column.IsComputed,
                         column.ColumnDefault,
                         column.DataType,
                         column.MaxLength,
                         column.Precision,
                         column.Scale);
        }
      }
    }

    dataSet.Tables.Add(table);
  }

  private static void FillColumns(this DataSet dataSet,
                                  DatabaseServerInfo database) {
    DataTable table = dataSet.Tables["Columns"];

    if (table == null) {
      return;
    }

    foreach (DataRow row in table.Rows) {
      string schema = row["Schema"].AsObject<string>();
      string name = row["Name"].AsObject<string>();

      // Column rows whose object is not registered are skipped.
      if (database.Objects.TryGetObject(schema, name, out DbObject obj)) {
        // AsObject maps DBNull to default, so a missing OrdinalPosition becomes 0 and missing
        // flags become false, while MaxLength, Precision and Scale become null.
        obj.AddColumn(new Column(obj) {
          Name = row["ColumnName"].AsObject<string>(),
          OrdinalPosition = row["OrdinalPosition"].AsObject<int>(),
          IsPrimaryKey = row["IsPrimaryKey"].AsObject<bool>(),
          IsNullable = row["IsNullable"].AsObject<bool>(),
          IsIdentity = row["IsIdentity"].AsObject<bool>(),
          IsComputed = row["IsComputed"].AsObject<bool>(),
          ColumnDefault = row["ColumnDefault"].AsObject<string>(),
          DataType = row["DataType"].AsObject<string>(),
          MaxLength = row["MaxLength"].AsObject<long?>(),
          Precision = row["Precision"].AsObject<int?>(),
          Scale = row["Scale"].AsObject<int?>(),
        });
      }
    }
  }

  private static void AddDbParameters(this DataSet dataSet,
                                      DatabaseServerInfo database,
                                      ISet<string> columnNames) {
    DataTable table = new DataTable("Parameters") { Locale = CultureInfo.InvariantCulture };
    table.Columns.Add("Schema", typeof(string));
    table.Columns.Add("Name", typeof(string));
    table.Columns.Add("ColumnName", typeof(string));
    table.Columns.Add("OrdinalPosition", typeof(int));
    table.Columns.Add("ParameterMode", typeof(string));
    table.Columns.Add("DataType", typeof(string));
    table.Columns.Add("MaxLength", typeof(long));
    table.Columns.Add("Precision", typeof(int));
    table.Columns.Add("Scale", typeof(int));

    table.Columns["MaxLength"].AllowDBNull = true;
    table.Columns["Precision"].AllowDBNull = true;
    table.Columns["Scale"].AllowDBNull = true;

    foreach (System.Data.DataRow row in dataSet.Tables["Objects"].Rows) {
      string schema = row["Schema"].AsObject<string>();
      string name = row["Name"].AsObject<string>();

      if (database.Objects.TryGetObject(schema, name, out DbObject obj)) {
        foreach (ProcedureParameter parameter in obj.Parameters) {
          // Parameter names go into the same set as column names, so translations can match
          // either.
          columnNames.Add(parameter.Name);
          table.Rows.Add(schema,
                         name,
                         parameter.Name,
                         parameter.OrdinalPosition,
                         parameter.ParameterMode,
                         parameter.DataType,
                         parameter.MaxLength,
                         parameter.Precision,
                         parameter.Scale);
        }
      }
    }

    dataSet.Tables.Add(table);
  }

  private static void FillParameters(this DataSet dataSet,
                                     DatabaseServerInfo database) {
    DataTable table = dataSet.Tables["Parameters"];

    if (table == null) {
      return;
    }

    foreach (DataRow row in table.Rows) {
      string schema = row["Schema"].AsObject<string>();
      string name = row["Name"].AsObject<string>();

      // As with columns, parameter rows for objects that are not registered are dropped.
      if (database.Objects.TryGetObject(schema, name, out DbObject obj)) {
        obj.AddParameter(new ProcedureParameter(obj) {
          Name = row["ColumnName"].AsObject<string>(),
          OrdinalPosition = row["OrdinalPosition"].AsObject<int>(),
          ParameterMode = row["ParameterMode"].AsObject<string>(),
          DataType = row["DataType"].AsObject<string>(),
          MaxLength = row["MaxLength"].AsObject<long?>(),
          Precision = row["Precision"].AsObject<int?>(),
          Scale = row["Scale"].AsObject<int?>(),
        });
      }
    }
  }

  private static void AddDbHandlers(this DataSet dataSet,
                                    DatabaseServerInfo database,
                                    ISet<string> objectNames) {
    // Declared once and overwritten by SplitQualifiedName for each handler key.
    string schema = null, name = null;

    DataTable table = new DataTable("Handlers") { Locale = CultureInfo.InvariantCulture };
    table.Columns.Add("Schema", typeof(string));
    table.Columns.Add("Name", typeof(string));
    table.Columns.Add("ColumnName", typeof(string));
    table.Columns.Add("EventName", typeof(string));
    table.Columns.Add("HandlerSchema", typeof(string));
    table.Columns.Add("HandlerName", typeof(string));
    table.Columns.Add("HandlerType", typeof(string));
    table.Columns.Add("HandlerCode", typeof(string));
    table.Columns.Add("TargetSheet", typeof(string));
    table.Columns.Add("MenuOrder", typeof(int));
    table.Columns.Add("EditParameters", typeof(bool));
    table.Columns["MenuOrder"].AllowDBNull = true;
    table.Columns["EditParameters"].AllowDBNull = true;

    // Keys are qualified owner names, which is why they are tested directly against objectNames
    // and then split into schema and name.
    foreach (KeyValuePair<string, IList<DbEventHandler>> entry in database.Handlers.AllValues) {
      if (!objectNames.Contains(entry.Key)) {
        continue;
      }

      TypeNameHelper.SplitQualifiedName(entry.Key, out schema, out name);

      foreach (DbEventHandler handler in entry.Value) {
        // One row per handler. Schema and Name identify the owning object, while HandlerSchema and
        // HandlerName identify the handler's target.
        table.Rows.Add(schema,
                       name,
                       handler.ColumnName,
                       handler.EventName,
                       handler.HandlerSchema,
                       handler.HandlerName,
                       handler.HandlerType,
                       handler.HandlerCode,
                       handler.TargetSheet,
                       handler.MenuOrder,
                       handler.EditParameters);

        // Handlers with a name but no database object are added so that FillTranslations keeps
        // their translations. Database-backed handlers were already added by SortDependencies.
        // None of these names adds Objects rows, because that table is already built.
        if (!string.IsNullOrEmpty(handler.HandlerName) && !handler.HasDbObject) {
          objectNames.Add(TypeNameHelper.JoinQualifiedName(handler.HandlerSchema, handler.HandlerName));
        }
      }
    }

    dataSet.Tables.Add(table);
  }

  private static void FillHandlers(this DataSet dataSet,
                                   DatabaseServerInfo database) {
    DataTable table = dataSet.Tables["Handlers"];

    if (table == null) {
      return;
    }

    foreach (System.Data.DataRow row in table.Rows) {
      string schema = row["Schema"].AsObject<string>();
      string name = row["Name"].AsObject<string>();
      DbEventHandler handler = new DbEventHandler {
        ColumnName = row["ColumnName"].AsObject<string>(),
        EventName = row["EventName"].AsObject<string>(),
        HandlerSchema = row["HandlerSchema"].AsObject<string>(),
        HandlerName = row["HandlerName"].AsObject<string>(),
        HandlerType = row["HandlerType"].AsObject<string>(),
        HandlerCode = row["HandlerCode"].AsObject<string>(),
        TargetSheet = row["TargetSheet"].AsObject<string>(),
        MenuOrder = row["MenuOrder"].AsObject<int?>(),
        EditParameters = row["EditParameters"].AsObject<bool?>(),
      };

      // A handler is linked to an existing object when its target resolves. Otherwise, if its type
      // is code, a hidden object is built from the stored type and code. In any other case Obj is
      // left unset.
      if (database.Objects.TryGetObject(handler.HandlerSchema, handler.HandlerName, out DbObject obj)) {
        handler.Obj = obj;
      } else if (handler.HandlerTypeKind == DbObjectTypeKind.Code) {
        obj = new DbObject(database, handler.HandlerSchema, handler.HandlerName) {
          ObjectType = handler.HandlerType,
          code = handler.HandlerCode,
          IsHidden = true
        };
        handler.Obj = obj;
      }

      // The handler is registered under its owning object's schema and name, not under its
      // target's.
      database.Handlers.Add(schema, name, handler);

      // ParameterValues handlers are also indexed by owner and column name in ValueSelects.
      if (handler.EventType == DbEventType.ParameterValues) {
        database.ValueSelects.Add(schema, name, handler.ColumnName, handler);
      }
    }
  }

  private static void FillTranslations(this DataSet dataSet,
                                       DatabaseServerInfo database, ISet<string> schemaNames, ISet<string> objectNames, ISet<string> columnNames) {
    DataTable table = new DataTable("Translations") { Locale = CultureInfo.InvariantCulture };
    table.Columns.Add("Schema", typeof(string));
    table.Columns.Add("Name", typeof(string));
    table.Columns.Add("ColumnName", typeof(string));
    table.Columns.Add("Language", typeof(string));
    table.Columns.Add("TranslatedName", typeof(string));

    // An empty schema, object name or column name in an entry acts as a wildcard and does not
    // filter it out. For example, an entry with only a column name is kept when any exported
    // object has that column. An entry naming an object is filtered by the qualified object name
    // alone, as a code-only handler's schema need not be the schema of any exported object.
    foreach (DescriptionEntry entry in database.Translations.entries) {
      // This check applies only to entries with a schema but no object name. For example, an entry
      // with schema S, no name and no column is dropped when no exported object is in S, but kept
      // when one is.
      if (!string.IsNullOrEmpty(entry.ObjectSchema) && string.IsNullOrEmpty(entry.ObjectName) && !schemaNames.Contains(entry.ObjectSchema)) {
        continue;
      }

      if (!string.IsNullOrEmpty(entry.ObjectName) && !objectNames.Contains(TypeNameHelper.JoinQualifiedName(entry.ObjectSchema, entry.ObjectName))) {
        continue;
      }
      // The column check uses the union of exported column and parameter names, not the columns of
      // the named object.
      if (!string.IsNullOrEmpty(entry.ColumnName) && !columnNames.Contains(entry.ColumnName)) {
        continue;
      }

      table.Rows.Add(entry.ObjectSchema,
                     entry.ObjectName,
                     entry.ColumnName,
                     entry.Language,
                     entry.Name);
    }

    dataSet.Tables.Add(table);
  }

  private static void FillTranslationsFromTable(this DataSet dataSet,
                                                DatabaseServerInfo database) {
    DataTable table = dataSet.Tables["Translations"];

    if (table == null) {
      return;
    }

    // Each row becomes an entry with the same five values; the two trailing arguments are always
    // passed as null.
    foreach (System.Data.DataRow row in table.Rows) {
      database.Translations.AddEntry(row["Schema"].AsObject<string>(),
                                           row["Name"].AsObject<string>(),
                                           row["ColumnName"].AsObject<string>(),
                                           row["Language"].AsObject<string>(),
                                           row["TranslatedName"].AsObject<string>(),
                                           null,
                                           null);
    }
  }

  /// <summary>
  /// Returns default(T) for null or DBNull and otherwise casts directly, so the stored value must
  /// already be of type T. For example, DBNull read as int? gives null, DBNull read as int gives 0,
  /// and a boxed long read as int throws InvalidCastException.
  /// </summary>
  private static T AsObject<T>(this object value) => value == null || value == System.DBNull.Value ? default(T) : (T)value;

  /// <summary>
  /// Holds the same table and column names as the string literals that the methods above pass to
  /// DataTable and to row indexers, so renaming one without the other breaks the correspondence.
  /// </summary>
  private static class SchemaNames {
    public const string DataSetName = "Database";
    public const string ObjectsTableName = "Objects";
    public const string ColumnsTableName = "Columns";
    public const string ParametersTableName = "Parameters";
    public const string HandlersTableName = "Handlers";
    public const string TranslationsTableName = "Translations";
    public const string SchemaColumn = "Schema";
    public const string NameColumn = "Name";
    public const string TypeColumn = "Type";
    public const string CodeColumn = "Code";
    public const string InsertProcedureColumn = "InsertProcedure";
    public const string UpdateProcedureColumn = "UpdateProcedure";
    public const string DeleteProcedureColumn = "DeleteProcedure";
    public const string UnderlyingTableColumn = "UnderlyingTable";
    public const string ColumnNameColumn = "ColumnName";
    public const string OrdinalPositionColumn = "OrdinalPosition";
    public const string IsPrimaryKeyColumn = "IsPrimaryKey";
    public const string IsNullableColumn = "IsNullable";
    public const string IsIdentityColumn = "IsIdentity";
    public const string IsComputedColumn = "IsComputed";
    public const string ColumnDefaultColumn = "ColumnDefault";
    public const string DataTypeColumn = "DataType";
    public const string MaxLengthColumn = "MaxLength";
    public const string PrecisionColumn = "Precision";
    public const string ScaleColumn = "Scale";
    public const string ParameterModeColumn = "ParameterMode";
    public const string EventNameColumn = "EventName";
    public const string HandlerSchemaColumn = "HandlerSchema";
    public const string HandlerNameColumn = "HandlerName";
    public const string HandlerTypeColumn = "HandlerType";
    public const string HandlerCodeColumn = "HandlerCode";
    public const string TargetSheetColumn = "TargetSheet";
    public const string MenuOrderColumn = "MenuOrder";
    public const string EditParametersColumn = "EditParameters";
    public const string ParameterValuesColumn = "ParameterValues";
    public const string LanguageColumn = "Language";
    public const string TranslatedNameColumn = "TranslatedName";
  }
}
