/*
 * Collects description entries for many languages and answers lookups for one selected language.
 * AddEntry builds a text key from language, a space, TypeNameHelper.JoinQualifiedName of schema
 * and object, "::" and the column, and stores the entry in both the list and the dictionary. Every
 * lookup builds the same key with the store's Language, so nothing is found until Language is set
 * to a non-empty value. Clear resets the language and both collections together.
 */
using System;
using System.Collections.Generic;

internal class DescriptionStore
{

    /// <summary>
    /// AddEntry appends here only when it also adds the key to entriesByKey, so the list keeps
    /// first-added order without duplicates.
    /// </summary>
    internal List<DescriptionEntry> entries = new List<DescriptionEntry>();

    /// <summary>
    /// Keys compare ignoring letter case, so a key that differs from a stored one only in case
    /// counts as the same entry.
    /// </summary>
    private readonly Dictionary<string, DescriptionEntry> entriesByKey = new Dictionary<string, DescriptionEntry>(StringComparer.OrdinalIgnoreCase);

    private string language;

    internal void Clear()
    {
        language = null;
        entries.Clear();
        entriesByKey.Clear();
    }

    internal string Language
    {
        get
        {
            return language;
        }
        set
        {
            language = value;
            // HasLanguage is recomputed on every assignment, so setting null or "" switches all
            // lookups off until a real language is set again.
            HasLanguage = !string.IsNullOrEmpty(language);
        }
    }

    private bool hasLanguage;

    internal bool HasLanguage
    {
        get
        {
            return hasLanguage;
        }
        private set
        {
            hasLanguage = value;
        }
    }

    internal void AddEntry(string schema, string objectName, string columnName,
        string language, string name, string desc, string comment)
    {
        DescriptionEntry entry = null;

        // With a null or empty column the key ends in "::", which is the form the two-argument
        // TryGetValue looks for when it wants a description of the object itself.
        string key = language + " " + TypeNameHelper.JoinQualifiedName(schema, objectName) + "::" + columnName;

        // A duplicate key is ignored without error: the first entry added wins, and a later call's
        // name, description and comment are dropped.
        if (!entriesByKey.ContainsKey(key))
        {
            entry = new DescriptionEntry()
            {
                ObjectSchema = schema,
                ObjectName = objectName,
                ColumnName = columnName,
                Language = language,
                Name = name,
                Desc = desc,
                Comment = comment,
            };

            entries.Add(entry);
            entriesByKey[key] = entry;
        }
    }

    internal DescriptionEntry FindEntry(string schema, string objectName)
    {
        DescriptionEntry entry = null;

        if (HasLanguage)
        {
            if (TryGetValue(schema, objectName, out entry))
            {
                return entry;
            }
        }

        return null;
    }


    internal bool TryGetValue(string schema, string objectName, out DescriptionEntry entry)
    {
        if (HasLanguage)
        {
            // No column follows "::", so only entries added with a null or empty column can match
            // here.
            if (entriesByKey.TryGetValue(Language + " " +
              TypeNameHelper.JoinQualifiedName(schema, objectName) + "::", out entry))
            {
                return true;
            }
        }
        entry = null;
        return false;
    }

    internal DescriptionEntry FindNamedEntry(string schema, string objectName, string columnName)
    {
        DescriptionEntry entry = null;

        if (HasLanguage)
        {
            if (TryGetValue(schema, objectName, columnName, out entry))
            {
                return entry;
            }
        }
        return null;
    }

    internal bool TryGetValue(string schema, string objectName, string columnName, out DescriptionEntry entry)
    {
        if (HasLanguage)
        {
            // First try the exact object and column; the later tries fall back to broader entries,
            // so the most specific description wins.
            if (entriesByKey.TryGetValue(Language + " " + TypeNameHelper.JoinQualifiedName(schema, objectName) + "::" + columnName, out entry))
            {
                return true;
            }

            // Second try, skipped without a schema: a key with the schema, ".::" and the column,
            // e.g. language "en", schema "dbo", column "Id" gives "en dbo.::Id".
            if (!string.IsNullOrEmpty(schema))
            {
                if (entriesByKey.TryGetValue(Language + " " + schema + ".::" + columnName, out entry))
                {
                    return true;
                }
            }

            // Last try ignores schema and object, e.g. "en ::Id", matching an entry for that
            // column name anywhere.
            if (entriesByKey.TryGetValue(Language + " ::" + columnName, out entry))
            {
                return true;
            }

            // A failed Dictionary.TryGetValue has already set entry to null, so it needs no reset
            // here.
            return false;
        }

        entry = null;
        return false;
    }

    public override string ToString()
    {
        return Language;
    }
}
