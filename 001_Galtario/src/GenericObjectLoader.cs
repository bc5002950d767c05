using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class GenericObjectLoader : DbLoader
{
    /// <summary>
    /// Adds no behaviour of its own; every step comes from DbLoader as inherited.
    /// </summary>
    internal GenericObjectLoader(DatabaseServerInfo db) : base(db)
    {
    }
}
