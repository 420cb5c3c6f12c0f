using Sytemex.ErrorCollector;
using JsonIO;
using ReferenceSource;

namespace ShortcutDefinitionReader
{
    /// <summary>
    /// Class that loads the key definition file and returns the input key from the function number
    /// </summary>
    public class InputKeyLoader : IInputKeyLoader
    {
        /// <summary>
        /// Constructor that loads the file
        /// </summary>
        public InputKeyLoader(JsonIO.IJsonReader reader, IErrorLogger logger)
        {
            this.log = logger;
            this.jsonReader = reader;
            this.ReloadFile();
        }

        /// <summary>
        /// Static, so every instance shares the last loaded definitions; constructing a new loader
        /// replaces them for all instances, and a failed read leaves the previous array in place.
        /// </summary>
        private static ShortcutDefinition[] _assigningFunction = Array.Empty<ShortcutDefinition>();
        private readonly IErrorLogger log;
        /// <summary>
        /// Static and cleared whenever the definition file is reloaded.
        /// An empty array from a failed lower-item search is cached too, so its warning is logged
        /// only once.
        /// </summary>
        private static readonly Dictionary<int, string[]> inputKeyCache = new();
        private readonly IJsonReader jsonReader;
        private readonly string shortcutDefinitionFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\SYTEMEX\MouseAssistant\Shortcut\shortcut.json";

        /// <summary>
        /// Method to retrieve input keys from function numbers
        /// </summary>
        /// <param name="functionNumber">Function number</param>
        /// <returns>Input key. If no match can be retrieved, an empty array is returned.</returns>
        public string[] SearchFunctionInputKey(int functionNumber)
        {
            // 0xFFFFを超える場合は不正
            if (functionNumber > 0xFFFF)
            {
                this.log.LogError($"[InputKeyLoader] Function number {functionNumber} is out of range (0x0000 to 0xFFFF).", nameof(this.SearchFunctionInputKey));
                return Array.Empty<string>();
            }

            // キャッシュを確認
            if (inputKeyCache.TryGetValue(functionNumber, out var cachedInputKeys))
            {
                return cachedInputKeys;
            }

            // Split into a 16-bit pair: 0x1234 gives high 0x12 and low 0x34. Negative input is not
            // rejected above, so a negative number shifts to a negative high order that no entry
            // is likely to match.
            int highOrder = functionNumber >> 8;
            int lowerItemNum = functionNumber & 0xFF;

            foreach (var entry in _assigningFunction)
            {
                // Only the first entry with this high order is searched; duplicate high orders
                // later in the file are never consulted.
                if (entry.high_order == highOrder)
                {
                    var inputKeys = this.SearchInputKeyFromLowerItem(entry.lower_item, lowerItemNum);
                    inputKeyCache.Add(functionNumber, inputKeys);
                    return inputKeys;
                }
            }

            this.log.LogError("[InputKeyLoader] Function number not found: " + functionNumber.ToString("X4"), nameof(this.SearchFunctionInputKey));
            return Array.Empty<string>();
        }

        /// <summary>
        /// Method to search for the input key from the low order
        /// </summary>
        /// <param name="lowerItem">Low order </param>
        /// <param name="lowerItemNum">Low order item number</param>
        /// <returns> Input key</returns>
        internal string[] SearchInputKeyFromLowerItem(LowerItem[] lowerItem, int lowerItemNum)
        {
            foreach (var item in lowerItem)
            {
                if (item.low_order == lowerItemNum)
                {
                    int matchIndex = this.SearchInputKeyIndex(item.os_version_range, VersionDefinition.CurrentOSVersion);
                    // The range's index selects a key set from input_key; an index outside that
                    // array is treated as no match, and the search moves on to later items with
                    // the same low order.
                    if (matchIndex > -1 && matchIndex < item.input_key.Length)
                    {
                        return item.input_key[matchIndex];
                    }
                }
            }

            this.log.LogWarning($"[InputKeyLoader] Item number {lowerItemNum} not found.", nameof(this.SearchInputKeyFromLowerItem));

            return Array.Empty<string>();
        }

        /// <summary>
        /// JSONを検索してOSバージョンに合致するインデックスを取得する
        /// </summary>
        /// <param name="osVersionRange">JSONのバージョン範囲の配列（min = OSの最小バージョン）</param>
        /// <param name="osVersion">比較対象のOSバージョン（通常は CurrentOSVersion）</param>
        /// <returns>OSバージョンが超えていて対象範囲内の場合はIndex番号、見つからない場合は-1</returns>
        internal int SearchInputKeyIndex(OSVersionRange[] osVersionRange, Version osVersion)
        {
            // Walks from the last range to the first and takes the first whose minimum the OS
            // version meets, so ranges must be listed in ascending order of min. For example, with
            // mins "null", "10.0" and "10.0.22000" and an OS version of 10.0.19045, the middle
            // entry wins.
            for (int i = osVersionRange.Length - 1; i >= 0; i--)
            {
                // "null" 文字列の判定
                if (osVersionRange[i].min == "null" || (Version.TryParse(osVersionRange[i].min, out var minVersion) && osVersion.CompareTo(minVersion) >= 0))
                {
                    return osVersionRange[i].index;
                }
            }

            this.log.LogWarning("[InputKeyLoader] No matching OS version range found for: " + osVersion, nameof(this.SearchInputKeyIndex));

            return -1;
        }

        /// <summary>
        /// Read the key definition file
        /// </summary>
        private void ReloadFile()
        {
            inputKeyCache.Clear();
            try
            {
                var result = jsonReader.ReadJsonFile<ShortcutDefinition[]>(this.shortcutDefinitionFilePath);
                if (result != null)
                {
                    _assigningFunction = result;
                }
                else
                {
                    this.log.LogError("[InputKeyLoader] The result of reading the JSON file is null: " + this.shortcutDefinitionFilePath, nameof(this.ReloadFile));
                    _assigningFunction = Array.Empty<ShortcutDefinition>();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so that construction still succeeds.
                this.log.LogError($"{ex}", nameof(this.ReloadFile));
            }
        }
    }

    public class ShortcutDefinition
    {
        public int high_order { get; set; }

        public LowerItem[] lower_item { get; set; } = Array.Empty<LowerItem>();
    }

    public class LowerItem
    {
        public int low_order { get; set; }

        public OSVersionRange[] os_version_range { get; set; } = Array.Empty<OSVersionRange>();

        public string[][] input_key { get; set; } = Array.Empty<string[]>();
    }

    public class OSVersionRange
    {
        public string min { get; set; } = string.Empty;

        public int index { get; set; }
    }

    public interface IInputKeyLoader
    {
        string[] SearchFunctionInputKey(int functionNumber);
    }
}
