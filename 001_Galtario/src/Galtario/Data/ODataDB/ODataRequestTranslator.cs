/*
 * Translates the address of an OData read into SQL on a QueryRequest. The constructor parses the
 * path and query options and sends a lone function-import segment to BuildFunctionCall. Otherwise
 * it walks the entity set, keys and navigations, and each navigation folds the conditions gathered
 * so far into an EXISTS subquery on the previous alias. It then adds $filter and $search, picks
 * the count, raw value, $ref or full select, builds $expand child requests recursively, and
 * applies ordering and paging. Every step shares the alias counter and the request's parameter
 * list, so aliases stay unique and placeholder indexes match parameter positions.
 */
namespace Galtario.Data.ODataDB {
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.Globalization;
    using System.Net;
    using System.Text;
    using Galtario.Data.DatabaseConnect;

    /// <summary>
    /// Turns the address of a read request into the command of a QueryRequest.
    /// </summary>
    internal class ODataRequestTranslator {
        private readonly QueryRequest request;
        private readonly RequestState state;
        private readonly SqlDialect dialect;
        /// <summary>
        /// A format string that takes a parameter's index and yields the placeholder written into
        /// SQL text; dialect.ParameterFormat, given the same index, yields the parameter's name.
        /// </summary>
        private readonly string placeholderFormat;
        /// <summary>
        /// One counter serves the whole request, nested expansions included, so no two tables in
        /// the text share an alias.
        /// </summary>
        private int aliasCount;

