/*
 * Builds the version payload: the calling assembly's product version with any '+' suffix removed,
 * and the OS version prefixed with "win-".
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace ReferenceSource
{
	public class Version_
	{
		/// <summary>
		/// MouseAssistantのバージョン
		/// </summary>
		public string ma { get; init; }
		/// <summary>
		/// 実行OSのバージョン
		/// </summary>
		public string os { get; init; }
	}

	public class VersionDefinition
	{
		/// <summary>
		/// 実行端末のOs種別とバージョンを分ける文字列
		/// </summary>
		internal const char OS_VERSION_SPACER = '-';
		/// <summary>
		/// 呼び出し元OS識別文字列
		/// </summary>
		internal const string OS_DEFINITION_NAME = "win";
		/// <summary>
		/// OSのバージョンを取得する
		/// </summary>
		public static Version CurrentOSVersion => Environment.OSVersion.Version;
		public static Version_ GetJsonObject()
		{
			// GetCallingAssembly reports the assembly that called this method, so the version read
			// depends on the caller.
			var productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion;
			// Keeps the text before the first '+', e.g. "1.2.3+abc" becomes "1.2.3".
			var strVersion = productVersion?.Split(@"+").First() ?? "";
			// Parsing through System.Version normalizes the text, e.g. "1.02.3" becomes "1.2.3".
			return new()
			{
				ma = new System.Version(strVersion).ToString(),
				os = OS_DEFINITION_NAME + OS_VERSION_SPACER + CurrentOSVersion.ToString(),
			};
		}
	}
}
