/*
 * Stands in for the host's API: EPiServer.Framework.Cache, the object cache shared by the site's
 * servers, with its eviction policies.
 */
namespace EPiServer.Framework.Cache;

public interface ISynchronizedObjectInstanceCache
{
    object? Get(string key);

    void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);

    void Remove(string key);

    /// <summary>Returns the cached value, or stores and returns what <paramref name="readValue"/> gives.</summary>
    T ReadThrough<T>(string key, Func<T> readValue, ReadStrategy readStrategy) where T : class;
}

public enum CacheTimeoutType
{
    Undefined,
    Sliding,
    Absolute
}

/// <summary>How concurrent readers of a missing key behave: Wait lets one reader load the value while the others wait for it.</summary>
public enum ReadStrategy
{
    Immediate,
    Wait
}

/// <summary>When an entry leaves the cache: after a timeout, or when one of its master keys is removed.</summary>
public class CacheEvictionPolicy
{
    public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
    {
        Expiration = expiration;
        TimeoutType = timeoutType;
    }

    public CacheEvictionPolicy(IEnumerable<string>? cacheKeys, IEnumerable<string>? masterKeys)
    {
        CacheKeys = cacheKeys?.ToArray() ?? [];
        MasterKeys = masterKeys?.ToArray() ?? [];
    }

    public TimeSpan Expiration { get; }

    public CacheTimeoutType TimeoutType { get; }

    public IReadOnlyList<string> CacheKeys { get; } = [];

    public IReadOnlyList<string> MasterKeys { get; } = [];
}
