/*
 * Sends the GraphQL mutations for a smooth rebuild of the content account: provisioning a new
 * account version, switching to it, abandoning the slot, and switching back to the old one.
 * StartAsync uses the provisioning operation client when the async option is on. It falls back to
 * the deployNewAccountVersion mutation when that option is off or the client answers NotSupported.
 * Every mutation goes through ExecuteMutationAsync, which posts to the content/v2 endpoint and
 * counts only a "done" answer as success. The language list is rebuilt from the language branch
 * provider on every call.
 */
using System.Net.Http.Json;
using System.Text.Json;

using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.ContentTypes;

using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal sealed class SmoothRebuildClient : ISmoothRebuildClient
{
    private readonly LanguageBranchProvider _languageBranchProvider;
    private readonly IHttpClientFactory _clientFactory;
    private readonly IProvisioningOperationClient _provisioningOperationClient;
    private readonly IOptions<GraphCmsOptions> _options;

    private const string BasePath = "content/v2";

    public SmoothRebuildClient(LanguageBranchProvider languageBranchProvider, IHttpClientFactory clientFactory, IProvisioningOperationClient provisioningOperationClient, IOptions<GraphCmsOptions> options)
    {
        _languageBranchProvider = languageBranchProvider;
        _clientFactory = clientFactory;
        _provisioningOperationClient = provisioningOperationClient;
        _options = options;
    }

    public async Task<ProvisioningOutcome> StartAsync(
        string? existingOperationId = null,
        Action<string>? onOperationConfirmed = null,
        Action<string>? onStatusChanged = null,
        CancellationToken cancellationToken = default)
    {
        // Async path: the backend returns an operation id, then the outcome is polled.
        if (_options.Value.EnableAsyncSlotProvisioning)
        {
            if (existingOperationId is not null)
            {
                // Already have an operation in flight; just keep polling it instead of asking the backend to start a new one.
                return await _provisioningOperationClient.PollExistingOperationAsync(existingOperationId, onStatusChanged, cancellationToken);
            }

            // The branch list is materialized before it is handed over, and both callbacks are
            // passed through unchanged.
            var asyncResult = await _provisioningOperationClient.DeployNewSlotAsync(
                _languageBranchProvider.GetLanguageBranches().ToList(), onOperationConfirmed, onStatusChanged, cancellationToken);

            // Any outcome except NotSupported is returned as it is, failures included; only
            // NotSupported drops through to the legacy mutation.
            if (asyncResult.Kind != ProvisioningOutcomeKind.NotSupported)
            {
                return asyncResult;
            }
        }

        // Sync path (or async-not-supported fallback): legacy mutation reports success once provisioning is done.
        var languages = GetLanguages();
        // The $$ raw string makes single braces GraphQL syntax and interpolates only
        // {{languages}}; branches en and sv give deployNewAccountVersion(languages: ["en","sv"]).
        var query = $$"""
        mutation {
            deployNewAccountVersion(languages: [{{languages}}])
        }
        """;
        var headers = new Dictionary<string, string>
        {
            ["cg-deploy-new"] = "true"
        };

        // False here covers a non-success HTTP status, a missing data field and any status other
        // than done; the failed outcome carries no operation id.
        return await ExecuteMutationAsync(query, "deployNewAccountVersion", headers, cancellationToken)
            ? ProvisioningOutcome.Succeeded()
            : ProvisioningOutcome.Failed(null, "The deployNewAccountVersion mutation did not report success.");
    }

    public async Task<bool> CommitAsync(CancellationToken cancellationToken = default)
    {
        var languages = GetLanguages();
        var query = $$"""
        mutation {
            useNewAccountVersion(languages: [{{languages}}])
        }
        """;
        var headers = new Dictionary<string, string>
        {
            ["cg-use-new"] = "true"
        };

        // True only when useNewAccountVersion answers done for the current language branches.
        return await ExecuteMutationAsync(query, "useNewAccountVersion", headers, cancellationToken);
    }

    /// <summary>
    /// Asks the backend to abandon a provisioned but not yet committed slot.
    /// </summary>
    public async Task<bool> AbandonAsync(CancellationToken cancellationToken = default)
    {
        var query = """
        mutation {
            abandonSlot
        }
        """;

        // abandonSlot takes no languages and no custom headers, so an empty header set is passed.
        return await ExecuteMutationAsync(query, "abandonSlot", new Dictionary<string, string>(), cancellationToken);
    }

    /// <summary>
    /// Asks the backend to revert from the rebuilt account version back to the original one.
    /// </summary>
    public async Task<bool> RevertAsync(CancellationToken cancellationToken = default)
    {
        var languages = GetLanguages();
        var query = $$"""
        mutation {
            useOldAccountVersion(languages: [{{languages}}])
        }
        """;

        // This is the counterpart to CommitAsync, which sends the same header with the value true.
        var headers = new Dictionary<string, string>
        {
            ["cg-use-new"] = "false"
        };

        return await ExecuteMutationAsync(query, "useOldAccountVersion", headers, cancellationToken);
    }

    /// <summary>
    /// Reads data.&lt;mutation&gt; from the JSON reply. For example,
    /// {"data":{"abandonSlot":"DONE"}} returns true because the comparison ignores case. A null
    /// value, any other string or a missing property returns false.
    /// </summary>
    private async Task<bool> ExecuteMutationAsync(string query, string mutation, Dictionary<string, string> headers, CancellationToken cancellationToken = default)
    {
        // The URI is relative, so the named client must supply the base address; cache=false is
        // appended to every mutation.
        var request = new HttpRequestMessage(HttpMethod.Post, $"{BasePath}?cache=false")
        {
            Content = JsonContent.Create(new { query })
        };

        foreach (var header in headers)
        {
            // TryAddWithoutValidation accepts custom header names without format checks, and a
            // header it rejects is skipped without an error.
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // The name must match the HttpClient registration exactly, or the factory returns an
        // unconfigured client.
        using var client = _clientFactory.CreateClient("Dalnonix.Graph.Cms.Client.ExtendedTimeout");
        using var response = await client.SendAsync(request, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        // A body that is not valid JSON throws here, outside the try block, so the exception
        // reaches the caller instead of producing false.
        var document = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: cancellationToken);

        // Success means the mutation returned done.
        try
        {
            var status = document
                .GetProperty("data")
                .GetProperty(mutation);

            return "done".Equals(status.GetString(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Response doesn't have expected structure
        }

        return false;
    }

    /// <summary>
    /// Quotes each branch and joins them with commas to fill the GraphQL array. For example, en and
    /// sv become "en","sv". With no branches the result is an empty string, which gives languages:
    /// [].
    /// </summary>
    private string GetLanguages()
    {
        return string.Join(",", _languageBranchProvider.GetLanguageBranches().Select(lang => $"\"{lang}\""));
    }
}
