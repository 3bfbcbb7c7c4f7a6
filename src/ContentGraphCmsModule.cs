/*
 * Shell module for the CMS UI whose view model, SynchronizeMenuModel, carries the graph CMS
 * options to the client.
 */
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.NavigationMenu;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.UI;

namespace Dalnonix.Graph.Cms;

internal class ContentGraphCmsModule : ShellModule
{
	/// <summary>
	/// Kept so every view model this module creates gets the same options.
	/// </summary>
	private readonly IOptions<GraphCmsOptions> options;

	public ContentGraphCmsModule(IOptions<GraphCmsOptions> options)
		: base(logger: null) => this.options = options;

	public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService service) => new SynchronizeMenuModel(this, service, options);
}
