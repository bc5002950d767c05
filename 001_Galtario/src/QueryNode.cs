/*
 * Holds one node of a parsed filter tree: its token kind, data type, raw value, parent link and
 * ordered children, which the SQL translator reads by index.
 */
using System.Collections.Generic;


[System.Diagnostics.DebuggerDisplay("{Value} ({NodeType})")]
internal class QueryNode
{
	private QueryNode parent;
	private FormulaTokenKind nodeType;
	private JsonTokenKind dataType;
	private object nodeValue;

	internal QueryNode Parent { get => parent; set => parent = value; }

	internal FormulaTokenKind NodeType { get => nodeType; set => nodeType = value; }

	internal JsonTokenKind DataType { get => dataType; set => dataType = value; }

	internal object Value { get => nodeValue; set => nodeValue = value; }

	internal List<QueryNode> Children
	{
		get => children;
	}

	/// <summary>
	/// The list is created once and exposed without a setter, so callers add children through
	/// Children.
	/// </summary>
	private readonly List<QueryNode> children = new System.Collections.Generic.List<QueryNode>();
}
