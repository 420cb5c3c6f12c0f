/*
 * Holds one macro as a function id, name and data, serialized as funcId, name and data; the
 * constructor widens each byte to a ushort with the same value, e.g. {1, 255} stays {1, 255}.
 */
using Newtonsoft.Json;

namespace DeviceControl.HW.Plus;

internal class EahpMacroData
{
    [JsonProperty("funcId")]
    public ushort FuncId { get; init; }
    [JsonProperty("name")]
    public string? Name { get; init; }
    [JsonProperty("data")]
    public ushort[] Data { get; init; }

    public EahpMacroData(ushort funcId, string name, byte[] data)
    {
        this.FuncId = funcId;
        this.Name = name;
        this.Data = ToUShortArray(data);
    }

    private static ushort[] ToUShortArray(byte[] bytes)
    {
        var result = new ushort[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            result[i] = bytes[i];
        }
        return result;
    }
}
