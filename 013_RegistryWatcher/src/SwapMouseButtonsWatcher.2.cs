/*
 * Tracks whether the current user's SwapMouseButtons registry value is "1", meaning the primary
 * click is the right button. The constructor reads the value once. Start runs a background loop
 * that opens the key natively, blocks until a value under it is set, re-reads the value through
 * the managed registry API and raises OnChanged. Stop cancels the loop, which only notices after
 * the current wait returns.
 */
using Sytemex.ErrorCollector;
using Microsoft.Win32;
using System.Security.Principal;
using static RegistryWatcher.NativeMethods;

namespace RegistryWatcher
{
	public interface ISwapMouseButtonsWatcher
	{
		bool IsPrimaryClickRight { get; }
		event EventHandler OnChanged;

		void Start();
		void Stop();
	}

	public class SwapMouseButtonsWatcher : ISwapMouseButtonsWatcher
	{
		private readonly IErrorLogger logger;
		private readonly RegistryKey hive = Registry.Users;
		/// <summary>
		/// Path is relative to HKEY_USERS and built from the current user's SID, so the managed
		/// read and the native watch address the same key.
		/// </summary>
		private readonly string keyPath = WindowsIdentity.GetCurrent().User?.Value + @"\Control Panel\Mouse";
		private const string VALUE_NAME = "SwapMouseButtons";

		/// <summary>
		/// Non-null while a loop is running; Start uses it to refuse a second loop.
		/// </summary>
		private CancellationTokenSource? cts;

		public bool IsPrimaryClickRight { get; private set; }
		public event EventHandler? OnChanged;

		public SwapMouseButtonsWatcher(IErrorLogger errorLogger)
		{
			this.logger = errorLogger;

			IsPrimaryClickRight = GetPrimaryClickButton();
		}

		public void Start()
		{
			if (cts != null)
			{
				logger.LogWarning($"[{nameof(SwapMouseButtonsWatcher)}] Already started"); return;
			}
			cts = new CancellationTokenSource();
			var token = cts.Token;
			_ = Task.Run(() => WatchLoop(token));
		}

		public void Stop()
		{
			cts?.Cancel();
			// Clearing the source lets a later Start create a fresh loop and token.
			cts = null;
		}

		private async Task WatchLoop(CancellationToken token)
		{
			int ret = RegOpenKeyEx(HKEY_USERS, keyPath, 0, KEY_READ, out var regKeyHandle);
			if (ret != ERROR_SUCCESS)
			{
				logger.LogError($"[{nameof(SwapMouseButtonsWatcher)}]: {nameof(RegOpenKeyEx)} failed: {ret}");
				// Returning before the try block means no handle is closed, since none was opened.
				return;
			}

			try
			{
				// Cancellation is checked only between waits, because the notify call blocks until
				// a change arrives.
				while (!token.IsCancellationRequested)
				{
					ret = RegNotifyChangeKeyValue(regKeyHandle, true, REG_NOTIFY_CHANGE.LAST_SET, IntPtr.Zero, false);
					if (ret != ERROR_SUCCESS)
					{
						logger.LogError($"[{nameof(SwapMouseButtonsWatcher)}]: {nameof(RegNotifyChangeKeyValue)} failed: {ret}");
					}

					// 鍵さえ削除されなければ一発で取れるので
					IsPrimaryClickRight = GetPrimaryClickButton();
					// Raised on the background thread, so handlers that touch UI must marshal back
					// themselves.
					OnChanged?.Invoke(this, EventArgs.Empty);

					// てきとに
					await Task.Delay(100, token);
				}
			}
			catch (OperationCanceledException)
			{ /* 何もしない */ }
			finally
			{
				// Runs after cancellation, including the OperationCanceledException from the
				// delay, so the handle is released whenever the loop ends.
				ret = RegCloseKey(regKeyHandle);
				if (ret != ERROR_SUCCESS)
				{
					logger.LogError($@"[{nameof(SwapMouseButtonsWatcher)}]: {nameof(RegCloseKey)} failed: {ret}");
				}
			}
		}

		/// <summary>
		/// Returns true only when the value exists as the string "1"; a missing key, missing value,
		/// non-string value or exception all yield false.
		/// </summary>
		private bool GetPrimaryClickButton()
		{
			try
			{
				using (var key = hive.OpenSubKey(keyPath))
				{
					if (key?.GetValue(VALUE_NAME) is string value)
						return value == "1";
				}
			}
			catch (Exception ex)
			{
				logger.LogError($"{ex}");
			}
			return false;
		}
	}
}
