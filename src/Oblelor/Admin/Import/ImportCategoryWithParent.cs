/*
 * Holds two shapes of an imported category tree, one listing children from the top down and one
 * linking each node to its parent from the bottom up. Both wrap an ImportReferenceByName and
 * display its name, French first.
 */
using System.Collections.Generic;

namespace Oblelor.Admin.Import;

public class ImportCategoryWithChildren
{
    public ImportReferenceByName Ref;

    public ImportCategoryWithChildren(ImportReferenceByName reference)
    {
        Ref = reference;
    }

    public List<ImportCategoryWithChildren> Children { get; set; } = new();

    public override string ToString()
    {
        return Ref.Name.ToString();
    }
}

public class ImportCategoryWithParent
{
    public ImportReferenceByName Ref;

    /// <summary>
    /// Each node gets a fresh reference with IdOblelor 0, so it starts unmatched.
    /// </summary>
    public ImportCategoryWithParent(StringMultiCulture name)
    {
        Ref = new ImportReferenceByName(name);
    }

    public ImportCategoryWithParent Parent { get; set; }

    public override string ToString()
    {
        return Ref.Name.ToString();
    }
}
