using System.Data;
using System.Data.Common;
using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class TableObjectLoader : DbLoader
{
    internal TableObjectLoader(DatabaseServerInfo db) : base(db)
    {
    }

    /// <summary>
    /// Expects columns 0 and 1 as schema and name, 2 as object type and 3 as code text.
    /// </summary>
    protected override void ReadObjects(IDataReader reader)
    {
        var obj = new DbObject(Database, GetString(reader, 0), GetString(reader, 1))
        {
            ObjectType = GetString(reader, 2),
            code = GetString(reader, 3),
        };
        // Added before column import, so the object sits in the collection even when import works
        // only on tables.
        Database.Objects.Add(obj);
        if (obj.ObjectTypeKind == DbObjectTypeKind.Table)
        {
            // For tables, the code is handed over as the source from which columns are imported.
            SchemaImporter.ImportColumns(obj, obj.code);
        }
    }

    protected override void ReadDefinitions(IDataReader reader)
    {
        DbObject obj;

        var name = GetString(reader, 2);
        // Looks up by name alone with a null schema; a name with no loaded object is skipped.
        if (Database.Objects.TryGetObject(null, name, out obj))
        {
            var definition = GetString(reader, 3);
            SchemaImporter.ImportIndex(obj, definition);
        }
    }

    protected override void OnCatalogLoaded()
    {
        foreach (var table in Database.Objects.Tables)
        {
            // Re-processes every table from its stored code once the catalog is loaded.
            SchemaImporter.ImportConstraints(table, table.code);
        }
    }
}
