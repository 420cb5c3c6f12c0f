/*
 * Holds the codes exchanged with the device through the hardware service interfaces. MacroFunction
 * values name button actions and are passed to EditButtonSetting, EditCustomMacroAction and
 * EditCustomMacroCmd. MacroCategory picks the preset table or a profile for GetMacro and the macro
 * edit calls, and MacroBehavior sets how a custom macro acts on press. UsageMetrics is filled by
 * GetUserTableSpace as four byte counts. Every enum member has an explicit value and each enum
 * fixes its width (byte or ushort), so casting a member always gives the same fixed code. The
 * values have gaps, for example UserPropertyFlags jumps from 0x07 to 0x11 and MacroFunction has
 * three separate blocks.
 */
namespace DeviceControl.V1
{
    /// <summary>ユーザー空間のプロパティ</summary>
    public enum UserPropertyFlags : byte
    {
        //---FlipFlopWheel---
        FlipFlopWheel = 0x01,
        //---FlipFlopHScroll---
        FlipFlopHScroll = 0x02,
        //---UserForegrounds---
        UserForegrounds = 0x03,
        //---UseEneLoop---
        UseEneLoop = 0x04,
        //---UsbSuspendedLighting---
        UsbSuspendedLighting = 0x05,
        //---ProfileLinkedConnector---
        ProfileLinkedConnector = 0x06,
        //---AutoAccelerate---
        AutoAccelerate = 0x07,
        //---ExternalChangeConfig---
        ExternalChangeConfig = 0x11,
        //---ExternalLightingControl---
        ExternalLightingControl = 0x12,
        //---ProxyHid---
        ProxyHid = 0x13,
        //---RelayData---
        RelayData = 0x14,
        //---ProxyOperation---
        ProxyOperation = 0x15,
        //---JigPreShipmentInspection---
        JigPreShipmentInspection = 0x1F,
        //---DeveloperMode---
        DeveloperMode = 0x20
    }

    /// <summary>マクロ関数</summary>
    public enum MacroFunction : ushort
    {
        //---KeyDown,Value,KeyUp---
        Custom = 0x0000,
        //---プリセットボタン---
        PresetButton1 = 0x0001,
        /// <summary>
        /// Code order does not follow the numbers in the names: PresetButton6 sits at 0x0009, after
        /// the Back/Next entries. Map names to buttons by the explicit values, never by name.
        /// </summary>
        PresetButton2 = 0x0002,
        PresetButton3 = 0x0003,
        PresetBack = 0x0004,
        PresetBackMac = 0x0005,
        PresetDoubleClick = 0x0006,
        PresetNext = 0x0007,
        PresetNextMac = 0x0008,
        PresetButton6 = 0x0009,
        PresetButton7 = 0x000A,
        PresetButton8 = 0x000B,
        //---プリセットホイール・ジェスチャー---
        PresetTiltLeft = 0x000C,
        /// <summary>
        /// Tilt and wheel presets fill 0x000C to 0x0013 with no gaps. Each group runs in its own
        /// direction order: Left, Right, Up, Down for tilt and Up, Down, Left, Right for wheel.
        /// </summary>
        PresetTiltRight = 0x000D,
        PresetTiltUp = 0x000E,
        PresetTiltDown = 0x000F,
        PresetWheelUp = 0x0010,
        PresetWheelDown = 0x0011,
        PresetWheelLeft = 0x0012,
        PresetWheelRight = 0x0013,
        //---プリセットショートカット---
        PresetCopyWin = 0x0014,
        /// <summary>
        /// From 0x0014 to 0x002D each shortcut is a Win/Mac pair with the Win code even and the Mac
        /// code one higher, e.g. PresetCopyWin 0x0014 and PresetCopyMac 0x0015. The only exceptions
        /// are PresetTabClose 0x0028 and PresetHideToDock 0x0029, which have no partner.
        /// </summary>
        PresetCopyMac = 0x0015,
        PresetPasteWin = 0x0016,
        PresetPasteMac = 0x0017,
        PresetCutWin = 0x0018,
        PresetCutMac = 0x0019,
        PresetUndoWin = 0x001A,
        PresetUndoMac = 0x001B,
        PresetRedoWin = 0x001C,
        PresetRedoMac = 0x001D,
        PresetSaveWin = 0x001E,
        PresetSaveMac = 0x001F,
        PresetPrintWin = 0x0020,
        PresetPrintMac = 0x0021,
        PresetWindowMaximizeWin = 0x0022,
        PresetWindowMaximizeMac = 0x0023,
        PresetWindowMinimizeWin = 0x0024,
        PresetWindowMinimizeMac = 0x0025,
        PresetWindowCloseWin = 0x0026,
        PresetWindowCloseMac = 0x0027,
        PresetTabClose = 0x0028,
        PresetHideToDock = 0x0029,
        PresetZoomInWin = 0x002A,
        PresetZoomInMac = 0x002B,
        PresetZoomOutWin = 0x002C,
        PresetZoomOutMac = 0x002D,
        //---プリセットアプリケーション起動---
        PresetLaunchSettings = 0x002E,
        /// <summary>
        /// Application launch presets fill 0x002E to 0x0032.
        /// </summary>
        PresetLaunchExplorerWin = 0x002F,
        PresetLaunchTaskViewWin = 0x0030,
        PresetLaunchCopilot = 0x0031,
        PresetLaunchSiri = 0x0032,

