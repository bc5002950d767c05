using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

/// <summary>
/// Contains a set of database updates.
/// </summary>
/// 
/// <remarks>
/// The cache is used to collect bulk updates to database objects.
/// </remarks>
internal class ValueCache
{
	#region Class Members

	/// <summary>
	/// Database that this cache belongs to.
	/// </summary>
	readonly DatabaseServerInfo database;

	/// <summary>
	/// Private collection that holds the updated properties.
	/// </summary>
	readonly Dictionary<string, IList<DbEventHandler>> transactionList = new Dictionary<string, IList<DbEventHandler>>();

	#endregion

	#region Constructors
	
	/// <summary>
	/// This constructor is used to create a ValueCache.
	/// </summary>
	/// <param name="database">
	/// The database object that this cache belongs to.
	/// </param>
	internal ValueCache(DatabaseServerInfo database)
	{
		this.database = database;
	}

	#endregion

	#region Internal Methods

	/// <summary>
	/// Method resets the cache to an empty state.
	/// </summary>
	internal void ClearValues()
	{
		// Lists already handed out as read-only views keep their contents, because clearing drops
		// only the dictionary's references to them.
		transactionList.Clear();
	}

	/// <summary>
	/// Method used to set a property inside the cache.
	/// </summary>
	/// <param name="objectID">
	/// Object that this node belongs to.
	/// </param>
	/// <param name="propertyName">
	/// The name of the property.
	/// </param>
	/// <param name="property">
	/// The node to set in the list.
	/// </param>
	internal void Add(string objectID, string propertyName, DbEventHandler property)
	{
		DbObject node;
		// ParentObj is assigned only when the object is found; otherwise the node is still stored,
		// with ParentObj left as it was.
		if (Database.Objects.TryGetObject(objectID, propertyName, out node))
		{
			property.ParentObj = node;
		}

		// Both adding and lookup build the key through JoinQualifiedName, so a string passed to
		// Get(key) or TryGetValues(key) must be in the same joined form to match.
		string key = TypeNameHelper.JoinQualifiedName(objectID, propertyName);

		IList<DbEventHandler> list;
		// The first value for a key creates its list; later values for the same object and
		// property are appended in call order, and duplicates are kept.
		if (!transactionList.TryGetValue(key, out list))
		{
			list = new List<DbEventHandler>();
			transactionList[key] = list;
		}
		list.Add(property);
	}

	/// <summary>
	/// Method to obtain a list of properties that match the objectID and property name.
	/// </summary>
	/// <param name="objectID">The objectID of the object to search for.</param>
	/// <param name="propertyName">Name of the property to search for</param>
	/// <returns>
	/// Returns a read-only list of property nodes that match the objectID and property name, or null.
	/// </returns>
	internal IList<DbEventHandler> GetValues(string objectID, string propertyName)
	{
		IList<DbEventHandler> result;

		if (TryGetValues(objectID, propertyName, out result))
		{
			return result;
		}
		return null;
	}

	/// <summary>
	/// Method to obtain a list of properties that match the key.
	/// </summary>
	/// <param name="key">Key that identifies the properties to return.</param>
	/// <returns>
	/// Returns a read-only list of property nodes that match the key, or null.
	/// </returns>
	internal IList<DbEventHandler> Get(string key)
	{
		IList<DbEventHandler> result;

		if (TryGetValues(key, out result))
		{
			return result;
		}
		return null;
	}

	/// <summary>
	///  Method to obtain a list of properties that match the objectID and property name.
	/// </summary>
	/// <param name="objectID">The objectID of the object to search for.</param>
	/// <param name="propertyName">Name of the property to search for</param>
	/// <param name="result">Property nodes that match the key</param>
	/// <returns>True if properties match the key.</returns>
	internal bool TryGetValues(string objectID, string propertyName, out IList<DbEventHandler> result)
	{
		string key = TypeNameHelper.JoinQualifiedName(objectID, propertyName);

		return TryGetValues(key, out result);
	}

	/// <summary>
	/// Method to obtain a list of properties that match the key.
	/// </summary>
	/// <param name="key">Key that identifies the properties to return.</param>
	/// <param name="result">The read-only list of properties that match the key.</param>
	/// <returns>
	/// True if properties match the key
	/// </returns>
	internal bool TryGetValues(string key, out IList<DbEventHandler> result)
	{
		// On a miss the out value is the dictionary's default, null, and GetValues passes that
		// null on to its caller.
		if (!transactionList.TryGetValue(key, out result))
		{
			return false;
		}

		// ReadOnlyCollection wraps the stored list rather than copying it, so the caller sees
		// later AddValue calls for this key but cannot add or remove entries itself.
		result = new ReadOnlyCollection<DbEventHandler>(result);

		return true;
	}

	#endregion

	#region Internal Properties

	/// <summary>
	/// Get the database that this cache belongs to.
	/// </summary>
	internal DatabaseServerInfo Database
	{
		get
		{
			return database;
		}
	}

	/// <summary>
	/// Get the collection of updated objects and their properties.
	/// </summary>
	internal IDictionary<string, IList<DbEventHandler>> AllValues
	{
		// The read-only dictionary blocks adding or removing keys, but each value is the stored
		// mutable list itself, not a read-only wrapper.
		get
		{
			// lets not give the caller the chance to change the values. 
			return new ReadOnlyDictionary<string, IList<DbEventHandler>>(transactionList);
		}
	}

	#endregion
}
