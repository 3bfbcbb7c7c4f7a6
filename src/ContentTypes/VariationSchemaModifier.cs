/*
 * Keeps the variation property on the content metadata schema in step with the
 * "content_variations_enabled" feature, adding it when the feature is on and removing it when it
 * is off.
 */
using EPiServer.Cms.FeatureManagement;

using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class VariationSchemaModifier : IContentSchemaModifier
{
    private readonly IFeatureEvaluator _featureEvaluator;
    public VariationSchemaModifier(IFeatureEvaluator featureEvaluator)
    {
        _featureEvaluator = featureEvaluator;
    }

    public int Order => int.MaxValue - 10;

    public void ModifySchema(ContentSchema schema)
    {
        // Only the metadata schema is touched, and only when it has a Properties dictionary; every
        // other schema passes through unchanged.
        if (schema.Name == MetadataSchemas.ContentMetadataKey.TypeName && schema.Properties != null)
        {
            var isVariationEnabled = _featureEvaluator.IsEnabled("content_variations_enabled");
            var isPropertySupported = schema.Properties.TryGetValue(ContentMetadataDefinitions.Variation.Name, out _);

            // Adds the property when the feature is on and it is missing, and removes it when the
            // feature is off and it is present; the two matching states are left alone, so
            // repeated calls change nothing.
            if (isVariationEnabled && !isPropertySupported)
            {
                schema.Properties[ContentMetadataDefinitions.Variation.Name] = new PropertySchema(ContentMetadataDefinitions.Variation);
            }
            else if (!isVariationEnabled && isPropertySupported)
            {
                schema.Properties.Remove(ContentMetadataDefinitions.Variation.Name);
            }
        }
    }
}
