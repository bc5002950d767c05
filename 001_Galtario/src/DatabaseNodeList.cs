/// <summary>
/// Databases of a server, keyed by friendly name.
/// </summary>
class DatabaseNodeList : ObjectCollection<DatabaseNode>
{
    internal DatabaseNodeList() : base(new ObjectNameComparer())
    {
    }

    internal void AddNode(DatabaseNode node)
    {
        Add(node.FriendlyName, node);
    }
}
