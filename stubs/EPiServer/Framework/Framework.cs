/*
 * Stands in for the host's API: EPiServer.Framework, the initialization module contract with the
 * attributes that mark modules and their order, and the per-context cache.
 */
using System.Collections.Concurrent;
using EPiServer.Framework.Initialization;

namespace EPiServer.Framework;

/// <summary>A module the host initializes at start, after the modules it depends on.</summary>
public interface IInitializableModule
{
    void Initialize(InitializationEngine context);

    void Uninitialize(InitializationEngine context);
}

/// <summary>Marks a class as an initialization module.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class InitializableModuleAttribute : Attribute
{
}

/// <summary>Marks a module and names a module that must be initialized before it.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class ModuleDependencyAttribute(Type dependency) : InitializableModuleAttribute
{
    public Type Dependency { get; } = dependency;
}

/// <summary>Values kept for the current context (a request or a background run), by key.</summary>
public class ContextCache
{
    private readonly ConcurrentDictionary<string, object> _items = new();

    public object? this[string key]
    {
        get => _items.TryGetValue(key, out var value) ? value : null;
        set
        {
            if (value is null) _items.TryRemove(key, out _);
            else _items[key] = value;
        }
    }
}