        //---プリセットマルチメディア操作---
        PresetVolumeUp = 0x0033,
        /// <summary>
        /// This preset block orders its values Up, Down, Mute (0x0033 to 0x0035). The same actions
        /// in the extended block (0x2723 onward) run Mute, Up, Down, so a code from one block
        /// cannot be turned into the other by a fixed offset.
        /// </summary>
        PresetVolumeDown = 0x0034,
        PresetVolumeMute = 0x0035,
        PresetPreviousTrack = 0x0036,
        PresetNextTrack = 0x0037,
        PresetPlayPause = 0x0038,

        //---プリセットNone---
        PresetNone = 0x0039,

        //---PresetプロファイルループSELECT---
        PresetProfileLoopSelect = 0x003A,
        /// <summary>
        /// Six connection slots fill 0x003B to 0x0040, right after PresetProfileLoopSelect. Slot n
        /// is 0x003A + n, e.g. slot 4 is 0x003E.
        /// </summary>
        PresetConnectionType1 = 0x003B,
        PresetConnectionType2 = 0x003C,
        PresetConnectionType3 = 0x003D,
        PresetConnectionType4 = 0x003E,
        PresetConnectionType5 = 0x003F,
        PresetConnectionType6 = 0x0040,

        //---プリセットCPI---
        PresetCpi1 = 0x0041,
        /// <summary>
        /// Only three preset CPI steps exist. PresetPairing at 0x0044 is the last preset code.
        /// </summary>
        PresetCpi2 = 0x0042,
        PresetCpi3 = 0x0043,

        /// <summary>Pairing</summary>
        PresetPairing = 0x0044,



        //---ボタン割り当て---
        ProfileButton1 = 0x03E9,
        /// <summary>
        /// The profile block starts at 0x03E9, which is 1001 in decimal. Buttons 1 to 8 are 1001 to
        /// 1008, wheel and tilt are 1009 to 1012, and the two CPI entries that follow end at 0x03F6
        /// (1014).
        /// </summary>
        ProfileButton2 = 0x03EA,
        ProfileButton3 = 0x03EB,
        ProfileButton4 = 0x03EC,
        ProfileButton5 = 0x03ED,
        ProfileButton6 = 0x03EE,
        ProfileButton7 = 0x03EF,
        ProfileButton8 = 0x03F0,
        ProfileWheelDown = 0x03F1,
        ProfileWheelUp = 0x03F2,
        ProfileTiltLeft = 0x03F3,
        ProfileTiltRight = 0x03F4,

        /// <summary>ProfileCpiTemp</summary>
        ProfileCpiTemp = 0x03F5,

        /// <summary>ProfileCpiToggle</summary>
        ProfileCpiToggle = 0x03F6,



        //---拡張ボタン割り当て---
        //---//プリセットの拡張ボタン割り当て---
        Button4 = 0x2711,
        /// <summary>
        /// The extended block starts at 0x2711, which is 10001 in decimal. The inertia and rapid
        /// wheel groups each use the order Down, Up, Left, Right, so one direction sits four codes
        /// apart in the two groups, e.g. InertiaWheelUp 0x2714 and RapidWheelUp 0x2718.
        /// </summary>
        Button5 = 0x2712,
        InertiaWheelDown = 0x2713,
        InertiaWheelUp = 0x2714,
        InertiaWheelLeft = 0x2715,
        InertiaWheelRight = 0x2716,
        RapidWheelDown = 0x2717,
        RapidWheelUp = 0x2718,
        RapidWheelLeft = 0x2719,
        RapidWheelRight = 0x271A,

