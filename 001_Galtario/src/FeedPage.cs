using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Paging details of a result feed: its id, link to the next page, item count and own link.
/// </summary>
[DebuggerDisplay("{Id} : {NextPageLink}")]
internal class FeedPage
{
	private Uri _id;
	private Uri _nextPageLink;
	private long _itemCount;
	private Uri _selfLink;
	private long? _count;

	internal Uri Id
	{
		get { return this._id; }
		set { this._id = value; }
	}

	internal Uri NextPageLink
	{
		get { return this._nextPageLink; }
		set { this._nextPageLink = value; }
	}

	internal long ItemCount
	{
		get { return this._itemCount; }
		set { this._itemCount = value; }
	}

	internal Uri SelfLink
	{
		get { return this._selfLink; }
		set { this._selfLink = value; }
	}

	internal long? Count
	{
		get { return this._count; }
		set { this._count = value; }
	}
}
