using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class TriggerLoader : DbLoader
{
    /// <summary>
    /// Adds no behaviour of its own; every step comes from DbLoader as inherited.
    /// </summary>
    internal TriggerLoader(DatabaseServerInfo db) : base(db)
    {
    }
}
