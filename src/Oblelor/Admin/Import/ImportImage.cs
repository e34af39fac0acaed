/*
 * Pairs an image's source URL with a reference that starts unnamed and unmatched.
 */
namespace Oblelor.Admin.Import;

public class ImportImage
{
    public ImportImage(string sourceUrl)
    {
        SourceUrl = sourceUrl;
    }

    public string SourceUrl { get; set; }
    public ImportReferenceByName Ref = new();
}
