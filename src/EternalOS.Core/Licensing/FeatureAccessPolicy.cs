/*
 * Answers two licensing questions from a feature's metadata: whether a tier reaches it, and
 * whether it must stay free because it runs only locally.
 */
namespace EternalOS.Core.Licensing;

public static class FeatureAccessPolicy
{
    public static bool CanUse(ProductTier tier, ProductFeature feature)
    {
        ArgumentNullException.ThrowIfNull(feature);
        return tier >= feature.MinimumTier;
    }

    public static bool MustRemainFree(ProductFeature feature)
    {
        ArgumentNullException.ThrowIfNull(feature);
        return feature.ResourceProfile == FeatureResourceProfile.LocalOnly;
    }
}