        //---//マルチメディアショートカットの再生/一時停止---
        Play = 0x271B,
        /// <summary>
        /// Media transport codes fill 0x271B to 0x2722 with no gaps.
        /// </summary>
        FastForward = 0x271C,
        NextTrack = 0x271D,
        PreviousTrack = 0x271E,
        Eject = 0x271F,
        TrackingIncrement = 0x2720,
        TrackingDecrement = 0x2721,
        Pause = 0x2722,

        /// <summary>
        /// Within this block, volume codes run Mute, Up, Down.
        /// </summary>
        VolumeMute = 0x2723,
        VolumeUp = 0x2724,
        VolumeDown = 0x2725,

        /// <summary>
        /// Launch and power codes fill 0x2726 to 0x272C.
        /// </summary>
        OpenMediaPlayer = 0x2726,
        OpenCalc = 0x2727,
        OpenFileBrowser = 0x2728,
        OpenWebBrowser = 0x2729,
        Shutdown = 0x272A,
        Sleep = 0x272B,
        WakeUp = 0x272C,

        /// <summary>
        /// The keypad group lists the eight directions first (0x272D to 0x2734), then select,
        /// click, double-click, drag and drop (up to 0x273B).
        /// </summary>
        KeypadUpLeft = 0x272D,
        KeypadUp = 0x272E,
        KeypadUpRight = 0x272F,
        KeypadLeft = 0x2730,
        KeypadRight = 0x2731,
        KeypadDownLeft = 0x2732,
        KeypadDown = 0x2733,
        KeypadDownRight = 0x2734,
        KeypadSelectLeft = 0x2735,
        KeypadSelectLeftRight = 0x2736,
        KeypadSelectRight = 0x2737,
        KeypadClick = 0x2738,
        KeypadDoubleClick = 0x2739,
        KeypadDrag = 0x273A,
        KeypadDrop = 0x273B,
        /// <summary>
        /// Each Selector group has nine codes: six direct slots, then next, previous and loop
        /// change. Profile uses 0x273C to 0x2744.
        /// </summary>
        SelectorProfile1 = 0x273C,
        SelectorProfile2 = 0x273D,
        SelectorProfile3 = 0x273E,
        SelectorProfile4 = 0x273F,
        SelectorProfile5 = 0x2740,
        SelectorProfile6 = 0x2741,
        SelectorNextProfile = 0x2742,
        SelectorPreviousProfile = 0x2743,
        SelectorProfileLoopChange = 0x2744,

        //---プロファイルループON(2mode...S)---
        SelectorButtonLayer1 = 0x2745,
        /// <summary>
        /// Each Selector group starts nine codes after the one before it, so the profile group's
        /// base 0x273C plus 9 gives 0x2745 here.
        /// </summary>
        SelectorButtonLayer2 = 0x2746,
        SelectorButtonLayer3 = 0x2747,
        SelectorButtonLayer4 = 0x2748,
        SelectorButtonLayer5 = 0x2749,
        SelectorButtonLayer6 = 0x274A,
        SelectorNextButtonLayer = 0x274B,
        SelectorPreviousButtonLayer = 0x274C,
        SelectorButtonLayerLoopChange = 0x274D,

        //---プロファイルループON(2mode...M)---
        SelectorLightingBackgroundColor1 = 0x274E,
        /// <summary>
        /// The lighting background group starts at 0x274E, nine codes after the button layer group.
        /// </summary>
        SelectorLightingBackgroundColor2 = 0x274F,
        SelectorLightingBackgroundColor3 = 0x2750,
        SelectorLightingBackgroundColor4 = 0x2751,
        SelectorLightingBackgroundColor5 = 0x2752,
        SelectorLightingBackgroundColor6 = 0x2753,
        SelectorNextLightingBackgroundColor = 0x2754,
        SelectorPreviousLightingBackgroundColor = 0x2755,
        SelectorLightingBackgroundColorLoopChange = 0x2756,

        //---プロファイルループON(2mode...k)---
        SelectorCpi1 = 0x2757,
        /// <summary>
        /// Slot n of the CPI group is 0x2757 + (n - 1), e.g. SelectorCpi3 is 0x2759.
        /// SelectorCpiLoopChange at 0x275F is base + 8.
        /// </summary>
        SelectorCpi2 = 0x2758,
        SelectorCpi3 = 0x2759,
        SelectorCpi4 = 0x275A,
        SelectorCpi5 = 0x275B,
        SelectorCpi6 = 0x275C,
        SelectorNextCpi = 0x275D,
        SelectorPreviousCpi = 0x275E,
        SelectorCpiLoopChange = 0x275F,

