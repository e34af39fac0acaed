using System.Collections.Generic;

namespace Oblelor.Modules.Probance
{
    /// <summary>
    /// File names produced by one export run, in upload order.
    /// </summary>
    public class ProbanceTaskResult
    {
        public List<string> Files = new List<string>();
    }
}
