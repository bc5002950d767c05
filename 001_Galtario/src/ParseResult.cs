/*
 * Collects what parsing a query produced: statements with their scopes, projections and column
 * references, plus parameters, an exec command, lines left unparsed and named literal entries.
 * Parsing code adds to the last statement, scope and column through the Current properties.
 * ProcessStatements then resolves each projection against its scope's column references and merges
 * the results by position into one output column list. BuildSql renders everything as text, so it
 * should run after ProcessStatements, because only statements that ProcessStatements marks as
 * subqueries are printed and columnCount decides whether output columns appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal class ParseResult
{
    /// <summary>
    /// 0 means no scope has been processed yet, a number is the projection count all processed
    /// scopes agreed on, and null means two scopes differed; BuildSql lists output columns only
    /// when this holds a positive value.
    /// </summary>
    private int? columnCount = new int?(0);

    /// <summary>
    /// Output columns merged by position across every processed scope of every statement, filled by
    /// ProcessStatements.
    /// </summary>
    private readonly List<ProjectionItem> columns = new List<ProjectionItem>();

    /// <summary>
    /// Keys compare without case, so names differing only in case share one entry.
    /// </summary>
    private readonly IDictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Statements in parse order; the last one is the target of the Current properties.
    /// </summary>
    private readonly List<QueryContext> statements = new List<QueryContext>();

    private readonly IList<string> notes = new List<string>();

    /// <summary>
    /// Lines added through AppendLine; BuildSql prints them as non-parsed rules when there is no
    /// exec command.
    /// </summary>
    private readonly StringBuilder text = new StringBuilder();

    /// <summary>
    /// Named literal builders keyed without case; currentEntry points at the one chosen by the
    /// latest EnsureEntry.
    /// </summary>
    private readonly Dictionary<string, LiteralBuilder> entries = new Dictionary<string, LiteralBuilder>(StringComparer.OrdinalIgnoreCase);

    private LiteralBuilder currentEntry;

    internal bool IsParsed { get; set; }

    internal string RawText { get; set; }

    internal string ExecCommand { get; set; }

    internal bool NeedsReview { get; set; }

    internal IList<ProjectionItem> Columns => this.columns;

    internal IDictionary<string, string> Parameters => this.parameters;

    internal IList<QueryContext> Statements => this.statements;

    internal bool HasExecCommand => !string.IsNullOrEmpty(this.ExecCommand);

    /// <summary>
    /// With no exec command this needs at least one merged output column; otherwise the exec text
    /// must start with SELECT after leading whitespace, compared without case, so "  select 1"
    /// qualifies.
    /// </summary>
    internal bool IsSelectStatement => this.IsParsed && (string.IsNullOrEmpty(this.ExecCommand)
        ? this.Columns.Count > 0
        : this.ExecCommand.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase));

    internal QueryContext.StatementKind Origin { get; set; }

    internal QueryContext.ClauseKind Target { get; set; }

    /// <summary>
    /// Null until the first statement has been added.
    /// </summary>
    internal QueryContext CurrentStatement => this.statements.Count == 0 ? null : this.statements[this.statements.Count - 1];

    /// <summary>
    /// Expects the current statement to hold at least one scope, since it reads the last one by
    /// index.
    /// </summary>
    internal QueryScope CurrentSource
    {
        get
        {
            QueryContext statement = this.CurrentStatement;
            return statement == null ? null : statement.Scopes[statement.Scopes.Count - 1];
        }
    }

    /// <summary>
    /// Null when there is no statement; otherwise the last column reference of the current scope.
    /// </summary>
    internal ColumnRef CurrentReference
    {
        get
        {
            QueryScope source = this.CurrentSource;
            return source?.Columns[source.Columns.Count - 1];
        }
    }

    internal ProjectionItem CurrentColumn
    {
        get
        {
            QueryScope source = this.CurrentSource;
            return source == null ? null : source.Projections[source.Projections.Count - 1];
        }
    }

    internal IList<string> Notes => this.notes;

    internal void AppendLine(string line) => this.text.AppendLine(line);

    internal string GetText() => this.text.ToString();

    internal bool HasText() => this.text.Length > 0;

    internal void EnsureEntry(string name)
    {
        // On a hit the out argument stores the existing builder directly in currentEntry; on a
        // miss it leaves null there, which the next lines replace.
        if (this.entries.TryGetValue(name, out this.currentEntry))
            return;
        this.currentEntry = new LiteralBuilder()
        {
            Name = name
        };
        // Registering the new builder lets later calls with the same name, in any case, reuse it.
        this.entries[name] = this.CurrentEntry;
    }

    internal LiteralBuilder CurrentEntry => this.currentEntry;

    /// <summary>
    /// Returns null for unknown names and leaves currentEntry unchanged.
    /// </summary>
    internal LiteralBuilder FindEntry(string name) => this.entries.TryGetValue(name, out LiteralBuilder entry) ? entry : null;

    /// <summary>
    /// Renders sections in order: one block per subquery statement, then the exec command or the
    /// non-parsed lines, then output columns, then parameters, with a blank line before each later
    /// section.
    /// </summary>
    internal string BuildSql()
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (QueryContext context in this.statements)
        {
            // IsSubquery is set by ProcessStatements, so before it runs no statement block is
            // printed.
            if (!context.IsSubquery)
                continue;
            if (stringBuilder.Length > 0)
                stringBuilder.AppendLine();
            foreach (QueryScope scope in context.Scopes)
            {
                if (!string.IsNullOrEmpty(scope.Name))
                    stringBuilder.AppendLine(scope.Name);
                stringBuilder.AppendLine("SELECT");
                foreach (ProjectionItem item in scope.Projections)
                    stringBuilder.Append("    ").AppendLine(item.ToString());
                // FROM is written once, before the first reference that has a column and is not
                // calculated; a scope with no such reference gets no FROM line.
                bool fromWritten = false;
                foreach (ColumnRef reference in scope.Columns)
                {
                    if (reference.IsCalculated || string.IsNullOrEmpty(reference.Column))
                        continue;
                    if (!fromWritten)
                    {
                        stringBuilder.AppendLine("FROM");
                        fromWritten = true;
                    }
                    stringBuilder.Append("    ");
                    if (!string.IsNullOrEmpty(reference.Schema))
                        stringBuilder.Append(reference.Schema).Append(" ");
                    stringBuilder.AppendLine(reference.ToString());
                }
            }
            // Only the keyword is written, once after all scopes of the statement.
            if (context.IsAggregate)
                stringBuilder.AppendLine("GROUP BY");
        }
        bool listColumns;
        if (!string.IsNullOrEmpty(this.ExecCommand))
        {
            if (stringBuilder.Length > 0)
                stringBuilder.AppendLine();
            stringBuilder.AppendLine("EXEC:");
            stringBuilder.Append(this.ExecCommand);
            // Both branches list output columns only when every processed scope had the same
            // positive projection count.
            listColumns = this.columnCount.HasValue && this.columnCount.Value > 0;
        }
        else
        {
            if (this.text.Length > 0)
            {
                // Unlike the exec branch, this blank line is written even when nothing precedes
                // it.
                stringBuilder.AppendLine();
                stringBuilder.AppendLine("Non-parsed rules:");
                stringBuilder.Append(this.text.ToString());
            }
            listColumns = this.columnCount.HasValue && this.columnCount.Value > 0;
        }
        if (listColumns)
        {
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Output columns:");
            foreach (ProjectionItem column in this.columns)
            {
                IList<ColumnRef> resolved = column.ResolvedColumns;
                int count = resolved.Count;
                // With no resolved reference the bare name is printed; with one it is prefixed by
                // that reference's qualified name.
                if (count == 0)
                {
                    stringBuilder.AppendLine(column.Name);
                }
                else if (count == 1)
                {
                    stringBuilder.AppendLine(resolved[0].QualifiedName + "." + column.Name);
                }
                else
                {
                    // Several candidates mark the name as ambiguous: for name "Id" and references
                    // A and B the line is "?.Id" padded to 20 characters of name, then "A, B".
                    stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "?.{0,-20}{1}", column.Name, resolved[0]);
                    for (int index = 1; index < count; index++)
                    {
                        stringBuilder.Append(", ");
                        stringBuilder.Append(resolved[index]);
                    }
                    stringBuilder.AppendLine();
                }
            }
        }
        if (this.Parameters.Count > 0)
        {
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Parameters:");
            foreach (KeyValuePair<string, string> keyValuePair in this.Parameters)
                stringBuilder.AppendLine(keyValuePair.Key + " => " + keyValuePair.Value);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Does nothing until IsParsed is set; it marks statements as subqueries, sets columnCount and
    /// fills the merged output columns that BuildSql reads.
    /// </summary>
    internal void ProcessStatements()
    {
        if (!this.IsParsed)
            return;
        foreach (QueryContext context in this.statements)
        {
            // Any aggregate statement flags the whole result for review.
            if (context.IsAggregate)
                this.NeedsReview = true;
            foreach (QueryScope scope in context.Scopes)
            {
                // Only the first projection is checked for a wildcard; skipped scopes do not
                // affect columnCount.
                if (scope.Projections.Count == 0 || scope.Projections[0].IsWildcard)
                    continue;
                context.IsSubquery = true;
                // Scopes with 3, 3 and 2 projections move columnCount from 0 to 3, keep 3, then
                // set null; once null it stays null.
                if (this.columnCount.HasValue)
                {
                    if (this.columnCount.Value == 0)
                        this.columnCount = new int?(scope.Projections.Count);
                    else if (this.columnCount.Value != scope.Projections.Count)
                        this.columnCount = null;
                }
                // Case-sensitive lookup keyed by alias and by "Table.Column" or the bare column.
                Dictionary<string, ColumnRef> lookup = new Dictionary<string, ColumnRef>();
                List<ColumnRef> unaliased = new List<ColumnRef>();
                ColumnRef lastReference = null;
                foreach (ColumnRef reference in scope.Columns)
                {
                    if (string.IsNullOrEmpty(reference.Column))
                        continue;
                    // A column named like an alias defined in the same statement is treated as
                    // calculated and left out of resolution.
                    if (context.KnownAliases.Contains(reference.Column))
                        reference.IsCalculated = true;
                    if (reference.IsCalculated)
                        continue;
                    if (!string.IsNullOrEmpty(reference.Alias))
                        lookup[reference.Alias] = reference;
                    else
                        unaliased.Add(reference);
                    lastReference = reference;
                    string key = string.IsNullOrEmpty(reference.Table)
                        ? reference.Column
                        : reference.Table + "." + reference.Column;
                    // An unaliased reference always takes its key, overwriting earlier ones; an
                    // aliased one only takes a free key, so unaliased references win shared keys.
                    if (string.IsNullOrEmpty(reference.Alias) || !lookup.ContainsKey(key))
                        lookup[key] = reference;
                }
                for (int index = 0; index < scope.Projections.Count; index++)
                {
                    ProjectionItem item = scope.Projections[index];
                    // Expression items stay unresolved.
                    if (!item.IsExpression)
                    {
                        if (!string.IsNullOrEmpty(item.Owner))
                        {
                            // Owner, prefixed by Definition when present, is matched against
                            // aliases and qualified column keys.
                            string key = string.IsNullOrEmpty(item.Definition)
                                ? item.Owner
                                : item.Definition + "." + item.Owner;
                            if (lookup.TryGetValue(key, out ColumnRef match))
                                item.Column = match;
                        }
                        else if (unaliased.Count == 1)
                        {
                            // Without an owner, a single unaliased reference is unambiguous.
                            item.Column = unaliased[0];
                        }
                        else if (unaliased.Count > 1)
                        {
                            // Several unaliased references become candidates while Column stays
                            // null.
                            item.Columns.AddRange(unaliased);
                        }
                        else if (lookup.Count == 2)
                        {
                            // With no unaliased references, two keys is what one aliased reference
                            // produces: Table "Orders", Column "Id", Alias "o" gives keys "o" and
                            // "Orders.Id", so that reference is used.
                            item.Column = lastReference;
                        }
                    }
                    // New positions append the item; an unresolved slot is replaced by a resolved
                    // item that keeps the earlier name, so the first scope's names stay.
                    if (index >= this.columns.Count)
                    {
                        this.columns.Add(item);
                    }
                    else if (this.columns[index].Column == null && item.Column != null)
                    {
                        item.Name = this.columns[index].Name;
                        this.columns[index] = item;
                    }
                    // The name goes to the item in the slot, possibly an earlier scope's, so one
                    // output column gathers names from every scope that resolves it.
                    if (item.Column != null)
                        this.columns[index].ColumnNames.Add(item.Column.QualifiedName);
                }
            }
        }
    }
}
