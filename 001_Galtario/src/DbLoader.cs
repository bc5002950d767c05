using System.Data;
using System.Data.Common;

/// <summary>Loads the objects of a database from its catalog.</summary>
internal abstract class DbLoader
{
    private readonly DatabaseServerInfo database;

    internal DatabaseServerInfo Database { get { return database; } }

    internal DbLoader(DatabaseServerInfo db)
    {
        database = db;
    }

    protected virtual string ResolveSchemaName(string objectType, string name)
    {
        return null;
    }

    internal virtual void AddObject(string schema, string name, DbObject2 obj)
    {
    }

    internal virtual void AddObject(DbCommand dbCommand, DbObject2 dbObject)
    {
    }

    protected virtual void ReadObjects(IDataReader reader)
    {
    }

    protected virtual void ReadDefinitions(IDataReader reader)
    {
    }

    protected virtual void OnSqlDataWarehouseLoad()
    {
    }
}
