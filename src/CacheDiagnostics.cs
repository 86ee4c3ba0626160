namespace HotChocolate.Caching.Memory;

/// <summary>
/// EXPERIMENTAL: This type is part of the cache warmup system
/// and may be subject to breaking changes in future releases.
///
/// This class is implemented to receive cache diagnostics from the caches.
/// </summary>
public abstract class CacheDiagnostics
{
    /// <summary>
    /// Registers a size gauge for the cache.
    /// </summary>
    /// <param name="sizeProvider">
    /// The size provider function.
    /// </param>
    public abstract void RegisterSizeGauge(Func<long> sizeProvider);

    /// <summary>
    /// Registers a capacity gauge for the cache.
    /// </summary>
    /// <param name="sizeProvider">
    /// The capacity provider function.
    /// </param>
    public abstract void RegisterCapacityGauge(Func<long> sizeProvider);

    /// <summary>
    /// Records a cache hit.
    /// </summary>
    public abstract void Hit();

    /// <summary>
    /// Records a cache miss.
    /// </summary>
    public abstract void Miss();

    /// <summary>
    /// Records a cache eviction.
    /// </summary>
    public abstract void Evict();
}
