/*
 * Wraps a hardware setting payload of type T, serialized under "payload", and exposes it untyped
 * through IEahpHwSettingVal.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceControl.HW.Plus;

internal partial class EahpHwSettingVal<T> : IEahpHwSettingVal
{
    [JsonProperty(PropertyName = "payload")]
    public T Payload { get; init; }

    object IEahpHwSettingVal.payload => Payload!;

    public static EahpHwSettingVal<T> Create(T value)
    {
        return new EahpHwSettingVal<T>(value);
    }

    /// <summary>
    /// Returns null for invalid JSON, a missing payload or a conversion failure; an array payload
    /// becomes an object[] wrapper and anything else an object wrapper, so callers only ever see
    /// these two payload types.
    /// </summary>
    public static IEahpHwSettingVal? ParseFromJson(string json)
    {
        try
        {
            var jsonObj = JObject.Parse(json);
            var payloadToken = jsonObj["payload"];

            if (payloadToken == null)
            {
                return null;
            }

            // 配列の場合
            if (payloadToken.Type == JTokenType.Array)
            {
                var array = payloadToken.ToObject<object[]>();
                return new EahpHwSettingVal<object[]>(array ?? []);
            }

            // 単一値の場合
            var value = payloadToken.ToObject<object>();
            return new EahpHwSettingVal<object>(value);
        }
        catch
        {
            return null;
        }
    }
}
