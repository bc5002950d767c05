/*
 * Answers an OData read request from a database and writes the response as JSON or as plain text.
 * HandleQuery builds a processor that turns the request message into a QueryRequest, then chooses
 * a path: counts, raw values and function calls run one scalar query, while entity sets and single
 * entities go through WriteFeed on a command lent by the connector. WriteFeed first runs every
 * expansion query, depth first, and groups the child rows in each ChildRequest.Results by the text
 * of their join columns. It then runs the optional count and the main query, and ReadRows writes
 * each row followed by the child entries whose key matches that row's join columns. One DbCommand
 * is prepared again for each statement, and each reader is disposed before the next statement is
 * prepared.
 */
namespace Galtario.Data.ODataDB {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using Galtario.Data.ODataLib;

    /// <summary>
    /// Holds the state and messages of one request; the constructor is private, so an instance
    /// exists only inside a single HandleQuery call.
    /// </summary>
    internal class ODataRequestProcessor {
        private readonly RequestState state;
        /// <summary>
        /// Taken from the request state at construction and used for the scalar query, the command
        /// callback and every PrepareCommand.
        /// </summary>
        private readonly DatabaseConnector connector;
        private readonly IODataMessage RequestMessage;
        private readonly IODataMessage ResponseMessage;

        internal static void HandleQuery(RequestState context, IODataMessage requestMessage, IODataMessage responseMessage) {
            var instance = new ODataRequestProcessor(context, requestMessage, responseMessage);
            instance.Process();
        }

        private ODataRequestProcessor(RequestState context, IODataMessage requestMessage, IODataMessage responseMessage) {
            this.state = context;
            this.connector = context.Connection;
            this.RequestMessage = requestMessage;
            this.ResponseMessage = responseMessage;
        }

        private void Process() {
            var request = new QueryRequest(this.RequestMessage.Method, this.RequestMessage.Url, this.RequestMessage.Content, this.state);
            new ODataRequestTranslator(request);

            var placeholderFormat = this.connector.GetParameterPrefix();
            // Counts, raw values and function values skip feed writing and come from a single
            // scalar, the first two as plain text.
            if (request.IsCount || request.IsRawValue || request.FunctionImport != null) {
                WriteScalarResult(request);
            } else if (!this.connector.ExecuteScalar(string.Empty, System.Data.CommandType.Text, false, this.WriteFeed<QueryRequest>, ref request)) {
                throw new HttpStatusException(System.Net.HttpStatusCode.InternalServerError, this.connector.LastError);
            }

            // A status code of 0 means nothing set one yet; WriteFeed may already have set 404,
            // which this check keeps.
            if (this.ResponseMessage.StatusCode == 0) {
                this.ResponseMessage.StatusCode = (int)System.Net.HttpStatusCode.OK;
            }
        }

        private void WriteScalarResult(QueryRequest request) {
            string contentType = null;
            object results = null;
            // The scalar comes back through the ref argument; a failed call becomes a 500 that
            // carries the connector's last error.
            if (!connector.ExecuteScalar(request.CommandText, request.CommandType, ref results, request.Parameters)) {
                throw new HttpStatusException(System.Net.HttpStatusCode.InternalServerError, connector.LastError);
            }
            // A function's value is written as OData JSON, in the context of its return type.
            if (request.FunctionImport != null) {
                TypeReference type = request.FunctionImport.Operation.Facets;
                var entry = new FeedEntry();
                // The context URL is added only when an Accept header is present and does not ask
                // for odata.metadata=none, so a request without Accept gets no context.
                if (state.Accept != null && state.Accept.IndexOf("odata.metadata=none", StringComparison.InvariantCulture) < 0)
                    entry.Properties.Add(new ODataProperty { Name = "@odata.context", Value = new Uri(state.ServiceRoot, "$metadata#" + type.DisplayName).ToString() });
                // A database null is written as JSON null; any other value is converted to the
                // primitive kind of the function's return type.
                entry.Properties.Add(new ODataProperty { Name = "value", Value = results is DBNull ? null : EdmTypeMapper.ConvertValue(results, type.PrimitiveKind) });
                var json = new ODataJsonWriter(ResponseMessage);
                json.WriteEntry(entry);
                json.CloseScope();
                json.FlushToMessage();
                return;
            }
            // SniffImage may replace the value and set a content type; when it sets none, the
            // Content-Type header is left alone.
            ImageFormatDetector.SniffImage(ref results, ref contentType);
            if (!string.IsNullOrEmpty(contentType)) {
                ResponseMessage.SetHeader("Content-Type", contentType);
            }
            var writer = new ODataJsonWriter(ResponseMessage);
            writer.WritePlainText(results);
        }

