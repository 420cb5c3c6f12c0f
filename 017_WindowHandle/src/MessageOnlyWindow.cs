/*
 * Keeps a hidden, transparent WPF window whose native handle callers use to receive window
 * messages through hooks. AddHook shows and collapses the window so its handle exists, caches that
 * handle when none is stored, and attaches the hook through the HwndSource for it, logging a null
 * source or an ArgumentException. RemoveHook detaches the hook, hides the window and resets Handle
 * to zero, so the next AddHook fetches the handle again.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
namespace WindowHandle;

using System;

public sealed class MessageOnlyWindow : IMessageOnlyWindow
{

    private readonly Sytemex.ErrorCollector.IErrorLogger log;

    private readonly Window blackWindow;

    public MessageOnlyWindow( Sytemex.ErrorCollector.IErrorLogger errorLog )
    {

        this.log = errorLog;

        // コンストラクタでウィンドウだけ作っておく
        this.blackWindow = new Window()
        {

            // ウィンドウの大きさを 0 にってしまうと、 WM_DisplayChange が受け取れないので注意
            Width = 0d,
            Height = 0d,
            MaxWidth = 0d,
            MaxHeight = 0d,

            // 見た目消しておく
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            ShowInTaskbar = false,
            ShowActivated = false,
            AllowsTransparency = true,
            Background = new SolidColorBrush( Colors.Transparent ),

        };

    }

    /// <summary>
    /// ウィンドウハンドル
    /// </summary>
    public nint Handle { get; internal set; }

    public void AddHook( HwndSourceHook hook )
    {

        // 透明ウィンドウを表示する。
        this.blackWindow.Show();

        // 非表示化
        this.blackWindow.Visibility = Visibility.Collapsed;

        // ウィンドウハンドルの取得と設定
        if ( this.Handle == IntPtr.Zero )
        {

            // Show above has already created the native window, so this reads a live handle; it
            // runs only on the first AddHook or after a RemoveHook.
            this.Handle = new WindowInteropHelper( this.blackWindow ).Handle;

        }

        // ウィンドウハンドルが有効になっているとき、WndProcフックを追加する。
        try
        {

            // ソースの取得
            HwndSource ? source = HwndSource.FromHwnd( this.Handle );

            // 成功すればそのまま追加
            if ( source != null )
            {

                source.AddHook( hook );

            }

            // 失敗すれば警告メッセージを出力
            else
            {

                // ロギング
                this.log.LogWarning( "[MessageOnlyWindow] Failed. HwndSource.FromHwnd returned null." );

            }

        }

        // ソースが取れなければ、 ArgumentException が FromHwnd でスローされる。
        catch ( ArgumentException ex )
        {

            // ロギング
            this.log.LogError( $"{ex}" );

        }

    }

    public void RemoveHook( HwndSourceHook hook )
    {

        // ウィンドウハンドルが無効なら何もせず抜ける
        if ( this.Handle == IntPtr.Zero )
        {

            // Leaving early skips Hide, so calling this before any AddHook leaves the window
            // untouched.
            return;

        }

        // フックの削除
        HwndSource? source = HwndSource.FromHwnd( this.Handle );

        // ソースが有効ならフックを削除する。
        if ( source != null )
        {

            // A null source skips only this step; the window is still hidden and Handle cleared.
            source.RemoveHook( hook );

        }

        // ウインドウ がHideされていない場合は一度Hideしてうまく
        // シャットダウンできるようにします。
        this.blackWindow.Hide();

        // ハンドルの設定
        this.Handle = IntPtr.Zero;

    }

}
