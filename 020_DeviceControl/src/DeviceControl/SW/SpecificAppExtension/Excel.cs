/*
 * Sends horizontal scrolling to a spreadsheet process as WM_HSCROLL scroll-bar messages instead of
 * the driver's normal scroll, and rewrites driver function configs so that those buttons come back
 * here. CreateMappFunctionConfig marks the left and right scroll functions as
 * APP_SPECIFIC_FOREGROUND_APP_OPERATION, swapping the direction when the reverse-scroll watcher
 * reports it. When such a button fires, Execute gets a window from GetForegroundHwnd. ExecuteExcelHScroll then enumerates that window's
 * children through HScrollBarEnumChildProc into the static _xlData, chooses one scroll bar, and
 * AttachPostMessage posts the message to the bar's parent. _xlData is replaced at the start of
 * each scroll and filled only by the callback, so its counts are read after EnumChildWindows
 * returns.
 */
using MappDriver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static DeviceControl.SW.SpecificAppExtension.NativeMethods;

namespace DeviceControl.SW.SpecificAppExtension
{
	/// <summary>
	/// Excelで特定キーをファンクションに割り当てて使用する
	/// </summary>
	internal class Excel : ISpecificAppExtension
	{
		/// <summary>
		/// マウスの横スクロールを反転するレジストリ値を監視する
		/// </summary>
		private RegistryWatcher.IReverseMouseScrollWatcher _reverseWatcher;

		public Excel(RegistryWatcher.IReverseMouseScrollWatcher reverseWatcher)
		{
			// The watcher is started as soon as the extension is built. FunctionsHandler creates
			// its one instance in a static initializer, so watching begins the first time that
			// class is used.
			_reverseWatcher = reverseWatcher;
			_reverseWatcher.Start();
		}

		/// <summary>
		/// スクロールメッセージの送信回数
		/// </summary>
		private const int ScrollSendTimes = 3;

		/// <summary>
		/// 2013以下はこのクラスを使用する
		/// </summary>
		private const string Excel2013WindowClassName = "EXCEL7";

		/// <summary>
		/// The enumeration callback cannot return data, so it writes here: the scroll bar handles
		/// it found, their screen rectangles and the counts. The field is static, so every instance
		/// shares it.
		/// </summary>
		private static NativeMethods.XlData _xlData = new NativeMethods.XlData();

		/// <summary>
		/// Excelファイル名
		/// </summary>
		private static readonly IReadOnlyList<string> ExcelFileName = new List<string>
		{
			"EXCEL.EXE"
		};

		/// <summary>
		/// 対象アプリかどうかチェックする
		/// </summary>
		/// <param name="foregroundAppFileName">フォアグラウンドウィンドウのファイル名</param>
		/// <returns>対象アプリならtrue</returns>
		public bool IsTargetApp(string foregroundAppFileName)
		{
			// This is an exact, case-sensitive match against the list, so a name that differs only
			// in case, or a full path, returns false.
			return ExcelFileName.Contains(foregroundAppFileName);
		}

