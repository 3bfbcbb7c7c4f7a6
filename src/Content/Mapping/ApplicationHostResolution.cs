/*
 * The application that owns a content item and the host its URLs are built on; either may be
 * null, and Empty has neither.
 */
using EPiServer.Applications;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal readonly record struct ApplicationHostResolution(Application? Application, ApplicationHost? Host)
{
    public static ApplicationHostResolution Empty => default;
}
