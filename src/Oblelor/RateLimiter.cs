using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Oblelor
{
    /// <summary>
    /// For using .NET 8, they have a build in rate limiter in Microsoft.AspNetCore.RateLimiting
    /// </summary>
    public class RateLimiter : IDisposable
    {
        private readonly Timer _tCleanup;

        private readonly int _nbMax;
        public readonly TimeSpan PerTimeSpan;

        private readonly Dictionary<string, List<DateTime>> _punchesByKey = new Dictionary<string, List<DateTime>>();

        public RateLimiter(int nbMax, TimeSpan perTimeSpan, TimeSpan? automaticCleanup = null)
        {
            _nbMax = nbMax;
            PerTimeSpan = perTimeSpan;

            // By default, cleanup runs once per window length.
            var cleanupDelay = automaticCleanup ?? perTimeSpan;
            _tCleanup = new Timer(CallbackTimerCleanup, this, cleanupDelay, cleanupDelay);
        }

        private void CallbackTimerCleanup(object state)
        {
            lock (_punchesByKey)
            {
                // The keys are copied first because CleanExpiredEntry may remove entries from the
                // dictionary during the loop.
                foreach (var key in _punchesByKey.Keys.ToArray())
                {
                    CleanExpiredEntry(key);
                }
            }
        }

        public string LogName { get; set; }

        public int NbEntries
        {
            get
            {
                lock (_punchesByKey)
                {
                    return _punchesByKey.Count;
                }
            }
        }

        /// <summary>
        /// Add a Punch into the the bank. 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="extraInfo">Information that will be logged with the punch.</param>
        /// <returns>Returns true if Punch was added.  Return false when bank has reach it limit of Punch.</returns>
        public bool Punch(string key, string extraInfo = null)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new OblelorException("key value is not specified");
            }

            if (this.LogName != null)
            {
                Pos.LogFile.LogJson(this.LogName, new { type = "punch", key, extraInfo }, true, true);
            }

            // A maximum of zero or less disables limiting. The punch is logged but never recorded.
            if (_nbMax <= 0)
            {
                return true;
            }

            // Refused punches are not recorded, so repeated attempts while blocked do not extend
            // the block.
            if (IsBlocked(key))
            {
                return false;
            }

            List<DateTime> list;
            lock (_punchesByKey)
            {
                if (!_punchesByKey.TryGetValue(key, out list))
                {
                    list = new List<DateTime>();
                    _punchesByKey[key] = list;
                }

                list.Add(DateTime.UtcNow);
            }

            return true;
        }

        public bool IsBlocked(string key)
        {
            // A null key is never blocked.
            if (key == null) return false;

            CleanExpiredEntry(key);

            lock (_punchesByKey)
            {
                if (_punchesByKey.TryGetValue(key, out var list))
                {
                    // Example: with _nbMax 3 and three punches inside the window, the next call is
                    // blocked until the oldest punch ages out.
                    var r = list.Count >= _nbMax;
                    if (r && this.LogName != null)
                    {
                        Pos.LogFile.LogJson(this.LogName, new { isBlocked = true, punch = key }, true, true);
                    }

                    return r;
                }
            }

            return false;
        }

        private void CleanExpiredEntry(string key)
        {
            lock (_punchesByKey)
            {
                if (_punchesByKey.TryGetValue(key, out var list))
                {
                    // A punch expires once its time plus PerTimeSpan is past. Empty lists are
                    // removed, so NbEntries counts only keys with live punches.
                    list.RemoveAll(d => d.Add(PerTimeSpan) < DateTime.UtcNow);
                    if (list.Count == 0)
                    {
                        _punchesByKey.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose of the RateLimiter and its automactic cleanup timer
        /// </summary>
        public void Dispose()
        {
            _tCleanup.Dispose();
        }
    }
}
