/*
 * Five language members named like culture codes, valued 0 to 4 by order.
 */
namespace ReferenceSource;
public enum AppLanguage
{
	ja,
	en,
	zh_Hant,
	zh_Hans,
	ko,
}
