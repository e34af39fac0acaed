
/*
 * Debug logger writing each object as JSON to its file; the filename can be changed between calls.
 */
namespace Oblelor
{
    public class LogToFile : ILogDebug
    {
        public string Filename { get; set; }

        public LogToFile(string filename)
        {
            Filename = filename;
        }

        public void Log(object objectToLogAsJson)
        {
            Pos.LogFile.LogJson(Filename, objectToLogAsJson, true, true);
        }
    }
}
