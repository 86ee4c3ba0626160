using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace HotChocolate.Caching.Memory;

/// <summary>
/// LRU-approximating cache using a CLOCK eviction policy.
/// Lock-free for reads, optimized for cache hits.
/// </summary>
public sealed class Cache<TKey, TValue>
    where TKey : notnull
    where TValue : class
{
    private readonly int _capacity;
    private readonly CacheEntry[] _ring;
    private readonly ConcurrentDictionary<TKey, CacheEntry> _map;
    private readonly CacheDiagnostics _diagnostics;
    /// <summary>
    /// Starts at uint.MaxValue so the first increment wraps to 0 and the first insert uses slot 0.
    /// </summary>
    private uint _hand = uint.MaxValue;

    /// <summary>
    /// Initializes a new instance of <see cref="Cache{TKey, TValue}"/>.
    /// </summary>
    /// <param name="capacity">
    /// The maximum number of items that the cache can hold.
    /// </param>
    public Cache(int capacity = 256, CacheDiagnostics? diagnostics = null)
    {
        // Capacity must be at least 1 because the ring index is taken modulo the capacity.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _capacity = capacity;
        _ring = new CacheEntry[capacity];
        // Uses the default equality comparer of TKey, so a key's hash code must stay stable while
        // it is cached.
        _map = new ConcurrentDictionary<TKey, CacheEntry>(Environment.ProcessorCount, _capacity);
        _diagnostics = diagnostics ?? NoOpCacheDiagnostics.Instance;
        _diagnostics.RegisterCapacityGauge(GetCapacity);
        _diagnostics.RegisterSizeGauge(GetSize);
    }

    /// <summary>
    /// Gets the maximum number of items that the cache can hold.
    /// </summary>
    public int Capacity => _capacity;

    /// <summary>
    /// Gets the current number of items stored in the cache.
    /// </summary>
    public int Count => _map.Count;

    /// <summary>
    /// Tries to get the value associated with the specified key from the cache.
    /// </summary>
    /// <param name="key">The key to lookup.</param>
    /// <param name="value">The value associated with the key, if found.</param>
    /// <returns>True if the key was found; otherwise, false.</returns>
    public bool TryGet(
        TKey key,
        [NotNullWhen(true)] out TValue? value)
    {
        if (_map.TryGetValue(key, out var entry))
        {
            // Gives the entry another pass of the clock hand before it can be evicted.
            entry.MarkAccessed();
            _diagnostics.Hit();
            value = entry.Value;
            return true;
        }

        _diagnostics.Miss();
        value = default;
        return false;
    }

    /// <summary>
    /// Tries to add a new key-value pair to the cache.
    /// If the key already exists the existing value is kept.
    ///
    /// In all other cases use <see cref="TryGet(TKey, out TValue?)"/> or
    /// <see cref="GetOrCreate(TKey, Func{TKey, TValue})"/> instead.
    /// </summary>
    /// <param name="key">The unique key.</param>
    /// <param name="value">The value to cache.</param>
    public void TryAdd(TKey key, TValue value)
    {
        // The value travels through the args struct because the static factory cannot capture it.
        var args = new CacheEntryCreateArgs<TValue>(value, (_, v) => v, this);

        _map.GetOrAdd(
            key,
            static (k, arg) =>
            {
                arg.Diagnostics.Miss();
                var value = arg.Create(k, arg.State);
                return arg.Cache.InsertNew(k, value);
            },
            args);
    }

    /// <summary>
    /// Gets the value associated with the specified key, or creates and
    /// caches a new value using the provided factory function if the key doesn't exist.
    /// </summary>
    /// <param name="key">The key to lookup or create.</param>
    /// <param name="create">Factory function to create the value if key not found.</param>
    /// <returns>The cached or newly created value.</returns>
    public TValue GetOrCreate(
        TKey key,
        Func<TKey, TValue> create)
        => GetOrCreate<Func<TKey, TValue>>(
            key,
            static (k, f) => f(k),
            create);

    /// <summary>
    /// Gets the value associated with the specified key, or creates and
    /// caches a new value using the provided factory function if the key doesn't exist.
    /// This method accepts a state object to avoid closure allocations.
    /// </summary>
    /// <param name="key">The key to lookup or create.</param>
    /// <param name="create">Factory function to create the value if key not found.</param>
    /// <param name="state">The state to pass to the factory function.</param>
    /// <typeparam name="TState">The type of the state object.</typeparam>
    /// <returns>The cached or newly created value.</returns>
    public TValue GetOrCreate<TState>(TKey key, Func<TKey, TState, TValue> create, TState state)
    {
        ArgumentNullException.ThrowIfNull(create);

        if (_map.TryGetValue(key, out var entry))
        {
            entry.MarkAccessed();
            _diagnostics.Hit();
            return entry.Value;
        }

        var args = new CacheEntryCreateArgs<TState>(state, create, this);

        entry = _map.GetOrAdd(
            key,
            static (k, arg) =>
            {
                // A miss is recorded only when the factory creates a value.
                arg.Diagnostics.Miss();
                var value = arg.Create(k, arg.State);
                return arg.Cache.InsertNew(k, value);
            },
            args);

        // The returned entry may have been inserted by another thread and had its flag cleared by
        // the clock since then, so it is marked again.
        entry.MarkAccessed();
        return entry.Value;
    }

    private CacheEntry InsertNew(TKey key, TValue value)
    {
        const int retries = 2;

        // After capacity * 2 probes (512 for a capacity of 256), the next occupied slot is taken
        // regardless of its flag.
        var steps = _capacity * retries;
        var tries = 0;
        var entry = new CacheEntry(key, value);

        while (true)
        {
            // Each probe advances the shared hand. An entry with its flag set has the flag cleared
            // and survives this pass. An entry whose flag is already 0 is replaced.
            var hand = Interlocked.Increment(ref _hand);
            var index = (int)(hand % (uint)_capacity);
            var existing = _ring[index];

            // to not get stuck in a loop we add a max number of checks that we will perform
            // this is 2 times the capacity of the cache.
            if (++tries > steps && existing is not null)
            {
                var evicted = Interlocked.CompareExchange(ref _ring[index], entry, existing);

                if (ReferenceEquals(evicted, existing))
                {
                    // Removes the key only if it still maps to this exact entry, leaving a newer
                    // entry for the same key in place.
                    _map.TryRemove(new KeyValuePair<TKey, CacheEntry>(evicted.Key, evicted));
                    _diagnostics.Evict();
                    return entry;
                }
            }

            // We found an empty slot so we will try to place the new entry at this place.
            if (existing is null)
            {
                // Takes the slot only if it is still empty. If another thread filled it first, the
                // loop tries the next slot.
                var other = Interlocked.CompareExchange(ref _ring[index], entry, null);

                // if the compare and exchange in the ring was successful we can
                // return since the object has been added; otherwise, we will
                // try the loop again and find a new spot.
                if (other is null)
                {
                    return entry;
                }
            }

            // if we have an existing entry it would either had been accessed and thus withstand eviction.
            else if (Interlocked.CompareExchange(ref existing.Accessed, 0, 1) == 0)
            {
                // if the entry was not accessed from the last time we will try to replace it in the cache.
                var evicted = Interlocked.CompareExchange(ref _ring[index], entry, existing);

                // if the eviction was successful we can return the entry; otherwise, we will try the loop again.
                if (ReferenceEquals(evicted, existing))
                {
                    _map.TryRemove(new KeyValuePair<TKey, CacheEntry>(evicted.Key, evicted));
                    _diagnostics.Evict();
                    return entry;
                }
            }
        }
    }

    /// <summary>
    /// Reads the ring without synchronization, so entries may be replaced while it enumerates.
    /// </summary>
    internal IEnumerable<TKey> GetKeys()
    {
        foreach (var cacheEntry in _ring)
        {
            if (cacheEntry is not null)
            {
                yield return cacheEntry.Key;
            }
        }
    }

    private long GetCapacity() => _capacity;

    private long GetSize() => _map.Count;

    /// <summary>
    /// Represents an entry in the cache.
    /// </summary>
    private sealed class CacheEntry(TKey key, TValue value)
    {
        public readonly TKey Key = key;
        public readonly TValue Value = value;
        /// <summary>
        /// Starts at 1 so a new entry survives the first pass of the hand.
        /// </summary>
        public int Accessed = 1;

        public void MarkAccessed()
        {
            // Benchmarks suggest that this is faster than Interlocked.CompareExchange.
            // In the cache hit scenario, value access will be 1 in most cases and no write is needed.
            // In the cache miss scenario, we will only first write in the few percent of cases.
            if (Volatile.Read(in Accessed) is 0)
            {
                Volatile.Write(ref Accessed, 1);
            }
        }
    }

    private readonly struct CacheEntryCreateArgs<TState>
    {
        public readonly TState State;
        public readonly Func<TKey, TState, TValue> Create;
        public readonly Cache<TKey, TValue> Cache;
        public readonly CacheDiagnostics Diagnostics;

        public CacheEntryCreateArgs(
            TState state,
            Func<TKey, TState, TValue> create,
            Cache<TKey, TValue> cache)
        {
            State = state;
            Create = create;
            Cache = cache;
            // Copied here because the static factory cannot reach the cache's private field
            // through this.
            Diagnostics = cache._diagnostics;
        }
    }
}