        /// <summary>
        /// Reads the entity set, keys and navigations of the path and the query options, and sets
        /// the select command (or the count or value command) with its parameters on the request.
        /// Every table gets an alias, T0 for the first; the rows a navigation leads to are those
        /// related to the rows selected so far, written as an EXISTS condition on the previous
        /// table.
        /// </summary>
        internal ODataRequestTranslator(QueryRequest request) {
            this.request = request;
            this.state = request.State;
            this.dialect = state.Connection.Descriptor;
            this.placeholderFormat = state.Connection.GetParameterPrefix();

            QueryOptions options = new QueryOptions(request.Url, state.ServiceRoot);
            // Empty segments, such as those from a trailing or doubled slash, are dropped before
            // any segment is read.
            List<string> segments = options.PathSegments.FindAll(item => item.Length > 0);
            // Option errors are checked only after the path is split: a bad query answers 400 with
            // the query text, and an empty path answers 404.
            if (options.HasError) throw new HttpStatusException(HttpStatusCode.BadRequest, request.Url.Query);
            if (segments.Count == 0) throw new HttpStatusException(HttpStatusCode.NotFound, request.Url.AbsolutePath);

            string name;
            EntityType set;
            var keys = new List<KeyValuePair<string, object>>();
            Descriptor import;
            // The first segment gives the set or function name and any keys; Orders(5) yields
            // Orders and one positional key 5, and a malformed segment answers 404.
            if (!TryParseFunctionCall(segments[0], out name, keys))
                throw new HttpStatusException(HttpStatusCode.NotFound, segments[0]);
            // A function import is taken only when it is the whole path; otherwise the name must
            // be an entity set that has a base type.
            if (segments.Count == 1 && state.Container.TryGetMember(name, out import) && import.Kind == SchemaElementKind.Function) {
                BuildFunctionCall((DataBinding)import, keys);
                return;
            }
            if (!state.Container.TryGetEntityType(name, out set) || set.BaseType == null)
                throw new HttpStatusException(HttpStatusCode.NotFound, segments[0]);

            DerivedEntityType type = set.BaseType;
            // The root table is always T0, because the counter starts at zero.
            string alias = NextAlias();
            string from = type.DatabaseObject.DelimitedName + " " + alias;
            var where = new StringBuilder();
            AppendKeys(type, keys, alias, where, request.Parameters);
            // Keys on the root segment select a single row.
            request.IsSingle = keys.Count > 0;
            // This is set once a segment names a column; after that, only $value may follow.
            NavigationMapping property = null;

            for (int i = 1; i < segments.Count; i++) {
                string segment = segments[i];
                // $count needs a collection: no keys and no column segment.
                if (segment == "$count" && !request.IsSingle && property == null) {
                    request.IsCount = true;
                } else if (segment == "$value" && property != null) {
                    request.IsRawValue = true;
                } else if (segment == "$ref" && property == null) {
                    request.IsReference = true;
                } else {
                    ComplexTypeNavigation navigation;
                    keys.Clear();
                    // Nothing may follow a column, $count or $ref; every other segment must parse
                    // as a name with optional keys.
                    if (property != null || request.IsCount || request.IsReference || !TryParseFunctionCall(segment, out name, keys))
                        throw new HttpStatusException(HttpStatusCode.NotFound, segment);
                    if (type.TryGetChild(name, out navigation)) {
                        Property binding = null;
                        // For Customers(1)/Orders, from is Customers T0 and where holds the key
                        // test on T0. The condition becomes EXISTS (SELECT 1 FROM Customers T0
                        // WHERE T0.source = T1.target AND (key test)), and the query then moves on
                        // to Orders T1.
                        set = TargetSet(set, navigation, ref binding);
                        request.NavigationSource = binding;
                        string next = NextAlias();
                        string condition = BuildRelation(navigation, from, alias, next, where.ToString());
                        where.Clear();
                        where.Append(condition);
                        type = (DerivedEntityType)navigation.TargetType;
                        alias = next;
                        from = type.DatabaseObject.DelimitedName + " " + alias;
                        AppendKeys(type, keys, alias, where, request.Parameters);
                        // A single-valued navigation, or keys on a collection navigation, leaves
                        // one row.
                        request.IsSingle = !navigation.IsCollection || keys.Count > 0;
                    } else if (keys.Count == 0 && request.IsSingle && TryGetColumn(type, name, out property)) {
                    } else {
                        throw new HttpStatusException(HttpStatusCode.NotFound, segment);
                    }
                }
            }

            request.EntitySet = set;
            request.EntityType = type;
            request.CommandType = System.Data.CommandType.Text;

            // The filter builder adds its parameters to the same list, so its placeholders follow
            // the key placeholders in index order.
            AppendCondition(where, new FilterClauseBuilder(dialect, type, alias, options.Filter, request.Parameters, placeholderFormat).Sql);
            if (!string.IsNullOrEmpty(options.Search)) {
                var columns = new List<string>();
                // Search covers only mapped, unsealed columns of string type; when there are none,
                // the request answers 400.
                foreach (ModelElement element in type.Members) {
                    NavigationMapping column = element as NavigationMapping;
                    if (column != null && !column.IsSealed && column.DatabaseField != null && column.Facets.PrimitiveKind == Galtario.Data.ODataModel.EdmPrimitiveTypeKind.String)
                        columns.Add(alias + "." + column.DatabaseField.DelimitedName);
                }
                if (columns.Count == 0) throw new HttpStatusException(HttpStatusCode.BadRequest, options.Search);
                AppendCondition(where, new SearchClauseBuilder(options.Search, columns).Filter);
            }

            // The count is built from the full condition before any paging, so it counts every
            // matching row and serves both /$count and $count=true.
            string count = dialect.BuildSelect("COUNT(*)", from, where.ToString(), null, null, null);
            if (request.IsCount) {
                request.CommandText = count;
                return;
            }
            // A column segment reads that one expression, with no ordering or limit.
            if (property != null) {
                request.Columns.Add(property);
                request.CommandText = dialect.BuildSelect(property.DatabaseField.BuildSelectExpression(alias), from, where.ToString(), null, null, null);
                return;
            }

            // $ref reads only the key columns and skips $select and $expand.
            if (request.IsReference) {
                request.Columns.AddRange(KeysOf(type));
            } else {
                // Expansions run before the select list is built, because they add the parent's
                // join columns to request.Columns.
                SelectColumns(type, options.Select, request.Columns);
                AddExpansions(options.Expand, type, set, from, alias, where.ToString(), request.Parameters, request.Columns, request.Children);
            }
            // Without $orderby, the key columns give the order, so every page follows the same
            // order.
            string orderBy = BuildOrderBy(type, alias, options.OrderBy);

            if (options.IncludeCount == true) {
                // The count command gets the request's parameters, the same objects, because its
                // text holds the same placeholders.
                request.CountCommand = new DbCommandInfo() { CommandText = count, CommandType = System.Data.CommandType.Text };
                request.CountCommand.Parameters.AddRange(request.Parameters);
            }

            // A page holds at most odata.maxpagesize rows; the next page is asked for with a
            // $skiptoken giving the rows read so far, and $top counts from the first page.
            long token = options.Id ?? 0L;
            // Take $skip=10, $top=250, a page size of 100 and $skiptoken=100: skip is 110 and top
            // is 150, which exceeds the page size, so Top is 100, the database is asked for 101
            // rows, and the next link carries $skiptoken=200. From that link, top is 50, so Top is
            // 50 and no next link is made.
            long skip = (options.SkipCount ?? 0L) + token;
            long? top = options.TopCount.HasValue ? Math.Max(0L, options.TopCount.Value - token) : (long?)null;
            long? limit = top;
            int pageSize = state.Options.MaxPageSize;
            // A single row caps Top at 1 whatever $top says, and no next link is made.
            if (request.IsSingle) {
                request.Top = 1L;
            } else if (pageSize > 0 && (!top.HasValue || top.Value > pageSize)) {
                request.Top = pageSize;
                limit = pageSize + 1L;
                request.NextLink = BuildNextLink(token + pageSize);
            } else if (top.HasValue) {
                request.Top = top.Value;
            }
            // An offset with no row bound is given long.MaxValue as its bound.
            if (skip > 0 && !limit.HasValue) limit = long.MaxValue;

            request.CommandText = dialect.BuildSelect(BuildSelectList(request.Columns, alias), from, where.ToString(), orderBy, limit, skip);
        }

