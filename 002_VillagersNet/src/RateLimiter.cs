using System;
using System.Collections.Generic;

namespace Villagers.Net
{
    /// <summary>At most PerMinute takes in any 60 seconds (sliding window). Thread-safe.</summary>
    public class RateLimiter
    {
        readonly Queue<DateTime> _taken = new Queue<DateTime>();

        public int PerMinute { get; set; }

        public RateLimiter(int perMinute) { PerMinute = perMinute; }

        /// <summary>Takes one slot and returns true, or returns false when PerMinute slots were
        /// taken in the minute before utcNow.</summary>
        public bool TryTake(DateTime utcNow)
        {
            lock (_taken)
            {
                while (_taken.Count > 0 && (utcNow - _taken.Peek()).TotalSeconds >= 60) _taken.Dequeue();
                if (_taken.Count >= PerMinute) return false;
                _taken.Enqueue(utcNow);
                return true;
            }
        }
    }
}