        //---プロファイルループON(2mode...l)
        SelectorPollingRate1 = 0x2760,
        /// <summary>
        /// The polling rate group occupies 0x2760 to 0x2768 with the same nine-code layout.
        /// </summary>
        SelectorPollingRate2 = 0x2761,
        SelectorPollingRate3 = 0x2762,
        SelectorPollingRate4 = 0x2763,
        SelectorPollingRate5 = 0x2764,
        SelectorPollingRate6 = 0x2765,
        SelectorNextPollingRate = 0x2766,
        SelectorPreviousPollingRate = 0x2767,
        SelectorPollingRateLoopChange = 0x2768,

        //---プロファイルループON(2mode...p)---
        SelectorConnection1 = 0x2769,
        /// <summary>
        /// The connection group occupies 0x2769 to 0x2771.
        /// </summary>
        SelectorConnection2 = 0x276A,
        SelectorConnection3 = 0x276B,
        SelectorConnection4 = 0x276C,
        SelectorConnection5 = 0x276D,
        SelectorConnection6 = 0x276E,
        SelectorNextConnection = 0x276F,
        SelectorPreviousConnection = 0x2770,
        SelectorConnectionLoopChange = 0x2771,

        //---プロファイルループON(2mode...e)---
        SelectorUserLightingForegroundColor1 = 0x2772,
        /// <summary>
        /// The foreground colour group is the last Selector group and ends at 0x277A, just before
        /// TemporarySlowCpi.
        /// </summary>
        SelectorUserLightingForegroundColor2 = 0x2773,
        SelectorUserLightingForegroundColor3 = 0x2774,
        SelectorUserLightingForegroundColor4 = 0x2775,
        SelectorUserLightingForegroundColor5 = 0x2776,
        SelectorUserLightingForegroundColor6 = 0x2777,
        SelectorNextUserLightingForegroundColor = 0x2778,
        SelectorPreviousUserLightingForegroundColor = 0x2779,
        SelectorUserLightingForegroundColorLoopChange = 0x277A,

        //---一時的なCpi---
        TemporarySlowCpi = 0x277B,

        //---一時的な接続機能---
        TemporaryUsbConnection = 0x277C,
        /// <summary>
        /// Only slots 1 and 2 of the temporary Bluetooth and dongle codes are here. Slots 3 to 6
        /// sit later at 0x2799 to 0x27A0, so no single base gives all six.
        /// </summary>
        TemporaryBluetoothConnection1 = 0x277D,
        TemporaryBluetoothConnection2 = 0x277E,
        TemporaryWirelessDongle1 = 0x277F,
        TemporaryWirelessDongle2 = 0x2780,

        //---クイックランチ・クリック回数---
        ShortcutLaunchClickCount = 0x2781,
        //---クイックランチ・exit---
        ShortcutLaunchEish = 0x2782,
        //---クイックランチ・exit---
        ShortcutLaunchEtia = 0x2783,
        //---クイックランチ・exit---
        ShortcutLaunchAbcd = 0x2784,
        //---クイックランチ・exit---
        ShortcutLaunch1234 = 0x2785,
        //---クイックランチ・exit---
        ShortcutLaunchE1234 = 0x2786,

        //--拡張機能ペアリング---
        ExtensionPairingButton = 0x2787,
        //--拡張機能ペイント---
        ExtensionRed = 0x2788,
        //--拡張機能ペイント---
        ExtensionBlue = 0x2789,
        //--拡張機能ペイント---
        ExtensionGreen = 0x278A,
        //--拡張機能ペイント---
        ExtensionCyan = 0x278B,
        //--拡張機能ペイント---
        ExtensionMagenta = 0x278C,
        //--拡張機能ペイント---
        ExtensionYellow = 0x278D,
        //--拡張機能ペイント---
        ExtensionCircleMove = 0x278E,

        //---ペイントモード終了アクション---
        //---良し---
        DrawGood = 0x278F,
        //---楕円---
        DrawEllipse = 0x2790,
        //---直線---
        DrawStraightLine = 0x2791,
        //---ペン線---
        DrawPenLine = 0x2792,
        //---ペン線点線---
        DrawPenDottedLine = 0x2793,

        //--スタールックモード設定時　挨拶音(Hello)
        Hello = 0x2794,

        //--アナログ入力モード設定時　ホイールアップ、ダウン75%
        WheelUp75Percent = 0x2795,
        /// <summary>
        /// Each Up code is followed by its Down code one higher.
        /// </summary>
        WheelDown75Percent = 0x2796,

