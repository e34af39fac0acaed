/*
 * Defines name-based references to existing records, a product's attribute and value pair, and a
 * variant attribute with its distinct list of values. Values are matched by name in either
 * language, so the same value written in French or English resolves to one shared reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pos.Shared;

namespace Oblelor.Admin.Import;

/// <summary>
/// Links an imported name to an existing record; IdOblelor 0 means not yet matched. Tag is empty
/// until assigned.
/// </summary>
public record ImportReferenceByName(StringMultiCulture Name, int IdOblelor)
{
    /// <summary>
    /// The positional parameters are captured into public mutable fields, so Name and IdOblelor can
    /// be reassigned after matching.
    /// </summary>
    public StringMultiCulture Name = Name;

    public int IdOblelor = IdOblelor;

    public Guid Tag;

    /// <summary>
    /// The constructors chain down to the positional one with IdOblelor 0, so each starts
    /// unmatched.
    /// </summary>
    public ImportReferenceByName() : this(new StringMultiCulture())
    {
    }

    public ImportReferenceByName(string name) : this(new StringMultiCulture(name))
    {
    }

    public ImportReferenceByName(StringMultiCulture name) : this(name, 0)
    {
    }
}

public class ImportProductVariant
{
    public ImportReferenceByName AttribRef;

    public ImportReferenceByName ValueRef;

    public ImportProductVariant()
    {
        AttribRef = new ImportReferenceByName();
        ValueRef = new ImportReferenceByName();
    }

    public ImportProductVariant(ImportReferenceByName name, ImportReferenceByName value)
    {
        AttribRef = name;
        ValueRef = value;
    }

    /// <summary>
    /// Both references start unmatched, with IdOblelor 0.
    /// </summary>
    public ImportProductVariant(StringMultiCulture name, StringMultiCulture value)
    {
        AttribRef = new ImportReferenceByName(name);
        ValueRef = new ImportReferenceByName(value);
    }

    public override string ToString()
    {
        // Renders as attribute=value using each name's French-first text.
        return $"{AttribRef.Name}={ValueRef.Name}";
    }
}

public class ImportVariant
{
    public ImportReferenceByName Ref;

    public List<ImportReferenceByName> Values = new();

    public ImportVariant(ImportReferenceByName reference)
    {
        Ref = reference;
    }

    public ImportVariant(StringMultiCulture name) : this(new ImportReferenceByName(name))
    {
    }

    public ImportReferenceByName GetValueByName(StringMultiCulture value)
    {
        // A value matches when its English or its French text equals the search's; the first match
        // in list order wins.
        return Values.FirstOrDefault(v => v.Name.IsMatching(value));
    }

    /// <summary>
    /// Returns the existing entry when one matches, otherwise appends the given reference; callers
    /// must use the returned instance, since it may not be the one passed in. Example: with a value
    /// whose En is Red already listed, searching for En Red returns that stored value and adds
    /// nothing.
    /// </summary>
    public ImportReferenceByName GetValueOrCreate(ImportReferenceByName valueSearch)
    {
        var searchValue = GetValueByName(valueSearch.Name);
        if (searchValue != null) return searchValue;

        Values.Add(valueSearch);
        return valueSearch;
    }
}
