using Galtario.Data.DbModel;

// ReSharper disable once CheckNamespace

internal class SchemaLoader : DbLoader
{
    internal SchemaLoader(DatabaseServerInfo db) : base(db)
    {
    }

    /// <summary>
    /// Only checks column layouts once the catalog is loaded; nothing else is overridden.
    /// </summary>
    protected override void OnCatalogLoaded()
    {
        CheckObjectColumnLayouts();
    }
}
