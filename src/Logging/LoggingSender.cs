/*
 * Builds a log record from a message, an optional stack trace and a level, and posts it as JSON to
 * the logging service through a named HTTP client when options allow sending. The stack trace is
 * cut to a fixed length and appended to the message text. Failures inside the send block are
 * swallowed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Client.Models;

namespace Dalnonix.Graph.Cms.Logging;

/// <summary>
/// Sends a log message to the logging cloud service.
/// </summary>
internal sealed class LoggingSender : ILoggingSender
{
    public const string ClientName = $"{nameof(Dalnonix)}.{nameof(Graph)}.{nameof(Cms)}.{nameof(Logging)}.{nameof(LoggingSender)}";
    /// <summary>
    /// A relative path, resolved against the base address of the client registered under
    /// ClientName.
    /// </summary>
    private const string LoggingEndpoint = "clientlog";
    private const int MaxLength = 500;
    /// <summary>
    /// Web defaults give camelCase property names, and the enum converter writes Level and Type as
    /// names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptions<GraphLoggingOptions> _options;

    public LoggingSender(IHttpClientFactory clientFactory, IOptions<GraphLoggingOptions> options)
    {
        _httpClientFactory = clientFactory;
        _options = options;
    }

    /// <summary>
    /// Sends the log to the logging cloud service.
    /// </summary>
    public void Send(MessageType type,
                     string message,
                     string stackTrace = "",
                     MessageLevel level = MessageLevel.Error)
    {
        // Checked before any work, so with sending off no message is built.
        if (!_options.Value.AllowSendingLogs) return;
        var limitedStackTrace = LimitStackTrace(stackTrace);

        var logMessage = new LogMessage
        {
            Level = level,
            Type = type,
            Content = message + (!string.IsNullOrEmpty(limitedStackTrace) ? ". Stack trace: " + limitedStackTrace : ""),
        };
        try
        {
            Guard.ValidateNotNullOrEmptyArgument(message, "message");
            var httpClient = _httpClientFactory.CreateClient(ClientName);
            // The request is started but not awaited, so Send returns before the service answers.
            // Only exceptions thrown before this call returns reach the empty catch.
            httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, LoggingEndpoint)
            {
                Content = JsonContent.Create(logMessage, null, JsonSerializerOptions)
            });
        }
        catch
        {
        }
    }

    private static string LimitStackTrace(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= MaxLength)
        {
            return value;
        }

        // Example: a 1200-character trace keeps its first 500 characters. The message itself is
        // never shortened.
        return value[..MaxLength];
    }
}

internal class LogMessage
{
    public MessageLevel Level { get; set; }

    public MessageType Type { get; set; }

    public string Content { get; set; } = string.Empty;
}