        private void WriteFeed<T0>(System.Data.Common.DbCommand command, ref T0 context) {
            // An unconstrained type parameter cannot be cast straight to a class, hence the step
            // through object; any other T0 throws InvalidCastException.
            QueryRequest request = (QueryRequest)(object)context;

            // Child rows load before the main reader opens, since WriteExpansions looks them up
            // while the main rows are written, and the same command serves each statement in turn.
            LoadChildren(command, request.Children);

            // A format template for edit links: for a set named Orders it is the service root plus
            // "Orders({0})", later filled with key text such as 42 to give Orders(42). Null when
            // there is no entity set, which turns edit links off in ReadRows.
            string collectionPath = request.EntitySet != null ? state.ServiceRoot.ToString() + request.EntitySet.Name + "({0})" : null;
            string contextUrl = request.NavigationSource?.Name ?? request.EntitySet?.Name;

            FeedPage result = new FeedPage();
            result.Id = new Uri(state.ServiceRoot, contextUrl);

            if (state.Accept != null && state.Accept.IndexOf("odata.metadata=none", StringComparison.InvariantCulture) < 0) {
                // The type name is taken from the navigation source, then from its path's element
                // type, and finally falls back to the entity set name.
                string typeName = request.NavigationSource?.TypeName ?? request.NavigationSource?.Path?.Facets.ElementType?.Element?.QualifiedName ?? request.EntitySet?.Name;
                result.ContextLink = new Uri(state.ServiceRoot, "$metadata#" + typeName);
            }

            // $count=true counts every row the filter keeps, before paging.
            if (request.CountCommand != null) {
                connector.PrepareCommand(command, request.CountCommand.CommandText, request.CountCommand.CommandType, request.CountCommand.Parameters);
                // Convert accepts whatever numeric type the provider returns for the count, such
                // as int or decimal.
                result.Count = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }

            var writer = new ODataJsonWriter(ResponseMessage);
            // An entity addressed by its key, or by a single-valued navigation, is written as one
            // entry without a feed.
            if (!request.IsSingle) {
                writer.WriteFeedStart(result);
            }
            // The finally block closes the feed and flushes whatever was written even when the
            // command throws.
            try {
                connector.PrepareCommand(command, request.CommandText, request.CommandType, request.Parameters);

                using (var reader = command.ExecuteReader()) {
                    // The count starts from the page's ItemCount, and ReadRows compares this
                    // running total with Top.
                    long recordCount = result.ItemCount;
                    // ReadRows returns false only when a next link was requested and rows remain
                    // past the page, so NextLink is set only then.
                    if (!ReadRows(reader, writer, request.EntityType, request.Columns, collectionPath, request.Top, request.NextLink != null, request.Children, request.IsReference, ref recordCount)) {
                        result.NextLink = request.NextLink;
                    }
                    result.ItemCount = recordCount;
                }
                // An entity that is not there is not found; an exception here would be taken for
                // a failed command.
                if (request.IsSingle && result.ItemCount == 0) {
                    ResponseMessage.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                }
            } finally {
                if (!request.IsSingle) {
                    writer.CloseScope();
                }
                writer.FlushToMessage();
            }
        }

