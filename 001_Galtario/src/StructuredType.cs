/*
 * Keeps a type's members in an ordered list with 1-based ordinals, a lookup by member name, and a
 * separate association lookup keyed by an association key. AddChild updates all member state at
 * once: it sets the container, places the member, renumbers ordinals, and indexes the name.
 * AddAssociation goes through AddChild and then also records the navigation under its key.
 * AssignUniqueName checks the name index, so it must run before the member is added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

internal class StructuredType : SchemaElement
{
    private bool _IsAbstract;
    private bool _IsSealed;
    private SchemaElement _BaseType;
    private Descriptor _Scope;
    private readonly List<ModelElement> _Members = new List<ModelElement>();
    /// <summary>
    /// Name index; adding a second member with the same name overwrites this entry, while both
    /// members stay in _Members.
    /// </summary>
    private readonly Dictionary<string, ModelElement> _MembersByName = new Dictionary<string, ModelElement>();
    private readonly Dictionary<string, NavigationMapping> _Associations = new Dictionary<string, NavigationMapping>();

    protected StructuredType(SchemaContainer x, SchemaElementKind y)
        : base(x, y)
    {
    }

    internal bool IsAbstract { get => _IsAbstract; set => _IsAbstract = value; }

    internal bool IsSealed { get => _IsSealed; set => _IsSealed = value; }

    internal IList<ModelElement> Members => new ReadOnlyCollection<ModelElement>(_Members);

    internal bool TryGetChild(string x, out ModelElement y)
    {
        return _MembersByName.TryGetValue(x, out y);
    }

    internal bool TryGetChild(string x, out NavigationMapping y)
    {
        y = null;
        // The typed overloads return false both when the name is absent and when it belongs to a
        // member of another kind.
        if (!_MembersByName.TryGetValue(x, out var node)) return false;
        y = node as NavigationMapping;
        return y != null;
    }

    internal bool TryGetChild(string x, out ComplexTypeNavigation y)
    {
        y = null;
        if (!_MembersByName.TryGetValue(x, out var node)) return false;
        y = node as ComplexTypeNavigation;
        return y != null;
    }

    internal virtual void AddChild(ModelElement x)
    {
        AddChild(x, Members.Count);
    }

    internal virtual void AddChild(ModelElement member, int position)
    {
        member.Container = this;

        // A position at or past the end appends. Otherwise the member is inserted and every member
        // from that point is renumbered: inserting X at 1 into [A,B] gives A=1, X=2, B=3. A
        // negative position makes List.Insert throw.
        if (position >= Members.Count)
        {
            _Members.Add(member);
            member.Ordinal = _Members.Count;
        }
        else
        {
            _Members.Insert(position, member);
            for (int i = position; i < _Members.Count; i++)
            {
                _Members[i].Ordinal = i + 1;
            }
        }

        // Indexed by the Name the member has now, so assign the final name before adding it.
        _MembersByName[member.Name] = member;
    }

    internal SchemaElement BaseType { get => _BaseType; set => _BaseType = value; }

    internal Descriptor Scope { get => _Scope; set => _Scope = value; }

    internal void AssignUniqueName(ModelElement member, string name)
    {
        // XmlConvert.EncodeName escapes characters that are not valid in XML names, for example a
        // space becomes _x0020_.
        member.Name = XmlConvert.EncodeName(name);
        string baseName = member.Name;
        int counter = 0;
        // A member may not share the type's own name, ignoring case: in type "Order", the member
        // name "order" becomes "order1", and any further clash continues from counter 1.
        if (string.Equals(member.Name, LocalName, StringComparison.OrdinalIgnoreCase))
        {
            member.Name += "1";
            counter = 1;
        }
        // Case-sensitive probe of existing names: if "Id" and "Id1" are taken, the result is
        // "Id2". The chosen name is not reserved until the member is added.
        while (_MembersByName.ContainsKey(member.Name))
        {
            counter++;
            member.Name = baseName + counter.ToString("G", CultureInfo.InvariantCulture);
        }
    }

    internal bool TryGetAssociation(string x, out NavigationMapping y)
    {
        return _Associations.TryGetValue(x, out y);
    }

    internal virtual void AddAssociation(NavigationMapping x)
    {
        // The key is the database field's name, so DatabaseField must be set, or this throws
        // NullReferenceException.
        AddAssociation(x, x.DatabaseField.Name);
    }

    internal virtual void AddAssociation(NavigationMapping x, string key)
    {
        AddChild(x, Members.Count);
        // The association key is separate from the member name; a repeated key replaces the
        // earlier association, but that earlier member stays in Members.
        _Associations[key] = x;
    }
}
