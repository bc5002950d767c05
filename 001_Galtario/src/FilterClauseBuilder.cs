/*
 * Turns a filter expression string into a SQL condition fragment. The constructor parses the
 * filter, rejects parse errors with 406 Not Acceptable, and then walks the tree recursively from
 * the root. Operators and functions are rendered through dialect format strings, with each child's
 * SQL substituted in order. Quoted text, booleans and date or time values become ODBC parameters
 * appended to the caller's list, numbers are written inline, and bare names resolve to columns of
 * the entity type or its parent.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Net;


internal class FilterClauseBuilder
{
	private readonly SqlDialect dialect;
	private readonly DerivedEntityType entityType;
	private readonly string tableAlias;
	/// <summary>
	/// Formatted with a parameter's zero-based index in the list to produce the marker written into
	/// the SQL.
	/// </summary>
	private readonly string placeholderFormat;
	/// <summary>
	/// Supplied and kept by the caller, and appended to as values are bound, so its count drives
	/// parameter naming and placeholder indexes.
	/// </summary>
	private readonly IList<OdbcParameter> parameters;
	private string sql;

	internal string Sql { get => sql; set => sql = value; }

	internal FilterClauseBuilder(SqlDialect dialect, DerivedEntityType entityType, string tableAlias, string filter, IList<OdbcParameter> parameters, string placeholderFormat)
	{
		this.dialect = dialect;
		this.entityType = entityType;
		this.tableAlias = tableAlias;
		this.parameters = parameters;
		this.placeholderFormat = placeholderFormat;
		// Parsing happens before any translation, so a malformed filter adds no parameters to the
		// list.
		QueryParser parser = new QueryParser(filter);

		if (parser.HasErrors)
		{
			throw new HttpStatusException(HttpStatusCode.NotAcceptable);
		}

		// Handles the case where a column is equal to null.
		Sql = sqlFilter(parser.Root)?.Replace(" = NULL", " IS NULL");
	}

	/// <summary>
	/// Recursive translation: value nodes become literals, parameters or columns, and other nodes
	/// format their children's SQL into the dialect's template for their name.
	/// </summary>
	private string sqlFilter(QueryNode node)
	{
		string name; string format;

		if (node is null)
		{
			return null;
		}

		if (node.NodeType == FormulaTokenKind.Value)
		{
			return TranslateValue(node);
		}

		name = (string)node.Value;

		// A function node with no name is a parenthesised group, and only its first child is
		// translated.
		if (string.IsNullOrEmpty(name) && node.NodeType == FormulaTokenKind.Function)
		{
			return "(" + sqlFilter(node.Children[0]) + ")";
		}

		// An empty format means the dialect has no template for this name, so it is handled as a
		// lambda path instead.
		format = dialect.TranslateFunction(name);

		if (string.IsNullOrEmpty(format))
		{
			return sqlWhere(node);
		}

		// Functions with more than three children, and node kinds not listed here, reach the 406
		// at the end.
		switch (node.NodeType)
		{
		case FormulaTokenKind.UnaryOperator:
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, sqlFilter(node.Children[0]));

		case FormulaTokenKind.BinaryOperator:
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, sqlFilter(node.Children[0]), sqlFilter(node.Children[1]));

		case FormulaTokenKind.Function:
			switch (node.Children.Count)
			{
			case 0:
				return format;
			case 1:
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, sqlFilter(node.Children[0]));
			case 2:
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, sqlFilter(node.Children[0]), sqlFilter(node.Children[1]));
			case 3:
				return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, sqlFilter(node.Children[0]), sqlFilter(node.Children[1]), sqlFilter(node.Children[2]));
			}

			break;
		}

		throw new HttpStatusException(HttpStatusCode.NotAcceptable);
	}

	internal string TranslateValue(QueryNode node)
	{
		var value = node.Value;

		if (value is null)
		{
			return "NULL";
		}

		// Strings are enumerable too, so they are excluded here, and only collections such as
		// lists are rejected.
		if (value is System.Collections.IEnumerable && !(value is string))
		{
			throw new HttpStatusException(HttpStatusCode.NotAcceptable);
		}

		return sqlValue(node);
	}

	private string sqlValue(QueryNode node)
	{
		bool quoted; NavigationMapping mapping; double number; DateTimeOffset dateTimeOffset; TimeSpan timeSpan; DateTime dateTime;
		string value = (string)node.Value;

		// A value wrapped in double quotes is bound as the text between them.
		quoted = value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal);

		if (quoted)
		{
			// For example, "abc" binds the text abc as a parameter.
			return parametricValue(value.Substring(1, value.Length - 2));
		}

		if (value.StartsWith("'", StringComparison.Ordinal))
		{
			if (value.Length < 2 || !value.EndsWith("'", StringComparison.Ordinal))
			{
				throw new HttpStatusException(HttpStatusCode.NotAcceptable);
			}

			// Doubled single quotes are unescaped, so 'O''Brien' binds O'Brien.
			return parametricValue(value.Substring(1, value.Length - 2).Replace("''", "'"));
		}

		switch (value)
		{
		case "FALSE":
		case "False":
		case "false":
			return parametricValue(false);

		case "TRUE":
		case "True":
		case "true":
			return parametricValue(true);

		case "null":
			return "NULL";
		}

		// Integers are checked first and kept verbatim, so 42 is written as 42.
		if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
		{
			return value;
		}

		if (double.TryParse(value, NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out number))
		{
			// Non-integer numbers are re-rendered, so 1e3 parses as 1000 and is written as 1000.
			return number.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
		}

		if (DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeOffset))
		{
			return parametricValue(dateTimeOffset);
		}

		if (TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out timeSpan))
		{
			return parametricValue(timeSpan);
		}

		if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out dateTime))
		{
			return parametricValue(dateTime);
		}

		// Anything that is not a literal must name a column of the entity or, failing that, of its
		// parent type, qualified with the table alias.
		if (entityType.TryGetChild(value, out mapping))
		{
			return tableAlias + "." + mapping.DatabaseField.DelimitedName;
		}

		if (entityType.ParentType != null && entityType.ParentType.TryGetChild(value, out mapping))
		{
			return tableAlias + "." + mapping.DatabaseField.DelimitedName;
		}

		// An unresolved name gives 400 Bad Request carrying the offending text.
		throw new HttpStatusException(HttpStatusCode.BadRequest, value);
	}

	private string parametricValue(object value)
	{
		// With two parameters already in the list, the name is built from 2, the parameter is
		// added, and the placeholder is formatted with 2, so marker and position agree.
		string name = string.Format(System.Globalization.CultureInfo.InvariantCulture, dialect.ParameterFormat, parameters.Count);

		parameters.Add(new OdbcParameter(name, value));

		return string.Format(System.Globalization.CultureInfo.InvariantCulture, placeholderFormat, parameters.Count - 1);
	}

	private static string sqlWhere(QueryNode node)
	{
		string name = (string)node.Value;

		// Path suffixes are matched case-insensitively, so /ANY and /any both route here.
		if (name.EndsWith("/any", StringComparison.OrdinalIgnoreCase))
		{
			return sqlLambdaAny(node);
		}

		if (name.EndsWith("/all", StringComparison.OrdinalIgnoreCase))
		{
			return sqlLambdaAll(node);
		}

		throw new HttpStatusException(HttpStatusCode.NotAcceptable);
	}

	private static string sqlLambdaAll(QueryNode node)
	{
#pragma warning disable MA0079 // Include an exception as the inner exception when creating a new exception
		throw new HttpStatusException(HttpStatusCode.NotAcceptable);
#pragma warning restore MA0079 // Include an exception as the inner exception when creating a new exception
	}

	private static string sqlLambdaAny(QueryNode node)
	{
#pragma warning disable MA0079 // Include an exception as the inner exception when creating a new exception
		throw new HttpStatusException(HttpStatusCode.NotAcceptable);
#pragma warning restore MA0079 // Include an exception as the inner exception when creating a new exception
	}
}
