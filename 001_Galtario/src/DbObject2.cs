/// <summary>A table, view, procedure or function of a database.</summary>
class DbObject2 : DatabaseObject
{
    internal DbObject2(DatabaseServerInfo database, string schema, string name) : base(database, schema, name)
    {
    }
}
