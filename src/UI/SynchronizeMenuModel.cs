/*
 * View model for the graph CMS shell module that exposes the menu synchronization and indexing
 * switches from the options to the client.
 */
using EPiServer;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.UI;

internal class SynchronizeMenuModel : ModuleViewModel
{
	private readonly IOptions<GraphCmsOptions> options;

	public SynchronizeMenuModel(
		ShellModule module,
		IClientResourceService clientResourceService,
		IOptions<GraphCmsOptions> options
		) : base(module, clientResourceService) => this.options = options;

	/// <summary>
	/// Both flags read options.Value on each access, and with IOptions that value stays fixed once
	/// it is first resolved.
	/// </summary>
	public bool SynchronizeMenuEnabled => options.Value.SyncMenuEnabled;
	public bool IndexingEnabled => options.Value.IndexingEnabled;
}
