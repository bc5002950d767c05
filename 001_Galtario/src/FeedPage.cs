using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Paging details of a result feed: its id, context link, item count and link to the next page.
/// </summary>
[DebuggerDisplay("{Id} : {ContextLink}")]
internal class FeedPage
{
	private Uri _id;
	private Uri _contextLink;
	private long _itemCount;
	private Uri _nextLink;
	private long? _count;

	internal Uri Id
	{
		get { return this._id; }
		set { this._id = value; }
	}

	internal Uri ContextLink
	{
		get { return this._contextLink; }
		set { this._contextLink = value; }
	}

	internal long ItemCount
	{
		get { return this._itemCount; }
		set { this._itemCount = value; }
	}

	internal Uri NextLink
	{
		get { return this._nextLink; }
		set { this._nextLink = value; }
	}

	internal long? Count
	{
		get { return this._count; }
		set { this._count = value; }
	}
}
