/*
 * Turns a stored hardware setting value into a typed payload by trying several steps in order: an
 * IEahpHwSettingVal wrapper, a direct cast, an element-wise conversion of a bool array, a
 * primitive conversion, and finally JSON parsing.
 */
using System;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeviceControl.HW.Plus;
internal static class EahpHwSettingValExtensions
{
    /// <summary>
    /// 設定値からペイロードを安全に取得するメソッド
    /// </summary>
    public static bool TryGetPayloadAs<T>(this object settingVal, out T value)
    {
        // value stays default on every false return.
        value = default!;

        if (settingVal == null)
        {
            return false;
        }

        if (settingVal is IEahpHwSettingVal eahpVal)
        {
            return eahpVal.TryGetPayload(out value);
        }

        // 通常のC#型である場合は、直接キャストを試行
        if (settingVal is T directValue)
        {
            value = directValue;
            return true;
        }

        // bool[]configから型指定の配列に変換
        if (settingVal is bool[] boolArray && typeof(T).IsArray)
        {
            var elementType = typeof(T).GetElementType();
            if (elementType != null)
            {
                try
                {
                    // Each bool goes through Convert.ChangeType, so for T = int[], {true, false}
                    // becomes {1, 0}; if any element fails, the whole array is dropped and the
                    // later steps are tried.
                    var convertedArray = Array.CreateInstance(elementType, boolArray.Length);
                    for (int i = 0; i < boolArray.Length; i++)
                    {
                        convertedArray.SetValue(Convert.ChangeType(boolArray[i], elementType), i);
                    }
                    value = (T)(object)convertedArray;
                    return true;
                }
                catch
                {
                    // 変換に失敗した場合は次の方法を試行
                }
            }
        }

        // プリミティブ型や一般的な型の場合は、直接キャストまたは変換を試行
        try
        {
            var targetType = typeof(T);
            // Only primitive types and decimal are converted here, e.g. the string "5" to int 5; a
            // failure falls through to JSON.
            if (targetType.IsPrimitive || targetType == typeof(decimal))
            {
                value = (T)Convert.ChangeType(settingVal, targetType);
                return true;
            }
        }
        catch
        {
            // 変換に失敗した場合は次の方法を試行
        }

        // IEahpHwSettingValにキャストできない場合は、JSON形式として解析を試行
        var json = settingVal as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(settingVal);
        // A string is parsed as JSON as it is, and anything else is serialized first; without a
        // payload property the result is false.
        var parsedVal = EahpHwSettingVal<object>.ParseFromJson(json);
        if (parsedVal != null)
        {
            return parsedVal.TryGetPayload(out value);
        }

        return false;
    }
}
