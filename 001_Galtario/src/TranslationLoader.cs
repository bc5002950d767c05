/*
 * Registers schema containers and elements during loading, tracks a numeric schema version, and
 * applies one language's translations to the current entity container's members. Containers and
 * elements come in through AddContainer and AddItem and are found by case-insensitive name, with
 * typed TryGet helpers filtering by runtime type. AddItem also chooses CurrentItem, which
 * TryGetModelItem and ApplyTranslations depend on. The three version text setters read and
 * overwrite Version, so the order in which they are assigned changes the result. ApplyTranslations
 * needs DatabaseModel and CurrentItem set beforehand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

internal class TranslationLoader
{
    /// <summary>
    /// Starts at 4 from the constructor and is then adjusted by the VersionName, MinimumVersionText
    /// and VersionNumberText setters.
    /// </summary>
    internal int Version { get; set; }

    internal string VersionName
    {
        get
        {
            return _VersionName;
        }
        set
        {
            _VersionName = value;
            // Only lowers Version while it still holds 4. Setting "1.0" right after construction
            // gives 2, but if VersionNumberText has already set 3, Version stays 3.
            if (value == "1.0")
                if (Version == 4)
                    Version = 2;
        }
    }
    private string _VersionName;

    internal string MinimumVersionText
    {
        get
        {
            return _MinimumVersionText;
        }
        set
        {
            _MinimumVersionText = value;
            // The cast truncates, so "3.5" gives 3. Version is only raised: at 2, a minimum of
            // "3.0" makes it 3; at 4, a minimum of "3" leaves it at 4. The text is stored before
            // parsing, so input that fails to parse is still kept.
            var version = (int)Double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (Version < version)
                Version = version;
        }
    }
    private string _MinimumVersionText;

    internal string VersionNumberText
    {
        get
        {
            return _VersionNumberText;
        }
        set
        {
            _VersionNumberText = value;
            // Overwrites Version unconditionally, discarding any raise from MinimumVersionText
            // that was set earlier; "2.0" gives 2.
            Version = (int)Double.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }
    private string _VersionNumberText;

    internal EntityContainer CurrentItem
    {
        get
        {
            return _CurrentItem;
        }
        set
        {
            _CurrentItem = value;
        }
    }
    private EntityContainer _CurrentItem;

    internal Dictionary<string, Tuple<string, string>> TranslationPairs
    {
        get
        {
            return _TranslationPairs;
        }
    }
    private readonly Dictionary<string, Tuple<string, string>> _TranslationPairs = new Dictionary<string, Tuple<string, string>>();

    private readonly List<string> _PendingNames = new List<string>();

    /// <summary>
    /// Keyed by namespace name, ignoring case, with a null namespace stored under "".
    /// </summary>
    private readonly Dictionary<string, SchemaContainer> _ContainersByName = new Dictionary<string, SchemaContainer>(StringComparer.OrdinalIgnoreCase);

    private readonly List<SchemaContainer> _Containers = new List<SchemaContainer>();

    private readonly Dictionary<string, SchemaElement> _ItemsByName = new Dictionary<string, SchemaElement>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are compared ordinally and are case-sensitive, unlike _ItemsByName.
    /// </summary>
    private readonly Dictionary<string, SchemaElement> _ItemsByOrdinalName = new Dictionary<string, SchemaElement>(StringComparer.Ordinal);

    internal TranslationLoader()
    {
        Version = 4;
        _VersionName = "4.0";
    }

    internal List<string> PendingNames
    {
        get
        {
            return _PendingNames;
        }
    }

    internal IList<SchemaContainer> Containers
    {
        get
        {
            // A new read-only wrapper is made on each call; it views the live list, so later
            // AddContainer calls show through it.
            return (new ReadOnlyCollection<SchemaContainer>(this._Containers));
        }
    }

    internal void AddContainer(SchemaContainer container)
    {
        _Containers.Add(container);
        // A second container whose namespace differs only in case replaces the first in lookups,
        // but both stay in _Containers.
        _ContainersByName[container.NamespaceName ?? ""] = container;
    }

    internal bool TryGetContainer(string id, out SchemaContainer container)
    {
        // Null and empty ids both resolve to the "" key, which matches a container registered with
        // a null namespace.
        if (string.IsNullOrEmpty(id))
            id = "";
        return (_ContainersByName.TryGetValue(id, out container));
    }

    internal void AddItem(SchemaElement element)
    {
        // The element is added to its own container first and then indexed by qualified name; a
        // duplicate qualified name silently replaces the earlier index entry.
        element.Container.AddElement(element);
        _ItemsByName[element.QualifiedName] = element;
        var kind = element.Kind;
        if (kind != SchemaElementKind.EntityContainer)
            return;

        var container = (EntityContainer)element;
        // The first entity container registered becomes current and is flagged default as a
        // placeholder marker.
        if (CurrentItem == null)
        {
            CurrentItem = container;
            container.IsDefault = true;
            return;
        }
        // A later container flagged default takes over as current and clears the flag on the
        // previous one; other later containers never replace it.
        if (container.IsDefault)
        {
            CurrentItem.IsDefault = false;
            CurrentItem = container;
        }
    }

    /// <summary>
    /// Case-insensitive, because _ItemsByName uses OrdinalIgnoreCase.
    /// </summary>
    internal bool TryGetItem(string name, out SchemaElement element)
    {
        return _ItemsByName.TryGetValue(name, out element);
    }

    /// <summary>
    /// The typed getters return false both when the name is unknown and when the element found is
    /// of a different type, leaving the out value null.
    /// </summary>
    internal bool TryGetStructuredType(string name, out StructuredType structuredType)
    {
        structuredType = null;
        SchemaElement element;
        if (!TryGetItem(name, out element))
            return false;
        structuredType = element as StructuredType;
        return structuredType != null;
    }

    internal bool TryGetEntityType(string name, out DerivedEntityType entityType)
    {
        entityType = null;
        SchemaElement element;
        if (!TryGetItem(name, out element))
            return false;
        entityType = element as DerivedEntityType;
        return entityType != null;
    }

    internal bool TryGetComplexType(string name, out ComplexHandler complexType)
    {
        complexType = null;
        SchemaElement element;
        if (!TryGetItem(name, out element))
            return false;
        complexType = element as ComplexHandler;
        return complexType != null;
    }

    internal bool TryGetOperation(string name, out FunctionDefinition operation)
    {
        operation = null;
        SchemaElement element;
        if (!TryGetItem(name, out element))
            return false;
        operation = element as FunctionDefinition;
        return operation != null;
    }

    internal bool TryGetEnumType(string name, out EnumType enumType)
    {
        enumType = null;
        SchemaElement element;
        if (!TryGetItem(name, out element))
            return false;
        enumType = element as EnumType;
        return enumType != null;
    }

    internal bool TryGetModelItem(string name, out EntityContainer container)
    {
        container = null;
        if (CurrentItem == null)
            return false;
        // An empty name, or one equal to the current container's local name ignoring case, returns
        // CurrentItem directly.
        if (string.IsNullOrEmpty(name) || string.Equals(name, CurrentItem.LocalName, StringComparison.OrdinalIgnoreCase))
        {
            container = CurrentItem;
            return true;
        }
        SchemaElement element;
        // Tries the name as given, then qualified with the current container's namespace; for
        // example, "Other" under namespace "Sales" tries "Other" and then "Sales.Other".
        if (!TryGetItem(name, out element) && !TryGetItem(CurrentItem.Container.NamespaceName + "." + name, out element))
            return false;
        container = element as EntityContainer;
        return container != null;
    }

    internal string EncodeXmlName(string name)
    {
        // Colons, periods and hyphens are escaped afterwards in the same _xHHHH_ form, so "a.b"
        // becomes "a_x002E_b".
        return XmlConvert.EncodeName(name).Replace(":", "_x003A_").Replace(".", "_x002E_").Replace("-", "_x002D_");
    }

    internal string MakeUniqueName(string prefix, string name)
    {
        var orig = EncodeXmlName(name);
        name = orig;
        var n = 0;
        // Appends 1, 2, ... until prefix + name is unused, e.g. "Order" then "Order1"; the caller's prefix
        // must already include any separator, since none is added here.
        while (_ItemsByName.ContainsKey(prefix + name))
        {
            n++;
            name = orig + n.ToString("G", CultureInfo.InvariantCulture);
        }

        // The result is the encoded name plus any counter, without the prefix.
        return name;
    }

    internal DatabaseServerInfo DatabaseModel
    {
        get
        {
            return _DatabaseModel;
        }
        set
        {
            _DatabaseModel = value;
        }
    }
    private DatabaseServerInfo _DatabaseModel;

    /// <summary>
    /// Static, so the set is shared by all loader instances; names compare ignoring case.
    /// </summary>
    static readonly HashSet<string> _ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    internal static HashSet<string> ReservedNames { get { return _ReservedNames; } }

    internal HashSet<string> IgnoredNames
    {
        get
        {
            return _IgnoredNames;
        }
        set
        {
            _IgnoredNames = value;
        }
    }
    private HashSet<string> _IgnoredNames;

    internal Dictionary<string, SchemaElement> ItemsByOrdinalName
    {
        get
        {
            return _ItemsByOrdinalName;
        }
    }

    internal void ApplyTranslations(string language)
    {
        var database = DatabaseModel;
        // Returns early when the language is already applied. Because Language is set only after
        // the empty-entries check, an empty table leaves Language unchanged.
        if (database.Translations.Language == language)
            return;
        var entries = database.Translations.entries;
        if (entries.Count == 0)
            return;

        // Recorded before the work starts, so a repeated call with the same language returns at
        // once.
        database.Translations.Language = language;

        // Each member descriptor of the current entity container is translated through its owning
        // schema element.
        foreach (var descriptor in CurrentItem.Members)
        {
            var item = descriptor.Owner;
            var dbObject = item.DatabaseObject;
            if (dbObject != null && dbObject.DoNotTranslate)
                continue;
            var schemaName = item.Container.NamespaceName;
            string objectName = null;
            // The database object's name serves as a second lookup key only when it differs from
            // the element's local name.
            if (dbObject != null && item.LocalName != dbObject.Name)
                objectName = dbObject.Name;

            DescriptionEntry translation;
            if (database.Translations.TryGetValue(schemaName, item.LocalName, out translation)
                || (objectName != null && database.Translations.TryGetValue(schemaName, objectName, out translation)))
            {
                descriptor.DisplayName = translation.Name;
                descriptor.Description = translation.Desc;
                descriptor.Comment = translation.Comment;
            }
            else
            {
                // Fields are cleared when no entry matches, so text from a previously applied
                // language does not remain.
                descriptor.DisplayName = null;
                descriptor.Description = null;
                descriptor.Comment = null;
            }

            var function = item as FunctionDefinition;
            if (function != null)
            {
                foreach (var parameter in function.Parameters)
                {
                    DescriptionEntry parameterTranslation;
                    // Parameters are matched by their own name first, then by their database field
                    // name under the object name.
                    if (database.Translations.TryGetValue(schemaName, item.LocalName, parameter.Name, out parameterTranslation)
                        || (objectName != null && parameter.DatabaseField != null
                            && database.Translations.TryGetValue(schemaName, objectName, parameter.DatabaseField.Name, out parameterTranslation)))
                    {
                        parameter.DisplayName = parameterTranslation.Name;
                        parameter.Description = parameterTranslation.Desc;
                    }
                    else
                    {
                        parameter.DisplayName = null;
                        parameter.Description = null;
                    }
                }

                // A function whose element type is a complex handler has that handler's members
                // translated next. schemaName and objectName still come from the function, while
                // item.LocalName now comes from the handler.
                if (function.Facets.ElementType == null)
                    continue;
                var handler = function.Facets.ElementType.Element as ComplexHandler;
                if (handler == null)
                    continue;
                item = handler;
            }

            // Structured types get their members translated below; other elements stop here.
            var entityType = item as StructuredType;
            if (entityType == null)
                continue;

            foreach (var member in entityType.Members)
            {
                DescriptionEntry memberTranslation;
                // A member is looked up under the element's local name and the member name.
                if (database.Translations.TryGetValue(schemaName, item.LocalName, member.Name, out memberTranslation))
                {
                    member.DisplayName = memberTranslation.Name;
                    member.Description = memberTranslation.Desc;
                    continue;
                }

                var navigation = member as NavigationMapping;
                // Only navigation mappings fall back to the database object name and field name;
                // every other unmatched member is cleared.
                if (objectName != null && navigation != null && navigation.DatabaseField != null
                    && database.Translations.TryGetValue(schemaName, objectName, navigation.DatabaseField.Name, out memberTranslation))
                {
                    member.DisplayName = memberTranslation.Name;
                    member.Description = memberTranslation.Desc;
                }
                else
                {
                    member.DisplayName = null;
                    member.Description = null;
                }
            }
        }

        // Annotations on all registered containers are discarded and then rebuilt from the entries
        // for the new language.
        foreach (var container in Containers)
            container.Annotations.Clear();

        foreach (var entry in entries)
        {
            // An entry needs a column, schema and object name, must be in the requested language,
            // and must carry a display name.
            if (entry.ColumnName == null || entry.ObjectSchema == null || entry.ObjectName == null)
                continue;
            if (entry.Language != language || entry.Name == null)
                continue;

            SchemaContainer container;
            // The schema is matched ignoring case, and entries whose schema has no registered
            // container are skipped.
            if (!TryGetContainer(entry.ObjectSchema, out container))
                continue;

            // Each annotation is added under the column name alone and carries the entry's name in
            // Remarks.
            var documentation = new Documentation { Summary = "ODataDB.DisplayName", LongDescription = "String", Remarks = entry.Name };
            container.Annotations.AddItem(entry.ColumnName, documentation);
        }
    }
}
