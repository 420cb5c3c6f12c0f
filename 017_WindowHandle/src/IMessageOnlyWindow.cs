/*
 * Contract for a window handle that callers attach message hooks to.
 */
namespace WindowHandle;

using System.Windows.Interop;

public interface IMessageOnlyWindow
{

    nint Handle { get; }

    void AddHook( HwndSourceHook hook );

    void RemoveHook( HwndSourceHook hook );

}
