/*
 * Stands in for the host's API: EPiServer.Framework.Initialization.InitializationEngine, which finds
 * the initialization modules in the given assemblies (classes marked [InitializableModule] or
 * [ModuleDependency]), initializes each after its dependencies and then raises InitComplete.
 */
using System.Reflection;

namespace EPiServer.Framework.Initialization;

public class InitializationEngine(IServiceProvider services, IEnumerable<Assembly> assemblies)
{
    private readonly List<IInitializableModule> _initialized = [];

    public IServiceProvider Services { get; } = services;

    public event EventHandler? InitComplete;

    public void Initialize()
    {
        var ordered = new List<Type>();
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(IsModule))
        {
            AddInOrder(type, ordered, []);
        }

        foreach (var type in ordered)
        {
            var module = (IInitializableModule)Activator.CreateInstance(type, nonPublic: true)!;
            module.Initialize(this);
            _initialized.Add(module);
        }

        InitComplete?.Invoke(this, EventArgs.Empty);
    }

    public void Uninitialize()
    {
        for (var i = _initialized.Count - 1; i >= 0; i--)
        {
            _initialized[i].Uninitialize(this);
        }

        _initialized.Clear();
    }

    private static bool IsModule(Type type) =>
        type is { IsClass: true, IsAbstract: false } && typeof(IInitializableModule).IsAssignableFrom(type)
        && type.IsDefined(typeof(InitializableModuleAttribute), inherit: false);

    private static void AddInOrder(Type type, List<Type> ordered, HashSet<Type> visiting)
    {
        if (ordered.Contains(type))
        {
            return;
        }

        if (!visiting.Add(type))
        {
            throw new InvalidOperationException($"Circular module dependency at {type.FullName}.");
        }

        foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>(inherit: false))
        {
            AddInOrder(dependency.Dependency, ordered, visiting);
        }

        ordered.Add(type);
    }
}
