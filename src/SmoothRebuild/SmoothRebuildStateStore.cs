/*
 * Loads and saves the single wizard state row through the dynamic data store, with a synchronized
 * cache in front. GetState reads through the cache, uses a blank state when no row exists yet, and
 * returns a clone so callers can change it freely. SaveState writes the row and then removes the
 * cache entry, so the next read reloads it from the store.
 */
using EPiServer.Data.Dynamic;
using EPiServer.Framework.Cache;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal sealed class SmoothRebuildStateStore : ISmoothRebuildStateStore
{
    private static readonly string CacheKey = $"epi:sr:{SmoothRebuildState.SingletonId}";

    private readonly DynamicDataStoreFactory _factory;
    private readonly ISynchronizedObjectInstanceCache _cache;

    public SmoothRebuildStateStore(DynamicDataStoreFactory factory, ISynchronizedObjectInstanceCache cache)
    {
        _factory = factory;
        _cache = cache;
    }

    public SmoothRebuildState GetState()
    {
        return _cache.ReadThrough(CacheKey, () =>
        {
            return GetStore().Load<SmoothRebuildState>(SmoothRebuildState.SingletonId) ?? new SmoothRebuildState();
        }, ReadStrategy.Wait).Clone();
    }

    public void SaveState(SmoothRebuildState state)
    {
        GetStore().Save(state, SmoothRebuildState.SingletonId);

        _cache.Remove(CacheKey);
    }

    private DynamicDataStore GetStore()
    {
        return _factory.GetStore(typeof(SmoothRebuildState));
    }
}
