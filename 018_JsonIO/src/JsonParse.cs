/*
 * Deserializes a JSON string into a reference type; empty input or any thrown exception yields
 * null, and the exception is passed with the target type name to a shared error logger.
 */
using System;
using Sytemex.ErrorCollector;
using Newtonsoft.Json;

namespace JsonIO
{
    public class JsonParse
    {
        /// <summary>
        /// JsonをDeserialize
        /// </summary>
        /// <typeparam name="T">Json型</typeparam>
        /// <param name="data">Json文字列</param>
        public static T DeserializeJson<T>(string data) where T : class
        {
            T ret = null;
            if (string.IsNullOrEmpty(data) == true) return ret;
            try
            {
                // NullValueHandling.Ignore leaves properties whose JSON value is null at their
                // default values.
                ret = JsonConvert.DeserializeObject<T>(data, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
            catch (Exception e)
            {
                Logger.LogError($"{e} Type:{typeof(T).Name}");
            }

            return ret;
        }

        #region プロパティ

        public static IErrorLogger Logger { get; } = ErrorLogger.Instance;

        #endregion
    }
}
