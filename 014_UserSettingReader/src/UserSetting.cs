/*
 * Plain classes that Newtonsoft.Json fills from a user setting file: a root UserSetting holds
 * version strings, the mouse's identity, one profile list and application entries, and each
 * profile item nests scroll, button, gesture, macro and mode settings. Every constructor sets
 * strings to empty, arrays to empty and nested objects to new instances, so keys missing from the
 * JSON leave usable defaults rather than nulls. The object array properties that have a setter
 * drop null entries as they are assigned. Function turns its number into one of four stored key id
 * strings.
 */
using Newtonsoft.Json;

namespace UserSettingReader
{
    public class UserSetting
    {
        /// <summary>
        /// The constructor runs before the JSON values are applied, so any of these sections absent
        /// from the file stays as this empty default.
        /// </summary>
        public UserSetting()
        {
            version = new Version();
            mouse = new Mouse();
            profile = new Profile();
            application = [];
        }//これより下に継続して追加するのは禁止(メソッドかプロパティで頼む)

        public Version version { get; set; }
        public Mouse mouse { get; set; }
        public Profile profile { get; set; }

        /// <summary>
        /// This is the backing store for application; being private, it is not read from or written
        /// to the JSON under its own name.
        /// </summary>
        private Application[] _application { get; set; } 
        public Application[] application
        {
            get {return _application;}
            set
            {
                // Array.FindAll keeps only non-null entries, so a JSON list such as [a, null, b]
                // ends up with two items; assigning a null array makes FindAll throw
                // ArgumentNullException.
                _application = Array.FindAll(value, v => v != null);
            }
        }
    }
    public class Version
    {
        public Version()
        {
            ma = string.Empty;
            json = string.Empty;
            os = string.Empty;
        }
        public string ma { get; set; }
        public string json { get; set; }
        public string os { get; set; }
    }
    public class Mouse
    {
        public Mouse()
        {
            name = string.Empty;
            information = new Information();
        }
        public string name { get; set; }
        public bool ma_enable { get; set; }
        public Information information { get; set; }
    }
    public class Information
    {
        public Information()
        {
        }
        public int vid { get; set; }
        public int pid { get; set; }
        public int rev { get; set; }
    }
    public class Profile
    {
        public Profile()
        {
            select_id = string.Empty;
            item = [];
        }//これより下に継続して追加するのは禁止(メソッドかプロパティで頼む)
        public string select_id { get; set; }

        private ProfileItem[] _item { get; set; }
        public ProfileItem[] item
        {
            get {return _item;}
            set
            {
                // This uses the same null filtering as UserSetting.application, so code reading
                // item never meets a null profile.
                _item = Array.FindAll(value, v => v != null);
            }
        }
    }
    public class ProfileItem
    {
        /// <summary>
        /// These defaults stand for keys the file omits; for example, a profile without
        /// pointer_speed reads as 5, and one without scroll gets 5 for both directions.
        /// </summary>
        public ProfileItem()
        {
            name = string.Empty;
            id = string.Empty;
            pointer_speed = 5;//初期値
            scroll = new Scroll();
            button = new Button();
            gesture = new Gesture();
            macro = new Macro();
            mode = new Mode();
        }//これより下に継続して追加するのは禁止(メソッドかプロパティで頼む)

        public string name { get; set; }
        public string id { get; set; }
        public bool assign_app { get; set; }
        public int pointer_speed { get; set; }
        public Scroll scroll { get; set; }
        public Button button { get; set; }
        public Gesture gesture { get; set; }
        public Macro macro { get; set; }
        public Mode mode { get; set; }
    }
    public class Scroll
    {
        public Scroll()
        {
            horizontal = 5;//初期値
            vertical = 5;//初期値
        }
        public int horizontal { get; set; }
        public int vertical { get; set; }
    }
    public class Button
    {
        public Button()
        {
            item = [];
        }//これより下に継続して追加するのは禁止(メソッドかプロパティで頼む)

