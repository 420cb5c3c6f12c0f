/*
 * Turns the selected user profile set for one device, matched by vendor, product and revision
 * numbers, into a FunctionSettingSelector. Create first checks that the loaded setting matches
 * that device. It then walks the profiles, building a map from application path to profile id plus
 * a default entry for the selected profile. For each profile that takes part in that map, it
 * builds gesture, main-button, sub-button and speed settings. Every button and gesture function
 * passes through CreateFunction, which applies the current mouse-button swap and resolves keys
 * from the profile's macro list or the input-key loader.
 */
using System.Diagnostics.CodeAnalysis;
using ShortcutDefinitionReader;
using UserSettingReader;
using ReferenceSource;
using RegistryWatcher;

namespace DeviceControlPropertyCollector
{
    /// <summary>
    /// Holds only its three injected dependencies, so one instance can serve any number of devices;
    /// each Create call asks the user-setting loader again and shares no state with earlier calls.
    /// </summary>
    public class FunctionSettingBuilder : IFunctionSettingBuilder
    {
        /// <summary>
        /// ユーザー設定ローダー
        /// </summary>
        private readonly IUserSettingLoader userSettingLoader;
        /// <summary>
        /// 機能設定ローダー
        /// </summary>
        private readonly IInputKeyLoader inputKeyLoader;
        /// <summary>
        /// マウスボタン入れ替えウォッチャー
        /// </summary>
        private readonly ISwapMouseButtonsWatcher swapMouseButtonsWatcher;

        /// <summary>
        /// 機能設定コストラクタ
        /// </summary>
        /// <param name="userSettingLoader">IUserSettingLoaderの実装</param>
        /// <param name="inputKeyLoader">IInputKeyLoaderの実装</param>
        /// <param name="swapMouseButtonsWatcher">ISwapMouseButtonsWatcherの実装</param>
        public FunctionSettingBuilder(
            IUserSettingLoader userSettingLoader,
            IInputKeyLoader inputKeyLoader,
            ISwapMouseButtonsWatcher swapMouseButtonsWatcher)
        {
            // No null check is made here: the user-setting loader is first used in Create, the
            // swap watcher on every CreateFunction call, and the input-key loader only for
            // function numbers outside SettingFunctionNumber.
            this.userSettingLoader       = userSettingLoader;
            this.inputKeyLoader          = inputKeyLoader;
            this.swapMouseButtonsWatcher = swapMouseButtonsWatcher;
        }

