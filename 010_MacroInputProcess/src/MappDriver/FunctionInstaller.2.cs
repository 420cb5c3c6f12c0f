/*
 * Wraps the native agent library behind the software driver and macro-sending interfaces, with
 * each call going through P/Invoke in NativeMethods. The constructor initialises the native side,
 * and Dispose or the finalizer shuts it down through Destroy. The hardware-config and start
 * methods first run the native filter-handle check on the given path and return false if it fails.
 * Most filter calls catch SEHException and turn it into false plus a log entry; the macro send
 * methods have no exception handling. Hardware configs are serialised to byte arrays, sized by
 * their CbSize field, before they are passed to native code.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Sytemex.ErrorCollector;

namespace MappDriver
{
    /// <summary>
    /// SytemexAgentDriver.dllのラップクラス
    /// </summary>
    public class FunctionInstaller : ISoftwareDriver, ISoftwareDriverSendMacro, IDisposable
    {
        /// <summary>
        /// Every native call goes through the shared SytemexAgent state that Initialize sets up
        /// and Destroy tears down.
        /// </summary>
        private readonly IErrorLogger logger;

        /// <summary>
        /// クラスの初期化
        /// </summary>
        public FunctionInstaller(IErrorLogger errorLogger)
        {
            // Stored before Initialize runs, because Initialize logs through it.
            logger = errorLogger;

            // A failed initialisation does not throw; the instance is still built, and the failure
            // shows only in the log.
            if (!Initialize())
            {
                // クラスの初期化失敗
                logger.LogError(
                    "[FunctionInstaller] Failed to initialize SytemexAgent.",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
            }
        }

        /// <summary>
        /// クラスの初期化
        /// </summary>
        /// <returns>クラスの初期化に成功したか</returns>
        private bool Initialize()
        {
            try
            {
                // False here means the library loaded but refused to initialise, which is logged
                // separately from a missing library.
                if (!NativeMethods.SytemexAgentInitialize())
                {
                    logger.LogError(
                        "[FunctionInstaller] " +
                        "Initialize failed. Make sure the appropriate drivers installed on your PC.",
                        MethodBase.GetCurrentMethod()!.Name,
                        new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                    );
                    return false;
                }
            }
            catch (DllNotFoundException e)
            {
                // Raised when the native DLL cannot be found at the first P/Invoke. The exception
                // text is logged and false is returned instead of letting construction fail.
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
            logger.LogInformation(
                "[FunctionInstaller] Initialized successfully.",
                MethodBase.GetCurrentMethod()!.Name,
                new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
            );
            return true;
        }

        /// <summary>
        /// ハードウェア設定の更新
        /// </summary>
        /// <param name="path">フィルターAPIパス（入力装置インターフェースパス）</param>
        /// <param name="config">マウスのハードウェア設定</param>
        /// <returns>ハードウェア設定の更新に成功したか</returns>
        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_MOUSE_HARDWARE_CONFIG config)
        {
            try
            {
                // If the handle check fails for this path, false is returned and no config is
                // sent.
                if (!NativeMethods.SytemexAgentCheckFilterHandle(path))
                {
                    logger.LogError(
                        "[FunctionInstaller] failed.",
                        MethodBase.GetCurrentMethod()!.Name,
                        new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                    );
                    return false;
                }

                // CbSize decides how many bytes of the marshalled struct are copied. If
                // serialisation fails, StructureToByteArray logs the failure and returns the array
                // as it stands, and that array is still sent.
                byte[] configAsBytes = StructureToByteArray(config, (int)config.CbSize);

                //フィルター機器設定に渡すハードウェア設定
                //MAPP_MOUSE_HARDWARE_CONFIGの時、type = 2, id = 1にすることで指定できる。
                return NativeMethods.SytemexAgentSetFilterHardwareConfig(path, 2, 1, configAsBytes);
            }
            catch (SEHException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
        }

        /// <summary>
        /// ハードウェア設定の更新
        /// </summary>
        /// <param name="path">フィルターAPIパス（入力装置インターフェースパス）</param>
        /// <param name="config">キーボードのハードウェア設定</param>
        /// <returns>ハードウェア設定の更新に成功したか</returns>
        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_KEYBOARD_HARDWARE_CONFIG config)
        {
            try
            {
                if (!NativeMethods.SytemexAgentCheckFilterHandle(path))
                {
                    logger.LogError(
                        "[FunctionInstaller] failed.",
                        MethodBase.GetCurrentMethod()!.Name,
                        new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                    );
                    return false;
                }
                // Same handle check and serialisation as the mouse overload; only the type and id
                // passed to native code differ.
                byte[] configAsBytes = StructureToByteArray(config, (int)config.CbSize);
                //フィルター機器設定に渡すハードウェア設定
                //キーボードの場合、type = 6, id = 1にすることで指定できる。
                return NativeMethods.SytemexAgentSetFilterHardwareConfig(path, 6, 1, configAsBytes);
            }
            catch (SEHException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
        }

        /// <summary>
        /// ハードウェア設定の更新
        /// </summary>
        /// <param name="path">フィルターAPIパス（入力装置インターフェースパス）</param>
        /// <param name="config">リモコンのハードウェア設定</param>
        /// <returns>ハードウェア設定の更新に成功したか</returns>
        public bool UpdateHardwareConfig(string path, NativeMethods.MAPP_CONSUMER_HARDWARE_CONFIG config)
        {
            try
            {
                if (!NativeMethods.SytemexAgentCheckFilterHandle(path))
                {
                    logger.LogError(
                        "[FunctionInstaller] CheckFilterHandle failed.",
                        MethodBase.GetCurrentMethod()!.Name,
                        new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                    );
                    return false;
                }
                // Same steps as the mouse overload, using the remote-control type and id.
                byte[] configAsBytes = StructureToByteArray(config, (int)config.CbSize);

                //フィルター機器設定に渡すハードウェア設定
                //リモコンの場合、type = 1, id = 12にすることで指定できる。
                return NativeMethods.SytemexAgentSetFilterHardwareConfig(path, 1, 12, configAsBytes);
            }
            catch (SEHException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
        }

        /// <summary>
        /// マルチインプット切替機の設定を適用する
        /// </summary>
        /// <param name="path">切替機のフィルターAPIパス(入力装置インターフェースパス)</param>
        /// <param name="config">切り替え機の設定</param>
        /// <returns>設定の適用に成功したか</returns>
        public bool StartFilterFunction(string path, NativeMethods.MAPP_CONFIG config)
        {
            try
            {
                if (!NativeMethods.SytemexAgentCheckFilterHandle(path))
                {
                    logger.LogError(
                        "[FunctionInstaller] failed.",
                        MethodBase.GetCurrentMethod()!.Name,
                        new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                    );
                    return false;
                }

                // The function settings are applied first, and the filter is started only if that
                // succeeds. Otherwise control falls through to the final false without a log
                // entry.
                if (NativeMethods.SytemexAgentSetFilterFunction(path, config))
                {
                    return NativeMethods.SytemexAgentStartFilterFunction(path);
                }
            }
            catch (SEHException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
            return false;
        }

        /// <summary>
        /// マルチインプット切替機の設定を解除する
        /// </summary>
        /// <param name="path">切替機のフィルターAPIパス(入力装置インターフェースパス)</param>
        /// <returns>設定の解除に成功したか</returns>
        public bool StopFilterFunction(string path)
        {
            //押下中のキーをリセットする
            if (!SendMacroReset())
            {
                // Returning here leaves the filter running, because the stop call below is never
                // reached.
                logger.LogError(
                    "[FunctionInstaller] MacroReset failed.",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }

            // A stop is requested only for a filter that the native side reports as started.
            try
            {
                //フィルターがスタートしているかを確認する
                if (NativeMethods.SytemexAgentCheckFilterStarted(path))
                {
                    //フィルター設定の解除
                    return NativeMethods.SytemexAgentStopFilterFunction(path);
                }
            }
            catch (SEHException e)
            {
                logger.LogError($" {e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
            // A filter that was never started counts as already stopped, so true is returned.
            return true;
        }

        /// <summary>
        /// 操作対象のフィルターのハンドルを更新する
        /// </summary>
        /// <param name="path">フィルタリング対象にしたいデバイスのパスの文字列</param>
        /// <returns>設定の適用に成功したか</returns>
        public bool UpdateFilterHandle(string path)
        {
            try
            {
                return NativeMethods.SytemexAgentSetFilterHandle(path);
            }
            catch (SEHException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
        }

        /// <summary>
        /// フィルターのリセット
        /// </summary>
        /// <param name="path">マルチインプット切替機のパス</param>
        /// <returns>リセットに成功したか</returns>
        public bool ResetFilter(string path)
        {
            try
            {
                return NativeMethods.SytemexAgentResetFilter(path);
            }
            catch (SEHException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
                return false;
            }
        }

        /// <summary>
        /// SytemexAgent.dll機能の終了
        /// </summary>
        /// <returns>終了に成功したか</returns>
        public bool Destroy()
        {
            // Stays false when the DLL is missing, and only DllNotFoundException is caught, so
            // Dispose and the finalizer then log a failed destroy.
            bool isDestroyed = false;
            try
            {
                isDestroyed = NativeMethods.SytemexAgentDestroy();
            }
            catch (DllNotFoundException e)
            {
                logger.LogError($"{e}",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
            }
            return isDestroyed;
        }

        /// <summary>
        /// 複数のキー情報を送信する。
        /// </summary>
        /// <param name="macro">複数のキー情報</param>
        /// <returns>送信できたかどうか</returns>
        public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG[] macro)
        {
            // The byte count is the marshalled size of one MAPP_FUNCTION_CONFIG times the array
            // length: three configs send three struct sizes, and an empty array sends a count of
            // 0.
            return NativeMethods.SytemexAgentSendMacro(macro, (uint)(Marshal.SizeOf(typeof(NativeMethods.MAPP_FUNCTION_CONFIG)) * macro.Length));
        }

        /// <summary>
        /// キー情報を1つ送信する。
        /// </summary>
        /// <param name="macro">キー情報</param>
        /// <returns>送信できたかどうか</returns>
        public bool SendMacro(NativeMethods.MAPP_FUNCTION_CONFIG macro)
        {
            // Same as the array overload, with a count of one struct size.
            return NativeMethods.SytemexAgentSendMacro(macro, (uint)Marshal.SizeOf(typeof(NativeMethods.MAPP_FUNCTION_CONFIG)));
        }

        /// <summary>
        /// ダミーキーのキー情報を送信して、押下中のキーをリセットする。
        /// </summary>
        /// <returns>送信できたかどうか</returns>
        public bool SendMacroReset()
        {
            NativeMethods.MAPP_FUNCTION_CONFIG resetCommand = new();
            resetCommand.Init();
            // Only No is set, to the fixed value 8704; Operation keeps whatever Init set.
            // StopFilterFunction calls this to release held keys before stopping.
            resetCommand.No = 8704;

            return NativeMethods.SytemexAgentSendMacro(resetCommand, (uint)Marshal.SizeOf(typeof(NativeMethods.MAPP_FUNCTION_CONFIG)));
        }

        /// <summary>
        /// インターフェースをリセットするコマンドを送信する。
        /// </summary>
        /// <returns>リセットに成功したか</returns>
        public bool ResetInterface()
        {
            // The buffer is sized from the refresh structure in NativeMethods and stays
            // zero-filled.
            uint size = (uint)Marshal.SizeOf(typeof(NativeMethods.SytemexRefresh));

            // Pinning stops the garbage collector from moving the array while native code holds
            // its address. The finally block unpins it even if operate_cmd throws.
            GCHandle bufferHandle = GCHandle.Alloc(new byte[size], GCHandleType.Pinned);
            try
            {
                IntPtr pBuffer = bufferHandle.AddrOfPinnedObject();

                // An empty path and the fixed command code are passed, and a return of 0 is the
                // only value treated as success.
                int iRet = NativeMethods.operate_cmd("", 0, 61450u, pBuffer, size);
                return iRet == 0 ? true : false;
            }
            finally
            {
                bufferHandle.Free();
            }
        }

        /// <summary>
        /// フィルター機能のデバイス情報を取得する。
        /// </summary>
        /// <param name="path">取得する操作フィルターデバイスのファイルパス</param>
        /// <returns>フィルターデバイスの情報</returns>
        public NativeMethods.MappFilterDeviceInfo GetFilterDeviceInfo(string path)
        {
            uint size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.MappFilterDeviceInfo));
            // The status returned by operate_cmd is not examined; the structure written through
            // the out parameter is returned as is.
            NativeMethods.operate_cmd(path, 0, 61451u, out NativeMethods.MappFilterDeviceInfo deviceInfo, size);
            return deviceInfo;
        }

        /// <summary>
        /// 構造体をバイト配列に変換
        /// </summary>
        /// <typeparam name="T">構造体の型</typeparam>
        /// <param name="config">変換する構造体のオブジェクト</param>
        /// <param name="bufferSize">変換後のバイト配列のサイズ</param>
        /// <returns>変換されたバイト配列</returns>
        byte[] StructureToByteArray<T>(T config, int bufferSize)
        {
            // The array length comes from bufferSize, while the unmanaged block is sized by
            // Marshal.SizeOf(config), and the copy reads bufferSize bytes from that block.
            byte[] byteArray = new byte[bufferSize];
            //構造体が空だったら、
            if (config == null)
            {
                // A null config yields an all-zero array of the requested size.
                return byteArray;
            }

            nint configAsIntPtr = Marshal.AllocHGlobal(Marshal.SizeOf(config));

            try
            {
                Marshal.StructureToPtr(config!, configAsIntPtr, true);
                Marshal.Copy(configAsIntPtr, byteArray, 0, bufferSize);
            }
            catch
            {
                // Any failure while marshalling or copying is logged and swallowed, so the caller
                // receives the array as filled so far.
                logger.LogError("[FunctionInstaller] Copy failed.",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
            }
            finally
            {
                //Allocしたメモリを解放する。
                Marshal.FreeHGlobal(configAsIntPtr);
            }
            return byteArray;
        }

        /// <summary>
        /// リソースを解放する。
        /// </summary>
        public void Dispose()
        {
            // A failed destroy is only logged, so Dispose does not throw for it.
            if (!Destroy())
            {
                logger.LogError("[FunctionInstaller] Failed to destroy.",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
            }

            // Stops the finalizer from calling Destroy a second time after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// ファイナライザ
        /// </summary>
        ~FunctionInstaller()
        {
            // Runs only when Dispose was not called, so the native side is still shut down in that
            // case.
            if (!Destroy())
            {
                logger.LogError("[FunctionInstaller] Failed to destroy in finalizer.",
                    MethodBase.GetCurrentMethod()!.Name,
                    new StackTrace(true).GetFrame(0)!.GetFileLineNumber()
                );
            }
        }
    }
}
