/*
 * Stands in for the host's API: EPiServer.Data.Dynamic, the dynamic data store: objects saved and
 * loaded by identity, one store per type. The stand-in keeps them in memory, as copies, so a
 * loaded object is not the one that was saved.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace EPiServer.Data.Dynamic;

/// <summary>The identity of a stored object.</summary>
public sealed record Identity(Guid ExternalId)
{
    public static Identity NewIdentity(Guid externalId) => new(externalId);

    public static implicit operator Identity(Guid externalId) => new(externalId);
}

public interface IDynamicData
{
    Identity Id { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class EPiServerDataStoreAttribute : Attribute
{
    public bool AutomaticallyCreateStore { get; set; }

    public bool AutomaticallyRemapStore { get; set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class EPiServerDataTableAttribute : Attribute
{
    public string? TableName { get; set; }
}

/// <summary>Marks a property that is not stored.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class EPiServerIgnoreDataMemberAttribute : Attribute
{
}

public class DynamicDataStoreFactory
{
    private readonly ConcurrentDictionary<Type, DynamicDataStore> _stores = new();

    public virtual DynamicDataStore GetStore(Type storeType) => _stores.GetOrAdd(storeType, _ => new DynamicDataStore());
}

public class DynamicDataStore : IDisposable
{
    private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly ConcurrentDictionary<Identity, object> _items = new();

    public T? Load<T>(Identity id) where T : class => _items.TryGetValue(id, out var item) ? (T)Copy(item) : null;

    /// <summary>Saves under the object's own Id, giving it a new one when it has none.</summary>
    public Identity Save(object value)
    {
        var data = (IDynamicData)value;
        data.Id ??= Identity.NewIdentity(Guid.NewGuid());
        return Save(value, data.Id);
    }

    public Identity Save(object value, Identity id)
    {
        _items[id] = Copy(value);
        return id;
    }

    public void Dispose()
    {
    }

    private static object Copy(object value) => CloneMethod.Invoke(value, null)!;
}
