/*
 * A subclass supplies a map from type names to DbType, built lazily once under a lock shared by
 * all instances. Names not in the map give DbType.Object.
 */
using System.Collections.Generic;
using System.Data;

internal abstract class DbTypeLookup
{

    #region Objects
    private Dictionary<string, DbType> _sqldbtypes;
    private static readonly object _syncRoot = new object();
    #endregion

    protected DbTypeLookup()
    {
    }

    protected internal abstract Dictionary<string, DbType> BuildTypeMap();

    internal DbType GetDbType(string typeName)
    {
        lock (_syncRoot)
        {
            if (_sqldbtypes == null)
                _sqldbtypes = BuildTypeMap();
        }

        DbType dbType;
        // Map keys must be lowercase, since the name is lowered before lookup.
        if (_sqldbtypes.TryGetValue(typeName.ToLowerInvariant(), out dbType))
            return dbType;

        return DbType.Object;
    }

}
