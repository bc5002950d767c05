/*
 * Holds one name and value pair. Value is an untyped object, so callers cast it themselves.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

[DebuggerDisplay("{Name} : {Value}")]
internal class ODataProperty
{
	private string _name;
	private Object _value;

	internal string Name
	{
		get { return this._name; }
		set { this._name = value; }
	}

	internal Object Value
	{
		get { return this._value; }
		set { this._value = value; }
	}
}
