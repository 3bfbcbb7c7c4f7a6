/*
 * Runs the convention store's one-time initialization synchronously when the host starts, so an
 * exception it throws stops startup. Stopping the host does nothing.
 */
using Microsoft.Extensions.Hosting;

namespace Dalnonix.Graph.Cms.Conventions;

/// <summary>
/// Ensures conventions are validated and materialized after DI is built and before
/// indexing or schema export runs. Registered as IHostedService in AddGraphConventions().
/// </summary>
internal sealed class ConventionsHostedService : IHostedService
{
	private GraphConventionStore _conventionsStore;

	public ConventionsHostedService(GraphConventionStore conventionsStore)
	{
		_conventionsStore = conventionsStore;
	}

	public Task StartAsync(CancellationToken cancellationToken)
	{
		_conventionsStore.Initialize();

		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
