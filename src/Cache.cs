using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace HotChocolate.Caching.Memory;

/// <summary>
/// EXPERIMENTAL: This type is part of the cache warmup system
/// and may be subject to breaking changes in future releases.
///
/// Represents a cache that stores items in memory.
/// This cache has a fixed size and evicts entries that were not
/// accessed since the last pass of the clock hand when the cache is full.
///
/// LRU-approximating cache using a CLOCK eviction policy.
/// Lock-free for reads, optimized for cache hits.
/// </summary>
public sealed class Cache<TValue> where TValue : class
{
    private readonly int _capacity;
    private readonly CacheEntry[] _ring;
    private readonly ConcurrentDictionary<string, CacheEntry> _map;
    private readonly ConcurrentDictionary<string, CacheEntry>.AlternateLookup<ReadOnlySpan<char>> _spanLookup;
    private readonly CacheDiagnostics _diagnostics;
    /// <summary>
    /// Starts at uint.MaxValue so the first Interlocked.Increment wraps to 0 and the first insert
    /// uses slot 0. The hand keeps wrapping on overflow, and only its value modulo the capacity is
    /// used.
    /// </summary>
    private uint _hand = uint.MaxValue;

    /// <summary>
    /// Initializes a new instance of <see cref="Cache{TValue}"/>.
    /// </summary>
    /// <param name="capacity">
    /// The maximum number of items that the cache can hold.
    /// </param>
    /// <param name="diagnostics">
    /// The interface for registering cache observables.
    /// </param>
    public Cache(int capacity = 256, CacheDiagnostics? diagnostics = null)
    {
        // Capacity must be at least 1 because the ring index is computed modulo the capacity.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);

        _capacity = capacity;
        _ring = new CacheEntry[capacity];
        // Pre-sized to the capacity so the map does not need to grow while the ring fills up.
        _map = new ConcurrentDictionary<string, CacheEntry>(
            Environment.ProcessorCount,
            _capacity,
            StringComparer.Ordinal);
        _spanLookup = _map.GetAlternateLookup<ReadOnlySpan<char>>();
        _diagnostics = diagnostics ?? NoOpCacheDiagnostics.Instance;
        // The diagnostics implementation reads these gauges on demand. They report the fixed
        // capacity and the map count.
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
        string key,
        [NotNullWhen(true)] out TValue? value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        if (_map.TryGetValue(key, out var entry))
        {
            // Setting the flag gives this entry another pass of the clock hand before it can be
            // evicted.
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
    /// In all other cases use <see cref="TryGet(string, out TValue?)"/> or
    /// <see cref="GetOrCreate(string, Func{string, TValue})"/> instead.
    /// </summary>
    /// <param name="key">The unique key.</param>
    /// <param name="value">The value to cache.</param>
    public void TryAdd(string key, TValue value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        // A static factory cannot capture the value, so it travels in the args struct and the
        // passthrough function returns it unchanged.
        var args = new CacheEntryCreateArgs<TValue>(value, (_, v) => v, this);

        _map.GetOrAdd(
            key,
            static (k, arg) =>
            {
                // The miss is recorded inside the factory, so it is only counted when the key was
                // absent and a value is added.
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
        string key,
        Func<string, TValue> create)
        => GetOrCreate<Func<string, TValue>>(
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
    public TValue GetOrCreate<TState>(string key, Func<string, TState, TValue> create, TState state)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(create);

        // On a hit, the value is read from the map without allocating the args struct.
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
                // Counted here, so only a call that creates a value reports a miss.
                arg.Diagnostics.Miss();
                var value = arg.Create(k, arg.State);
                return arg.Cache.InsertNew(k, value);
            },
            args);

        // The entry may have been inserted earlier by another thread, and the clock may already
        // have cleared its flag, so it is marked again here.
        entry.MarkAccessed();
        return entry.Value;
    }

    /// <summary>
    /// Tries to get the value associated with the specified key from the cache using a char span.
    /// </summary>
    /// <param name="key">The key to lookup, as a read-only character span.</param>
    /// <param name="value">When this method returns, contains the value associated with the key, if found; otherwise, null.</param>
    /// <returns>True if the key was found; otherwise, false.</returns>
    public bool TryGet(ReadOnlySpan<char> key, [NotNullWhen(true)] out TValue? value)
    {
        // Empty keys are rejected to match the string overloads, which throw on them.
        if (key.IsEmpty)
        {
            throw new ArgumentException("The key cannot be empty.", nameof(key));
        }

        if (_spanLookup.TryGetValue(key, out var entry))
        {
            entry.MarkAccessed();
            _diagnostics.Hit();
            value = entry.Value;
            return true;
        }

        _diagnostics.Miss();
        value = null;
        return false;
    }

    /// <summary>
    /// Tries to add a new key-value pair to the cache using a char span key.
    /// If the key already exists the existing value is kept.
    /// </summary>
    /// <param name="key">The unique key as a read-only character span.</param>
    /// <param name="value">The value to cache.</param>
    public void TryAdd(ReadOnlySpan<char> key, TValue value)
    {
        if (key.IsEmpty)
        {
            throw new ArgumentException("The key cannot be empty.", nameof(key));
        }

        // Checking with the span first avoids allocating a key string when the key is already
        // present.
        if (_spanLookup.ContainsKey(key))
        {
            return;
        }

        TryAdd(key.ToString(), value);
    }

    /// <summary>
    /// Gets the value associated with the specified key, or creates and
    /// caches a new value using the provided factory function if the key doesn't exist.
    /// This overload accepts a char span key and converts it to a string when needed.
    /// </summary>
    /// <param name="key">The key to lookup or create, as a read-only character span.</param>
    /// <param name="create">Factory function to create the value if key not found.</param>
    /// <returns>The cached or newly created value.</returns>
    public TValue GetOrCreate(ReadOnlySpan<char> key,
        Func<string, TValue> create)
    {
        if (key.IsEmpty)
        {
            throw new ArgumentException("The key cannot be empty.", nameof(key));
        }

        return GetOrCreate<Func<string, TValue>>(
            key,
            static (k, f) => f(k),
            create);
    }

    /// <summary>
    /// Gets the value associated with the specified key, or creates and
    /// caches a new value using the provided factory function if the key doesn't exist.
    /// This method accepts a state object to avoid closure allocations and uses a char span key.
    /// </summary>
    /// <param name="key">The key to lookup or create, as a read-only character span.</param>
    /// <param name="create">Factory function to create the value if key not found.</param>
    /// <param name="state">The state to pass to the factory function.</param>
    /// <typeparam name="TState">The type of the state object.</typeparam>
    /// <returns>The cached or newly created value.</returns>
    public TValue GetOrCreate<TState>(
        ReadOnlySpan<char> key,
        Func<string, TState, TValue> create,
        TState state)
    {
        if (key.IsEmpty)
        {
            throw new ArgumentException("The key cannot be empty.", nameof(key));
        }

        ArgumentNullException.ThrowIfNull(create);

        // A hit is served from the span without allocating a string. Only a miss converts the key.
        if (_spanLookup.TryGetValue(key, out var entry))
        {
            entry.MarkAccessed();
            _diagnostics.Hit();
            return entry.Value;
        }

        // The string overload looks the key up again, which covers an insert made by another
        // thread since the span lookup.
        return GetOrCreate(key.ToString(), create, state);
    }

    /// <summary>
    /// Places a new entry in the ring using the CLOCK policy and removes the replaced entry from
    /// the map. It is called from the GetOrAdd factories, and the returned entry becomes the map
    /// value for the key.
    /// </summary>
    private CacheEntry InsertNew(string key, TValue value)
    {
        const int retries = 2;

        // Bounds the probing. For example, with a capacity of 256, after 512 probes the next
        // occupied slot is taken regardless of its access flag.
        var steps = _capacity * retries;
        var tries = 0;
        var entry = new CacheEntry(key, value);

        while (true)
        {
            // Each probe advances the shared hand, so concurrent inserts examine different slots.
            // An entry with its flag set has the flag cleared and survives this pass. An entry
            // whose flag is already 0 is replaced.
            var hand = Interlocked.Increment(ref _hand);
            // With a capacity of 3, hand values 0, 1, 2, 3 map to slots 0, 1, 2, 0.
            var index = (int)(hand % (uint)_capacity);
            var existing = _ring[index];

            // to not get stuck in a loop we add a max number of checks that we will perform
            // this is 2 times the capacity of the cache.
            if (++tries > steps && existing is not null)
            {
                // The slot is swapped only if it still holds the entry that was read. Otherwise
                // another thread changed it, and the loop moves on.
                var evicted = Interlocked.CompareExchange(ref _ring[index], entry, existing);

                if (ReferenceEquals(evicted, existing))
                {
                    // Removes the key only while it still maps to this exact entry, so a newer
                    // entry for the same key stays in the map.
                    _map.TryRemove(new KeyValuePair<string, CacheEntry>(evicted.Key, evicted));
                    _diagnostics.Evict();
                    return entry;
                }
            }

            // We found an empty slot so we will try to place the new entry at this place.
            if (existing is null)
            {
                // Claims the slot only if it is still empty. If another thread filled it first,
                // the loop moves to the next slot.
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
                    _map.TryRemove(new KeyValuePair<string, CacheEntry>(evicted.Key, evicted));
                    _diagnostics.Evict();
                    return entry;
                }
            }
        }
    }

    internal IEnumerable<string> GetKeys()
    {
        // Enumerates the ring without synchronization, so concurrent inserts may replace entries
        // while this runs. The keys come from the ring, not from the map.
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
    private sealed class CacheEntry(string key, TValue value)
    {
        public readonly string Key = key;
        public readonly TValue Value = value;
        /// <summary>
        /// New entries start as accessed, so the first pass of the hand clears the flag instead of
        /// evicting them.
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

    /// <summary>
    /// Carries everything the static GetOrAdd factories need, so no closure over the cache or the
    /// state is allocated per call.
    /// </summary>
    private readonly struct CacheEntryCreateArgs<TState>
    {
        public readonly TState State;
        public readonly Func<string, TState, TValue> Create;
        public readonly Cache<TValue> Cache;
        public readonly CacheDiagnostics Diagnostics;

        public CacheEntryCreateArgs(
            TState state,
            Func<string, TState, TValue> create,
            Cache<TValue> cache)
        {
            State = state;
            Create = create;
            Cache = cache;
            // Copied from the cache because the static factory has no access to this.
            Diagnostics = cache._diagnostics;
        }
    }
}
