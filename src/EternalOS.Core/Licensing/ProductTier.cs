/*
 * Product tiers; Free is 0 and so the default value of this type.
 */
namespace EternalOS.Core.Licensing;

public enum ProductTier
{
    Free = 0,
    Pro = 1,
}
