/*
 * Factory reset scopes used in FactoryResetInfo.categories; unknown is zero.
 */
namespace ReferenceSource;

public enum FactoryResetCategory
{
    unknown,
    setting,
    pairing,
}
