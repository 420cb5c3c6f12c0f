/*
 * Three theme values; ThemeReader.GetSystemTheme only ever returns light or dark.
 */
namespace ReferenceSource;
public enum AppTheme
{
	system,
	light,
	dark,
}
