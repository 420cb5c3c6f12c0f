/*
 * Member order differs: bluetooth is 1 in HwConnectionType and 3 in ConnectType.
 */
namespace ReferenceSource;

/// <summary>
/// 接続機器タイプ
/// </summary>
public enum HwConnectionType
{
    unknown,
    bluetooth,
    wired,
    wireless,
}

public enum ConnectType
{
    unknown,
    wired,
    wireless,
    bluetooth,
}
