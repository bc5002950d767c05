/// <summary>
/// A database entry that owns its own object catalogue.
/// </summary>
class DatabaseNode : DatabaseObject {
    internal DatabaseNode(DatabaseServerInfo serverInfo) : base(serverInfo) {
    }

    internal DatabaseNode(DatabaseServerInfo serverInfo, string name, string alias) : base(serverInfo, name, alias) {
    }

    internal ObjectCatalog Objects { get; } = new ObjectCatalog();
}
