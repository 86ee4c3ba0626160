namespace HotChocolate.Caching.Memory;

/// <summary>
/// Cache diagnostics that ignore all reported gauges, hits, misses and evictions.
/// </summary>
internal sealed class NoOpCacheDiagnostics : CacheDiagnostics
{
    /// <summary>
    /// It holds no state, so every cache created without diagnostics shares this one instance.
    /// </summary>
    public static NoOpCacheDiagnostics Instance { get; } = new();

    public override void RegisterSizeGauge(Func<long> sizeProvider) { }

    public override void RegisterCapacityGauge(Func<long> sizeProvider) { }

    public override void Hit() { }

    public override void Miss() { }

    public override void Evict() { }
}
