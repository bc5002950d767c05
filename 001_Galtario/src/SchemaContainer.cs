/*
 * Groups schema elements under one namespace name, with a TranslationLoader reference and an
 * annotation store. Elements enter only through AddElement and are read through a read-only view.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

internal class SchemaContainer
{
    private TranslationLoader _Model;
    private string _NamespaceName;
    private readonly List<SchemaElement> _Elements = new List<SchemaElement>();
    private readonly LockedListDictionary _Annotations = new LockedListDictionary();
    internal SchemaContainer(TranslationLoader x)
    {
        Model = x;
    }
    internal TranslationLoader Model
    {
        get { return _Model; }
        set { _Model = value; }
    }
    internal string NamespaceName
    {
        get { return _NamespaceName; }
        set { _NamespaceName = value; }
    }
    internal IList<SchemaElement> Elements
    {
        get
        {
            // Each read wraps the live list, so elements added later show up through the wrapper,
            // but callers cannot add or remove through it.
            return new ReadOnlyCollection<SchemaElement>(this._Elements);
        }
    }
    internal void AddElement(SchemaElement x)
    {
        _Elements.Add(x);
    }
    internal LockedListDictionary Annotations
    {
        get { return _Annotations; }
    }
    public override string ToString()
    {
        return NamespaceName;
    }
}
