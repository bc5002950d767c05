/*
 * Builds an OData CSDL document from a loaded database and turns it into the model the service
 * answers with. GetModel keeps one model per database name under a single lock, and LoadModel
 * writes the CSDL, parses it with MetadataReader and has each ObjectNames bind the parsed elements
 * back to its database object, columns and parameters. Write always runs NameObjects first, which
 * records every type, set, property, parameter and navigation name in ObjectNames and
 * NavigationNames records. Only then does it emit one Schema per namespace with types, operations
 * and, in the first schema, the container. WriteMetadata builds the CSDL text again on each call
 * from a new writer, and WriteServiceDocument lists enabled entity sets and function imports as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Galtario.Data.DbModel;
using Galtario.Data.ODataLib;
using Galtario.Data.ODataModel;

/// <summary>
/// Writes the CSDL of a loaded database: tables and views become entity types and entity sets,
/// foreign keys navigation properties on both ends, procedures and functions operations with
/// their imports. Reading that CSDL back through MetadataReader gives the model, which is then
/// tied to the database objects and columns it was written from. Models are kept per database
/// name.
/// </summary>
internal class MetadataWriter
{
    private const string EdmxNamespace = "http://docs.oasis-open.org/odata/ns/edmx";
    private const string EdmNamespace = "http://docs.oasis-open.org/odata/ns/edm";
    private const string AnnotationNamespace = "http://schemas.microsoft.com/ado/2009/02/edm/annotation";

    /// <summary>
    /// One lock guards the shared cache, so a slow load for one database also makes requests for
    /// other databases wait.
    /// </summary>
    private static readonly object _syncRoot = new object();
    /// <summary>
    /// Keys ignore case, so "Sales" and "SALES" share one cached model.
    /// </summary>
    private static readonly Dictionary<string, TranslationLoader> _models = new Dictionary<string, TranslationLoader>(StringComparer.OrdinalIgnoreCase);

    private readonly TranslationLoader _nameEncoder = new TranslationLoader();
    /// <summary>
    /// Per schema namespace, the type and operation names already taken; the first namespace also
    /// holds the container name.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _usedNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entity sets and imports all live in one container, so their names must be unique across
    /// every namespace, not per schema.
    /// </summary>
    private readonly HashSet<string> _usedSetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Kept in first-seen order because the container is written into the schema at index 0.
    /// </summary>
    private readonly List<string> _namespaces = new List<string>();
    private readonly List<ObjectNames> _objects = new List<ObjectNames>();
    /// <summary>
    /// Holds only tables and views, so a foreign key can only resolve to an entity, never to an
    /// operation.
    /// </summary>
    private readonly Dictionary<DbObject, ObjectNames> _entities = new Dictionary<DbObject, ObjectNames>();
    private string _containerName;

    /// <summary>
    /// Naming state builds up inside an instance, so the static methods create a new one for each
    /// document.
    /// </summary>
    private MetadataWriter()
    {
    }

    /// <summary>
    /// The model of a database, loaded through the connector on first use and kept under the
    /// database name; reload loads it again (the DisableMetadataCache setting).
    /// </summary>
    internal static TranslationLoader GetModel(string dbName, DatabaseConnector connector, bool reload)
    {
        TranslationLoader model;

        lock (_syncRoot)
        {
            // A reload skips the cache but still stores its result, replacing the earlier entry.
            if (!reload && _models.TryGetValue(dbName, out model))
                return model;

            var database = new DatabaseServerInfo(connector.Descriptor.ServerType.ToString());
            // A failed load becomes a 500 response carrying the connector's LastError.
            if (!database.Loader.Load(connector))
                throw new HttpStatusException(HttpStatusCode.InternalServerError, connector.LastError);

            model = LoadModel(dbName, database);
            _models[dbName] = model;
        }

        return model;
    }

    /// <summary>
    /// Writes the CSDL of the database, reads it back and ties each entity type, operation and
    /// property to the database object, column or parameter it came from.
    /// </summary>
    private static TranslationLoader LoadModel(string dbName, DatabaseServerInfo database)
    {
        var writer = new MetadataWriter();
        var model = MetadataReader.LoadMetadata(writer.Write(dbName, database));

        // Binding needs the parsed elements, so it can only run after LoadMetadata, using the
        // names recorded while writing.
        foreach (var names in writer._objects)
        {
            names.Bind(model);
        }

        // Kept so that WriteMetadata can write the CSDL again later from the database objects.
        model.DatabaseModel = database;
        return model;
    }

    /// <summary>
    /// Answers $metadata: the CSDL of the model's database as XML.
    /// </summary>
    internal static void WriteMetadata(string dbName, TranslationLoader model, IODataMessage message)
    {
        message.StatusCode = (int)HttpStatusCode.OK;
        message.SetHeader("Content-Type", "application/xml;charset=utf-8");
        // The encoding writes no byte order mark, matching the utf-8 header, and the final true
        // leaves the message stream open after the writer is disposed.
        using (var writer = new StreamWriter(message.GetStream(), new UTF8Encoding(false), -1, true))
        {
            writer.Write(new MetadataWriter().Write(dbName, model.DatabaseModel));
            writer.Flush();
        }
    }

    /// <summary>
    /// Answers the service root: the entity sets and function imports of the model's
    /// container that are not left out of the service document.
    /// </summary>
    internal static void WriteServiceDocument(TranslationLoader model, Uri serviceRoot, IODataMessage message)
    {
        message.StatusCode = (int)HttpStatusCode.OK;
        var writer = new ODataJsonWriter(message);
        // The context link is resolved against the root: a root ending in a slash keeps its last
        // segment, while one without a slash has that segment replaced by $metadata.
        writer.WriteFeedStart(new FeedPage() { Id = serviceRoot, ContextLink = new Uri(serviceRoot, "$metadata") });

        foreach (var member in model.CurrentItem.Members)
        {
            string kind;

            // Only entity sets and function imports are listed; any other member kind is skipped.
            switch (member.Kind)
            {
                case SchemaElementKind.Entity:
                    kind = "EntitySet";
                    break;
                case SchemaElementKind.Function:
                    kind = "FunctionImport";
                    break;
                default:
                    continue;
            }

            if (member.IsEnabled == false)
                continue;

            var entry = new FeedEntry();
            entry.Properties.Add(new ODataProperty() { Name = "name", Value = member.Name });
            entry.Properties.Add(new ODataProperty() { Name = "kind", Value = kind });
            // The url is the bare member name, relative to the service root.
            entry.Properties.Add(new ODataProperty() { Name = "url", Value = member.Name });
            writer.WriteEntry(entry);
            // Each entry's scope is closed at once, before the next entry is written.
            writer.CloseScope();
        }

        writer.CloseScope();
        writer.FlushToMessage();
    }

    private string Write(string dbName, DatabaseServerInfo database)
    {
        // All names must exist before any XML is written, because navigation properties and
        // bindings refer to names chosen for the other end.
        NameObjects(dbName, database);

        var settings = new XmlWriterSettings() { Indent = true, Encoding = new UTF8Encoding(false) };

        using (var stream = new MemoryStream())
        {
            using (var writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartElement("edmx", "Edmx", EdmxNamespace);
                writer.WriteAttributeString("Version", "4.0");
                // Declares the annotation prefix on the root so later StoreGeneratedPattern
                // attributes can use it.
                writer.WriteAttributeString("xmlns", "annotation", null, AnnotationNamespace);
                writer.WriteStartElement("edmx", "DataServices", EdmxNamespace);

                foreach (var ns in _namespaces)
                {
                    writer.WriteStartElement("Schema", EdmNamespace);
                    writer.WriteAttributeString("Namespace", ns);

                    // Within each schema every type is written first and the operations after
                    // them.
                    foreach (var names in _objects)
                    {
                        if (names.Namespace == ns)
                            WriteTypes(writer, names);
                    }

                    foreach (var names in _objects)
                    {
                        if (names.Namespace == ns && names.IsOperation)
                            WriteOperation(writer, names);
                    }

                    // The container is written in the first schema, where its name was reserved.
                    if (ns == _namespaces[0])
                        WriteContainer(writer);

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // The writer was set to emit no byte order mark; Encoding.UTF8.GetString keeps such a
            // mark as a character, so without that setting the string would not begin with the XML
            // declaration.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// Names every type, set, property, parameter and navigation property before anything is
    /// written, so that foreign keys can name the members of both ends. Names are XML-encoded and
    /// made unique in their schema, container or type.
    /// </summary>
    private void NameObjects(string dbName, DatabaseServerInfo database)
    {
        // The encoded database name is both the container name and the namespace of objects that
        // have no schema.
        _containerName = _nameEncoder.EncodeXmlName(dbName);

        foreach (var obj in database.Objects.Objects)
        {
            // Hidden objects get no names at all, so they also never serve as foreign key targets.
            if (obj.IsHidden)
                continue;

            var kind = obj.ObjectTypeKind;
            if (kind != DbObjectTypeKind.Table && kind != DbObjectTypeKind.View
                && kind != DbObjectTypeKind.Procedure && kind != DbObjectTypeKind.Function)
                continue;

            var names = new ObjectNames() { DbObject = obj, Namespace = string.IsNullOrEmpty(obj.Schema) ? _containerName : obj.Schema };

            if (!_usedNames.ContainsKey(names.Namespace))
            {
                _namespaces.Add(names.Namespace);
                _usedNames[names.Namespace] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The container shares the first schema with the types.
                if (_namespaces.Count == 1)
                    _usedNames[names.Namespace].Add(_containerName);
            }

            // Type names are unique per namespace but set names across the container: tables
            // dbo.Order and sales.Order both get type name Order, while their sets become Order
            // and Order1.
            names.Name = UniqueName(_usedNames[names.Namespace], _nameEncoder.EncodeXmlName(obj.Name));
            names.SetName = UniqueName(_usedSetNames, _nameEncoder.EncodeXmlName(obj.Name));
            names.IsOperation = kind == DbObjectTypeKind.Procedure || kind == DbObjectTypeKind.Function;

            // The properties of an entity type, or of the complex type a procedure's result rows
            // take when its columns are known.
            if (obj.Columns.Count > 0 || !names.IsOperation)
            {
                // The result row type is the operation name plus "Result", made unique in the
                // namespace, so GetOrders gives GetOrdersResult.
                if (names.IsOperation)
                    names.ResultName = UniqueName(_usedNames[names.Namespace], names.Name + "Result");

                // The type's own name is reserved first, so a column named Order in table Order
                // becomes property Order1.
                names.Members.Add(names.IsOperation ? names.ResultName : names.Name);

                foreach (var column in obj.Columns)
                {
                    // Columns with no Edm kind get no property, so FindName later returns null for
                    // them.
                    if (EdmTypeMapper.GetEdmKind(column.DbType) == EdmPrimitiveTypeKind.None)
                        continue;

                    names.Columns.Add(new KeyValuePair<string, Column>(UniqueName(names.Members, _nameEncoder.EncodeXmlName(column.Name)), column));
                }
            }

            if (names.IsOperation)
            {
                // Parameter names only need to be unique within their own operation.
                var parameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var parameter in obj.Parameters)
                {
                    // A function's return value is the parameter at position 0; one of no Edm
                    // type (void, record) leaves the function an action.
                    if (kind == DbObjectTypeKind.Function && parameter.OrdinalPosition == 0)
                    {
                        if (EdmTypeMapper.GetEdmKind(parameter.DbType) != EdmPrimitiveTypeKind.None)
                            names.ReturnValue = parameter;
                        continue;
                    }

                    // Parameters that are not input parameters, or that map to no Edm kind, are
                    // left out of the operation.
                    if (!parameter.IsInputParameter || EdmTypeMapper.GetEdmKind(parameter.DbType) == EdmPrimitiveTypeKind.None)
                        continue;

                    names.Parameters.Add(new KeyValuePair<string, ProcedureParameter>(UniqueName(parameters, _nameEncoder.EncodeXmlName(parameter.Name)), parameter));
                }
            }
            else
            {
                // Only tables and views are registered as possible foreign key targets.
                _entities[obj] = names;
            }

            _objects.Add(names);
        }

        // With no visible objects there is still one schema, so the empty container is written.
        if (_namespaces.Count == 0)
        {
            _namespaces.Add(_containerName);
        }

        // Foreign keys are resolved only after every object is named, so a key may point to a
        // table that appears later in the list.
        foreach (var names in _objects)
        {
            foreach (var key in names.DbObject.Constraints)
            {
                ObjectNames target;

                // Skips keys that are not foreign keys, keys on operations, and keys whose
                // referenced table is hidden or not a table or view.
                if (key.Type != KeyConstraintKind.ForeignKey || names.IsOperation || !_entities.TryGetValue(key.ReferentialTable, out target))
                    continue;

                var columns = key.Columns;
                var referentialColumns = key.ReferentialColumns;
                var pairs = new List<KeyValuePair<string, string>>();
                bool isNullable = false;

                // Columns and referenced columns are paired by their index.
                for (int i = 0; i < columns.Count; i++)
                {
                    string name = names.FindName(columns[i]);
                    string referentialName = target.FindName(referentialColumns[i]);

                    // If any column of the key has no property, the whole key is dropped rather
                    // than written in part.
                    if (name == null || referentialName == null)
                    {
                        pairs = null;
                        break;
                    }

                    // The single-valued end is nullable as soon as any one of its key columns is
                    // nullable.
                    isNullable |= columns[i].IsNullable;
                    pairs.Add(new KeyValuePair<string, string>(name, referentialName));
                }

                if (pairs == null || pairs.Count == 0)
                    continue;

                // The dependent end is named after the referenced table and the principal end
                // after the referencing one; each names the other as its partner.
                var dependent = new NavigationNames() { Name = UniqueName(names.Members, _nameEncoder.EncodeXmlName(target.DbObject.Name)), Target = target, IsNullable = isNullable };
                var principal = new NavigationNames() { Name = UniqueName(target.Members, _nameEncoder.EncodeXmlName(names.DbObject.Name)), Target = names, IsCollection = true };

                // For Order.CustomerId referencing Customer.Id, Order gets navigation Customer
                // with pair (CustomerId, Id), and Customer gets collection Order with the reversed
                // pair (Id, CustomerId).
                dependent.Partner = principal.Name;
                principal.Partner = dependent.Name;

                foreach (var pair in pairs)
                {
                    dependent.Constraints.Add(pair);
                    principal.Constraints.Add(new KeyValuePair<string, string>(pair.Value, pair.Key));
                }

                names.Navigations.Add(dependent);
                target.Navigations.Add(principal);
            }
        }
    }

    /// <summary>
    /// The name itself when unused, else the name followed by the first free number: Order, then
    /// Order1, Order2.
    /// </summary>
    private static string UniqueName(HashSet<string> used, string name)
    {
        // The used set's comparer decides matches, and every caller here ignores case, so a taken
        // "order" also blocks "Order".
        string result = name;
        int n = 0;

        while (used.Contains(result))
        {
            n++;
            result = name + n.ToString("G", CultureInfo.InvariantCulture);
        }

        // The result is reserved before it is returned, so the next call can never get the same
        // name.
        used.Add(result);
        return result;
    }

    private static void WriteTypes(XmlWriter writer, ObjectNames names)
    {
        // An operation whose result columns are unknown has no row type to write.
        if (names.IsOperation && names.ResultName == null)
            return;

        writer.WriteStartElement(names.IsOperation ? "ComplexType" : "EntityType", EdmNamespace);
        writer.WriteAttributeString("Name", names.IsOperation ? names.ResultName : names.Name);

        if (!names.IsOperation)
        {
            var keyNames = new List<string>();

            // Key properties come from every primary key constraint; columns with no property are
            // left out, and with none left no Key element is written.
            foreach (var key in names.DbObject.Constraints)
            {
                if (key.Type != KeyConstraintKind.PrimaryKey)
                    continue;

                foreach (var column in key.Columns)
                {
                    string name = names.FindName(column);
                    if (name != null)
                        keyNames.Add(name);
                }
            }

            if (keyNames.Count > 0)
            {
                writer.WriteStartElement("Key", EdmNamespace);

                foreach (var name in keyNames)
                {
                    writer.WriteStartElement("PropertyRef", EdmNamespace);
                    writer.WriteAttributeString("Name", name);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        foreach (var pair in names.Columns)
        {
            var column = pair.Value;

            writer.WriteStartElement("Property", EdmNamespace);
            writer.WriteAttributeString("Name", pair.Key);
            WriteFacets(writer, column);
            writer.WriteAttributeString("Nullable", XmlConvert.ToString(column.IsNullable));
            // Identity columns carry StoreGeneratedPattern in the annotation namespace.
            if (column.IsIdentity)
                writer.WriteAttributeString("StoreGeneratedPattern", AnnotationNamespace, "Identity");
            writer.WriteEndElement();
        }

        foreach (var navigation in names.Navigations)
        {
            writer.WriteStartElement("NavigationProperty", EdmNamespace);
            writer.WriteAttributeString("Name", navigation.Name);
            // A collection end is typed Collection(namespace.name) of the other end's entity type.
            writer.WriteAttributeString("Type", navigation.IsCollection ? "Collection(" + navigation.Target.QualifiedName + ")" : navigation.Target.QualifiedName);
            // Nullable is written only for single-valued ends.
            if (!navigation.IsCollection)
                writer.WriteAttributeString("Nullable", XmlConvert.ToString(navigation.IsNullable));
            writer.WriteAttributeString("Partner", navigation.Partner);

            foreach (var pair in navigation.Constraints)
            {
                writer.WriteStartElement("ReferentialConstraint", EdmNamespace);
                writer.WriteAttributeString("Property", pair.Key);
                writer.WriteAttributeString("ReferencedProperty", pair.Value);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// A function with a known return value, or a procedure with known result columns, becomes a
    /// Function; any other procedure or function becomes an Action.
    /// </summary>
    private static void WriteOperation(XmlWriter writer, ObjectNames names)
    {
        writer.WriteStartElement(names.IsFunction ? "Function" : "Action", EdmNamespace);
        writer.WriteAttributeString("Name", names.Name);

        foreach (var pair in names.Parameters)
        {
            writer.WriteStartElement("Parameter", EdmNamespace);
            writer.WriteAttributeString("Name", pair.Key);
            WriteFacets(writer, pair.Value);
            writer.WriteEndElement();
        }

        // When a function has a return value, it is used even if a result row type also exists.
        if (names.ReturnValue != null)
        {
            writer.WriteStartElement("ReturnType", EdmNamespace);
            WriteFacets(writer, names.ReturnValue);
            writer.WriteEndElement();
        }
        else if (names.ResultName != null)
        {
            writer.WriteStartElement("ReturnType", EdmNamespace);
            // A procedure's result becomes a collection of its row complex type, for example
            // Collection(dbo.GetOrdersResult).
            writer.WriteAttributeString("Type", "Collection(" + names.Namespace + "." + names.ResultName + ")");
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    private void WriteContainer(XmlWriter writer)
    {
        writer.WriteStartElement("EntityContainer", EdmNamespace);
        writer.WriteAttributeString("Name", _containerName);

        // Entity sets are all written before any operation import.
        foreach (var names in _objects)
        {
            if (names.IsOperation)
                continue;

            writer.WriteStartElement("EntitySet", EdmNamespace);
            writer.WriteAttributeString("Name", names.SetName);
            writer.WriteAttributeString("EntityType", names.QualifiedName);

            foreach (var navigation in names.Navigations)
            {
                writer.WriteStartElement("NavigationPropertyBinding", EdmNamespace);
                writer.WriteAttributeString("Path", navigation.Name);
                // The binding targets the other end's set name, which can differ from its type
                // name after renaming.
                writer.WriteAttributeString("Target", navigation.Target.SetName);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        foreach (var names in _objects)
        {
            if (!names.IsOperation)
                continue;

            writer.WriteStartElement(names.IsFunction ? "FunctionImport" : "ActionImport", EdmNamespace);
            // Imports use the container-unique set name, while the referenced operation uses the
            // schema-qualified name.
            writer.WriteAttributeString("Name", names.SetName);
            writer.WriteAttributeString(names.IsFunction ? "Function" : "Action", names.QualifiedName);
            // Only function imports are marked for the service document; action imports are not.
            if (names.IsFunction)
                writer.WriteAttributeString("IncludeInServiceDocument", "true");
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Type and facets from the column's DbType: the length of strings and binaries (-1 for
    /// max, lengths beyond an int are written as max), precision and scale of decimals.
    /// </summary>
    private static void WriteFacets(XmlWriter writer, ColumnSchema column)
    {
        var kind = EdmTypeMapper.GetEdmKind(column.DbType);

        // The Edm kind's enum name gives the type, for example Edm.String.
        writer.WriteAttributeString("Type", "Edm." + kind.ToString());

        if (kind == EdmPrimitiveTypeKind.String || kind == EdmPrimitiveTypeKind.Binary)
        {
            // A length of -1 or beyond int.MaxValue writes "max", 50 writes "50", and a zero or
            // missing length writes nothing.
            if (column.MaxLength == -1 || column.MaxLength > int.MaxValue)
                writer.WriteAttributeString("MaxLength", "max");
            else if (column.MaxLength > 0)
                writer.WriteAttributeString("MaxLength", column.MaxLength.Value.ToString(CultureInfo.InvariantCulture));
        }
        else if (kind == EdmPrimitiveTypeKind.Decimal)
        {
            // Precision is written only when positive, but any Scale present is written, including
            // 0.
            if (column.Precision > 0)
                writer.WriteAttributeString("Precision", column.Precision.Value.ToString(CultureInfo.InvariantCulture));
            if (column.Scale.HasValue)
                writer.WriteAttributeString("Scale", column.Scale.Value.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The names given to one database object and its members, and what they were given to.
    /// </summary>
    private sealed class ObjectNames
    {
        internal DbObject DbObject;
        internal string Namespace;
        internal string Name;
        internal string SetName;
        /// <summary>
        /// Set only for an operation with known result columns.
        /// </summary>
        internal string ResultName;
        internal bool IsOperation;
        /// <summary>
        /// The function's return value parameter; stays null for procedures and for functions whose
        /// return type maps to no Edm kind.
        /// </summary>
        internal ProcedureParameter ReturnValue;
        /// <summary>
        /// Names taken inside the type: its own name, its properties and its navigation properties.
        /// </summary>
        internal readonly HashSet<string> Members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<KeyValuePair<string, Column>> Columns = new List<KeyValuePair<string, Column>>();
        internal readonly List<KeyValuePair<string, ProcedureParameter>> Parameters = new List<KeyValuePair<string, ProcedureParameter>>();
        internal readonly List<NavigationNames> Navigations = new List<NavigationNames>();

        /// <summary>
        /// Uses Name, not ResultName, so for operations this is the operation's name; the result
        /// type's name is built separately.
        /// </summary>
        internal string QualifiedName => Namespace + "." + Name;

        internal bool IsFunction => ReturnValue != null || ResultName != null;

        /// <summary>
        /// A linear search that returns null for a column left out because it has no Edm kind.
        /// </summary>
        internal string FindName(Column column)
        {
            foreach (var pair in Columns)
            {
                if (pair.Value == column)
                    return pair.Key;
            }
            return null;
        }

        /// <summary>
        /// Sets DatabaseObject on the entity type, operation and result type read back, the
        /// column on each property and the parameter on each operation parameter. Key properties
        /// are marked IsKey, as the query code reads keys, identity columns being FromEnd
        /// already; columns not to select are sealed. The object's Tag holds its operation.
        /// </summary>
        internal void Bind(TranslationLoader model)
        {
            SchemaElement element;

            // An element missing from the parsed model is simply left unbound.
            if (!model.TryGetItem(QualifiedName, out element))
                return;

            element.DatabaseObject = DbObject;

            var operation = element as FunctionDefinition;
            if (operation != null)
            {
                DbObject.Tag = operation;
                foreach (var parameter in operation.Parameters)
                {
                    // List.Find returns a default pair when nothing matches, so a parameter with
                    // no match gets a null DatabaseField.
                    parameter.DatabaseField = Parameters.Find(p => p.Key == parameter.Name).Value;
                }

                // Operations without a result row type stop here; otherwise binding goes on with
                // the row type's properties.
                if (ResultName == null || !model.TryGetItem(Namespace + "." + ResultName, out element))
                    return;

                element.DatabaseObject = DbObject;
            }

            // At this point the element is either the entity type or the operation's result row
            // type.
            var type = (StructuredType)element;
            foreach (var pair in Columns)
            {
                NavigationMapping property;

                if (!type.TryGetChild(pair.Key, out property))
                    continue;

                property.DatabaseField = pair.Value;
                // Columns marked DoNotSelect leave their property sealed.
                property.IsSealed = pair.Value.DoNotSelect;
            }

            var entityType = element as DerivedEntityType;
            if (entityType != null)
            {
                foreach (var property in entityType.KeyProperties)
                {
                    property.IsKey = true;
                }
            }
        }
    }

    /// <summary>
    /// One end of a foreign key relationship, as written to a NavigationProperty.
    /// </summary>
    private sealed class NavigationNames
    {
        internal string Name;
        internal string Partner;
        internal ObjectNames Target;
        internal bool IsCollection;
        internal bool IsNullable;
        /// <summary>
        /// Each pair holds this end's property name, then the other end's property name.
        /// </summary>
        internal readonly List<KeyValuePair<string, string>> Constraints = new List<KeyValuePair<string, string>>();
    }
}