		/// <summary>
		///	ボタンステータスを変更したファンクションコンフィグを作成する
		/// </summary>
		/// <param name="func">ファンクション情報</param>
		/// <param name="foregroundAppFileName">フォアグラウンドウィンドウのファイル名</param>
		/// <returns>特定アプリの場合はファンクションコンフィグ、それ以外は渡されたファンクションコンフィグ</returns>
		public (bool isSuccess, MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG functionConfig) CreateMappFunctionConfig(DeviceControlPropertyCollector.Function func, string foregroundAppFileName)
		{
			MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG conf = new ();

			// The config is initialized before any early return, so a false result still carries
			// an initialized struct. FunctionsHandler ignores that struct and keeps its own.
			conf.Init();

			if (!IsTargetApp(foregroundAppFileName))
			{
				return (false, conf);
			}

			// Only the two horizontal scroll functions are rewritten. Every other function returns
			// false, so another extension or the caller's existing config is used.
			if (func.Number is ReferenceSource.SettingFunctionNumber.LeftScroll or ReferenceSource.SettingFunctionNumber.RightScroll)
			{
				ReferenceSource.SettingFunctionNumber funcNo = func.Number;

				// 横スクロールをリバースする設定に対応する
				if (_reverseWatcher.IsReverseScrollEnabled)
				{
					// Example: with reverse scrolling on and the button set to
					// LeftScroll, the id is encoded as RightScroll, so the
					// press later scrolls right. Execute itself never swaps the direction.
					funcNo = func.Number == ReferenceSource.SettingFunctionNumber.LeftScroll
						? ReferenceSource.SettingFunctionNumber.RightScroll
						: ReferenceSource.SettingFunctionNumber.LeftScroll;
				}

				// APP_SPECIFIC_FOREGROUND_APP_OPERATION makes MouseAssistantFeature.Execute send the
				// press back to FunctionsHandler.Execute, and from there to this class.
				conf.No = (int)FullFunctionDefinition.MappFunc.APP_SPECIFIC_FOREGROUND_APP_OPERATION;
				FilterDriver.MappConfigDataAdapter.APP_FUNCTION_ID appFuncId = FilterDriver.MappConfigDataAdapter.Create(
					funcNo, func.Guid, func.ButtonType);
				// The encoded id goes to the start of conf.Data, copying as many bytes as the
				// marshalled struct size. Buffer.BlockCopy throws if either array is shorter than
				// that.
				Buffer.BlockCopy(FilterDriver.MappConfigDataAdapter.EncodeAppFunctionId(appFuncId), 0, conf.Data, 0, Marshal.SizeOf(appFuncId));

				return (true, conf);
			}
			else
			{
				return (false, conf);
			}
		}

		/// <summary>
		/// Excelで特定キーをファンクションとして使用する
		/// </summary>
		/// <param name="functionNumber">ファンクションNo</param>
		/// <param name="foregroundAppFileName">フォアグラウンドウィンドウのファイル名</param>
		/// <returns>true 実行対象の場合</returns>
		public bool Execute(ReferenceSource.SettingFunctionNumber functionNumber, string foregroundAppFileName)
		{
			// The call is refused unless the app is a target and the function is one of the two
			// horizontal scrolls. A false result lets the caller fall back to its normal handling.
			if (!IsTargetApp(foregroundAppFileName) ||
				functionNumber is not (ReferenceSource.SettingFunctionNumber.LeftScroll or
				ReferenceSource.SettingFunctionNumber.RightScroll))
			{
				return false;
			}

			return ExecuteExcelHScroll(
				GetForegroundHwnd(),
				functionNumber == ReferenceSource.SettingFunctionNumber.LeftScroll);
		}

		/// <summary>
		/// フォアグラウンドウインドウのハンドルを取得する。
		/// Excel2013以下の場合はカーソル下の子ハンドルを取得する。
		/// </summary>
		/// <returns>ハンドル</returns>
		public static IntPtr GetForegroundHwnd()
		{
			// The window under the cursor is tried first. Only when that lookup yields zero is the
			// foreground window used.
			IntPtr hWndForeground = GetHwndExcel2013();

			if (hWndForeground == IntPtr.Zero)
			{
				hWndForeground = NativeMethods.GetForegroundWindow();
			}

			return hWndForeground;
		}

