namespace Oblelor
{
  /// <summary>
  /// Receives objects to log (as JSON) while debugging a module.
  /// </summary>
  public interface ILogDebug
  {
    void Log(object objectToLogAsJson);
  }
}
