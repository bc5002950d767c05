/*
 * Loads MySQL object details on demand: view DDL through SHOW CREATE VIEW and table indexes
 * through SHOW INDEX. Both AddObject overloads apply the same rules. One runs the query via
 * TryExecuteConnection with the schema and name, the other via TryExecuteReader on a given
 * command, and results go to LoadView or LoadIndex. Identifiers are placed between backticks, with
 * any embedded backtick doubled.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class MySqlObjectLoader : DbLoader
{
    internal MySqlObjectLoader(DatabaseServerInfo db) : base(db)
    {
    }

    /// <summary>
    /// Skips objects already parsed or loaded; views fetch their DDL only while their code is empty,
    /// tables fetch their indexes.
    /// </summary>
    internal override void AddObject(string schema, string name, DbObject obj)
    {
        if (obj == null || obj.IsParsed || obj.IsCodeLoaded)
        {
            return;
        }
        if (string.IsNullOrEmpty(obj.code) && obj.ObjectTypeKind == DbObjectTypeKind.View)
        {
            TryExecuteConnection(schema, name, CreateViewSqlCommand(obj), reader => LoadView(reader, obj), $@"LoadObjectCode {obj.FriendlyName}");
            // The flag is set right after the call, so a later AddObject for this object returns
            // early at the guard above.
            obj.IsCodeLoaded = true;
        }
        else if (obj.ObjectTypeKind == DbObjectTypeKind.Table)
        {
            TryExecuteConnection(schema, name, CreateIndexSqlCommand(obj), reader => LoadIndex(reader, obj), $@"LoadObjectCode {obj.FriendlyName}");
            obj.IsCodeLoaded = true;
        }
    }

    internal override void AddObject(DbCommand dbCommand, DbObject dbObject)
    {
        if (dbObject == null || dbObject.IsParsed || dbObject.IsCodeLoaded)
        {
            return;
        }
        if (string.IsNullOrEmpty(dbObject.code) && dbObject.ObjectTypeKind == DbObjectTypeKind.View)
        {
            TryExecuteReader(dbCommand, CreateViewSqlCommand(dbObject), reader => LoadView(reader, dbObject), $@"LoadObjectCode {dbObject.FriendlyName}");
            dbObject.IsCodeLoaded = true;
        }
        else if (dbObject.ObjectTypeKind == DbObjectTypeKind.Table)
        {
            TryExecuteReader(dbCommand, CreateIndexSqlCommand(dbObject), reader => LoadIndex(reader, dbObject), $@"LoadObjectCode {dbObject.FriendlyName}");
            dbObject.IsCodeLoaded = true;
        }
    }

    private static string CreateViewSqlCommand(DbObject obj)
    {
        // Example: schema a`b becomes `a``b`; the backticks around each placeholder complete the
        // quoting.
        return string.Format(CultureInfo.InvariantCulture, "SHOW CREATE VIEW `{0}`.`{1}`", QuoteIdentifier(obj.Schema), QuoteIdentifier(obj.Name));
    }

    private static string CreateIndexSqlCommand(DbObject obj)
    {
        return string.Format(CultureInfo.InvariantCulture, "SHOW INDEX FROM `{0}`.`{1}`", QuoteIdentifier(obj.Schema), QuoteIdentifier(obj.Name));
    }

    private static string QuoteIdentifier(string value)
    {
        return value?.Replace("`", "``");
    }

    private static void LoadView(IDataReader reader, DbObject obj)
    {
        // Column 1 of SHOW CREATE VIEW holds the CREATE statement; clearing IsParsed makes the new
        // text eligible for parsing again.
        obj.code = GetString(reader, 1);
        obj.IsParsed = false;
    }

    private static void LoadIndex(IDataReader reader, DbObject obj)
    {
        // Column 1 of SHOW INDEX is Non_unique, so only rows with value 1 go on; unique and
        // primary key indexes add nothing here.
        if (GetInt(reader, 1) != 1)
        {
            return;
        }

        var schema = obj.Schema;
        var indexName = GetString(reader, 2);
        var index = obj.CreateChildObject(schema, indexName, KeyConstraintKind.Index, null);
        // If the returned child is not an Index, the row adds no column.
        if (index.Type != KeyConstraintKind.Index)
        {
            return;
        }

        // Columns 3 and 4 are Seq_in_index and Column_name; a two-column index yields two rows
        // with positions 1 and 2, each adding one column.
        var position = GetInt(reader, 3);
        var columnName = GetString(reader, 4);
        index.AddColumn(columnName, position, 0, null);
    }
}
