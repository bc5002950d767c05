/*
 * Parses an OData CSDL metadata document from text into a TranslationLoader by walking the XML
 * element tree. The walk builds schema containers, entity, complex and enum types, operations,
 * entity containers and their members. Parsing runs in two phases. First, a walk creates objects,
 * registers them with the loader and queues in six work lists anything that needs a name or type
 * not yet registered. LoadRoot then drains those lists in a fixed order once every schema has been
 * read. Most attributes or child nodes the walk does not recognise, and names it cannot resolve,
 * are recorded through AddNote instead of causing an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Galtario.Data.ODataModel;

internal class MetadataReader
{
    /// <summary>
    /// The model being built. LoadMetadata assigns it before LoadRoot runs, and AddNote and every
    /// loader lookup depend on it being set.
    /// </summary>
    private TranslationLoader _loader;

    /// <summary>
    /// Entry point. XmlDocument.LoadXml throws XmlException for malformed text. A fresh reader is
    /// created per call, so the work lists start empty. The returned loader holds the parsed model
    /// and, in PendingNames, every unrecognised or unresolved fragment met along the way.
    /// </summary>
    internal static TranslationLoader LoadMetadata(string schemaText)
    {
        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(schemaText);
        var root = xmlDoc.DocumentElement;
        var reader = new MetadataReader();
        reader._loader = new TranslationLoader();
        reader.LoadRoot(root);

        return reader._loader;
    }

    /// <summary>
    /// Compares ordinally while ignoring case, so "entitytype" matches "EntityType". Two nulls
    /// compare equal, and a null value never matches one of the literal names passed in.
    /// </summary>
    private static bool NameIs(string value, string name)
    {
        return string.Equals(value, name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records unhandled or unresolved input rather than throwing. Callers pass either a fragment's
    /// outer XML or a bare unresolved name, and entries are appended in the order they are found.
    /// </summary>
    private void AddNote(string message)
    {
        _loader.PendingNames.Add(message);
    }

    /// <summary>
    /// Reads the Edmx root, then runs the deferred passes, whose order matters. Entity containers
    /// are read only after all schemas, so entity sets, singletons and imports can find types and
    /// operations from any schema. Base types and type references are linked next, then queued
    /// entity sets are bound to imports. Navigation properties are read once every type is
    /// registered. Value-list paths go last because they look members up on the loader's current
    /// item.
    /// </summary>
    private void LoadRoot(XmlNode node)
    {
        if (node == null) return;

        foreach (XmlAttribute attribute in node.Attributes)
        {
            // Namespace declarations are skipped without a note, both prefixed ones such as
            // xmlns:edmx and the default xmlns.
            if (NameIs(attribute.Prefix, "xmlns")) continue;
            if (NameIs(attribute.Name, "xmlns")) continue;

            // The Version attribute is matched by local name whatever its prefix, and is stored as
            // raw text.
            if (NameIs(attribute.LocalName, "Version"))
            {
                _loader.VersionName = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        // Only Reference and DataServices children are read. Any other node, including comment
        // nodes whose local name is #comment, is noted.
        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Reference"))
            {
                LoadReference(child);
                continue;
            }

            if (NameIs(child.LocalName, "DataServices"))
            {
                LoadDataServices(child);
                continue;
            }

            AddNote(child.OuterXml);
        }

        // LoadSchema only queued entity containers. Reading them here means every entity type and
        // operation in every schema is already registered with the loader.
        foreach (var a in _entityContainerNodes)
        {
            LoadEntityContainer(a.Item1, a.Item2);
        }

        // Each list is cleared after its pass, so nothing carries forward in the reader once
        // LoadRoot finishes.
        _entityContainerNodes.Clear();

        // Base types declared after the type that names them are linked here; a name still
        // unknown is only reported.
        foreach (var a in _pendingBaseTypes)
        {
            SchemaElement element;

            if (!_loader.TryGetItem(a.Item1, out element))
            {
                AddNote(a.Item1);
                continue;
            }

            ((DerivedEntityType)a.Item2).ParentType = element as DerivedEntityType;
        }

        _pendingBaseTypes.Clear();

        // These type names were unknown when a Type, ReturnType or BaseType attribute was read. A
        // name found now sets Element and copies its kind when that is Complex, Enum or Entity.
        // Any other kind sets Kind to None and notes the name, and so does a name that is still
        // unknown.
        foreach (var a in _pendingTypeReferences)
        {
            SchemaElement element;

            if (!_loader.TryGetItem(a.Item1, out element))
            {
                AddNote(a.Item1);
                continue;
            }

            a.Item2.Element = element;

            switch (a.Item2.Element.Kind)
            {
                case SchemaElementKind.Complex:
                    a.Item2.Kind = SchemaElementKind.Complex;
                    break;
                case SchemaElementKind.Enum:
                    a.Item2.Kind = SchemaElementKind.Enum;
                    break;
                case SchemaElementKind.Entity:
                    a.Item2.Kind = SchemaElementKind.Entity;
                    break;
                default:
                    a.Item2.Kind = SchemaElementKind.None;
                    AddNote(a.Item1);
                    break;
            }
        }

        _pendingTypeReferences.Clear();

        // These imports had an EntitySet attribute naming a set not yet added to their container,
        // for example a FunctionImport declared before the EntitySet it returns. The lookup is
        // repeated in the import's own container, Format. A name still unknown is noted and
        // Binding stays unset.
        foreach (var a in _pendingEntitySets)
        {
            EntityType entitySet;

            if (!a.Item2.Format.TryGetEntityType(a.Item1, out entitySet))
            {
                AddNote(a.Item1);
                continue;
            }

            a.Item2.Binding = entitySet;
        }

        _pendingEntitySets.Clear();

        // Navigation properties are read after the type passes, so each one's Type attribute finds
        // its target type directly. LoadNavigationProperty needs that target to check
        // ReferentialConstraint properties.
        foreach (var a in _navigationPropertyNodes)
        {
            LoadNavigationProperty(a.Item1, a.Item2);
        }

        _navigationPropertyNodes.Clear();

        // For ValueList annotation values, everything up to and including the first '/' is dropped
        // and the rest is looked up as a member of the loader's current item. For "Customers/Name"
        // the slash is at index 9, so Substring(10) gives "Name". A value with no slash is used
        // whole.
        foreach (var a in _valueListPaths)
        {
            int index = a.Item1.IndexOf('/');
            string name = index < 0 ? a.Item1 : a.Item1.Substring(index + 1);
            Descriptor member;

            if (!_loader.CurrentItem.TryGetMember(name, out member))
            {
                AddNote(a.Item1);
                continue;
            }

            a.Item2.Holder = member;
        }

        _valueListPaths.Clear();
    }

    /// <summary>
    /// Reads an edmx:Reference. Each Include needs both Namespace and Alias, and an Include missing
    /// either is noted instead. The Uri comes from the parent's attributes, so every Include of one
    /// Reference is stored with the same Uri.
    /// </summary>
    private void LoadReference(XmlNode node)
    {
        if (node == null) return;

        string uri = null;

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Uri"))
            {
                uri = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            if (!NameIs(child.LocalName, "Include"))
            {
                AddNote(child.OuterXml);
                continue;
            }

            string include = null;
            string alias = null;

            foreach (XmlAttribute attribute in child.Attributes)
            {
                if (NameIs(attribute.LocalName, "Namespace"))
                {
                    include = attribute.Value;
                    continue;
                }

                if (NameIs(attribute.LocalName, "Alias"))
                {
                    alias = attribute.Value;
                    continue;
                }

                AddNote(attribute.OuterXml);
            }

            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(include))
            {
                AddNote(child.OuterXml);
                continue;
            }

            // The indexer assigns rather than adds, so a repeated alias, from here or from a
            // Schema Alias, replaces the earlier mapping instead of throwing.
            _loader.TranslationPairs[alias] = new Tuple<string, string>(include, uri);
        }
    }

    /// <summary>
    /// Reads DataServices. Both version attributes are kept as unparsed text. Each Schema child is
    /// read in document order, and other children are noted.
    /// </summary>
    private void LoadDataServices(XmlNode node)
    {
        if (node == null) return;

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.Prefix, "xmlns")) continue;
            if (NameIs(attribute.Name, "xmlns")) continue;

            if (NameIs(attribute.LocalName, "MaxDataServiceVersion"))
            {
                _loader.VersionNumberText = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "DataServiceVersion"))
            {
                _loader.MinimumVersionText = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Schema"))
            {
                LoadSchema(child);
                continue;
            }

            AddNote(child.OuterXml);
        }
    }

    /// <summary>
    /// Creates a schema container and registers it with the loader before any child is read, so
    /// each type created by the children has its container in place. The schema's Alias is also
    /// mapped before the children are read, which lets ResolveAlias expand Alias.Term names inside
    /// this same schema.
    /// </summary>
    private void LoadSchema(XmlNode node)
    {
        if (node == null) return;

        var schema = new SchemaContainer(_loader);
        string alias = null;

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.Prefix, "xmlns")) continue;
            if (NameIs(attribute.Name, "xmlns")) continue;

            if (NameIs(attribute.LocalName, "Namespace"))
            {
                schema.NamespaceName = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "Alias"))
            {
                alias = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        // Both values must be non-empty. The check runs after the attribute loop, so the order of
        // Namespace and Alias within the element does not matter.
        if (!string.IsNullOrEmpty(alias) && !string.IsNullOrEmpty(schema.NamespaceName))
        {
            _loader.TranslationPairs[alias] = new Tuple<string, string>(schema.NamespaceName, null);
        }

        _loader.AddContainer(schema);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "EntityType"))
            {
                LoadEntityType(child, schema);
            }
            else if (NameIs(child.LocalName, "ComplexType"))
            {
                LoadComplexType(child, schema);
            }
            else if (NameIs(child.LocalName, "EnumType"))
            {
                LoadEnumType(child, schema);
            }
            else if (NameIs(child.LocalName, "EntityContainer"))
            {
                // The container is only queued with its schema here. LoadRoot reads it after every
                // schema has been loaded.
                _entityContainerNodes.Add(Tuple.Create<XmlNode, SchemaContainer>(child, schema));
            }
            else if (NameIs(child.LocalName, "Function"))
            {
                LoadFunction(child, schema);
            }
            else if (NameIs(child.LocalName, "Action"))
            {
                LoadAction(child, schema);
            }
            else if (NameIs(child.LocalName, "Association"))
            {
                LoadAssociation(child, schema);
            }
            else if (NameIs(child.LocalName, "Annotations"))
            {
                LoadAnnotations(child, schema);
            }
            else if (NameIs(child.LocalName, "Annotation"))
            {
                LoadSchemaAnnotation(child, schema);
            }
            else if (!NameIs(child.LocalName, "Term"))
            {
                AddNote(child.OuterXml);
            }
        }
    }

    /// <summary>
    /// Reads a queued entity container and registers it with the loader before its members are
    /// read. Boolean attributes go through XmlConvert.ToBoolean, which accepts true, false, 1 or 0
    /// and throws FormatException for anything else.
    /// </summary>
    private void LoadEntityContainer(XmlNode node, SchemaContainer schema)
    {
        if (node == null) return;

        var container = new EntityContainer(schema);

        foreach (XmlAttribute attribute in node.Attributes)
        {
            // Only prefixed namespace declarations are skipped here. A bare default xmlns
            // attribute falls through and is noted.
            if (NameIs(attribute.Prefix, "xmlns")) continue;

            if (NameIs(attribute.LocalName, "Name"))
            {
                container.LocalName = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "IsDefaultEntityContainer"))
            {
                container.IsDefault = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            if (NameIs(attribute.LocalName, "LazyLoadingEnabled"))
            {
                container.IsLazyLoadingEnabled = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        _loader.AddItem(container);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "EntitySet"))
            {
                LoadEntitySet(child, container);
            }
            else if (NameIs(child.LocalName, "FunctionImport"))
            {
                LoadFunctionImport(child, container);
            }
            else if (NameIs(child.LocalName, "ActionImport"))
            {
                LoadActionImport(child, container);
            }
            else if (NameIs(child.LocalName, "Singleton"))
            {
                LoadSingleton(child, container);
            }
            else if (NameIs(child.LocalName, "AssociationSet"))
            {
                LoadAssociationSet(child, container);
            }
            else if (NameIs(child.LocalName, "Annotation"))
            {
                LoadElementAnnotation(child, container);
            }
            else
            {
                AddNote(child.OuterXml);
            }
        }
    }

    /// <summary>
    /// Creates an entity set in the container. Its EntityType name is looked up directly, which
    /// works because containers are read after all schemas. When the type is found, the set is
    /// linked both ways: as BaseType on the set and as an entry in the type's EntityTypes list. An
    /// unknown type is noted and leaves BaseType null.
    /// </summary>
    private void LoadEntitySet(XmlNode node, EntityContainer container)
    {
        if (node == null) return;

        var entitySet = new EntityType(container);

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                entitySet.Name = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "EntityType"))
            {
                DerivedEntityType type;

                if (_loader.TryGetEntityType(attribute.Value, out type))
                {
                    entitySet.BaseType = type;
                    type.EntityTypes.Add(entitySet);
                    continue;
                }

                entitySet.BaseType = null;
                AddNote(attribute.OuterXml);
                continue;
            }

            if (NameIs(attribute.LocalName, "IncludeInServiceDocument"))
            {
                entitySet.IsEnabled = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        // The set joins the container before its NavigationPropertyBinding children are read.
        // Imports later in the same container can therefore find it by name, and earlier ones find
        // it through the deferred entity-set pass.
        container.AddMember(entitySet);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "NavigationPropertyBinding"))
            {
                LoadNavigationPropertyBinding(child, entitySet);
            }
            else if (NameIs(child.LocalName, "Annotation"))
            {
                LoadElementAnnotation(child, container);
            }
            else
            {
                AddNote(child.OuterXml);
            }
        }
    }

    /// <summary>
    /// Function and action imports share one reader and differ only in the kind the binding is
    /// created with.
    /// </summary>
    private void LoadFunctionImport(XmlNode node, EntityContainer container)
    {
        var binding = new DataBinding(container, SchemaElementKind.Function);
        LoadOperationImport(node, binding);
    }

    private void LoadActionImport(XmlNode node, EntityContainer container)
    {
        var binding = new DataBinding(container, SchemaElementKind.Action);
        LoadOperationImport(node, binding);
    }

    /// <summary>
    /// Fills an import binding from its attributes, in document order. A Function or Action
    /// attribute links an operation already registered by LoadOperation and adds the binding to
    /// that operation's Associations. ReturnType, IsBindable, IsAlwaysBindable and Parameter
    /// children act on an inline operation that EnsureOperation creates when none is set yet.
    /// Because that operation takes the import's current Name, a Name attribute that comes later
    /// leaves the operation unnamed.
    /// </summary>
    private void LoadOperationImport(XmlNode node, DataBinding binding)
    {
        bool hasOperation = false;

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                binding.Name = attribute.Value;
            }
            else if (NameIs(attribute.LocalName, "Function") || NameIs(attribute.LocalName, "Action"))
            {
                hasOperation = true;
                FunctionDefinition operation;

                if (_loader.TryGetOperation(attribute.Value, out operation))
                {
                    binding.Operation = operation;
                    operation.Associations.Add(binding);
                }
                else
                {
                    // An unresolved Function or Action name leaves Operation null and is noted.
                    // Later attributes or Parameter children may still create an inline operation
                    // through EnsureOperation.
                    binding.Operation = null;
                    AddNote(attribute.OuterXml);
                }
            }
            else if (NameIs(attribute.LocalName, "EntitySet"))
            {
                EntityType entitySet;

                if (binding.Format.TryGetEntityType(attribute.Value, out entitySet))
                {
                    binding.Binding = entitySet;
                }
                else
                {
                    _pendingEntitySets.Add(new Tuple<string, DataBinding>(attribute.Value, binding));
                }
            }
            else if (NameIs(attribute.LocalName, "ReturnType"))
            {
                EnsureOperation(binding);
                LoadTypeName(attribute.Value, binding.Operation.Facets);
            }
            else if (NameIs(attribute.LocalName, "IsBindable"))
            {
                EnsureOperation(binding);
                binding.Operation.IsBindable = XmlConvert.ToBoolean(attribute.Value);
            }
            else if (NameIs(attribute.LocalName, "IsAlwaysBindable"))
            {
                EnsureOperation(binding);
                binding.Operation.IsComposable = XmlConvert.ToBoolean(attribute.Value);
            }
            else if (NameIs(attribute.LocalName, "IncludeInServiceDocument"))
            {
                binding.IsEnabled = XmlConvert.ToBoolean(attribute.Value);
            }
            else if (NameIs(attribute.LocalName, "HttpMethod"))
            {
                binding.Label = attribute.Value;
            }
            else if (NameIs(attribute.LocalName, "LazyLoadingEnabled"))
            {
                binding.IsVisible = XmlConvert.ToBoolean(attribute.Value);
            }
            else
            {
                AddNote(attribute.OuterXml);
            }
        }

        // The binding joins its container once all attributes are read. Parameter children only
        // change the operation, so adding it before them is enough.
        binding.Format.AddMember(binding);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Parameter"))
            {
                EnsureOperation(binding);
                LoadParameter(child, binding.Operation);
                continue;
            }

            AddNote(child.OuterXml);
        }

        // Without a Function or Action attribute, the import is treated as inline. If no
        // ReturnType gave the operation a type, its Facets.Kind is still None, and both binding
        // and operation become actions. For example, a FunctionImport with only a Name ends up
        // with Kind Action. With a ReturnType, both keep the kinds they already have.
        if (!hasOperation)
        {
            if (binding.Operation == null)
            {
                EnsureOperation(binding);
            }

            if (binding.Operation.Facets.Kind == SchemaElementKind.None)
            {
                binding.Kind = SchemaElementKind.Action;
                binding.Operation.Kind = SchemaElementKind.Action;
            }
        }
    }

    /// <summary>
    /// Lazily creates an inline operation in the import's schema container. Existing Operation values,
    /// whether resolved or synthesised, are kept.
    /// </summary>
    private static void EnsureOperation(DataBinding binding)
    {
        if (binding.Operation == null)
        {
            binding.Operation = new FunctionDefinition(binding.Format.Container, SchemaElementKind.Action) { LocalName = binding.Name };
        }
    }

    private static void LoadAssociationSet(XmlNode node, EntityContainer container)
    {
    }

    /// <summary>
    /// Adds a singleton to the container. Its Type must name a registered entity type; otherwise it
    /// is noted and Entities stays null. Child nodes are not examined at all, so an annotation
    /// under a singleton produces no note.
    /// </summary>
    private void LoadSingleton(XmlNode node, EntityContainer container)
    {
        var singleton = new SingletonContainer(container);

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                singleton.Name = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "Type"))
            {
                DerivedEntityType type;

                if (_loader.TryGetEntityType(attribute.Value, out type))
                {
                    singleton.Entities = type;
                    continue;
                }

                singleton.Entities = null;
                AddNote(attribute.OuterXml);
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        container.AddMember(singleton);
    }

    /// <summary>
    /// Reads a complex type. It is registered before its properties are read, so a property whose
    /// Type names this same complex type resolves at once. Navigation properties are queued for
    /// LoadRoot rather than read here. A BaseType goes through LoadTypeName into Store, so an
    /// unknown name joins the deferred type references.
    /// </summary>
    private void LoadComplexType(XmlNode node, SchemaContainer schema)
    {
        if (node == null) return;

        var type = new ComplexHandler(schema);

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                type.LocalName = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "OpenType"))
            {
                type.IsAbstract = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            if (NameIs(attribute.LocalName, "BaseType"))
            {
                LoadTypeName(attribute.Value, type.Store);
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        _loader.AddItem(type);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Property"))
            {
                LoadProperty(child, type);
            }
            else if (NameIs(child.LocalName, "NavigationProperty"))
            {
                _navigationPropertyNodes.Add(new Tuple<XmlNode, StructuredType>(child, type));
            }
            else
            {
                AddNote(child.OuterXml);
            }
        }
    }

    /// <summary>
    /// Reads an enum type and registers it before its members, so the type is known to the loader
    /// even if a member is malformed.
    /// </summary>
    private void LoadEnumType(XmlNode node, SchemaContainer schema)
    {
        if (node == null) return;

        var type = new EnumType(schema);

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                type.LocalName = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        _loader.AddItem(type);

        // Only Member elements become members; any other child node is noted. Value stays as the
        // raw text.
        foreach (XmlNode child in node.ChildNodes)
        {
            if (!NameIs(child.LocalName, "Member"))
            {
                AddNote(child.OuterXml);
                continue;
            }

            var member = new EnumMember();

            foreach (XmlAttribute attribute in child.Attributes)
            {
                if (NameIs(attribute.LocalName, "Name"))
                {
                    member.Name = attribute.Value;
                    continue;
                }

                if (NameIs(attribute.LocalName, "Value"))
                {
                    member.Value = attribute.Value;
                    continue;
                }

                AddNote(attribute.OuterXml);
            }

            type.AddMember(member);
        }
    }

    /// <summary>
    /// Reads an entity type in four steps: attributes, children, registration with the loader, and
    /// finally keys. Key elements are only collected during the child loop and read afterwards, so
    /// a Key placed before its Property elements can still find them by name. The type is
    /// registered only after its properties, so a property typed as this same entity type is not
    /// found yet and goes through the deferred type-reference pass.
    /// </summary>
    private void LoadEntityType(XmlNode node, SchemaContainer schema)
    {
        if (node == null) return;

        var type = new DerivedEntityType(schema);

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                type.LocalName = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "BaseType"))
            {
                DerivedEntityType baseType;

                // When the base type is already known it is linked now. Otherwise the name is
                // queued with this type, and the deferred pass links it.
                if (_loader.TryGetEntityType(attribute.Value, out baseType))
                {
                    type.ParentType = baseType;
                    continue;
                }

                _pendingBaseTypes.Add(new Tuple<string, SchemaElement>(attribute.Value, type));
                continue;
            }

            if (NameIs(attribute.LocalName, "OpenType"))
            {
                // OpenType is stored in IsAbstract.
                type.IsAbstract = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            if (NameIs(attribute.LocalName, "HasStream"))
            {
                type.HasStream = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        var keys = new List<XmlNode>();

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Key"))
            {
                keys.Add(child);
            }
            else if (NameIs(child.LocalName, "Property"))
            {
                LoadProperty(child, type);
            }
            else if (NameIs(child.LocalName, "NavigationProperty"))
            {
                _navigationPropertyNodes.Add(new Tuple<XmlNode, StructuredType>(child, type));
            }
            else if (NameIs(child.LocalName, "Annotation"))
            {
                LoadElementAnnotation(child, type);
            }
            else
            {
                AddNote(child.OuterXml);
            }
        }

        _loader.AddItem(type);

        // Each PropertyRef Name is matched against the properties just added to this type. A name
        // with no such property is noted, and so is any other attribute. Matches are appended to
        // KeyProperties in document order.
        foreach (var key in keys)
        {
            foreach (XmlNode child in key.ChildNodes)
            {
                if (!NameIs(child.LocalName, "PropertyRef"))
                {
                    AddNote(child.OuterXml);
                    continue;
                }

                foreach (XmlAttribute attribute in child.Attributes)
                {
                    if (!NameIs(attribute.LocalName, "Name"))
                    {
                        AddNote(attribute.OuterXml);
                        continue;
                    }

                    NavigationMapping property;

                    if (type.TryGetChild(attribute.Value, out property))
                    {
                        type.KeyProperties.Add(property);
                        continue;
                    }

                    AddNote(attribute.OuterXml);
                }
            }
        }
    }

    /// <summary>
    /// Actions and functions share LoadOperation and differ only in their initial kind.
    /// </summary>
    private void LoadAction(XmlNode node, SchemaContainer schema)
    {
        var function = new FunctionDefinition(schema, SchemaElementKind.Action);
        LoadOperation(node, function);
    }

    private void LoadFunction(XmlNode node, SchemaContainer schema)
    {
        var function = new FunctionDefinition(schema, SchemaElementKind.Function);
        LoadOperation(node, function);
    }

    /// <summary>
    /// Reads a schema-level operation and registers it before its children, so imports in entity
    /// containers, which are read later, can find it. A ReturnType child switches Kind to Function
    /// even for an element declared as Action. Its attributes are parsed by LoadFacet into Facets,
    /// and any attribute LoadFacet declines is noted.
    /// </summary>
    private void LoadOperation(XmlNode node, FunctionDefinition function)
    {
        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                function.LocalName = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "IsBound"))
            {
                function.IsBindable = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            if (NameIs(attribute.LocalName, "EntitySetPath"))
            {
                function.Schema = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        _loader.AddItem(function);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Parameter"))
            {
                LoadParameter(child, function);
            }
            else if (NameIs(child.LocalName, "ReturnType"))
            {
                function.Kind = SchemaElementKind.Function;

                foreach (XmlAttribute attribute in child.Attributes)
                {
                    if (!LoadFacet(attribute, function.Facets))
                    {
                        AddNote(attribute.OuterXml);
                    }
                }
            }
            else if (NameIs(child.LocalName, "Annotation"))
            {
                LoadElementAnnotation(child, function);
            }
            else
            {
                AddNote(child.OuterXml);
            }
        }
    }

    /// <summary>
    /// Reads a structural property and adds it to the owner. Attributes this method names itself
    /// are handled first. Whatever remains is tried as a type facet through LoadFacet and is noted
    /// only if that also declines it. SRID is dropped without a note, and FC_ContentKind is noted.
    /// </summary>
    private void LoadProperty(XmlNode node, StructuredType entity)
    {
        if (node == null) return;

        var prop = new NavigationMapping();

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                prop.Name = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "SRID")) continue;

            if (NameIs(attribute.LocalName, "StoreGeneratedPattern"))
            {
                if (NameIs(attribute.Value, "Identity"))
                {
                    prop.IsCollection = true;
                }
                continue;
            }

            if (NameIs(attribute.LocalName, "ConcurrencyMode"))
            {
                prop.Role = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "FC_TargetPath"))
            {
                prop.Target = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "FC_KeepInContent"))
            {
                prop.IsNavigable = XmlConvert.ToBoolean(attribute.Value);
                continue;
            }

            if (NameIs(attribute.LocalName, "FC_ContentKind"))
            {
                AddNote(attribute.OuterXml);
                continue;
            }

            if (LoadFacet(attribute, prop.Facets)) continue;

            AddNote(attribute.OuterXml);
        }

        // Annotation children are read with the property itself as owner, so a ValueList
        // annotation is queued against this property.
        entity.AddChild(prop);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Annotation"))
            {
                LoadMemberAnnotation(child, prop);
                continue;
            }

            AddNote(child.OuterXml);
        }
    }

    /// <summary>
    /// Reads a navigation property queued by LoadRoot, and its Type facet decides the target. For
    /// Collection(T) the target is the element type's Element; otherwise it is the Element of an
    /// entity-type reference. Anything that is not an entity type, such as an Edm primitive or an
    /// unknown name, notes the whole node, and the property is not added. FromRole, Relationship
    /// and OnDelete are dropped without a note.
    /// </summary>
    private void LoadNavigationProperty(XmlNode node, StructuredType entity)
    {
        var nav = new ComplexTypeNavigation();

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Name"))
            {
                nav.Name = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "Partner"))
            {
                nav.Partner = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "ToRole"))
            {
                nav.Qualifier = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "FromRole")
                || NameIs(attribute.LocalName, "Relationship")
                || NameIs(attribute.LocalName, "OnDelete"))
            {
                continue;
            }

            if (LoadFacet(attribute, nav.Facets)) continue;

            AddNote(attribute.OuterXml);
        }

        DerivedEntityType target = null;

        if (nav.Facets.Kind == SchemaElementKind.Collection)
        {
            target = nav.Facets.ElementType.Element as DerivedEntityType;
        }
        else if (nav.Facets.Kind == SchemaElementKind.Entity)
        {
            target = nav.Facets.Element as DerivedEntityType;
        }

        if (target == null)
        {
            AddNote(node.OuterXml);
            return;
        }

        // Each ReferentialConstraint needs a Property naming an existing property of the owning
        // type. When ReferencedProperty is given, it must name an existing property of the target
        // type. If either lookup fails, the method returns at once and the navigation property is
        // not added. A constraint with no Property, by contrast, is only noted and skipped.
        foreach (XmlNode child in node.ChildNodes)
        {
            if (!NameIs(child.LocalName, "ReferentialConstraint"))
            {
                AddNote(child.OuterXml);
                continue;
            }

            string property = null;
            string referenced = null;

            foreach (XmlAttribute attribute in child.Attributes)
            {
                if (NameIs(attribute.LocalName, "Property"))
                {
                    property = attribute.Value;
                    continue;
                }

                if (NameIs(attribute.LocalName, "ReferencedProperty"))
                {
                    referenced = attribute.Value;
                    continue;
                }

                AddNote(attribute.OuterXml);
            }

            if (string.IsNullOrEmpty(property))
            {
                AddNote(child.OuterXml);
                continue;
            }

            var ends = new RelationshipEnds();
            NavigationMapping source;

            if (!entity.TryGetChild(property, out source) || source == null)
            {
                return;
            }

            ends.Source = source;

            // A missing ReferencedProperty is noted, but the pair is still added with only its
            // Source set.
            if (!string.IsNullOrEmpty(referenced))
            {
                NavigationMapping targetProperty;

                if (!target.TryGetChild(referenced, out targetProperty) || targetProperty == null)
                {
                    return;
                }

                ends.Target = targetProperty;
            }
            else
            {
                AddNote(child.OuterXml);
            }

            nav.Navigations.Add(ends);

            // Nothing under a ReferentialConstraint is read, and each such node is noted.
            foreach (XmlNode child2 in child.ChildNodes)
            {
                AddNote(child2.OuterXml);
            }
        }

        // The navigation property is added only after every constraint has either resolved or been
        // skipped without an early return.
        entity.AddChild(nav);
    }

    /// <summary>
    /// Stores the binding's Path and Target as raw strings on a Property of the entity set. Neither
    /// is resolved here, and any child node is noted.
    /// </summary>
    private void LoadNavigationPropertyBinding(XmlNode node, EntityType entitySet)
    {
        var prop = new Property();

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Path"))
            {
                prop.Name = attribute.Value;
                continue;
            }

            if (NameIs(attribute.LocalName, "Target"))
            {
                prop.TypeName = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        entitySet.AddProperty(prop);

        foreach (XmlNode child in node.ChildNodes)
        {
            AddNote(child.OuterXml);
        }
    }

    private static void LoadAssociation(XmlNode node, SchemaContainer schema)
    {
    }

    /// <summary>
    /// Reads an operation parameter. LoadFacet is tried first, so Type, Nullable and the size
    /// facets are consumed before the Name check. The parameter is added to the function before its
    /// annotations are read.
    /// </summary>
    private void LoadParameter(XmlNode node, FunctionDefinition function)
    {
        var parameter = new ColumnMapping();

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (LoadFacet(attribute, parameter.Facets)) continue;

            if (NameIs(attribute.LocalName, "Name"))
            {
                parameter.Name = attribute.Value;
                continue;
            }

            AddNote(attribute.OuterXml);
        }

        function.AddParameter(parameter);

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Annotation"))
            {
                LoadMemberAnnotation(child, parameter);
                continue;
            }

            AddNote(child.OuterXml);
        }
    }

    /// <summary>
    /// Reads an Annotations block without storing anything. Target, and the Term, String and Bool
    /// attributes of ValueAnnotation children, are accepted silently. Any other attribute or child
    /// is noted, and nodes inside a ValueAnnotation are not examined.
    /// </summary>
    private void LoadAnnotations(XmlNode node, SchemaContainer schema)
    {
        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Target")) continue;

            AddNote(attribute.OuterXml);
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            if (!NameIs(child.LocalName, "ValueAnnotation"))
            {
                AddNote(child.OuterXml);
                continue;
            }

            foreach (XmlAttribute attribute in child.Attributes)
            {
                if (NameIs(attribute.LocalName, "Term")) continue;
                if (NameIs(attribute.LocalName, "String")) continue;
                if (NameIs(attribute.LocalName, "Bool")) continue;

                AddNote(attribute.OuterXml);
            }
        }
    }

    private static void LoadSchemaAnnotation(XmlNode node, SchemaContainer schema)
    {
    }

    /// <summary>
    /// Checks an annotation on a schema element without storing it. The Term is alias-expanded
    /// first, so with alias Core mapped to Org.OData.Core.V1, Core.Permission counts as
    /// Org.OData.Core.V1.Permission. The four listed terms pass silently and others are noted. Term
    /// comparison is ordinal and case-sensitive, unlike NameIs. Collection and EnumMember children
    /// are skipped without looking inside them.
    /// </summary>
    private void LoadElementAnnotation(XmlNode node, SchemaElement owner)
    {
        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Term"))
            {
                string term = ResolveAlias(attribute.Value);

                if (!string.Equals(term, "Org.OData.Core.V1.Permission")
                    && !string.Equals(term, "Org.OData.Capabilities.V1.BatchSupported")
                    && !string.Equals(term, "Org.OData.Core.V1.OptimisticConcurrency")
                    && !string.Equals(term, "Org.OData.Core.V1.AlternateKeys"))
                {
                    AddNote(attribute.OuterXml);
                }
                continue;
            }

            if (NameIs(attribute.LocalName, "EnumMember")) continue;
            if (NameIs(attribute.LocalName, "Bool")) continue;
            if (NameIs(attribute.LocalName, "PropertyPath")) continue;
            if (NameIs(attribute.LocalName, "Path")) continue;

            AddNote(attribute.OuterXml);
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            if (NameIs(child.LocalName, "Collection")) continue;
            if (NameIs(child.LocalName, "EnumMember")) continue;

            AddNote(child.OuterXml);
        }
    }

    /// <summary>
    /// Reads an annotation on a property or parameter. When several value attributes appear, the
    /// last one in document order wins. Only the ValueList term is kept: with a value it is queued
    /// with its owner for LoadRoot to resolve to a member, and without one the node is noted.
    /// Permission passes silently, while any other term, or no Term at all, notes the node. Child
    /// nodes are always noted.
    /// </summary>
    private void LoadMemberAnnotation(XmlNode node, ModelElement owner)
    {
        string term = null;
        string value = null;

        foreach (XmlAttribute attribute in node.Attributes)
        {
            if (NameIs(attribute.LocalName, "Term"))
            {
                term = ResolveAlias(attribute.Value);
            }
            else if (NameIs(attribute.LocalName, "Path"))
            {
                value = attribute.Value;
            }
            else if (NameIs(attribute.LocalName, "PropertyPath"))
            {
                value = attribute.Value;
            }
            else if (NameIs(attribute.LocalName, "Bool"))
            {
                value = attribute.Value;
            }
            else if (NameIs(attribute.LocalName, "EnumMember"))
            {
                // EnumMember values are alias-expanded like terms, while the other value
                // attributes are kept as written.
                value = ResolveAlias(attribute.Value);
            }
            else
            {
                AddNote(attribute.OuterXml);
            }
        }

        if (string.Equals(term, "Com.ODataDB.V1.ValueList"))
        {
            if (string.IsNullOrEmpty(value))
            {
                AddNote(node.OuterXml);
            }
            else
            {
                _valueListPaths.Add(new Tuple<string, ModelElement>(value, owner));
            }
        }
        else if (!string.Equals(term, "Org.OData.Core.V1.Permission"))
        {
            AddNote(node.OuterXml);
        }

        foreach (XmlNode child in node.ChildNodes)
        {
            AddNote(child.OuterXml);
        }
    }

    /// <summary>
    /// Expands an alias prefix on a two-part name. With TranslationPairs mapping Core to
    /// Org.OData.Core.V1, Core.Permission becomes Org.OData.Core.V1.Permission. A name with no dot,
    /// with more than two parts, or whose first part is not a known alias is returned unchanged. An
    /// already qualified name such as Org.OData.Core.V1.Permission therefore passes through. Null
    /// or empty input is returned as is.
    /// </summary>
    private string ResolveAlias(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        if (name.IndexOf('.') < 0) return name;

        var parts = name.Split('.', StringSplitOptions.None);

        if (parts.Length != 2) return name;
        if (!_loader.TranslationPairs.ContainsKey(parts[0])) return name;

        return _loader.TranslationPairs[parts[0]].Item1 + "." + parts[1];
    }

    /// <summary>
    /// Applies one type-facet attribute to a type reference and returns true when it consumed the
    /// attribute, so callers note only what it declines. Namespace-prefixed declarations are
    /// consumed without effect. Numeric facets use int.Parse with the invariant culture, which
    /// throws FormatException for non-numeric text and OverflowException outside the Int32 range.
    /// </summary>
    private bool LoadFacet(XmlAttribute attribute, TypeReference typeRef)
    {
        if (NameIs(attribute.LocalName, "Type"))
        {
            LoadTypeName(attribute.Value, typeRef);
            return true;
        }

        if (NameIs(attribute.LocalName, "Nullable"))
        {
            typeRef.IsNullable = XmlConvert.ToBoolean(attribute.Value);
            return true;
        }

        if (NameIs(attribute.LocalName, "Precision"))
        {
            typeRef.MaxLength = new int?(int.Parse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture));
            return true;
        }

        if (NameIs(attribute.LocalName, "Scale"))
        {
            typeRef.Precision = new int?(int.Parse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture));
            return true;
        }

        if (NameIs(attribute.LocalName, "MaxLength"))
        {
            // The literal max, in any case, is stored as -1. Any other value must be an Int32
            // numeral even though MaxBytes holds a long, so 3000000000 throws OverflowException.
            if (NameIs(attribute.Value, "max"))
            {
                typeRef.MaxBytes = new long?(-1L);
            }
            else
            {
                typeRef.MaxBytes = new long?(int.Parse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture));
            }
            return true;
        }

        if (NameIs(attribute.LocalName, "FixedLength"))
        {
            typeRef.IsFixedLength = XmlConvert.ToBoolean(attribute.Value);
            return true;
        }

        if (NameIs(attribute.LocalName, "Unicode"))
        {
            typeRef.IsUnicode = XmlConvert.ToBoolean(attribute.Value);
            return true;
        }

        if (NameIs(attribute.Prefix, "xmlns"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Resolves a type name into a type reference and keeps the raw name in DisplayName. Names
    /// starting with Edm. become primitives: the prefix is removed and the rest is parsed
    /// case-insensitively against EdmPrimitiveTypeKind, with None when it does not parse. A
    /// Collection(...) name recurses on its inner name into ElementType. Other names are looked up
    /// in the loader; one not yet registered gets Kind None and is queued for LoadRoot.
    /// </summary>
    private void LoadTypeName(string typeName, TypeReference typeRef)
    {
        typeRef.DisplayName = typeName;

        // The Edm. prefix check is ordinal and case-sensitive, while Collection( is matched
        // ignoring case.
        if (typeName.StartsWith("Edm.", StringComparison.Ordinal))
        {
            typeRef.Kind = SchemaElementKind.Primitive;
            EdmPrimitiveTypeKind kind;

            if (Enum.TryParse<EdmPrimitiveTypeKind>(typeName.Replace("Edm.", ""), true, out kind))
            {
                typeRef.PrimitiveKind = kind;
                return;
            }

            typeRef.PrimitiveKind = EdmPrimitiveTypeKind.None;
            return;
        }

        if (typeName.StartsWith("Collection(", StringComparison.OrdinalIgnoreCase))
        {
            typeRef.Kind = SchemaElementKind.Collection;
            // Collection(Edm.String) is 22 characters. Dropping the last character removes the
            // closing parenthesis, and Substring(11) removes the 11 characters of Collection(,
            // leaving Edm.String.
            LoadTypeName(typeName.Substring(0, typeName.Length - 1).Substring(11), typeRef.ElementType);
            return;
        }

        SchemaElement element;

        // Only Complex, Enum and Entity elements give the reference a matching kind. A name that
        // finds an item of another kind, such as an entity container, gets Kind None here without
        // a note, whereas the deferred pass notes that case.
        if (_loader.TryGetItem(typeName, out element))
        {
            typeRef.Element = element;

            switch (typeRef.Element.Kind)
            {
                case SchemaElementKind.Complex:
                    typeRef.Kind = SchemaElementKind.Complex;
                    break;
                case SchemaElementKind.Enum:
                    typeRef.Kind = SchemaElementKind.Enum;
                    break;
                case SchemaElementKind.Entity:
                    typeRef.Kind = SchemaElementKind.Entity;
                    break;
                default:
                    typeRef.Kind = SchemaElementKind.None;
                    break;
            }
            return;
        }

        typeRef.Kind = SchemaElementKind.None;
        _pendingTypeReferences.Add(new Tuple<string, TypeReference>(typeName, typeRef));
    }

    /// <summary>
    /// Entity container nodes paired with their schema. LoadSchema queues them, and LoadRoot reads
    /// them after all schemas.
    /// </summary>
    private readonly List<Tuple<XmlNode, SchemaContainer>> _entityContainerNodes = new List<Tuple<XmlNode, SchemaContainer>>();
    /// <summary>
    /// Type references whose name was unknown when read. LoadRoot links them after the base types.
    /// </summary>
    private readonly List<Tuple<string, TypeReference>> _pendingTypeReferences = new List<Tuple<string, TypeReference>>();
    /// <summary>
    /// Entity types whose BaseType named a type not yet registered, paired with that name for
    /// linking after all schemas are read.
    /// </summary>
    private readonly List<Tuple<string, SchemaElement>> _pendingBaseTypes = new List<Tuple<string, SchemaElement>>();
    /// <summary>
    /// Import bindings whose EntitySet was not yet in their container when the import was read.
    /// </summary>
    private readonly List<Tuple<string, DataBinding>> _pendingEntitySets = new List<Tuple<string, DataBinding>>();
    /// <summary>
    /// NavigationProperty nodes with their owning type, read after all type references are linked.
    /// </summary>
    private readonly List<Tuple<XmlNode, StructuredType>> _navigationPropertyNodes = new List<Tuple<XmlNode, StructuredType>>();
    /// <summary>
    /// ValueList annotation values with the property or parameter they annotate, resolved last
    /// against the loader's current item.
    /// </summary>
    private readonly List<Tuple<string, ModelElement>> _valueListPaths = new List<Tuple<string, ModelElement>>();

    private sealed class ElementNames
    {
        internal const string DataServicesName = "DataServices";
        internal const string NameAttribute = "Name";
        internal const string SchemaName = "Schema";
        internal const string NamespaceAttribute = "Namespace";
        internal const string XmlnsPrefix = "xmlns";
        internal const string VersionAttribute = "Version";
        internal const string DataServiceVersionAttribute = "DataServiceVersion";
        internal const string MaxDataServiceVersionAttribute = "MaxDataServiceVersion";
        internal const string IsDefaultEntityContainerAttribute = "IsDefaultEntityContainer";
        internal const string LazyLoadingEnabledAttribute = "LazyLoadingEnabled";
        internal const string ReferenceElement = "Reference";
        internal const string UriAttribute = "Uri";
        internal const string IncludeElement = "Include";
        internal const string AliasAttribute = "Alias";
        internal const string HttpMethodAttribute = "HttpMethod";
        internal const string IsBoundAttribute = "IsBound";
        internal const string EntityTypeElement = "EntityType";
        internal const string ComplexTypeElement = "ComplexType";
        internal const string EnumTypeElement = "EnumType";
        internal const string FunctionElement = "Function";
        internal const string ActionElement = "Action";
        internal const string AssociationElement = "Association";
        internal const string EntityContainerElement = "EntityContainer";
        internal const string EntitySetPathAttribute = "EntitySetPath";
        internal const string EntitySetElement = "EntitySet";
        internal const string FunctionImportElement = "FunctionImport";
        internal const string ActionImportElement = "ActionImport";
        internal const string SingletonElement = "Singleton";
        internal const string AssociationSetElement = "AssociationSet";
        internal const string PropertyElement = "Property";
        internal const string KeyElement = "Key";
        internal const string NavigationPropertyBindingElement = "NavigationPropertyBinding";
        internal const string NavigationPropertyElement = "NavigationProperty";
        internal const string ReferentialConstraintElement = "ReferentialConstraint";
        internal const string ReferencedPropertyElement = "ReferencedProperty";
        internal const string PropertyRefElement = "PropertyRef";
        internal const string ParameterElement = "Parameter";
        internal const string ReturnTypeElement = "ReturnType";
        internal const string IncludeInServiceDocumentAttribute = "IncludeInServiceDocument";
        internal const string TypeAttribute = "Type";
        internal const string BaseTypeAttribute = "BaseType";
        internal const string OpenTypeAttribute = "OpenType";
        internal const string PartnerAttribute = "Partner";
        internal const string PathAttribute = "Path";
        internal const string TargetAttribute = "Target";
        internal const string CollectionElement = "Collection";
        internal const string EnumMemberElement = "EnumMember";
        internal const string MemberName = "Member";
        internal const string ValueAttribute = "Value";
        internal const string StoreGeneratedPatternAttribute = "StoreGeneratedPattern";
        internal const string IdentityValue = "Identity";
        internal const string NullableAttribute = "Nullable";
        internal const string ScaleAttribute = "Scale";
        internal const string PrecisionAttribute = "Precision";
        internal const string MaxLengthAttribute = "MaxLength";
        internal const string FixedLengthAttribute = "FixedLength";
        internal const string UnicodeAttribute = "Unicode";
        internal const string OnDeleteAttribute = "OnDelete";
        internal const string SridAttribute = "SRID";
        internal const string AnnotationsElement = "Annotations";
        internal const string AnnotationElement = "Annotation";
        internal const string ValueAnnotationElement = "ValueAnnotation";
        internal const string TermAttribute = "Term";
        internal const string StringElement = "String";
        internal const string BoolElement = "Bool";
        internal const string PropertyPathAttribute = "PropertyPath";
        internal const string AlternateKeysTerm = "Org.OData.Core.V1.AlternateKeys";
        internal const string AlternateKeyName = "AlternateKey";
        internal const string PropertyValueElement = "PropertyValue";
        internal const string PermissionTerm = "Org.OData.Core.V1.Permission";
        internal const string BatchSupportedTerm = "Org.OData.Capabilities.V1.BatchSupported";
        internal const string OptimisticConcurrencyTerm = "Org.OData.Core.V1.OptimisticConcurrency";
        internal const string ValueListTerm = "Com.ODataDB.V1.ValueList";
        internal const string RelationshipElement = "Relationship";
        internal const string ToRoleAttribute = "ToRole";
        internal const string FromRoleAttribute = "FromRole";
        internal const string ConcurrencyModeAttribute = "ConcurrencyMode";
        internal const string FcTargetPathAttribute = "FC_TargetPath";
        internal const string FcContentKindAttribute = "FC_ContentKind";
        internal const string FcKeepInContentAttribute = "FC_KeepInContent";
        internal const string HasStreamAttribute = "HasStream";
        internal const string IsBindableAttribute = "IsBindable";
        internal const string IsAlwaysBindableAttribute = "IsAlwaysBindable";

        private ElementNames()
        {
        }
    }
}