        /// <summary>
        /// VID/PID/revを元に機能設定を構築します
        /// </summary>
        /// <param name="vid">ベンダーID</param>
        /// <param name="pid">プロダクトID</param>
        /// <param name="rev">リビジョン番号</param>
        public FunctionSettingSelector Create(int vid, int pid, int rev)
        {
            // 現在選択中のプロファイルを取得する。
            var setting = userSettingLoader.GetSelectedUserSetting(vid, pid, rev);
            // The loaded setting must describe the device that was asked for: vid and pid must be
            // equal, and Revision.IsValid must accept the requested rev against the stored one;
            // otherwise nothing from the profiles is used.
            if (setting is null ||
                vid != setting.mouse.information.vid ||
                pid != setting.mouse.information.pid ||
                !Revision.IsValid(rev, setting.mouse.information.rev))
            {
                // A mismatch or a missing setting yields a disabled, empty selector rather than
                // null, so callers always get an object back.
                return new() { IsSettingEnable = false };
            }

            // ProfileごとのDictionary
            var dependAppProfileList = new Dictionary<string, string>();

            // ProfileIDごとのプロファイル
            var profiles = new Dictionary<string, FunctionSettingItem>();

            // Profiles are visited in the order they are stored, and that order settles conflicts:
            // an application path claimed by two profiles stays with the earlier one.
            foreach (var profile in setting.profile.item)
            {
                // Starts empty for each profile; it stays empty for a profile that has no assigned
                // applications and is not the selected one, and such a profile is then left out of
                // profiles entirely.
                var appList = new Dictionary<string, string>();

                // 指定のプロファイルIDに依存するアプリケーションの選択状態のDictionaryを生成します。
                if (profile.assign_app)
                {
                    // Collects every application whose profile_id equals this profile's id, keyed
                    // by its path.
                    appList = CreateDependApplicationMap(setting.application, profile.id);
                }
                // 指定のプロファイルが、現在選択中のプロファイルの場合、アプリケーションの選択状態に、デフォルト値(現在選択中のプロファイルID)を登録します。
                // この値は、対象のアプリケーションが上記処理にてDictionaryに登録されていない時の返却値として使用されます。
                if (profile.id == setting.profile.select_id)
                {
                    // Example: with select_id "P1", profile P1 gets the default key mapped to
                    // "P1", while a profile P2 with one assigned application "a.exe" gets only
                    // {"a.exe": "P2"}.
                    appList[FunctionSettingSelector.GetDefaultProfileKey()] = setting.profile.select_id;
                }

                // 依存するアプリケーションの選択状態を格納します。
                if (appList.Count != 0)
                {
                    // 同じアプリケーションが既に登録されている場合は、先に登録されている値を優先します。
                    // このデータは、後段のFunctionSettingSelrctor.SelectFunctionSetting()でDictionaryとして使用されます。
                    dependAppProfileList = dependAppProfileList
                        .Concat(appList)
                        .GroupBy(pair => pair.Key, (_, pairs) => pairs.First())
                        .ToDictionary(pair => pair.Key, pair => pair.Value);

                    // プロファイルごとにデータを登録します。
                    // このデータは、後段のFunctionSettingSelrctor.SelectFunctionSetting()でDictionaryとして使用されます。
                    // もし、連携しているアプリケーションがDictionaryの検索にヒットしない場合、
                    // デフォルト値で検索されます。
                    profiles[profile.id] = new(
                        profile.name,
                        CreateGesture(      profile),
                        CreateButtonFunctionSetting(profile, FunctionSettingMode.Main),
                        CreateButtonFunctionSetting(profile, FunctionSettingMode.Sub),
                        profile.mode.hw_device,
                        CreateSpeedSetting( profile));
                }
            }

            // For that example the map now holds {default: "P1", "a.exe": "P2"}, and profiles
            // holds P1 and P2; the earlier merge kept the first pair per key because Concat puts
            // existing entries first and GroupBy keeps source order within each group.
            FunctionSettingSelector settingSelector = new(dependAppProfileList, profiles);

            // プロファイルの連携の中に、デフォルト値がない場合は設定から除外する。
            if (!dependAppProfileList.ContainsKey(FunctionSettingSelector.GetDefaultProfileKey()))
            {
                // The default key is added only when some profile's id equals select_id, so its
                // absence means the selected profile is not in the list and there is nothing to
                // fall back on.
                settingSelector.IsSettingEnable = false;
            }
            else
            {
                // Otherwise the device-wide ma_enable flag alone decides whether the built
                // settings take effect.
                settingSelector.IsSettingEnable = setting.mouse.ma_enable;
            }

            return settingSelector;
        }

