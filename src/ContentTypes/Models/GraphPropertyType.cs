/*
 * Public set of property value kinds, each pinned to an explicit number, so reordering members
 * does not change their values.
 */
using System.ComponentModel;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

/// <summary>
/// Mapps to supported types.
/// </summary>
public enum GraphPropertyType
{
    String = 0,
    Integer = 1,
    Float = 2,
    Boolean = 3,
    DateTime = 4,
    Json = 5,
    RichText = 6,
    ContentReference = 7,
    Component = 8,
}
