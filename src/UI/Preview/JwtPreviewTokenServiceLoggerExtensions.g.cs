#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

using Microsoft.Extensions.Logging;

namespace Dalnonix.Graph.Cms.UI.Preview
{
    internal static partial class JwtPreviewTokenServiceLoggerExtensions
    {
        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(
            EventId = 1,
            Message = "QueryOptions.Secret is missing, unable to sign preview tokens.",
            Level = global::Microsoft.Extensions.Logging.LogLevel.Error)]
        public static partial void MissingSecret(
            this ILogger<Dalnonix.Graph.Cms.UI.Preview.JwtPreviewTokenService> logger);

        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(
            EventId = 2,
            Message = "Preview tokens are only supported for claims principals.",
            Level = global::Microsoft.Extensions.Logging.LogLevel.Error)]
        public static partial void NotClaimsPrincipal(
            this ILogger<Dalnonix.Graph.Cms.UI.Preview.JwtPreviewTokenService> logger);

        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(
            EventId = 3,
            Message = "The claims identity is missing the subject or name claim.",
            Level = global::Microsoft.Extensions.Logging.LogLevel.Error)]
        public static partial void MissingSubject(
            this ILogger<Dalnonix.Graph.Cms.UI.Preview.JwtPreviewTokenService> logger);

        [global::Microsoft.Extensions.Logging.LoggerMessageAttribute(
            EventId = 4,
            Message = "Failed validating the preview token.",
            Level = global::Microsoft.Extensions.Logging.LogLevel.Error)]
        public static partial void ValidateTokenFailed(
            this ILogger<Dalnonix.Graph.Cms.UI.Preview.JwtPreviewTokenService> logger,
            System.Exception ex);
    }
}