        /// <summary>
        /// ジェスチャー設定の作成
        /// </summary>
        /// <param name="profile">BaseSettingのプロファイルリスト</param>
        /// <returns>ジェスチャー設定を返却する</returns>
        internal GestureSettings CreateGesture(ProfileItem profile)
        {
            // A fresh GestureSettings is built on every call; only enabled gestures with a
            // non-empty direction reach GestureCollection, in the order they appear in the
            // profile.
            var gestureSetting = new GestureSettings();

            // リストの作成
            var funcSettingList = new List<GestureItem>();

            gestureSetting.ShowStroke = profile.gesture.show_stroke;

            foreach (var gesture in profile.gesture.item)
            {
                // NOTE: 基本的に包含するはずだがsquishで空となる場合があるため明示的に確認する。
                var funcSetting = new GestureItem();
                // The null test comes first so a missing entry is dropped before any of its fields
                // are read.
                if (gesture is not null &&
                    gesture.is_enable &&
                    gesture.direction.Length != 0)
                {
                    funcSetting.Direction   = gesture.direction;
                    funcSetting.Explain     = gesture.explain;
                    // Gestures are bound to no physical button, so None is passed
                    // as the button type.
                    funcSetting.Function    = CreateFunction(
                        gesture.function,
                        ButtonType.None,
                        profile.macro.item);
                    funcSettingList.Add(funcSetting);
                }
            }

            //　データをコピー
            gestureSetting.GestureCollection = funcSettingList.ToArray();

            return gestureSetting;
        }

        /// <summary>
        /// Every value in the returned map equals profileId, and a path listed twice for the same
        /// profile just overwrites itself with the same value; an empty applications array gives an
        /// empty map.
        /// </summary>
        internal Dictionary<string, string> CreateDependApplicationMap(UserSettingReader.Application[] applications, string profileId)
        {
            var appList = new Dictionary<string, string>();
            foreach (var application in applications)
            {
                // プロフィールのIDが一致しない場合は除外する。
                if(application.profile_id != profileId)
                {
                    continue;
                }

                // アプリケーションパスをキーに、プロフィールIDを格納する。
                appList[application.path] = application.profile_id;
            }

            return appList;
        }

        /// <summary>
        /// Copies the profile's scroll and pointer speeds as they are, with no range check.
        /// </summary>
        internal SpeedSetting CreateSpeedSetting(ProfileItem profile)
        {
            return new()
            {
                HorizontalScrollSpeed   = profile.scroll.horizontal,
                VerticalScrollSpeed     = profile.scroll.vertical,
                PointerSpeed            = profile.pointer_speed
            };
        }

        /// <summary>
        /// ボタン拡張機能設定の作成
        /// </summary>
        /// <param name="profile">BaseSettingのプロファイルリスト</param>
        /// <param name="settingButtonMode">設定対象のボタン設定</param>
        /// <returns>ボタン拡張機能設定を返却</returns>
        internal Dictionary<ButtonType, Function>CreateButtonFunctionSetting(ProfileItem profile, FunctionSettingMode settingButtonMode)
        {
            // リストの作成
            var funcSettingList = new Dictionary<ButtonType, Function>();

            ButtonItem[] buttonItems;

            // Main reads the profile's own buttons and Sub the buttons under mode.sub; any other
            // mode, such as None, returns an empty map without touching the profile.
            switch(settingButtonMode)
            {
                case FunctionSettingMode.Main:
                    buttonItems = profile.button.item;
                    break;
                case FunctionSettingMode.Sub:
                    buttonItems = profile.mode.sub.button.item;
                    break;
                default:
                    return funcSettingList;
            }

            foreach (var button in buttonItems)
            {
                // NOTE: 基本的に包含するはずだがsquishで空となる場合があるため明示的に確認する。
                ButtonType buttonEnumType;
                // The generic TryParse matches member names case-sensitively and returns false for
                // a null button or name; IsDefined is still needed because TryParse also accepts
                // numeric text such as "99" and returns that number even when no member has it.
                if (Enum.TryParse(button?.name, out buttonEnumType) &&
                    Enum.IsDefined(typeof(ButtonType), buttonEnumType))
                {
                    // Add throws if two entries in one list parse to the same ButtonType, so each
                    // button name may appear only once per mode.
                    funcSettingList.Add(buttonEnumType, CreateFunction(button.function, buttonEnumType, profile.macro.item));
                }
            }

            return funcSettingList;
        }

