namespace Dalnonix.Graph.Cms.Media;

/// <summary>Size and pixel dimensions of a media binary, and whether they are final.</summary>
internal sealed record MediaInfo(long? Size, int? Width, int? Height, bool IsFinal = true);
