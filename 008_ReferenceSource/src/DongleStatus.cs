/*
 * Receiver snapshot: the receiver's own device identity plus one state entry per port.
 */
using System;

namespace ReferenceSource;
public class DongleStatus
{
	/// <summary>
	/// レシーバー本体デバイスの情報
	/// </summary>
	public HwDevice device { get; set; }
	/// <summary>
	/// レシーバーを構成する各ポートの情報
	/// </summary>
	public DonglePortState[] port { get; set; }

	public DongleStatus()
	{
		device = new();
		// Empty rather than null, so callers can iterate ports without a null check.
		port = Array.Empty< DonglePortState>();
	}
	public DongleStatus(HwDevice device, DonglePortState[] port)
	{
		this.device = device;
		this.port = port;
	}
}
public class DonglePortState
{
	/// <summary>
	/// ポート名
	/// </summary>
	public string name { get; set; }
	/// <summary>
	/// ポートの状態
	/// </summary>
	public string state { get; set; }

	public DonglePortState(string name, DonglePortStateType portStateType)
	{
		this.name = name;
		// Stored as the enum member name, e.g. DonglePortStateType.paired becomes the text
		// "paired".
		this.state = portStateType.ToString();
	}
}
