/*
 * Stands in for the host's API: EPiServer.Initialization.CmsCoreInitialization, the host's core
 * module that other modules name as their first dependency. The stand-in's services are ready
 * before the engine runs, so it has nothing of its own to do.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;

namespace EPiServer.Initialization;

[InitializableModule]
public class CmsCoreInitialization : IInitializableModule
{
    public void Initialize(InitializationEngine context)
    {
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
