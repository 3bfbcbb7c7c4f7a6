using Microsoft.Extensions.Logging;
using Dalnonix.Graph.Cms.Content.Mapping;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// The per-map <c>json</c> configuration of a rich-text model: the structured writer, the
/// maximum nesting depth and the logger used when that depth is exceeded.
/// </summary>
internal sealed record StructuredJsonSettings(StructuredJsonWriter Writer, int MaxDepth, ILogger<XhtmlStringMapper> Logger);
