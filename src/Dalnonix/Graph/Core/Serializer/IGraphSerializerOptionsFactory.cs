/*
 * Gives the JSON serializer options used for everything sent to the graph service.
 */
using System.Text.Json;

namespace Dalnonix.Graph.Core.Serializer;

internal interface IGraphSerializerOptionsFactory
{
    JsonSerializerOptions GetOptions();
}