        private void LoadChildren(System.Data.Common.DbCommand command, IList<ChildRequest> children) {
            // Walks the expansion tree depth first; each level fills its own Results before its
            // children run.
            foreach (var item in children) {
                connector.PrepareCommand(command, item.CommandText, item.CommandType, item.Parameters);

                using (var reader = command.ExecuteReader()) {
                    ReadChildRows(reader, item);
                }

                // Grandchildren run only after this child's reader is disposed, reusing the same
                // command.
                LoadChildren(command, item.Children);
            }
        }

        private static void ReadChildRows(System.Data.IDataReader reader, ChildRequest child) {
            // For a child Url ending in Customers this gives "...Customers({0})", filled with each
            // row's key text for reference links.
            string expandPath = child.Url.ToString() + "({0})";
            IList<int> keyIndexes = new List<int>();

            bool firstRow = true;
            // The child-side columns of the navigation's pairs; their values tell which parent row
            // a child row belongs to.
            HashSet<string> targetNames = new HashSet<string>();

            foreach (var item in child.Navigation.Navigations) {
                targetNames.Add(item.Target.Name);
            }

            while (reader.Read()) {
                var expand = new FeedEntry();

                string id = null;
                ReadProperties(reader, child.EntityType, child.Columns, expand.Properties, ref id);
                if (child.IsReference) {
                    expand.EditLink = new Uri(string.Format(CultureInfo.InvariantCulture, expandPath, id), UriKind.Absolute);
                }

                // Key positions are found once, on the first row; every row yields the same
                // property list, because the same columns and the same sealed ones apply to each.
                if (firstRow) {
                    keyIndexes = GetKeyIndexes(expand, targetNames);
                    firstRow = false;
                }

                // With one target column CustomerId = 7 the key is "7"; with two columns 7 and A
                // it is "7\tA".
                var key = BuildKey(expand, keyIndexes);
                IList<FeedEntry> expands;

                if (child.Results.TryGetValue(key, out expands) == false) {
                    expands = new List<FeedEntry>();
                    child.Results[key] = expands;
                }

                // Properties are dropped only after the key is built, since BuildKey reads them.
                if (child.IsReference) {
                    expand.Properties = null;
                }

                expands.Add(expand);
            }
        }

        private static void ReadProperties(System.Data.IDataReader reader, DerivedEntityType entityType, IList<NavigationMapping> columns, IList<ODataProperty> properties, ref string key) {
            StringBuilder id = new StringBuilder();
            properties.Clear();
            for (int i = 0; i < reader.FieldCount; i++) {
                // Reader field i maps to columns[i], so columns must hold an entry for every
                // field; sealed columns are skipped and so leave no property behind.
                NavigationMapping item = columns[i];
                if (item.IsSealed) {
                    continue;
                }
                object value = reader.IsDBNull(i) ? null : EdmTypeMapper.ConvertValue(reader.GetValue(i), item.Facets.PrimitiveKind);
                properties.Add(new ODataProperty { Name = item.Name, Value = value });
                // Only mappings marked IsKey contribute to the entity key text; every other
                // unsealed column is just a property.
                if (!item.IsKey) {
                    continue;
                }
                if (id.Length > 0) {
                    id.Append(",");
                }
                // A composite key names each part, for example OrderId=1,LineNo=2; a single key is
                // written as the bare value, for example 42.
                if (entityType.KeyProperties.Count > 1) {
                    id.Append(item.Name);
                    id.Append("=");
                }
                // String key values are quoted, for example 'abc', while other values use their
                // default text.
                if (value is string) {
                    id.Append("'");
                    id.Append(value);
                    id.Append("'");
                } else {
                    id.Append(value);
                }
            }
            key = id.ToString();
        }

        /// <summary>
        /// Reads at most one row, with no next link, no expansions and no reference handling, and
        /// keeps its own count starting at 0.
        /// </summary>
        internal static bool ReadRows(System.Data.IDataReader reader, ODataJsonWriter writer, DerivedEntityType entityType, IList<NavigationMapping> columns, string pathFormat) {
            long recordCount = 0L;
            return ReadRows(reader, writer, entityType, columns, pathFormat, 1L, false, null, false, ref recordCount);
        }

