namespace Oblelor.Api.ApiKeys
{
  /// <summary>
  /// A key that gives access to the API, kept by ApiKeyDatabase.
  /// </summary>
  public class ApiKey
  {
    public int Id { get; set; }

    public string Key { get; set; }
  }
}
