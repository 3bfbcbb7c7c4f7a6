/*
 * Builds and caches the single JsonSerializerOptions instance used for graph serialization. The
 * first GetOptions call creates it from the current CMS graph options and freezes it. Later calls
 * return the cached instance until an options change clears it, and the next call then rebuilds it
 * with the new settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Core.Serializer;

namespace Dalnonix.Graph.Cms.Json
{
    internal class JsonSerializerOptionsFactory : IGraphSerializerOptionsFactory
    {
        private readonly IOptionsMonitor<GraphCmsOptions> _cmsGraphOptionsMonitor;
        private JsonSerializerOptions _resolvedSerializerOptions;

        public JsonSerializerOptionsFactory(IOptionsMonitor<GraphCmsOptions> cmsGraphOptionsMonitor)
        {
            _cmsGraphOptionsMonitor = cmsGraphOptionsMonitor;
            _cmsGraphOptionsMonitor.OnChange((_, _) =>
            {
                _resolvedSerializerOptions = null;
            });
        }

        public virtual JsonSerializerOptions GetOptions()
        {
            if (_resolvedSerializerOptions is not null)
            {
                return _resolvedSerializerOptions;
            }

            var result = new JsonSerializerOptions
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
            };

            // Each Insert(0) goes to the front, so the final order is content reference,
            // DateTimeOffset, public version status, then version status. System.Text.Json uses
            // the first converter in the list that handles a type.
            result.Converters.Insert(0, new PascalCaseVersionStatusConverter());
            result.Converters.Insert(0, new PascalCasePublicVersionStatusConverter());
            result.Converters.Insert(0, new DateTimeOffsetConverter());
            result.Converters.Insert(0, new PublicContentReferenceConverter());

            // Reads the default, unnamed options.
            var cmsGraphOptions = _cmsGraphOptionsMonitor.Get(null);

            // EnableNullability picks which property schema converter is used, and it is appended
            // after the inserted converters.
            result.Converters.Add(
                !cmsGraphOptions.EnableNullability ?
                new NoNullablePropertySchemaConverter() :
                new PropertySchemaConverter());

            // Freezing stops any caller from changing the shared instance.
            result.MakeReadOnly();
            _resolvedSerializerOptions = result;

            return _resolvedSerializerOptions;
        }
    }
}