        private static bool ReadRows(System.Data.IDataReader reader, ODataJsonWriter writer, DerivedEntityType entityType, IList<NavigationMapping> columns, string pathFormat, long top, bool hasNextLink, IList<ChildRequest> children, bool isReference, ref long recordCount) {
            bool hasKeys = false;
            string name;
            NavigationMapping column;
            Type netType;
            int index;
            FeedEntry entry;
            string path;

            // Edit links need a path template, at least one key property, no ToEnd, and every key
            // property among the mapped columns.
            if (pathFormat != null && entityType.KeyProperties.Count > 0 && entityType.ToEnd == null) {
                hasKeys = true;
                foreach (var item in entityType.KeyProperties) {
                    if (!columns.Contains(item)) {
                        hasKeys = false;
                        break;
                    }
                }
            }

            // Reader fields beyond the mapped columns get new mappings appended in place, so the
            // caller's list grows and keeps them for later rows.
            for (index = 0; index < reader.FieldCount; index++) {
                if (index < columns.Count) {
                    continue;
                }
                name = reader.GetName(index);
                if (entityType != null && entityType.TryGetAssociation(name, out column)) {
                } else if (entityType != null && entityType.ParentType != null && entityType.ParentType.TryGetAssociation(name, out column)) {
                } else {
                    // An unmapped field is named with XmlConvert.EncodeName and typed from its CLR
                    // type; with no primitive kind it is sealed and never written, unless its type
                    // is object.
                    column = new NavigationMapping() { Name = System.Xml.XmlConvert.EncodeName(name) };
                    netType = reader.GetFieldType(index);
                    column.Facets.PrimitiveKind = EdmTypeMapper.GetEdmKind(netType);
                    if (column.Facets.PrimitiveKind == Galtario.Data.ODataModel.EdmPrimitiveTypeKind.None && netType != typeof(object)) {
                        column.IsSealed = true;
                    }
                }
                columns.Add(column);
            }

            // Reads up to top rows; e.g. top 10 reads index 0..9. With a next link one more row is
            // read below only to learn whether more data remains.
            for (index = 0; index <= top - 1 && reader.Read(); index++) {
                entry = new FeedEntry();

                // The non-short-circuit | combines two plain flags; a reference without keys is
                // written as an empty entry.
                if (!isReference | hasKeys) {
                    path = null;
                    ReadProperties(reader, entityType, columns, entry.Properties, ref path);
                    if (hasKeys) {
                        // The key text fills the template, so "...Orders({0})" with key 42 gives
                        // an absolute "...Orders(42)".
                        entry.EditLink = new Uri(string.Format(CultureInfo.InvariantCulture, pathFormat, path), UriKind.Absolute);
                    }
                    // A reference is written with its address only.
                    if (isReference) {
                        entry.Properties = null;
                    }
                }

                writer.WriteEntry(entry);
                // Expansions are written inside the entry's scope, before it closes.
                WriteExpansions(writer, children, entry);
                writer.CloseScope();
                recordCount = recordCount + 1;
            }

            if (!hasNextLink) {
                return true;
            }
            // Fewer rows than top means the result ran out before the page limit, so no
            // next-page link is needed.
            if (recordCount < top) {
                return true;
            }
            // With top 10 and a next link, ten rows are read; if an eleventh exists Read returns
            // true, this returns false and the caller sets NextLink.
            return !reader.Read();
        }

