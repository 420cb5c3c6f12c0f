/*
 * Adds Excel handling for the two wheel-acceleration scroll functions when Excel is the foreground
 * app. CreateMappFunctionConfig rewrites the driver function config for them, and Execute scrolls
 * the sheet itself. Execute finds the target window and enumerates its children into the static
 * _xlData, which collects up to two scroll bars. It picks one bar, using the cursor position when
 * there are two, and posts WM_HSCROLL to that bar's parent with input attached to the parent's
 * thread. _xlData is shared with the enumeration callback, so it is reset before each enumeration.
 */
using DeviceControl.FilterDriver;
using MappDriver;
using ReferenceSource;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using static DeviceControl.NativeMethods;

namespace DeviceControl.SpecificAppExtension
{
    internal class Excel : ISpecificAppExtension
    {
        /// <summary>
        /// Exact, case-sensitive match against the list, so "excel.exe" or a full path does not
        /// match.
        /// </summary>
        public bool IsTargetApp(string foregroundAppFileName)
        {
            return ExcelFileName.Contains(foregroundAppFileName);
        }

        /// <summary>
        /// Always starts from a freshly Init()'d config. The flag is true only for Excel together
        /// with one of the two wheel-acceleration functions; on false, FunctionsHandler discards
        /// the returned config.
        /// </summary>
        public (bool isChanged, MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG newFunctionConfig) CreateMappFunctionConfig(DeviceControlPropertyCollector.Function func, string foregroundAppFileName)
        {
            MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG functionConfig = new MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG();
            functionConfig.Init();

            if (!IsTargetApp(foregroundAppFileName))
            {
                return (false, functionConfig);
            }

            switch (func.Number)
            {
                case SettingFunctionNumber.WheelAccelerationLeftScroll:
                case SettingFunctionNumber.WheelAccelerationRightScroll:
                    functionConfig.No = 16390;
                    var id = MappConfigDataAdapter.Create(func.Number, func.Guid, func.ButtonType);
                    // Data receives the encoded app function id, copying as many bytes as the
                    // marshalled size of the id struct.
                    Buffer.BlockCopy(MappConfigDataAdapter.EncodeAppFunctionId(id), 0, functionConfig.Data, 0, Marshal.SizeOf(id));
                    return (true, functionConfig);
            }

            return (false, functionConfig);
        }

        /// <summary>
        /// Returns false without acting for other apps or functions; which of the two functions was
        /// pressed decides left or right.
        /// </summary>
        public bool Execute(SettingFunctionNumber functionNumber, string foregroundAppFileName)
        {
            if (!IsTargetApp(foregroundAppFileName) ||
                functionNumber is not (SettingFunctionNumber.WheelAccelerationLeftScroll or SettingFunctionNumber.WheelAccelerationRightScroll))
            {
                return false;
            }
            return ExecuteExcelHScroll(GetForegroundHwnd(), functionNumber is SettingFunctionNumber.WheelAccelerationLeftScroll);
        }

        private const int ScrollSendTimes = 3;
        private const string Excel2013WindowClassName = "EXCEL7";
        /// <summary>
        /// Shared scratch state: ExecuteExcelHScroll replaces it before each enumeration and
        /// HScrollBarEnumChildProc fills it; the lParam passed to EnumChildWindows is not used for
        /// this.
        /// </summary>
        private static XlData _xlData = new XlData();
        private static readonly IReadOnlyList<string> ExcelFileName = new List<string>()
        {
            "EXCEL.EXE"
        };

        /// <summary>
        /// Prefers an EXCEL7 window under the cursor and falls back to the foreground window when
        /// there is none.
        /// </summary>
        public static nint GetForegroundHwnd()
        {
            nint hwnd = GetHwndExcel2013();
            if (hwnd == IntPtr.Zero)
            {
                hwnd = GetForegroundWindow();
            }
            return hwnd;
        }

