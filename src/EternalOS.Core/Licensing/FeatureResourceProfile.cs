/*
 * Kinds of resources a licensed feature can draw on, with LocalOnly (0) as the default value.
 */
namespace EternalOS.Core.Licensing;

public enum FeatureResourceProfile
{
    LocalOnly = 0,
    CloudCompute = 1,
    ProviderTokens = 2,
}