        private static void WriteExpansions(ODataJsonWriter writer, IList<ChildRequest> children, FeedEntry entry) {
            // Children is null when ReadRows is called through the one-row overload.
            if (children == null) {
                return;
            }
            foreach (var item in children) {
                string key = BuildKey(entry, item);
                IList<FeedEntry> exList;
                // No matching child rows means no link is written for that navigation.
                if (!item.Results.TryGetValue(key, out exList) || exList.Count == 0) {
                } else if (!item.IsCollection) {
                    // A single-valued navigation writes only the first grouped entry.
                    WriteSingleExpansion(writer, item, exList[0]);
                } else {
                    WriteExpansionFeed(writer, item, exList);
                }
            }
        }

        /// <summary>
        /// The two CloseScope calls end the entry and then the link.
        /// </summary>
        private static void WriteSingleExpansion(ODataJsonWriter writer, ChildRequest child, FeedEntry entry) {
            if (entry == null) {
                return;
            }

            writer.WriteLinkStart(new NamedUri() { Name = child.Navigation.Name, IsEnabled = false, Url = new Uri(child.Url) });
            writer.WriteEntry(entry);
            WriteExpansions(writer, child.Children, entry);
            writer.CloseScope();
            writer.CloseScope();
        }

        /// <summary>
        /// A collection opens three scopes in turn, link, feed and each entry, and closes them in
        /// reverse.
        /// </summary>
        private static void WriteExpansionFeed(ODataJsonWriter writer, ChildRequest child, IList<FeedEntry> entries) {
            if (entries == null) {
                return;
            }

            writer.WriteLinkStart(new NamedUri() { Name = child.Navigation.Name, IsEnabled = true, Url = new Uri(child.Url) });
            writer.WriteFeedStart(new FeedPage() { Id = new Uri(child.Url) });
            int index = 0;
            while (index < entries.Count) {
                writer.WriteEntry(entries[index]);
                WriteExpansions(writer, child.Children, entries[index]);
                writer.CloseScope();
                index++;
            }
            writer.CloseScope();
            writer.CloseScope();
        }

        /// <summary>
        /// Positions come out in property order, not in the order of the navigation pairs.
        /// </summary>
        private static IList<int> GetKeyIndexes(FeedEntry entry, ISet<string> names) {
            var keys = new List<int>();
            for (int i = 0; i < entry.Properties.Count; i++) {
                if (names.Contains(entry.Properties[i].Name)) {
                    keys.Add(i);
                }
            }
            return keys;
        }

        /// <summary>
        /// The tab keeps parts apart, so values 1 and 23 give "1\t23", not the same text as 12 and
        /// 3. A null value adds an empty part, so 5 and null give "5\t".
        /// </summary>
        private static string BuildKey(FeedEntry entry, IList<int> indexes) {
            int index;
            StringBuilder key = new StringBuilder();

            using (var iterator = indexes.GetEnumerator()) {
                while (iterator.MoveNext()) {
                    index = iterator.Current;
                    if (key.Length > 0) {
                        key.Append('\t');
                    }
                    if (entry.Properties[index].Value != null) {
                        key.Append(entry.Properties[index].Value.ToString());
                    }
                }
            }

            return key.ToString();
        }

        /// <summary>
        /// Source-side positions are found on the first parent entry and cached in KeyIndexes for
        /// every later entry. A parent key matches a child group only when source and target
        /// columns sit in the same relative order and their values print the same through ToString.
        /// </summary>
        private static string BuildKey(FeedEntry entry, ChildRequest child) {
            if (child.KeyIndexes.Count == 0) {
                var sourceNames = new HashSet<string>();
                foreach (var item in child.Navigation.Navigations) {
                    sourceNames.Add(item.Source.Name);
                }

                for (int i = 0; i < entry.Properties.Count; i++) {
                    if (sourceNames.Contains(entry.Properties[i].Name)) {
                        child.KeyIndexes.Add(i);
                    }
                }
            }

            var key = new StringBuilder();
            foreach (var element in child.KeyIndexes) {
                int index = element;
                if (key.Length > 0) {
                    key.Append('\t');
                }
                if (entry.Properties[index].Value != null) {
                    key.Append(entry.Properties[index].Value.ToString());
                }
            }
            return key.ToString();
        }
    }
}