        private ButtonItem[] _item { get; set; }
        public ButtonItem[] item
        {
            get { return _item; }
            set
            {
                // Null button entries are dropped here, and since ModeItem reuses Button, sub-mode
                // buttons are filtered the same way.
                _item = Array.FindAll(value, v => v != null);
            }
        }
    }
    public class ButtonItem
    {
        public ButtonItem()
        {
            name = string.Empty;
            function = new Function();
        }
        public string name { get; set; }
        public Function function { get; set; }
    }
    public class PointerSwitch
    {
        /// <summary>
        /// The JSON key is "switch", a C# keyword, so the attribute binds it to switch_.
        /// </summary>
        [JsonProperty("switch")] public int switch_ { get; set; }
        public double hold { get; set; }
    }
    public class Function
    {
        /// <summary>
        /// These are the only function numbers that carry a key id; every other number maps to
        /// none.
        /// </summary>
        private const int MultimediaKey = 514;
        private const int MacroKey = 515;
        private const int TextMacro = 518;
        private const int ApplicationLaunch = 519;

        public Function()
        {
            pointer = new PointerSwitch();
            macro_key_id = string.Empty;
            multi_key_id = string.Empty;
            text_key_id = string.Empty;
            launch_key_id = string.Empty;
        }
        public int number { get; set; }
        public PointerSwitch pointer { get; set; }
        /// <summary>
        /// The setters are public so deserialization can fill these ids, but the getters are
        /// private, so other code reads them only through GetFunctionKeyID.
        /// </summary>
        public string macro_key_id { private get; set; }
        public string multi_key_id { private get; set; }
        public string text_key_id { private get; set; }
        public string launch_key_id { private get; set; }

        /// <summary>
        /// This returns the id that matches number: 515 returns macro_key_id, 519 returns
        /// launch_key_id, and any other value, such as 0 from a Function whose number was never
        /// set, returns an empty string.
        /// </summary>
        public string GetFunctionKeyID()
        {
            return number switch
            {
                MultimediaKey => multi_key_id,
                MacroKey => macro_key_id,
                TextMacro => text_key_id,
                ApplicationLaunch => launch_key_id,
                _ => string.Empty,
            };
        }
    }
    public class Gesture
    {
        public Gesture()
        {
            // Stroke display is on unless the JSON sets show_stroke to false.
            show_stroke = true;
            item = [];
        }//これより下に継続して追加するのは禁止(メソッドかプロパティで頼む)

        public bool show_stroke { get; set; }

        private GestureItem[] _item { get; set; }
        public GestureItem[] item
        {
            get { return _item; }
            set
            {
                _item = Array.FindAll(value, v => v != null);
            }
        }
    }
    public class GestureItem
    {
        public GestureItem()
        {
            explain = string.Empty;
            // Unlike the item arrays, direction and MacroItem.key are stored exactly as read, with
            // no null filtering.
            direction = [];
            function = new Function();
        }
        public bool is_enable { get; set; }
        public string explain { get; set; }
        public string[] direction { get; set; }
        public Function function { get; set; }
    }
    public class Macro
    {
        public Macro()
        {
            item = [];
        }//これより下に継続して追加するのは禁止(メソッドかプロパティで頼む)


        public MacroItem[] _item { get; set; }
        public MacroItem[] item
        {
            get { return _item; }
            set
            {
                _item = Array.FindAll(value, v => v != null);
            }
        }
    }
    public class MacroItem
    {
        public MacroItem()
        {
            type = string.Empty;
            id = string.Empty;
            key = [];
        }
        public string type { get; set; }
        public string id { get; set; }
        public string[] key { get; set; }
    }

    public class Mode// プロファイル内のモード情報
    {
        public Mode()
        {
            sub = new ModeItem();
            hw_device = new HwDeviceOnly();
        }
        public ModeItem sub { get; set; }
        public HwDeviceOnly hw_device { get; set; }
    }
    public class ModeItem
    {
        public ModeItem()
        {
            button = new Button();
        }
        public Button button { get; set; }
    }
    public class HwDeviceOnly
    {
        public HwDeviceOnly()
        {
            cpi = [];
            cpi_temp = new HwDeviceCpiTemp();
        }
        /// <summary>
        /// These are public fields rather than properties; Newtonsoft.Json binds public fields by
        /// name too, so they are read from the JSON like the rest.
        /// </summary>
        public ushort[] cpi;
        public HwDeviceCpiTemp cpi_temp;
    }
    public class HwDeviceCpiTemp
    {
        public HwDeviceCpiTemp()
        {
            type = string.Empty;
        }
        
        public string type { get; set; }
        public ushort val { get; set; }
    }

    public class Application
    {
        public Application()
        {
            profile_id = string.Empty;
            name = string.Empty;
            path = string.Empty;
        }
        public string profile_id { get; set; }
        public string name { get; set; }
        public string path { get; set; }
    }
}
