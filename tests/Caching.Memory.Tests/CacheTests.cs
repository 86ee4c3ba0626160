/*
 * Unit tests for the behaviour shared by the string-keyed cache, which also accepts character
 * spans, and the generic keyed cache. They check that a factory runs once per key and that TryAdd
 * never overwrites an existing entry. They also check that span and string keys reach the same
 * entry and that the count stays at capacity under the clock eviction rule. Further tests cover
 * which diagnostics events each call raises and which inputs are rejected. RecordingDiagnostics
 * counts the events and keeps the gauge callbacks so the tests can read them.
 */
namespace HotChocolate.Caching.Memory;

public class CacheTests
{
    [Fact]
    public void StringKeys_GetOrCreate_TryAdd_TryGet()
    {
        var cache = new Cache<string>(4);
        var calls = 0;

        Assert.Equal("A", cache.GetOrCreate("a", k => { calls++; return k.ToUpperInvariant(); }));
        // This call is served from the cache, so its factory never runs and calls stays at 1.
        Assert.Equal("A", cache.GetOrCreate("a", _ => { calls++; return "other"; }));
        Assert.Equal(1, calls);
        Assert.Equal("b:1", cache.GetOrCreate("b", (k, s) => $"{k}:{s}", 1));

        // TryAdd on a key that is already present leaves the stored value alone, so the assert on
        // "a" below still sees "A".
        cache.TryAdd("a", "replaced");
        cache.TryAdd("c", "C");

        Assert.True(cache.TryGet("a", out var a));
        Assert.Equal("A", a);
        Assert.True(cache.TryGet("c", out var c));
        Assert.Equal("C", c);
        Assert.False(cache.TryGet("x", out _));
    }

    [Fact]
    public void SpanKeys_MatchStringKeys()
    {
        var cache = new Cache<string>(4);
        // Slices at even offsets pick single letters: offset 0 is "a", 2 is "b", 4 is "c", 6 is
        // "d" and 8 is "x".
        var keys = "a|b|c|d|x".AsSpan();

        cache.TryAdd(keys[..1], "A");
        // This is the same key reached through a span, so "replaced" is ignored just as it is with
        // string keys.
        cache.TryAdd(keys[..1], "replaced");
        cache.TryAdd("b", "B");

        Assert.True(cache.TryGet("a", out var a));
        Assert.Equal("A", a);
        Assert.True(cache.TryGet(keys.Slice(2, 1), out var b));
        Assert.Equal("B", b);
        Assert.False(cache.TryGet(keys.Slice(8, 1), out _));

        Assert.Equal("C", cache.GetOrCreate(keys.Slice(4, 1), k => k.ToUpperInvariant()));
        Assert.Equal("C", cache.GetOrCreate("c", _ => "other"));
        Assert.Equal("d:1", cache.GetOrCreate(keys.Slice(6, 1), (k, s) => $"{k}:{s}", 1));
        // "d" already exists, so the factory and its state 2 are ignored and "d:1" comes back.
        Assert.Equal("d:1", cache.GetOrCreate(keys.Slice(6, 1), (_, _) => "other", 2));
        Assert.Equal("A", cache.GetOrCreate(keys[..1], _ => "other"));
    }

    [Fact]
    public void NonStringKeys_GetOrCreate_TryAdd_TryGet()
    {
        var cache = new Cache<Guid, string>(4);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        var calls = 0;

        Assert.Equal("1", cache.GetOrCreate(a, _ => (++calls).ToString()));
        Assert.Equal("1", cache.GetOrCreate(a, _ => (++calls).ToString()));
        Assert.Equal(1, calls);
        Assert.Equal("state", cache.GetOrCreate(b, (_, s) => s, "state"));

        // "replaced" is dropped because a is already cached, so TryGet below still yields "1".
        cache.TryAdd(a, "replaced");
        cache.TryAdd(c, "C");

        Assert.True(cache.TryGet(a, out var value));
        Assert.Equal("1", value);
        Assert.True(cache.TryGet(c, out value));
        Assert.Equal("C", value);
        Assert.False(cache.TryGet(Guid.NewGuid(), out _));
    }

    [Fact]
    public void Eviction_KeepsCountWithinCapacity_InBothCaches()
    {
        var byString = new Cache<string>(3);
        var byKey = new Cache<int, string>(3);

        // Ten distinct keys go into three slots, so from the fourth add onward every insert must
        // evict, and "0" is no longer found at the end.
        for (var i = 0; i < 10; i++)
        {
            byString.TryAdd(i.ToString(), "v");
            byKey.TryAdd(i, "v");
            Assert.True(byString.Count <= byString.Capacity);
            Assert.True(byKey.Count <= byKey.Capacity);
        }

        Assert.Equal(3, byString.Count);
        Assert.Equal(3, byKey.Count);
        Assert.False(byString.TryGet("0", out _));
        Assert.False(byKey.TryGet(0, out _));
    }

