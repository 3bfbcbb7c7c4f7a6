/*
 * Shares extracted media info between callers: a size-bounded memory cache holds final results,
 * and a dictionary of in-flight loads makes concurrent misses for one key await the same task. A
 * load removes itself from that dictionary when it ends, whether it succeeded or threw, so a
 * failed or partial result is not reused and the next miss loads again.
 */
using System.Collections.Concurrent;
using EPiServer.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.Media;

/// <summary>
/// The in-process cache of extracted media info. Entries are short-lived (sliding) and size-bounded,
/// so concurrent indexing jobs share extractions.
/// On a miss the load is shared across concurrent callers, so an image is extracted once.
/// </summary>
internal sealed class MediaInfoCache : IDisposable
{
    internal const int EntryLimit = 10_000;
    internal static readonly TimeSpan SlidingExpiration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Every entry is stored with size 1, so this limit caps the cache at 10,000 entries.
    /// </summary>
    private readonly MemoryCache _cache = new(new MemoryCacheOptions { SizeLimit = EntryLimit });
    private readonly ConcurrentDictionary<string, Lazy<Task<MediaInfo?>>> _loads = new();

    public bool TryGet(string key, out MediaInfo? info) => _cache.TryGetValue(key.AsSpan(), out info);

    /// <summary>
    /// Stores final info; partial info is not cached, as a later read of the image may be partial
    /// while the image was still processed, and the fuller info should win once it is available.
    /// </summary>
    public void Set(string key, MediaInfo info)
    {
        if (info.IsFinal)
        {
            _cache.Set(key, info, new MemoryCacheEntryOptions { Size = 1, SlidingExpiration = SlidingExpiration });
        }
    }

    public async ValueTask<MediaInfo?> GetOrAddAsync(string key, Func<Task<MediaInfo?>> load, CancellationToken cancellationToken = default)
    {
        if (TryGet(key, out var cached))
        {
            return cached;
        }

        // The Lazy lets only one factory run per key even when GetOrAdd races. The caller's token
        // cancels only its own wait, never the shared load.
        return await _loads.GetOrAdd(key, static (key, state)
            => new Lazy<Task<MediaInfo?>>(() => state.Cache.LoadAsync(key, state.Load)), (Cache: this, Load: load)).Value.WaitAsync(cancellationToken);
    }

    private async Task<MediaInfo?> LoadAsync(string key, Func<Task<MediaInfo?>> load)
    {
        try
        {
            var info = await load();
            // A null result is returned but not stored, so the next call for this key loads again.
            if (info is not null)
            {
                Set(key, info);
            }

            return info;
        }
        finally
        {
            _loads.TryRemove(key, out _);
        }
    }

    public void Dispose() => _cache.Dispose();
}
