/*
 * Walks through a two-slot string-keyed cache that reports to console diagnostics, then through a
 * separate int-keyed cache without them. Each hit, miss and eviction prints a marker line, so the
 * output shows which calls reused an entry and which pushed one out. The final line reads the
 * gauges that the cache registered on the diagnostics object.
 */
using HotChocolate.Caching.Memory;

var diagnostics = new ConsoleDiagnostics();
var cache = new Cache<string>(capacity: 2, diagnostics);

Console.WriteLine($"GetOrCreate(\"a\") = {cache.GetOrCreate("a", key => key.ToUpperInvariant())}");
// "a" is already cached, so this factory never runs and the earlier "A" comes back.
Console.WriteLine($"GetOrCreate(\"a\") = {cache.GetOrCreate("a", _ => "not called")}");
Console.WriteLine($"GetOrCreate(\"b\", state) = {cache.GetOrCreate("b", (key, n) => key + n, 42)}");
Console.WriteLine($"TryGet(\"a\" as span) = {cache.TryGet("a".AsSpan(), out var a)}, {a}");

// Both slots are full, so adding "c" must evict an entry; the next line expects that entry to be
// "a".
cache.TryAdd("c".AsSpan(), "C");
Console.WriteLine("TryAdd(\"c\" as span) added past the capacity");
Console.WriteLine($"TryGet(\"a\") = {cache.TryGet("a", out _)} (evicted)");
Console.WriteLine($"TryGet(\"c\") = {cache.TryGet("c", out var c)}, {c}");
Console.WriteLine($"GetOrCreate(\"d\" as span) = {cache.GetOrCreate("d".AsSpan(), key => key.ToUpperInvariant())}");
Console.WriteLine($"Count = {cache.Count}, gauges: size {diagnostics.Size()}, capacity {diagnostics.Capacity()}");

var squares = new Cache<int, string>(capacity: 8);
Console.WriteLine($"GetOrCreate(7) = {squares.GetOrCreate(7, n => (n * n).ToString())}");
squares.TryAdd(3, "9");
Console.WriteLine($"TryGet(3) = {squares.TryGet(3, out var nine)}, {nine}");
Console.WriteLine($"TryGet(4) = {squares.TryGet(4, out _)}");

internal sealed class ConsoleDiagnostics : CacheDiagnostics
{
    /// <summary>
    /// Reports zero until the cache registers its own size provider through RegisterSizeGauge.
    /// </summary>
    public Func<long> Size { get; private set; } = () => 0;

    public Func<long> Capacity { get; private set; } = () => 0;

    public override void RegisterSizeGauge(Func<long> sizeProvider) => Size = sizeProvider;

    public override void RegisterCapacityGauge(Func<long> sizeProvider) => Capacity = sizeProvider;

    public override void Hit() => Console.WriteLine("  [hit]");

    public override void Miss() => Console.WriteLine("  [miss]");

    public override void Evict() => Console.WriteLine("  [evict]");
}