		/// <summary>
		/// Excelで横スクロール用のメッセージを送信する
		/// </summary>
		/// <param name="foregroundHwnd">フォアグラウンドウィンドウのハンドル</param>
		/// <param name="isLeftScroll">横スクロール左向き</param>
		/// <returns>true 送信成功の場合</returns>
		private static bool ExecuteExcelHScroll(IntPtr foregroundHwnd, bool isLeftScroll)
		{
			// A fresh instance is used for each scroll so that handles and counts from the
			// previous scroll do not carry over.
			_xlData = new NativeMethods.XlData();

			// スクロールバーの取得
			IntPtr hTargetScrlB = IntPtr.Zero;
			// Every descendant is visited, but the callback stops the enumeration once a second
			// usable scroll bar is recorded, so the count is 0, 1 or 2.
			NativeMethods.EnumChildWindows(foregroundHwnd, HScrollBarEnumChildProc, IntPtr.Zero);

			// With zero bars the default branch leaves hTargetScrlB at zero, and the method
			// returns false without posting anything.
			switch (_xlData.nScrlBCnt)
			{
				case 1:
					hTargetScrlB = _xlData.hScrlBList[0];
					break;

				case 2:
					// スクロールバーが2つだった場合、CursorPos と座標で対象を判別する
					NativeMethods.POINT pnt = new NativeMethods.POINT();
					NativeMethods.GetCursorPos(out pnt);
					IntPtr hTargetXlCtl = NativeMethods.GetParent(_xlData.hScrlBList[0]);
					if (hTargetXlCtl == IntPtr.Zero)
					{
						return false;
					}

					// Excel 2010 では hTargetScrlB の親Wnd は描画部分(≠アドバンストフォーム)
					// なので、ColCountRow.Rect用のRectの取得もhTargetScrlBでは取得できない
					NativeMethods.RECT xlCtlRct = new NativeMethods.RECT();
					NativeMethods.GetWindowRect(hTargetXlCtl, out xlCtlRct);

					// Nothing is sent unless the cursor lies inside the first bar's parent window.
					if (!NativeMethods.PtInRect(ref xlCtlRct, pnt)) // 対象コントロール上にカーソルがあることを確認
					{
						return false;
					}

					int col; // 上段情報行ON時、ColCountRow==0よりColがたまたまH_ScrlBRct==0になることもあり得る
					int row;
					// The bar whose right edge lies further left becomes col and the other becomes
					// row. Example: with right edges at 400 and 900, col is 0 and row is 1.
					if (_xlData.scrlRectList[0].Right < _xlData.scrlRectList[1].Right)
					{
						col = 0;
						row = 1;
					}
					else
					{
						col = 1;
						row = 0;
					}

					// The border is the midpoint between the left bar's right edge and the right
					// bar's left edge. Example: with col.Right at 400 and row.Left at 420, wBorder
					// is 410; a cursor X of 300 picks the col bar and 500 picks the row bar.
					int wBorder = (_xlData.scrlRectList[col].Right + _xlData.scrlRectList[row].Left) / 2;
					hTargetScrlB = pnt.X < wBorder
						? _xlData.hScrlBList[col]   // 左向き
						: _xlData.hScrlBList[row];  // 右向き
					break;
				default:
					break;
			}

			if (hTargetScrlB == IntPtr.Zero)
			{
				return false;
			}

			// 横スクロール時にはXLCTLにメッセージを送る
			IntPtr hTargetXlctl = NativeMethods.GetParent(hTargetScrlB);
			// The message goes to the bar's parent, with the bar's handle as lParam, because that
			// is how WM_HSCROLL identifies a scroll-bar control.
			if (hTargetXlctl == IntPtr.Zero)
			{
				return false;
			}

			// Each message moves one line, and AttachPostMessage posts it ScrollSendTimes (3)
			// times, so one press scrolls three lines.
			IntPtr wParam = isLeftScroll
				? (IntPtr)NativeMethods.SB_LINELEFT
				: (IntPtr)NativeMethods.SB_LINERIGHT;
			bool isSuccess = AttachPostMessage(hTargetXlctl, NativeMethods.WM_HSCROLL, wParam, hTargetScrlB);
			if (isSuccess)
			{
				StringBuilder strBuf = new StringBuilder(256);
				// When the parent's class equals Excel2013WindowClassName, its grandparent is
				// raised and made the foreground window after posting.
				NativeMethods.GetClassName(hTargetXlctl, strBuf, strBuf.Capacity);
				// Excel 2013 では、送ったメッセージが目的の場所へ伝わっていないと思われる
				if (strBuf.ToString() == Excel2013WindowClassName)
				{
					IntPtr hTargetExcel2013 = NativeMethods.GetParent(NativeMethods.GetParent(hTargetXlctl));
					NativeMethods.BringWindowToTop(hTargetExcel2013);
					NativeMethods.SetForegroundWindow(hTargetExcel2013);
				}
			}

			return isSuccess;
		}