        //--アナログ入力モード設定時　ホイールアップ、ダウン150%
        WheelUp150Percent = 0x2797,
        /// <summary>
        /// The 150% pair repeats the 75% layout two codes later.
        /// </summary>
        WheelDown150Percent = 0x2798,


        //---一時的な接続機能---
        TemporaryBluetoothConnection3 = 0x2799,
        /// <summary>
        /// Bluetooth slots 3 to 6 fill 0x2799 to 0x279C and dongle slots 3 to 6 fill 0x279D to
        /// 0x27A0. For example, TemporaryWirelessDongle5 is 0x279F.
        /// </summary>
        TemporaryBluetoothConnection4 = 0x279A,
        TemporaryBluetoothConnection5 = 0x279B,
        TemporaryBluetoothConnection6 = 0x279C,
        TemporaryWirelessDongle3 = 0x279D,
        TemporaryWirelessDongle4 = 0x279E,
        TemporaryWirelessDongle5 = 0x279F,
        TemporaryWirelessDongle6 = 0x27A0,

        //---拡張機能ペイント---
        ExtensionMorseCodeInput = 0x27A1,

        //--- SelectorクリックカウントUSB---
        SelectorProfileClickCountChange = 0x27A2,
        /// <summary>
        /// The click-count order is Profile, ButtonLayer, PollingRate, Background, Cpi, Connection,
        /// Foreground. The Selector groups above are ordered Profile, ButtonLayer, Background, Cpi,
        /// PollingRate, Connection, Foreground, so a group's click-count code cannot be found from
        /// its position among them.
        /// </summary>
        SelectorButtonLayerClickCountChange = 0x27A3,
        SelectorPollingRateClickCountChange = 0x27A4,
        SelectorBackgroundClickCountChange = 0x27A5,
        SelectorCpiClickCountChange = 0x27A6,
        SelectorConnectionClickCountChange = 0x27A7,
        SelectorUserLightingForegroundClickCountChange = 0x27A8,

        //---一時的なUSBコントロールへ変更---
        TemporaryUsbControl = 0x27A9,
        //---一時的なボールスクロールへ変更---
        TemporaryBallScroll = 0x27AA
    }

    /// <summary>マクロカテゴリ</summary>
    public enum MacroCategory : byte
    {
        /// <summary>
        /// Profile number n is stored as n + 1 because 0x00 means None and 0x01 means Preset. For
        /// example, Profile3 is 0x04.
        /// </summary>
        None = 0x00,
        Preset = 0x01,
        Profile1 = 0x02,
        Profile2 = 0x03,
        Profile3 = 0x04
    }
    /// <summary>ボタン設定</summary>
    public enum MacroBehavior : byte
    {
        /// <summary>
        /// Values 1 to 3 are the three press modes. 0x00 means no behaviour is set.
        /// </summary>
        None = 0x00,
        OneShot = 0x01,
        ContinuousOnPressing = 0x02,
        Toggle = 0x03,

        /// <summary>
        /// The Async members repeat 1 to 3 in the same order, so each async code is its sync code
        /// plus 3. For example, Toggle 0x03 becomes ToggleAsync 0x06.
        /// </summary>
        OneShotAsync = 0x4,
        ContinuousOnPressingAsync = 0x5,
        ToggleAsync = 0x6
    }

    /// <summary>使用量メトリック情報</summary>
    public struct UsageMetrics
    {
        /// <summary>使用済み空間バイト数</summary>
        public uint usedLength;
        /// <summary>占有ユーザ空間のサイズ byte数</summary>
        public uint tablespaceLength;
        /// <summary>警告等級使用量</summary>
        public uint warningLength;
        /// <summary>危険等級使用量</summary>
        public uint criticalLength;
    }




    /// <summary>ハードウェア設定ID</summary>
    public enum HardwareConfigId : byte
    {
        /// <summary>
        /// 0x03 and 0x04 are not assigned. The three display CPI steps take 0x05 to 0x07, so step n
        /// is 0x04 + n.
        /// </summary>
        None = 0x00,
        /// <summary>各レゾリューション値用の解像度</summary>
        SensorCpiStep = 0x01,
        /// <summary>ポーリングレート</summary>
        PollingRate = 0x02,
        /// <summary>表示するレゾリューション1</summary>
        StandardCpiStep1 = 0x05,
        /// <summary>表示するレゾリューション2</summary>
        StandardCpiStep2 = 0x06,
        /// <summary>表示するレゾリューション3</summary>
        StandardCpiStep3 = 0x07,
    }
}
