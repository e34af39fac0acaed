using System.Collections.Generic;
using System.Diagnostics;

namespace Oblelor
{
  /// <summary>
  /// Measures the steps of an operation: each Mark records the milliseconds since the previous mark.
  /// </summary>
  public class TimeTracker
  {
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private long _lastMs;

    public List<KeyValuePair<string, long>> Marks { get; } = new List<KeyValuePair<string, long>>();

    public void Mark(string step)
    {
      long now = _stopwatch.ElapsedMilliseconds;
      Marks.Add(new KeyValuePair<string, long>(step, now - _lastMs));
      _lastMs = now;
    }

    public long ElapsedMilliseconds => _stopwatch.ElapsedMilliseconds;
  }
}
