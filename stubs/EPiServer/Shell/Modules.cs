/*
 * Stands in for the host's API: EPiServer.Shell.Modules, the UI module a plug-in registers and the
 * view model the module hands to the client.
 */
using EPiServer.Framework.Web.Resources;
using Microsoft.Extensions.Logging;

namespace EPiServer.Shell.Modules;

public class ShellModule(ILogger? logger = null)
{
    /// <summary>The name the module is served under; the host sets it when it registers the module.</summary>
    public string Name { get; set; } = string.Empty;

    protected ILogger? Logger { get; } = logger;

    public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService) =>
        new(this, clientResourceService);
}

public class ModuleViewModel
{
    public ModuleViewModel(ShellModule module, IClientResourceService clientResourceService) => ModuleName = module.Name;

    public string ModuleName { get; }
}

/// <summary>The modules the host has registered.</summary>
public class ModuleTable
{
}
