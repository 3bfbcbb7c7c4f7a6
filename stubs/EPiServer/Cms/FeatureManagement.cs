/*
 * Stands in for the host's API: EPiServer.Cms.FeatureManagement.IFeatureEvaluator, which tells
 * whether a feature switch (by its key) is on for this site.
 */
namespace EPiServer.Cms.FeatureManagement;

public interface IFeatureEvaluator
{
    bool IsEnabled(string featureKey);
}
