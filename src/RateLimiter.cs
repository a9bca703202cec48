using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    // A token bucket per key, with a hard cap on how many keys it tracks.
    //
    // Pure data and clock injected, so the policy is checked without a game.
    internal sealed class RateLimiter
    {
        // The most keys tracked at once.
        public const int MaxKeys = 256;

        private sealed class Bucket
        {
            public double Tokens;
            public double At;
        }

        private readonly double _capacity;
        private readonly double _perSecond;
        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

        public RateLimiter(double burst, double perSecond)
        {
            if (burst < 1) throw new ArgumentOutOfRangeException("burst");
            if (perSecond <= 0) throw new ArgumentOutOfRangeException("perSecond");
            _capacity = burst;
            _perSecond = perSecond;
        }

        public int Count
        {
            get { return _buckets.Count; }
        }

        // Spends one token. False when the key has none left.
        public bool TryTake(long key, double now)
        {
            Bucket bucket;
            if (!_buckets.TryGetValue(key, out bucket))
            {
                // Pruning happens only when a new key arrives at the cap.
                if (_buckets.Count >= MaxKeys) Prune(now);

                // A new key starts with a full bucket.
                bucket = new Bucket { Tokens = _capacity, At = now };
                _buckets[key] = bucket;
            }

            double elapsed = now - bucket.At;
            // A clock that runs backwards adds no tokens and leaves At unchanged.
            if (elapsed > 0)
            {
                // With capacity 10 and 2 per second, an empty bucket holds 6 tokens after 3 s and
                // 10 after 5 s or more.
                bucket.Tokens = Math.Min(_capacity, bucket.Tokens + elapsed * _perSecond);
                bucket.At = now;
            }

            // Fractions carry over: 0.5 tokens is not enough, but it counts toward the next token.
            if (bucket.Tokens < 1) return false;
            bucket.Tokens -= 1;
            return true;
        }

        // Forget a key whose peer left.
        public void Forget(long key)
        {
            _buckets.Remove(key);
        }

        // Drop every bucket that has refilled completely: a key that is full again costs nothing
        // to forget, because it would start at full anyway.
        private void Prune(double now)
        {
            List<long> stale = new List<long>();
            foreach (KeyValuePair<long, Bucket> pair in _buckets)
            {
                // The refill is worked out without writing it back to the bucket.
                double refilled = pair.Value.Tokens + (now - pair.Value.At) * _perSecond;
                if (refilled >= _capacity) stale.Add(pair.Key);
            }
            foreach (long key in stale) _buckets.Remove(key);

            // Still at the cap: start over rather than grow past it.
            if (_buckets.Count >= MaxKeys) _buckets.Clear();
        }
    }
}
