/*
 * Trims the last underscore suffix from function names during name resolution; every other object
 * type's name is returned as given.
 */
using System;
using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class FunctionNameResolver : DbLoader
{
    internal FunctionNameResolver(DatabaseServerInfo db) : base(db)
    {
    }

    protected override string ResolveObjectName(string objectType, string name)
    {
        if (string.Equals(objectType, "FUNCTION", StringComparison.OrdinalIgnoreCase))
        {
            var index = name.LastIndexOf('_');
            // E.g. "sum_1" gives "sum"; an underscore found only at index 0 leaves the name whole.
            if (index > 0)
            {
                return name.Substring(0, index);
            }
        }
        return name;
    }
}
