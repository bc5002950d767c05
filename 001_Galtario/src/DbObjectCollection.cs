using System.Collections.Generic;

/// <summary>
/// Items are kept in DbObjectComparer order, that is by schema and then name.
/// </summary>
internal class DbObjectCollection : ObjectCollection<DbObjectItem>
{
    internal DbObjectCollection() : base(new DbObjectComparer())
    {
    }
    /// <summary>
    /// Gets or sets the value indicating whether loaded or not.
    /// </summary>
    internal bool Loaded
    {
        get { return (loaded); }
        set { loaded = value; }
    }
    private bool loaded = default;
    internal void ClearObjects(bool isClear)
    {
        // When isClear is true only the loaded DbObjects are dropped; the items, their schema and
        // name, and Loaded all stay, so the catalog listing survives.
        if (isClear)
        {
            foreach (DbObjectItem managementObject in Objects)
                managementObject.ClearDbObject();
            return;
        }
        // Otherwise every item is removed and the collection is marked as not loaded.
        Clear();
        Loaded = false;
    }
    /// <summary>
    /// Add an item to the collection.
    /// </summary>
    /// <param name="item"></param>
    internal void AddObject(DbObjectItem item)
    {
        // The key is taken from DbObject, so item.DbObject must be set before adding.
        Add(item.DbObject.FriendlyName, item);
    }
    /// <summary>
    /// Gets item list by specified type.
    /// </summary>
    /// <param name="type">Item type</param>
    /// <returns>Item list</returns>
    internal IList<DbObjectItem> GetObjectsByCategory(WorkbookSection type)
    {
        List<DbObjectItem> result = new List<DbObjectItem>();
        foreach (DbObjectItem target in Objects)
        {
            // Category is worked out from OrdinalPosition on every call, so the result follows the
            // current ordinal values.
            if (target.Category == type) result.Add(target);
        }
        return (result);
    }
}
