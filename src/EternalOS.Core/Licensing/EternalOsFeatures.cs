/*
 * Declares the fixed catalog of product features. Each entry has a stable ID, a resource key for
 * its display name, the lowest tier allowed to use it, and a profile of what it consumes. The four
 * local features sit at Free with a LocalOnly profile. The three cloud features need Pro and use
 * provider tokens or cloud compute. All gathers them in declaration order.
 */
namespace EternalOS.Core.Licensing;

public sealed record ProductFeature(
    string Id,
    string NameResourceKey,
    ProductTier MinimumTier,
    FeatureResourceProfile ResourceProfile);

public static class EternalOsFeatures
{
    /// <summary>
    /// Free capabilities run locally and never consume cloud or API resources.
    /// </summary>
    public static ProductFeature LocalDiagnostics { get; } = new(
        "local.diagnostics",
        "Feature_LocalDiagnostics",
        ProductTier.Free,
        FeatureResourceProfile.LocalOnly);

    public static ProductFeature MicrophoneDiagnostics { get; } = new(
        "local.microphone",
        "Feature_MicrophoneDiagnostics",
        ProductTier.Free,
        FeatureResourceProfile.LocalOnly);

    public static ProductFeature CleanUninstallAnalysis { get; } = new(
        "local.clean_uninstall_analysis",
        "Feature_CleanUninstallAnalysis",
        ProductTier.Free,
        FeatureResourceProfile.LocalOnly);

    public static ProductFeature LocalHistory { get; } = new(
        "local.history",
        "Feature_LocalHistory",
        ProductTier.Free,
        FeatureResourceProfile.LocalOnly);

    public static ProductFeature AiExplanation { get; } = new(
        "cloud.ai_explanation",
        "Feature_AiExplanation",
        ProductTier.Pro,
        FeatureResourceProfile.ProviderTokens);

    public static ProductFeature AdvancedAiDiagnostics { get; } = new(
        "cloud.advanced_ai",
        "Feature_AdvancedAiDiagnostics",
        ProductTier.Pro,
        FeatureResourceProfile.ProviderTokens);

    public static ProductFeature CloudHistory { get; } = new(
        "cloud.history",
        "Feature_CloudHistory",
        ProductTier.Pro,
        FeatureResourceProfile.CloudCompute);

    /// <summary>
    /// Static initializers run in textual order, so the seven properties above are already set when
    /// this list is built. Moving it above them would fill it with nulls.
    /// </summary>
    public static IReadOnlyList<ProductFeature> All { get; } =
    [
        LocalDiagnostics,
        MicrophoneDiagnostics,
        CleanUninstallAnalysis,
        LocalHistory,
        AiExplanation,
        AdvancedAiDiagnostics,
        CloudHistory,
    ];
}