		/// <summary>
		/// 子ウィンドウを取得するハンドラ
		/// Excel横スクロール用
		/// </summary>
		/// <param name="hwnd">ハンドル</param>
		/// <param name="lParam">IntPtr.Zero</param>
		/// <returns>列挙を続ける場合はtrue</returns>
		private static bool HScrollBarEnumChildProc(IntPtr hwnd, IntPtr lParam)
		{
			StringBuilder className = new StringBuilder(256);
			// A window whose class name cannot be read is skipped, but the enumeration continues.
			if (!NativeMethods.GetClassName(hwnd, className, className.Capacity))
			{
				return true;
			}

			switch (className.ToString())
			{
				case "ScrollBar":
				case "NUIScrollbar":
					// SBS_SIZEBOX, SBS_SIZEGRIP, or SBS_SIZEBOXBOTTOMRIGHTALIGN or SBS_SIZEBOXTOPLEFTALIGN
					// WS_VISIBLE | WS_DISABLED | SBS_HORZ
					int styles = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE);
					// A bar is recorded only when neither of the two lowest style bits is set, the
					// visible bit is set and the window is enabled.
					if ((styles & 0x00000003) != 0 ||
						(styles & 0x10000000) == 0 ||
						!NativeMethods.IsWindowEnabled(hwnd))
					{
						break;
					}

					NativeMethods.RECT rect = new NativeMethods.RECT();
					NativeMethods.GetWindowRect(hwnd, out rect);

					// The count is used as the index. Because the callback returns false at 2, at
					// most two slots are ever written.
					_xlData.hScrlBList[_xlData.nScrlBCnt] = hwnd;
					_xlData.scrlRectList[_xlData.nScrlBCnt] = rect;
					_xlData.nScrlBCnt++;
					if (_xlData.nScrlBCnt == 2)
					{
						// それぞれXlCtlへ判別
						return false;
					}

					break;
				case "XLCTL":
					if ((NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE) & 0x10000000) == 0)
					{
						break;  // 非表示なら数えない
					}

					_xlData.nXlCtlCnt++;
					break;
				default:
					break;
			}

			// Returning true continues the enumeration to the next child window.
			return true;
		}

		/// <summary>
		/// アタッチしてポストメッセージを送信する
		/// </summary>
		/// <param name="hTarget">送る先のハンドル</param>
		/// <param name="msg">送るメッセージ</param>
		/// <param name="wParam">メッセージに付く wParam 引数</param>
		/// <param name="lParam">メッセージに付く lParam引数</param>
		/// <returns>true メッセージ送信成功の場合</returns>
		private static bool AttachPostMessage(IntPtr hTarget, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (hTarget == IntPtr.Zero)
			{
				return false; // 送る先が無い
			}

			// AttachThreadInput の第一引数だけ uint のため別変数とする
			uint currentThreadId = NativeMethods.GetCurrentThreadId();

			// ウィンドウのスレッドIDを取得
			uint windowThreadProcessId = NativeMethods.GetWindowThreadProcessId(hTarget, out uint processId);
			// The calling thread's input is attached to the target window's thread before the
			// messages are posted.
			NativeMethods.AttachThreadInput(currentThreadId, windowThreadProcessId, true);

			// アタッチ中にメッセージ送信
			for (int i = 0; i < ScrollSendTimes; i++)
			{
				// PostMessage returning zero means failure. The first failure returns false, and
				// any remaining posts are not sent.
				if (NativeMethods.PostMessage(hTarget, msg, wParam, lParam) == IntPtr.Zero)
				{
					NativeMethods.AttachThreadInput(currentThreadId, windowThreadProcessId, false);
					return false; // 送信失敗時はfalse返却
				}
			}

			// アタッチ解除
			NativeMethods.AttachThreadInput(currentThreadId, windowThreadProcessId, false);

			return true;
		}

		/// <summary>
		/// マウスカーソル位置からエクセル2013以下用アドバンスフォームのハンドルを取得する
		/// </summary>
		/// <returns>アドバンスフォームのハンドル</returns>
		private static IntPtr GetHwndExcel2013()
		{
			NativeMethods.POINT pnt;
			NativeMethods.GetCursorPos(out pnt);
			// WindowFromPoint returns the deepest window under the cursor, not the top-level
			// window.
			IntPtr hWndTarget = NativeMethods.WindowFromPoint(pnt);
			if (hWndTarget == IntPtr.Zero)
			{
				return hWndTarget;
			}

			StringBuilder strBuf = new StringBuilder(256);
			if (!NativeMethods.GetClassName(hWndTarget, strBuf, strBuf.Capacity))
			{
				return IntPtr.Zero;
			}

			// Excel2013以下は子ハンドルを返却
			if (strBuf.ToString() == Excel2013WindowClassName)
			{
				return hWndTarget;
			}

			return IntPtr.Zero;
		}
	}
}
