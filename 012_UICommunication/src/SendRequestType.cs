/*
 * Request kinds sent to the UI; the member name becomes the text on the pipe.
 */
namespace UICommunication
{
    public enum SendRequestType
    {
        none,
        ShowSettingApp,
        CloseSettingApp
    }
}
