/*
 * The value half of EahpHwSettingVal<T>: it holds the payload given at construction and hands it
 * out as another type. A payload of that type is returned as it is; any other payload (a number,
 * an object[] or a JSON token parsed from the settings app) is converted through a JSON token, so
 * an object[] {1, 2} becomes a byte[] {1, 2}. A payload that does not convert gives false.
 */
using Newtonsoft.Json.Linq;

namespace DeviceControl.HW.Plus;

internal partial class EahpHwSettingVal<T>
{
    public EahpHwSettingVal(T value)
    {
        Payload = value;
    }

    public bool TryGetPayload<TValue>(out TValue value)
    {
        value = default!;
        if (Payload is TValue typed)
        {
            value = typed;
            return true;
        }
        if (Payload == null)
        {
            return false;
        }
        try
        {
            TValue? converted = JToken.FromObject(Payload).ToObject<TValue>();
            if (converted == null)
            {
                return false;
            }
            value = converted;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
