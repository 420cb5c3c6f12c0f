/*
 * The user32 calls the spreadsheet extension makes to find a horizontal scroll bar under the cursor
 * and post scroll messages to it, with the structures they take and XlData, where the child-window
 * enumeration collects the scroll bars it finds.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceControl.SW.SpecificAppExtension
{
	internal static class NativeMethods
	{
		internal const int GWL_STYLE = -16;
		internal const uint WM_HSCROLL = 0x0114;
		internal const int SB_LINELEFT = 0;
		internal const int SB_LINERIGHT = 1;

		[StructLayout(LayoutKind.Sequential)]
		internal struct POINT
		{
			public int X;
			public int Y;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		/// <summary>
		/// Up to two horizontal scroll bars with their screen rectangles, and the visible XLCTL
		/// windows counted on the way.
		/// </summary>
		internal class XlData
		{
			public IntPtr[] hScrlBList = new IntPtr[2];
			public RECT[] scrlRectList = new RECT[2];
			public int nScrlBCnt;
			public int nXlCtlCnt;
		}

		internal delegate bool EnumChildProc(IntPtr hwnd, IntPtr lParam);

		[DllImport("user32.dll")]
		internal static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll")]
		internal static extern IntPtr WindowFromPoint(POINT point);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool GetCursorPos(out POINT point);

		[DllImport("user32.dll")]
		internal static extern IntPtr GetParent(IntPtr hWnd);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool PtInRect(ref RECT rect, POINT point);

		/// <summary>
		/// The native call returns the length of the name; zero, a failure, comes back as false.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

		[DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
		internal static extern int GetWindowLong(IntPtr hWnd, int index);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool IsWindowEnabled(IntPtr hWnd);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildProc enumFunc, IntPtr lParam);

		[DllImport("user32.dll")]
		internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, [MarshalAs(UnmanagedType.Bool)] bool attach);

		[DllImport("kernel32.dll")]
		internal static extern uint GetCurrentThreadId();

		/// <summary>
		/// Zero means the message was not posted.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "PostMessageW")]
		internal static extern IntPtr PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool BringWindowToTop(IntPtr hWnd);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool SetForegroundWindow(IntPtr hWnd);
	}
}
