using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class PlainObjectLoader : DbLoader
{
    /// <summary>
    /// Adds no behaviour of its own; every step comes from DbLoader as inherited.
    /// </summary>
    internal PlainObjectLoader(DatabaseServerInfo db) : base(db)
    {
    }
}
