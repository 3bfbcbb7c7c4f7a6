/*
 * Lists every descendant of a root on a background task, splits the list into chunks of
 * ListingChunkSize, and resolves each chunk's versions in parallel, each worker inside its own
 * background context. Workers write into a bounded channel that the single caller reads as an
 * async stream, so listing pauses whenever the reader falls behind. A listing failure is passed
 * through the channel and rethrown to the reader, and the finally block cancels the workers and
 * waits for them when the caller stops early.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

using EPiServer.Core;
using EPiServer.ServiceLocation;

using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Configuration;

namespace Dalnonix.Graph.Cms.Content;

internal sealed class ParallelReferenceProducer(IContentReferenceResolver referenceResolver,
	IBackgroundContextFactory backgroundContextFactory,
	IOptionsMonitor<GraphCmsOptions> options)
{
	internal const int ListingChunkSize = 100;

	private IContentReferenceResolver referenceResolver = referenceResolver;
	private IBackgroundContextFactory backgroundContextFactory = backgroundContextFactory;
	private IOptionsMonitor<GraphCmsOptions> options = options;

	public async IAsyncEnumerable<IndexableContentReference> Produce(ContentReference root, [EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// Capacity is four times BatchMaxCount; with 50 it holds 200 items before writers wait for
		// the reader.
		var channel = Channel.CreateBounded<IndexableContentReference>(new BoundedChannelOptions(options.CurrentValue.BatchMaxCount * 4)
		{
			SingleReader = true,
			SingleWriter = false,
			FullMode = BoundedChannelFullMode.Wait
		});

		using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		var parallelOptions = new ParallelOptions
		{
			MaxDegreeOfParallelism = options.CurrentValue.ContentListingMaxConcurrency,
			CancellationToken = linkedCts.Token
		};

		// The task gets no token, so it always reaches its try/catch and completes the channel,
		// which lets the reading loop end.
		var producerTask = Task.Run(async () =>
		{
			try
			{
				var chunks = referenceResolver.Descendants(root).Chunk(ListingChunkSize);

				await Parallel.ForEachAsync(chunks, parallelOptions, async (chunk, token) =>
				{
					using var context = backgroundContextFactory.Create();

					foreach (var item in referenceResolver.Versions(chunk))
					{
						await channel.Writer.WriteAsync(item, token).ConfigureAwait(false);
					}
				}).ConfigureAwait(false);

				channel.Writer.TryComplete();
			}
			catch (Exception ex)
			{
				channel.Writer.TryComplete(ex);
			}
		}, CancellationToken.None);

		try
		{
			await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
			{
				yield return item;
			}
		}
		finally
		{
			await linkedCts.CancelAsync().ConfigureAwait(false);

			await producerTask.ConfigureAwait(false);
		}
	}
}