        /// <summary>
        /// A function import: SELECT function(arguments), each argument a parameter typed as the
        /// function's parameter of that name, in the function's order; Context marks the request.
        /// A function returning a collection is a row source, read for the columns of its result
        /// type.
        /// </summary>
        private void BuildFunctionCall(DataBinding import, IList<KeyValuePair<string, object>> arguments) {
            var values = new StringBuilder();
            // Parameters go in the function's declared order; the last argument whose name matches
            // case-insensitively supplies the value, and a missing one stays null.
            foreach (ColumnMapping parameter in import.Operation.Parameters) {
                object value = null;
                foreach (KeyValuePair<string, object> argument in arguments)
                    if (string.Equals(argument.Key, parameter.Name, StringComparison.OrdinalIgnoreCase)) value = argument.Value;
                if (values.Length > 0) values.Append(", ");
                // The placeholder and the parameter name both use the count before the add, so the
                // first argument is index 0, the second is 1, and so on.
                values.AppendFormat(CultureInfo.InvariantCulture, placeholderFormat, request.Parameters.Count);
                request.Parameters.Add(new OdbcParameter(string.Format(CultureInfo.InvariantCulture, dialect.ParameterFormat, request.Parameters.Count), value) { DbType = parameter.DatabaseField.DbType });
            }
            request.CommandType = System.Data.CommandType.Text;
            // A function with result columns is a row source, and its rows are written as a feed.
            if (import.Operation.Facets.Kind == SchemaElementKind.Collection) {
                // Only a collection result reads rows; its columns are the unsealed, mapped
                // members of the element type.
                AddColumns((StructuredType)import.Operation.Facets.ElementType.Element, request.Columns);
                string alias = NextAlias();
                request.NavigationSource = new Property() { Name = import.Name, TypeName = import.Operation.Facets.DisplayName };
                request.CommandText = dialect.BuildSelect(BuildSelectList(request.Columns, alias), import.Operation.DatabaseObject.DelimitedName + "(" + values.ToString() + ") " + alias, null, null, null, null);
                return;
            }
            // FunctionImport is set only for a scalar call; a collection call has already returned
            // without it.
            request.FunctionImport = import;
            // Oracle and DB2 take a SELECT only with a FROM, so a scalar call reads their one-row table.
            request.CommandText = "SELECT " + import.Operation.DatabaseObject.DelimitedName + "(" + values.ToString() + ")"
                + (dialect.ServerType == DbServerType.Oracle ? " FROM DUAL" : dialect.ServerType == DbServerType.DB2 ? " FROM SYSIBM.SYSDUMMY1" : string.Empty);
        }

