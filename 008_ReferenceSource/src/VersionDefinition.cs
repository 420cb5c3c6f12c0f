/*
 * Builds the payload for a version check: ma holds the product version and os joins the OS name,
 * OS version and architecture. The product version comes from the calling assembly, so the result
 * depends on which assembly calls GetJsonObject.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ReferenceSource;

/// <summary>
/// バージョン定義クラス
/// </summary>
public class Version_
{
    /// <summary>
    /// アプリケーションバージョン
    /// </summary>
    public string ma { get; init; }

    /// <summary>
    /// OSバージョン設定値
    /// </summary>
    public string os { get; init; }
}

/// <summary>
/// パッケージ定義ファイル クラス
/// </summary>
public class VersionDefinition
{
    // OSアーキテクチャの定義値
    private const string OS_DEFINITION_X64 = "x64";
    private const string OS_DEFINITION_X86 = "x86";
    private const string OS_DEFINITION_ARM64 = "ARM64";
    private const string OS_DEFINITION_ARM = "ARM";
    private const string OS_DEFINITION_UNKNOWN = "UnknownArch";
    internal const char OS_VERSION_SPACER = '-';
    internal const string OS_DEFINITION_NAME = "win";

    /// <summary>
    /// OSバージョン定義を取得する
    /// </summary>
    public static System.Version CurrentOSVersion
    {
        get { return Environment.OSVersion.Version; }
    }

    /// <summary>
    /// バージョンチェック用のJson情報を取得する
    /// </summary>
    /// <returns>API送信用の情報</returns>
    public static Version_ GetJsonObject()
    {
        // アプリケーションバージョン
        var version = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).ProductVersion?.Split("+").First() ?? "";
        // Any architecture outside these four is reported as UnknownArch.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => OS_DEFINITION_X64,
            Architecture.Arm64 => OS_DEFINITION_ARM64,
            Architecture.X86 => OS_DEFINITION_X86,
            Architecture.Arm => OS_DEFINITION_ARM,
            _ => OS_DEFINITION_UNKNOWN,
        };
        // Text after "+" is dropped and System.Version reparses the rest, so "1.02.3+abc" becomes
        // "1.2.3". The os value reads "win-", then CurrentOSVersion, then "-x64" or another
        // architecture.
        return new Version_
        {
            ma = new System.Version(version).ToString(),
            os = OS_DEFINITION_NAME + OS_VERSION_SPACER + CurrentOSVersion + OS_VERSION_SPACER + arch,
        };
    }
}