        private static bool ExecuteExcelHScroll(IntPtr foregroundHwnd, bool isLeftScroll)
        {
            _xlData = new XlData();
            IntPtr scrollBarHWnd = IntPtr.Zero;
            // there are max 2 thumb tracks -> max 2 horizontal scroll bars ("ScrollBar" class).
            EnumChildWindows(foregroundHwnd, HScrollBarEnumChildProc, IntPtr.Zero);
            // With zero bars recorded, scrollBarHWnd stays zero and the method returns false
            // below.
            switch (_xlData.nScrlBCnt)
            {
                case 1:
                    scrollBarHWnd = _xlData.hScrlBList[0];
                    break;
                case 2:
                    // When there are 2 scroll bars at this screen:
                    // select the bar nearest to the cursor.
                    POINT xlOrigPoint;
                    GetCursorPos(out xlOrigPoint);
                    IntPtr xlCtlWindow = GetParent(_xlData.hScrlBList[0]);
                    if (xlCtlWindow == IntPtr.Zero)
                    {
                        return false;
                    }
                    RECT xlCtlRect;
                    GetWindowRect(xlCtlWindow, out xlCtlRect);
                    // With two bars, the cursor must lie inside the first bar's parent window;
                    // otherwise nothing is scrolled.
                    if (!PtInRect(ref xlCtlRect, xlOrigPoint))
                    {
                        return false;
                    }

                    int leftIdx, rightIdx;  // Left Right Idx
                    if (_xlData.scrlRectList[0].Right < _xlData.scrlRectList[1].Right)
                    {
                        leftIdx = 0;
                        rightIdx = 1;
                    }
                    else
                    {
                        leftIdx = 1;
                        rightIdx = 0;
                    }
                    // Picks the bar on the cursor's side of the gap between the two bars: a left
                    // bar with Right=400 and a right bar with Left=420 give midPoint 410. A cursor
                    // X of 405 then selects the left bar, and 415 selects the right bar.
                    int midPoint = (_xlData.scrlRectList[leftIdx].Right + _xlData.scrlRectList[rightIdx].Left) / 2;
                    scrollBarHWnd = xlOrigPoint.X < midPoint ? _xlData.hScrlBList[leftIdx] : _xlData.hScrlBList[rightIdx];
                    break;
            }
            if (scrollBarHWnd == IntPtr.Zero)
            {
                return false;
            }

            IntPtr xlWindow = GetParent(scrollBarHWnd);
            if (xlWindow == IntPtr.Zero)
            {
                return false;
            }

            // wParam 0 and 1 are the Win32 line-left and line-right scroll codes; lParam carries
            // the scroll bar handle so the parent knows which bar is meant.
            nint windowParam = isLeftScroll ? 0 : 1;
            bool ret = AttachPostMessage(xlWindow, WM_HSCROLL, windowParam, scrollBarHWnd);

            if (ret)
            {
                StringBuilder cname = new StringBuilder(256);
                GetClassName(xlWindow, cname, cname.Capacity);
                // After a successful post to an EXCEL7 window, the window two levels above it is
                // raised and made foreground.
                if (cname.ToString() == Excel2013WindowClassName)
                {
                    IntPtr xlMainWindow = GetParent(GetParent(xlWindow));
                    BringWindowToTop(xlMainWindow);
                    SetForegroundWindow(xlMainWindow);
                }
            }

            return ret;
        }

        /// <summary>
        /// EnumChildWindows callback: returning true continues the enumeration and false stops it.
        /// A window whose class name cannot be read is skipped.
        /// </summary>
        private static bool HScrollBarEnumChildProc(IntPtr hwnd, IntPtr lParam)
        {
            StringBuilder className = new StringBuilder(256);
            if (!GetClassName(hwnd, className, className.Capacity))
            {
                return true;
            }

            int winstyle = GetWindowLong(hwnd, GWL_STYLE);
            var cName = className.ToString();
            switch (cName)
            {
                case "ScrollBar":
                case "NUIScrollbar":
                    // A scroll bar is recorded only when it is visible and enabled and neither of
                    // the two lowest style bits is set.
                    if ((winstyle & 3) != 0 ||
                        (winstyle & WS_VISIBLE) == 0 ||
                        !IsWindowEnabled(hwnd))
                    {
                        break;
                    }
                    RECT rect;
                    GetWindowRect(hwnd, out rect);
                    _xlData.hScrlBList[_xlData.nScrlBCnt] = hwnd;
                    _xlData.scrlRectList[_xlData.nScrlBCnt] = rect;
                    ++_xlData.nScrlBCnt;
                    // Enumeration stops after the second recorded bar, so at most two entries are
                    // written.
                    if (_xlData.nScrlBCnt == 2)
                    {
                        return false;
                    }
                    break;
                case "XLCTL":
                    if ((winstyle & WS_VISIBLE) != 0)
                    {
                        ++_xlData.nXlCtlCnt;
                    }
                    break;
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Attaches this thread's input to the target window's thread, posts the message
        /// ScrollSendTimes (3) times, then detaches on both the failure and the success path. The
        /// first failed post returns false, and any earlier posts stay queued.
        /// </summary>
        private static bool AttachPostMessage(IntPtr hTarget, uint msg, nint wParam, nint lParam)
        {
            if (hTarget == IntPtr.Zero)
            {
                return false;
            }

            uint threadID = GetNativeCurrentThreadId(), xlThreadID;
            xlThreadID = NativeMethods.GetWindowThreadProcessId(hTarget, out uint _);
            AttachThreadInput(threadID, xlThreadID, true);
            for (int i = 0; i < ScrollSendTimes; i++)
            {
                if (PostMessage(hTarget, msg, wParam, lParam) == IntPtr.Zero)
                {
                    AttachThreadInput(threadID, xlThreadID, false);
                    return false;
                }
            }

            AttachThreadInput(threadID, xlThreadID, false);

            return true;
        }

        /// <summary>
        /// Native OS thread id, which AttachThreadInput expects; a managed thread id would not
        /// match.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetNativeCurrentThreadId();

        /// <summary>
        /// Returns the window under the cursor when it has the EXCEL7 class; for any other window
        /// it returns zero so the caller falls back to the foreground window.
        /// </summary>
        private static IntPtr GetHwndExcel2013()
        {
            // Excel(2013) currently consists of four windows cascading hierarchically.
            // In this function, only Child won't take foreground yet, so we search the window.

            POINT point;
            GetCursorPos(out point);
            IntPtr retHwnd = WindowFromPoint(point);
            if (retHwnd == IntPtr.Zero)
            {
                return retHwnd;
            }
            StringBuilder className = new StringBuilder(256);
            if (!GetClassName(retHwnd, className, className.Capacity))
            {
                return IntPtr.Zero;
            }

            if (className.ToString() == Excel2013WindowClassName)
            {
                return retHwnd;
            }
            return IntPtr.Zero;
        }
    }
}
