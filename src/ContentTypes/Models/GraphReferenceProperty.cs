/*
 * Adds a content-reference property always named "item". It carries a ready-made query type in
 * GraphType, which PropertySchema returns as the raw type, and the referenced type's name in
 * GraphRefType.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal class GraphReferenceProperty : PropertyDefinition
{
    internal GraphReferenceProperty(string graphType, string graphRefType)
    {
        Name = "item";
        GraphType = graphType;
        GraphRefType = graphRefType;
        Type = new()
        {
            DataType = PropertyDataType.ContentReference
        };
    }

    public string GraphType { get; }

    public string GraphRefType { get; }
}