        /// <summary>
        /// 機能データの作成
        /// </summary>
        /// <param name="profileFunction">機能番号確認用データ</param>
        /// <param name="buttonType">機能を割り当てるボタン</param>
        /// <returns></returns>
        internal Function CreateFunction(UserSettingReader.Function profileFunction, ButtonType buttonType, MacroItem[] macroItems)
        {
            // The stored number is cast without a check; numbers with no matching member are
            // handled further down instead of being rejected.
            SettingFunctionNumber functionNumber = (SettingFunctionNumber)profileFunction.number;

            // マウスボタンの入れ替え設定が有効な場合は、
            // 左クリックと右クリックの機能を入れ替える。
            if (swapMouseButtonsWatcher.IsPrimaryClickRight)
            {
                // Only the left and right click numbers are swapped, and they return at once. The
                // swap state is read now and stored in the returned Function, so a later change to
                // the system setting takes effect only on the next Create.
                switch(functionNumber)
                {
                    case SettingFunctionNumber.LeftClick:
                        return new(SettingFunctionNumber.RightClick, buttonType);
                    case SettingFunctionNumber.RightClick:
                        return new(SettingFunctionNumber.LeftClick, buttonType);
                }
            }

            // 機能設定に範囲外の値を格納した場合は「デフォルト機能」として処理する。
            if (!Enum.IsDefined(typeof(SettingFunctionNumber), functionNumber))
            {
                // 機能番号に対応する入力キーを検索して設定します。
                return new(SettingFunctionNumber.Macro, buttonType) { InputKey = inputKeyLoader.SearchFunctionInputKey(profileFunction.number) };
            }

            switch (functionNumber)
            {
                // Macro and Multi look up their keys by macro id; an id that has no match
                // gives an empty key array, not null.
                case SettingFunctionNumber.Macro:
                    return new(SettingFunctionNumber.Macro, buttonType) { InputKey = SearchOptionalKey(profileFunction.GetFunctionKeyID(), macroItems) };
                case SettingFunctionNumber.Multi:
                // Ctrl_Pressed and Shift_Pressed are sent out as Multi, so downstream code only
                // ever sees Multi for them.
                case SettingFunctionNumber.Ctrl_Pressed:
                case SettingFunctionNumber.Shift_Pressed:
                    // Example: a Ctrl_Pressed entry whose key id matches a macro item returns a
                    // Multi function carrying that macro's key array, exactly as a Multi entry
                    // would.
                    return new(SettingFunctionNumber.Multi, buttonType) { InputKey = SearchOptionalKey(profileFunction.GetFunctionKeyID(), macroItems) };
                case SettingFunctionNumber.AppSwitcher:
                    // AppSwitcher takes its keys from AppSwitcher.InputKey, not from the profile's
                    // macros.
                    return new(profileFunction.number, buttonType) { InputKey = AppSwitcher.InputKey };
                case SettingFunctionNumber.CursorSwitch:
                    // ポインタ速度切替切替情報をセットします。
                    return new(profileFunction.number, buttonType) { PointerSwitch = profileFunction.pointer.switch_ };
                case SettingFunctionNumber.CursorHold:
                    // ポインタ速度切替長押し時の速度情報をセットします。
                    return new(profileFunction.number, buttonType) { PointerHold = profileFunction.pointer.hold };
                default:
                    // Every other defined number passes through unchanged, with no keys and no
                    // pointer data.
                    return new(profileFunction.number, buttonType);
            }
        }

        /// <summary>
        /// Linear scan that returns the key array of the first macro item whose id equals
        /// optionalKeyId; with duplicate ids, the later items are never reached.
        /// </summary>
        internal string[] SearchOptionalKey(string optionalKeyId, IEnumerable<MacroItem> optionalKeyArray)
        {
            foreach (var keyData in optionalKeyArray)
            {
                if (optionalKeyId == keyData.id)
                {
                    return keyData.key;
                }
            }
            return Array.Empty<string>();
        }
    }
}