    [Fact]
    public void Clock_PassesAccessedEntries_AndReplacesTheFirstClearOne()
    {
        var byString = new Cache<string>(3);
        var byKey = new Cache<string, string>(3);

        AssertClockRule(k => byString.TryAdd(k, k), k => byString.TryGet(k, out _));
        AssertClockRule(k => byKey.TryAdd(k, k), k => byKey.TryGet(k, out _));

        // Runs the same eviction script against either cache, given that cache's add and get
        // operations.
        static void AssertClockRule(Action<string> add, Func<string, bool> get)
        {
            // Three adds fill a capacity-3 cache, so the next add must choose a victim.
            add("a");
            add("b");
            add("c");

            // "a" starts accessed, so the hand clears a, b and c on its first lap and only
            // replaces "a" on the second, even though "a" was read.
            Assert.True(get("a"));
            add("d");
            Assert.False(get("a"));

            // "b" is read after its flag was cleared, so the hand passes it once more and
            // replaces "c" in its stead.
            Assert.True(get("b"));
            add("e");
            Assert.False(get("c"));
            // Having been read after the hand passed it, "b" survives along with the newer "d" and
            // "e".
            Assert.True(get("b"));
            Assert.True(get("d"));
            Assert.True(get("e"));
        }
    }

    [Fact]
    public void Diagnostics_ReceiveGaugesHitsMissesAndEvictions()
    {
        var diagnostics = new RecordingDiagnostics();
        var cache = new Cache<string>(2, diagnostics);

        // The constructor has already registered both gauges, and the null-forgiving calls rely on
        // that.
        Assert.Equal(2, diagnostics.Capacity!());
        Assert.Equal(0, diagnostics.Size!());

        // Event trace: this call misses, the next one hits, and TryGet on "b" misses. TryAdd
        // inserting "b" misses, the repeated TryAdd records nothing, and the span read hits,
        // giving 2 hits and 3 misses.
        cache.GetOrCreate("a", k => k);
        cache.GetOrCreate("a", k => k);
        cache.TryGet("b", out _);
        cache.TryAdd("b", "b");
        cache.TryAdd("b", "b");
        cache.TryGet("b".AsSpan(), out _);
        Assert.Equal((2, 3, 0), (diagnostics.Hits, diagnostics.Misses, diagnostics.Evictions));
        Assert.Equal(2, diagnostics.Size());

        // With both slots taken, inserting "c" counts a fourth miss and one eviction while the
        // size stays at 2.
        cache.TryAdd("c", "c");
        Assert.Equal((2, 4, 1), (diagnostics.Hits, diagnostics.Misses, diagnostics.Evictions));
        Assert.Equal(2, diagnostics.Size());
    }

    [Fact]
    public void Diagnostics_ReceiveGaugesHitsMissesAndEvictions_ForAnyKey()
    {
        var diagnostics = new RecordingDiagnostics();
        var cache = new Cache<int, string>(1, diagnostics);

        Assert.Equal(1, diagnostics.Capacity!());
        Assert.Equal(0, diagnostics.Size!());

        // With capacity 1: a miss, then a hit, then a miss for key 2. TryAdd of key 2 misses again
        // and must evict key 1, giving (1, 3, 1).
        cache.GetOrCreate(1, k => "v");
        cache.GetOrCreate(1, k => "v");
        cache.TryGet(2, out _);
        cache.TryAdd(2, "v");
        Assert.Equal((1, 3, 1), (diagnostics.Hits, diagnostics.Misses, diagnostics.Evictions));
        Assert.Equal(1, diagnostics.Size());
    }

    [Fact]
    public void InvalidArguments_Throw()
    {
        // A capacity of zero is out of range. Empty string keys and empty span keys are rejected
        // by every entry point, and a null stateful factory throws ArgumentNullException.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Cache<string>(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Cache<int, string>(0));

        var cache = new Cache<string>(2);
        Assert.Throws<ArgumentException>(() => cache.TryGet("", out _));
        Assert.Throws<ArgumentException>(() => cache.TryAdd("", "v"));
        Assert.Throws<ArgumentException>(() => cache.GetOrCreate("", k => k));
        Assert.Throws<ArgumentException>(() => cache.GetOrCreate("", (k, _) => k, 0));
        Assert.Throws<ArgumentException>(() => cache.TryGet(ReadOnlySpan<char>.Empty, out _));
        Assert.Throws<ArgumentException>(() => cache.TryAdd(ReadOnlySpan<char>.Empty, "v"));
        Assert.Throws<ArgumentException>(() => cache.GetOrCreate(ReadOnlySpan<char>.Empty, k => k));
        Assert.Throws<ArgumentException>(
            () => cache.GetOrCreate(ReadOnlySpan<char>.Empty, (k, _) => k, 0));

        Assert.Throws<ArgumentNullException>(
            () => cache.GetOrCreate("a", (Func<string, int, string>)null!, 0));
        Assert.Throws<ArgumentNullException>(
            () => cache.GetOrCreate("a".AsSpan(), (Func<string, int, string>)null!, 0));
        Assert.Throws<ArgumentNullException>(
            () => new Cache<int, string>(2).GetOrCreate(1, (Func<int, int, string>)null!, 0));
    }

    /// <summary>
    /// Counts each event in plain fields and keeps the gauge callbacks the cache hands over, so the
    /// tests can read the live size and capacity.
    /// </summary>
    private sealed class RecordingDiagnostics : CacheDiagnostics
    {
        public Func<long>? Size;
        public Func<long>? Capacity;
        public int Hits, Misses, Evictions;

        public override void RegisterSizeGauge(Func<long> sizeProvider) => Size = sizeProvider;

        public override void RegisterCapacityGauge(Func<long> sizeProvider) => Capacity = sizeProvider;

        public override void Hit() => Hits++;

        public override void Miss() => Misses++;

        public override void Evict() => Evictions++;
    }
}
