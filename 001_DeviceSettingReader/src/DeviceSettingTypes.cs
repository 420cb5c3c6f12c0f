/*
 * Enumerations naming device kinds, hardware control types and optional hardware and function
 * features; each starts with None as its zero value, so an unset field reads as None.
 */
namespace DeviceSettingReader
{
    public enum HwControlType
    {
        None,         //未指定
        ist_pro,      //ist m1
        g1000,        //m-découverte
        bridgeE,      //BridgeE 
        bridgeE_device,//BridgeE パッチ適用
    }

    public enum OptionHwType
    {
        None,        //未指定
        rotary,      //ロータリーボタンの有効無効
        cpi_switch   //cpi
    }

    public enum OptionFuncType
    {
        None,           //未指定
        connection_type,//MIST ALTARと接続先装置
        cpi,            //ポインティング速度
        report_rate,    //ポーリングレート
        cpi_temp        //ポインティング速度(一時設定)
    }
}