        private string NextAlias() {
            // Yields T0, T1, T2 and so on, in call order.
            return "T" + (aliasCount++).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The entity set a navigation of the set leads to: its NavigationPropertyBinding, else the
        /// first set of the target type.
        /// </summary>
        private EntityType TargetSet(EntityType set, ComplexTypeNavigation navigation, ref Property binding) {
            EntityType target = null;
            // The set's binding for the navigation wins when the container knows the set it names.
            // Otherwise the first set of the target type is used, and a type with no sets answers
            // 404.
            if (set.TryGetProperty(navigation.Name, out binding) && state.Container.TryGetEntityType(binding.TypeName, out target))
                return target;
            var type = (DerivedEntityType)navigation.TargetType;
            if (type.EntityTypes.Count == 0) throw new HttpStatusException(HttpStatusCode.NotFound, navigation.Name);
            return type.EntityTypes[0];
        }

        /// <summary>
        /// EXISTS (SELECT 1 FROM parent WHERE parent.source = child.target ... AND parent conditions).
        /// </summary>
        private static string BuildRelation(ComplexTypeNavigation navigation, string from, string alias, string next, string where) {
            var text = new StringBuilder("EXISTS (SELECT 1 FROM ");
            text.Append(from).Append(" WHERE ");
            string separator = string.Empty;
            // Each pair of relationship ends adds source on the earlier alias equal to target on
            // the new one; a composite key gives several terms joined by AND.
            foreach (RelationshipEnds ends in navigation.Navigations) {
                text.Append(separator).Append(alias).Append('.').Append(ends.Source.DatabaseField.DelimitedName);
                text.Append(" = ").Append(next).Append('.').Append(ends.Target.DatabaseField.DelimitedName);
                separator = " AND ";
            }
            // The earlier condition is parenthesised so that an OR inside it cannot escape the
            // join terms. With no pairs, the separator stays empty and only that condition follows
            // WHERE.
            if (where.Length > 0) text.Append(separator).Append('(').Append(where).Append(')');
            text.Append(')');
            return text.ToString();
        }

        private static void AppendCondition(StringBuilder where, string condition) {
            // A null or empty condition adds nothing, so callers need not check for one.
            if (string.IsNullOrEmpty(condition)) return;
            if (where.Length > 0) where.Append(" AND ");
            where.Append('(').Append(condition).Append(')');
        }

        internal static List<NavigationMapping> KeysOf(DerivedEntityType type) {
            // A derived type with no keys of its own uses its parent's keys, looking one level up
            // only.
            if (type.KeyProperties.Count == 0 && type.ParentType != null) return type.ParentType.KeyProperties;
            return type.KeyProperties;
        }

        private static bool TryGetColumn(DerivedEntityType type, string name, out NavigationMapping column) {
            // The column may be declared on the type or on its parent, and it must be mapped to a
            // field and not sealed.
            if ((type.TryGetChild(name, out column) || (type.ParentType != null && type.ParentType.TryGetChild(name, out column))) && column.DatabaseField != null && !column.IsSealed)
                return true;
            column = null;
            return false;
        }

        /// <summary>
        /// Named keys are matched by name, positional keys in key order; their count must equal the
        /// key count.
        /// </summary>
        private void AppendKeys(DerivedEntityType type, IList<KeyValuePair<string, object>> keys, string alias, StringBuilder where, List<OdbcParameter> parameters) {
            if (keys.Count == 0) return;
            List<NavigationMapping> fields = KeysOf(type);
            // Partial keys are refused: Orders(5) on a two-key type answers 400 and names the key
            // count.
            if (keys.Count != fields.Count) throw new HttpStatusException(HttpStatusCode.BadRequest, type.LocalName + " has " + fields.Count.ToString(CultureInfo.InvariantCulture) + " keys");
            for (int i = 0; i < keys.Count; i++) {
                NavigationMapping field = fields[i];
                // A positional key takes the key column at its index. A named key, as in
                // Orders(Id=5,Kind='x'), is looked up by name, so named keys may come in any
                // order.
                if (!string.IsNullOrEmpty(keys[i].Key) && !TryGetColumn(type, keys[i].Key, out field))
                    throw new HttpStatusException(HttpStatusCode.BadRequest, keys[i].Key);
                ODataCommandBuilder.AppendCondition(where, parameters, alias + "." + field.DatabaseField.DelimitedName, field.DatabaseField.DbType, keys[i].Value, dialect.ParameterFormat, placeholderFormat);
            }
        }

        /// <summary>
        /// The columns of $select, or all columns not sealed; an unknown name is refused.
        /// </summary>
        private static void SelectColumns(DerivedEntityType type, string select, List<NavigationMapping> columns) {
            // An empty $select, or *, means all columns.
            if (string.IsNullOrEmpty(select) || select.Trim() == "*") {
                AddColumns(type, columns);
                return;
            }
            // Names are trimmed, repeats are added once, and an unknown or sealed name answers
            // 400.
            foreach (string item in select.Split(',')) {
                NavigationMapping column;
                if (!TryGetColumn(type, item.Trim(), out column)) throw new HttpStatusException(HttpStatusCode.BadRequest, item);
                if (!columns.Contains(column)) columns.Add(column);
            }
        }

        /// <summary>
        /// Every column of the type, entity or complex, that is not sealed.
        /// </summary>
        private static void AddColumns(StructuredType type, List<NavigationMapping> columns) {
            foreach (ModelElement element in type.Members) {
                NavigationMapping column = element as NavigationMapping;
                // Members that are not mapped columns, such as navigations, are skipped.
                if (column != null && !column.IsSealed && column.DatabaseField != null) columns.Add(column);
            }
        }

        private static string BuildSelectList(IList<NavigationMapping> columns, string alias) {
            var text = new StringBuilder();
            foreach (NavigationMapping column in columns) {
                if (text.Length > 0) text.Append(", ");
                // Each column writes its own expression qualified by the alias, and the
                // expressions are joined with commas.
                text.Append(column.DatabaseField.BuildSelectExpression(alias));
            }
            return text.ToString();
        }

        /// <summary>
        /// $orderby as name [asc|desc], ...; without one, the key columns.
        /// </summary>
        private static string BuildOrderBy(DerivedEntityType type, string alias, string orderBy) {
            var text = new StringBuilder();
            // When there is no $orderby and the type has no keys either, the result is empty.
            if (string.IsNullOrEmpty(orderBy)) {
                foreach (NavigationMapping key in KeysOf(type)) {
                    if (text.Length > 0) text.Append(", ");
                    text.Append(alias).Append('.').Append(key.DatabaseField.DelimitedName);
                }
                return text.ToString();
            }
            foreach (string item in orderBy.Split(',')) {
                // Each item is a column, optionally followed by asc or desc in any case; extra
                // words or an unknown column answer 400. For example, Name desc, Id becomes
                // T0.Name DESC, T0.Id, using delimited names.
                string[] parts = item.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                NavigationMapping column;
                if (parts.Length == 0 || parts.Length > 2 || !TryGetColumn(type, parts[0], out column) ||
                    (parts.Length == 2 && !string.Equals(parts[1], "asc", StringComparison.OrdinalIgnoreCase) && !string.Equals(parts[1], "desc", StringComparison.OrdinalIgnoreCase)))
                    throw new HttpStatusException(HttpStatusCode.BadRequest, item);
                if (text.Length > 0) text.Append(", ");
                text.Append(alias).Append('.').Append(column.DatabaseField.DelimitedName);
                if (parts.Length == 2) text.Append(' ').Append(parts[1].ToUpperInvariant());
            }
            return text.ToString();
        }

        /// <summary>
        /// The request address with $skiptoken set to the rows read up to the end of this page.
        /// </summary>
        private Uri BuildNextLink(long token) {
            var query = new StringBuilder();
            // Every existing $skiptoken is dropped and the other parts are kept in order;
            // ?$top=250&$skiptoken=100 with token 200 becomes $top=250&$skiptoken=200.
            foreach (string part in request.Url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
                if (part.StartsWith("$skiptoken=", StringComparison.OrdinalIgnoreCase)) continue;
                query.Append(part).Append('&');
            }
            query.Append("$skiptoken=").Append(token.ToString(CultureInfo.InvariantCulture));
            return new UriBuilder(request.Url) { Query = query.ToString() }.Uri;
        }

        /// <summary>
        /// One ChildRequest per item of $expand, such as orders or
        /// orders($filter=...;$select=...;$orderby=...;$expand=...) or orders/$ref. A child reads the
        /// rows related to every row of its parent's command; the parent's join columns are added
        /// to the parent's columns, and the child's to its own, so rows can be matched.
        /// </summary>
        private void AddExpansions(string expand, DerivedEntityType type, EntityType set, string from, string alias, string where, List<OdbcParameter> parameters, List<NavigationMapping> columns, List<ChildRequest> children) {
            foreach (string item in SplitList(expand, ',')) {
                string name = item.Trim();
                string nested = string.Empty;
                // Nested options are the text between the first ( and the closing ), which must
                // end the item; a ( at position 0 stays in the name, so the lookup fails.
                int open = name.IndexOf('(');
                if (open > 0) {
                    if (!name.EndsWith(")", StringComparison.Ordinal)) throw new HttpStatusException(HttpStatusCode.BadRequest, item);
                    nested = name.Substring(open + 1, name.Length - open - 2);
                    name = name.Substring(0, open).Trim();
                }
                var child = new ChildRequest() { CommandType = System.Data.CommandType.Text };
                // /$ref is five characters long, so orders/$ref becomes orders with IsReference
                // set.
                if (name.EndsWith("/$ref", StringComparison.Ordinal)) {
                    child.IsReference = true;
                    name = name.Substring(0, name.Length - 5);
                }
                ComplexTypeNavigation navigation;
                if (!type.TryGetChild(name, out navigation)) throw new HttpStatusException(HttpStatusCode.BadRequest, item);
                Property binding = null;
                EntityType targetSet = TargetSet(set, navigation, ref binding);
                DerivedEntityType target = (DerivedEntityType)navigation.TargetType;
                child.Navigation = navigation;
                child.EntityType = target;
                // The child's address is the service root followed by the target set's name.
                child.Url = state.ServiceRoot.ToString() + targetSet.Name;

                string next = NextAlias();
                string childFrom = target.DatabaseObject.DelimitedName + " " + next;
                // The child's WHERE embeds the parent's condition, placeholders included, so it
                // starts with the parent's parameters, and its own $filter appends after them with
                // matching indexes.
                child.Parameters.AddRange(parameters);
                var childWhere = new StringBuilder(BuildRelation(navigation, from, alias, next, where));
                string select = null, orderBy = null, childExpand = null;
                foreach (string option in SplitList(nested, ';')) {
                    // Each option splits at its first =, so a value may contain =; option names
                    // are case-insensitive, and an unknown one answers 400.
                    string[] pair = option.Split('=', 2);
                    string value = pair.Length == 2 ? pair[1] : null;
                    switch (pair[0].Trim().ToLowerInvariant()) {
                        case "$filter": AppendCondition(childWhere, new FilterClauseBuilder(dialect, target, next, value, child.Parameters, placeholderFormat).Sql); break;
                        case "$select": select = value; break;
                        case "$orderby": orderBy = value; break;
                        case "$expand": childExpand = value; break;
                        default: throw new HttpStatusException(HttpStatusCode.BadRequest, option);
                    }
                }

                if (child.IsReference) child.Columns.AddRange(KeysOf(target));
                else SelectColumns(target, select, child.Columns);
                // Join columns go on both sides, each only once: the source ends go into the
                // parent's columns and the target ends into the child's. Each command text is
                // built only after this, so both select lists include them.
                foreach (RelationshipEnds ends in navigation.Navigations) {
                    if (!columns.Contains(ends.Source)) columns.Add(ends.Source);
                    if (!child.Columns.Contains(ends.Target)) child.Columns.Add(ends.Target);
                }
                // A $ref child expands nothing further.
                if (!child.IsReference) AddExpansions(childExpand, target, targetSet, childFrom, next, childWhere.ToString(), child.Parameters, child.Columns, child.Children);
                // A child has no $top or $skip: it reads every row related to its parent's rows,
                // ordered by its $orderby or by its keys.
                child.CommandText = dialect.BuildSelect(BuildSelectList(child.Columns, next), childFrom, childWhere.ToString(), BuildOrderBy(target, next, orderBy), null, null);
                children.Add(child);
            }
        }

        /// <summary>
        /// Splits at the separator outside parentheses and quotes; empty items are dropped.
        /// </summary>
        private static List<string> SplitList(string text, char separator) {
            var items = new List<string>();
            if (string.IsNullOrEmpty(text)) return items;
            // Quotes toggle a flag, so a doubled quote toggles twice and stays inside the string;
            // parentheses count only outside quotes.
            int depth = 0, start = 0;
            bool quoted = false;
            // The extra pass at i == text.Length flushes the last item. For a($expand=b,c),d the
            // items are a($expand=b,c) and d, left untrimmed.
            for (int i = 0; i <= text.Length; i++) {
                if (i < text.Length) {
                    char c = text[i];
                    if (c == '\'') quoted = !quoted;
                    else if (!quoted && c == '(') depth++;
                    else if (!quoted && c == ')') depth--;
                    if (quoted || depth > 0 || c != separator) continue;
                }
                // Whitespace-only items are dropped.
                if (i > start && text.Substring(start, i - start).Trim().Length > 0) items.Add(text.Substring(start, i - start));
                start = i + 1;
            }
            return items;
        }

        /// <summary>
        /// Splits a path segment such as Orders, Orders(5), Orders('a''b') or Orders(Id=5,Kind='x')
        /// into its name and its arguments. Positional arguments get an empty name. Quoted values
        /// become strings, true/false booleans, null null, and numbers long, decimal or double.
        /// Returns false for an empty name, a missing closing parenthesis or an unclosed quote.
        /// </summary>
        internal static bool TryParseFunctionCall(string segment, out string name, IList<KeyValuePair<string, object>> arguments) {
            name = segment;
            if (string.IsNullOrEmpty(segment)) return false;
            int open = segment.IndexOf('(');
            // A segment without ( is all name and has no arguments.
            if (open < 0) return true;
            name = segment.Substring(0, open);
            if (name.Length == 0 || !segment.EndsWith(")", StringComparison.Ordinal)) return false;

            // text is what lies between the first ( and the final ).
            string text = segment.Substring(open + 1, segment.Length - open - 2);
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++) {
                if (i < text.Length && text[i] == '\'') {
                    quoted = !quoted;
                } else if (i == text.Length || (text[i] == ',' && !quoted)) {
                    // Reaching a separator or the end while inside quotes means the quote was
                    // never closed, so the segment fails.
                    if (quoted) return false;
                    string part = text.Substring(start, i - start).Trim();
                    start = i + 1;
                    if (part.Length == 0) {
                        // An empty part is allowed only as the whole list, so Orders() has no
                        // arguments, while Orders(1,) and Orders(,1) fail.
                        if (i == text.Length && arguments.Count == 0) break;
                        return false;
                    }
                    string key = string.Empty;
                    int equals = part.IndexOf('=');
                    // A part is named when = comes after its first character and the part is not a
                    // quoted string, so Kind='a=b' is named and 'a=b' is positional.
                    if (equals > 0 && !part.StartsWith("'", StringComparison.Ordinal)) {
                        key = part.Substring(0, equals).Trim();
                        part = part.Substring(equals + 1).Trim();
                    }
                    arguments.Add(new KeyValuePair<string, object>(key, ParseLiteral(part)));
                }
            }
            return true;
        }

        private static object ParseLiteral(string text) {
            // Literals are tried in order: quoted text with doubled quotes unescaped, then null,
            // true and false in exact case, then long, decimal and double. So 5 is a long, 5.5 a
            // decimal, and 1e3 the double 1000, because the decimal style takes no exponent;
            // anything else is returned as text.
            if (text.Length > 1 && text.StartsWith("'", StringComparison.Ordinal) && text.EndsWith("'", StringComparison.Ordinal))
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            if (string.Equals(text, "null", StringComparison.Ordinal)) return null;
            if (string.Equals(text, "true", StringComparison.Ordinal)) return true;
            if (string.Equals(text, "false", StringComparison.Ordinal)) return false;
            long whole;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole)) return whole;
            decimal exact;
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out exact)) return exact;
            double real;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
            return text;
        }
    }
}
