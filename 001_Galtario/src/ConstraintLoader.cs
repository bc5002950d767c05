/*
 * Loader bound to a database server, adding no behaviour beyond its DbLoader base.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class ConstraintLoader : DbLoader
{
    internal ConstraintLoader(DatabaseServerInfo db) : base(db)
    {
    }
}
