/*
 * Loads Oracle object DDL on demand through dbms_metadata.GET_DDL, selected from DUAL with the
 * object type, name and schema passed as string literals. The first result column becomes the
 * object's code, and the object is marked unparsed. Once the catalog is loaded, object column
 * layouts are checked.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class OracleObjectLoader : DbLoader
{
    internal OracleObjectLoader(DatabaseServerInfo db) : base(db)
    {
    }

    protected override void OnCatalogLoaded()
    {
        CheckObjectColumnLayouts();
    }

    /// <summary>
    /// Fetches DDL only for views, procedures and functions whose code is still empty and not
    /// yet loaded.
    /// </summary>
    internal override void AddObject(string schema, string name, DbObject obj)
    {
        // An object is skipped once it has any code at all; only views, procedures and functions
        // are fetched, and other kinds fall through the switch.
        if (obj == null || !string.IsNullOrEmpty(obj.code) || obj.IsCodeLoaded)
        {
            return;
        }
        switch (obj.ObjectTypeKind)
        {
            case DbObjectTypeKind.View:
            case DbObjectTypeKind.Procedure:
            case DbObjectTypeKind.Function:
                TryExecuteConnection(schema, name, CreateViewSqlCommand(obj), reader => LoadView(reader, obj), $@"LoadObjectCode {obj.FriendlyName}");
                obj.IsCodeLoaded = true;
                break;
        }
    }

    internal override void AddObject(DbCommand dbCommand, DbObject dbObject)
    {
        // Unlike the other overload, any kind except tables is fetched, an already parsed object
        // is skipped, and IsCodeLoaded is not set afterwards.
        if (dbObject == null || dbObject.ObjectTypeKind == DbObjectTypeKind.Table || dbObject.IsParsed)
        {
            return;
        }
        if (!string.IsNullOrEmpty(dbObject.code) || dbObject.IsCodeLoaded)
        {
            return;
        }
        TryExecuteReader(dbCommand, CreateViewSqlCommand(dbObject), reader => LoadView(reader, dbObject), $@"LoadObjectCode {dbObject.FriendlyName}");
    }

    private static string CreateViewSqlCommand(DbObject obj)
    {
        return string.Format(CultureInfo.InvariantCulture, "SELECT dbms_metadata.GET_DDL('{0}', '{1}', '{2}') FROM DUAL", QuoteLiteral(obj.ObjectType), QuoteLiteral(obj.Name), QuoteLiteral(obj.Schema));
    }

    private static string QuoteLiteral(string value)
    {
        // Doubling single quotes keeps a value inside its literal: a'b becomes a''b.
        return value?.Replace("'", "''");
    }

    private static void LoadView(IDataReader reader, DbObject obj)
    {
        obj.code = GetString(reader, 0);
        obj.IsParsed = false;
    }
}
