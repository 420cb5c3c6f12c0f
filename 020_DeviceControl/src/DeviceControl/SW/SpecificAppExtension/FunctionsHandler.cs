/*
 * Hands app-specific work to a static list of extensions, which currently holds one Excel instance
 * wired to a reverse-scroll watcher. Each entry point asks the extensions in list order, and the
 * first one that claims the app or function decides the result. The list, and the watcher it
 * starts, are created the first time this class is used.
 */
using DeviceControlPropertyCollector;
using MappDriver;
using System.Collections.Generic;

namespace DeviceControl.SW.SpecificAppExtension
{
	internal class FunctionsHandler
	{
		/// <summary>
		/// モジュールクラスの一覧
		/// </summary>
		private static readonly IReadOnlyList<ISpecificAppExtension> AppExtensions = new List<ISpecificAppExtension>
		{
			new Excel(new RegistryWatcher.ReverseMouseScrollWatcher(Sytemex.ErrorCollector.ErrorLogger.Instance)),
		};

		/// <summary>
		/// ウィンドウが特定のアプリかどうか判別する
		/// </summary>
		/// <param name="foregroundAppFileName">フォアグラウンドウィンドウのファイル名</param>
		/// <returns>特定アプリならtrue</returns>
		public static bool IsSpecificApp(string foregroundAppFileName)
		{
			foreach (ISpecificAppExtension modClass in AppExtensions)
			{
				if (modClass.IsTargetApp(foregroundAppFileName))
				{
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// ボタンステータスを変更したファンクションコンフィグを作成する
		/// </summary>
		/// <param name="functionConfig">既存のファンクションコンフィグ</param>
		/// <param name="func">ファンクション情報</param>
		/// <param name="foregroundAppFileName">フォアグラウンドウィンドウのファイル名</param>
		/// <returns>特定アプリの場合はファンクションコンフィグ、それ以外は渡されたファンクションコンフィグ</returns>
		public static MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG ChangeMappFunctionConfig(MappDriver.NativeMethods.MAPP_FUNCTION_CONFIG functionConfig, Function func, string foregroundAppFileName)
		{
			foreach (ISpecificAppExtension modClass in AppExtensions)
			{
				// The first extension that reports success supplies the config. If none does, the
				// caller's config is returned unchanged.
				var (isSuccess, currentFunctionConfig) = modClass.CreateMappFunctionConfig(func, foregroundAppFileName);
				if (isSuccess)
				{
					return currentFunctionConfig;
				}
			}

			return functionConfig;
		}

		internal static bool Execute(ReferenceSource.SettingFunctionNumber functionNumber, string foregroundAppFileName)
		{
			bool isExecuted = false;

			foreach (ISpecificAppExtension appExtension in AppExtensions)
			{
				// isExecuted is overwritten on each pass and the loop stops at the first true. The
				// result is false when no extension accepts the call or the list is empty.
				isExecuted = appExtension.Execute(functionNumber, foregroundAppFileName);
				if (isExecuted)
				{
					break;
				}
			}

			return isExecuted;
		}
	}
}
