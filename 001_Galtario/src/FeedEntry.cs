/*
 * Holds one feed entry: its entity type, edit link and property list. The constructor starts
 * Properties as an empty list, so it is non-null until a caller replaces it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

[DebuggerDisplay("{EditLink}")]
internal class FeedEntry
{
	private EntityType _type;

	private Uri _editLink;

	private IList<ODataProperty> _properties;
	
	internal EntityType Type
	{
		get { return this._type; }
		set { this._type = value; }
	}

	internal Uri EditLink
	{
		get { return this._editLink; }
		set { this._editLink = value; }
	}

	internal IList<ODataProperty> Properties
	{
		get {
			return this._properties;
		}

		set { this._properties = value; }
	}
	
	internal FeedEntry()
	{
		this.Properties = new List<ODataProperty>();
	}
}
