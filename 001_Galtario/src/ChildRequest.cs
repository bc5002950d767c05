/*
 * Holds one expanded navigation as the request translator fills it: the navigation and its target
 * type, an address made of the service root plus the target set, the selected or key columns, the
 * parent's parameters copied ahead of its own, and deeper expansions in Children.
 */
using System.Collections.Generic;

/// <summary>
/// One $expand level: the command that reads the related rows, and the rows read, grouped by the
/// tab-joined values of the navigation's target columns.
/// </summary>
internal class ChildRequest : DbCommandInfo
{
    private string url;
    private ComplexTypeNavigation navigation;
    private DerivedEntityType entityType;
    private bool isReference;
    /// <summary>
    /// Holds the selected or key columns first, then each navigation target column that is not
    /// already present.
    /// </summary>
    private readonly List<NavigationMapping> columns = new List<NavigationMapping>();
    private readonly List<ChildRequest> children = new List<ChildRequest>();
    private readonly Dictionary<string, IList<FeedEntry>> results = new Dictionary<string, IList<FeedEntry>>();
    private readonly List<int> keyIndexes = new List<int>();
    internal string Url { get { return url; } set { url = value; } }
    internal ComplexTypeNavigation Navigation { get { return navigation; } set { navigation = value; } }
    internal DerivedEntityType EntityType { get { return entityType; } set { entityType = value; } }
    internal bool IsReference { get { return isReference; } set { isReference = value; } }
    /// <summary>
    /// Reads false, rather than throwing, while Navigation is still unset.
    /// </summary>
    internal bool IsCollection { get { return navigation != null && navigation.IsCollection; } }
    internal List<NavigationMapping> Columns { get { return columns; } }
    internal List<ChildRequest> Children { get { return children; } }
    internal Dictionary<string, IList<FeedEntry>> Results { get { return results; } }
    internal List<int> KeyIndexes { get { return keyIndexes; } }
}
