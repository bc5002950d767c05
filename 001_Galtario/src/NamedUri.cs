/*
 * Pairs a name with a URI and an enabled flag, as plain settable properties with no checks, and
 * the debugger shows name and URL.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

[DebuggerDisplay("{Name} : {Url}")]
internal class NamedUri
{
	private String _name;
	private Uri _url;
	private Boolean _isEnabled;
	
	internal String Name
	{
		get { return this._name; }
		set { this._name = value; }
	}

	internal Uri Url
	{
		get { return this._url; }
		set { this._url = value; }
	}

	internal Boolean IsEnabled
	{
		get { return this._isEnabled; }
		set { this._isEnabled = value; }
	}
}
