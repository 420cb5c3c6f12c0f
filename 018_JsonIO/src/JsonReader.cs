using System;
using System.IO;
using System.Text;
using Sytemex.ErrorCollector;

namespace JsonIO
{
    public class JsonReader : IJsonReader
    {
        private readonly IErrorLogger log;
        private readonly Encoding      encoding;

        public JsonReader(IErrorLogger logger)
        {
            log      = logger;
            encoding = Encoding.UTF8;
        }

        /// <summary>
        /// Json取得
        /// </summary>
        /// <typeparam name="T">Json型</typeparam>
        /// <param name="filePath">ファイルパス</param>
        public T ReadJsonFile<T>(string filePath) where T : class
        {
            // A missing file is logged by file name only and returns null instead of throwing.
            if (File.Exists(filePath) == false)
            {
                string filename = Path.GetFileName(filePath);
                log.LogError("[JsonReader] " + $"File does not exist: {filename}");
                return null;
            }

            try
            {
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader sr = new StreamReader(fs, encoding);
                string             strData = sr.ReadToEnd();
                // An empty file yields null here without any log entry, since DeserializeJson
                // skips empty input.
                return JsonParse.DeserializeJson<T>(strData);
            }
            catch (Exception e)
            {
                // I/O failures are logged with the full path and fall through to return null.
                log.LogError($"{e} Type:{typeof(T).Name}, Path:{filePath}");
            }

            return null;
        }
    }
}
