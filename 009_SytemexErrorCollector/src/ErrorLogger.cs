/*
 * Writes log lines through log4net to daily-named UTF-8 files under the user's local application
 * data folder and to debug output. The static constructor builds the layout and both appenders,
 * stores process ID and name for every line, and then deletes outdated log files. Callers use the
 * single Instance. Each Log method puts the caller's member and line into the thread context just
 * before passing the message to the shared logger.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Sytemex.ErrorCollector
{
    public class ErrorLogger : IErrorLogger
    {
        /// <summary>
        /// The path ends with a backslash so that it names a folder; the appender adds the date
        /// pattern to it to form the file name.
        /// </summary>
        private static readonly string logDirectoryPath = new StringBuilder()
            .Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            .Append(@"\Programs\SYTEMEX\MouseAssistant\Log\")
            .ToString();
        /// <summary>
        /// The instance holds no state of its own, because all output goes through the static
        /// logger.
        /// </summary>
        private static readonly Lazy<ErrorLogger> loggerInstance = new Lazy<ErrorLogger>(() => new ErrorLogger());
        /// <summary>
        /// This is assigned in the static constructor before CleanupOldLogFiles runs, so that
        /// method's catch blocks can already log.
        /// </summary>
        private static readonly ILog logger;

        public static ErrorLogger Instance { get { return loggerInstance.Value; } }

        /// <summary>
        /// 静的コンストラクター
        /// </summary>
        static ErrorLogger()
        {
            // 初期化時にファイルアペンダーを作る
            var layout = new PatternLayout
            {
                ConversionPattern = "%date\t%thread\t%property{ProcessId}\t%property{ProcessName}\t%-5level\t%property{Member}\t%property{Line}\t%message%newline"
            };
            // log4net applies the options set on a layout or appender only after ActivateOptions
            // is called.
            layout.ActivateOptions();
            // Because StaticLogFileName is false, each day's file is named from the folder plus
            // the date pattern, such as MouseAssistant.yyyyMMdd.log.
            var fileAppender = new RollingFileAppender
            {
                File = logDirectoryPath,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "'MouseAssistant.'yyyyMMdd'.log'",
                MaxSizeRollBackups = 1,
                MaximumFileSize = "1MB",
                StaticLogFileName = false,
                Layout = layout,
                Encoding = Encoding.UTF8,
                LockingModel = new FileAppender.MinimalLock()
            };
            fileAppender.ActivateOptions();

            // 初期化時にデバッグアペンダーを作る
            var debugAppender = new DebugAppender
            {
                Layout = layout
            };
            debugAppender.ActivateOptions();

            // ログリポジトリを作成してアペンダーを設定する
            BasicConfigurator.Configure(LogManager.CreateRepository("ErrorLoggerRepository"), fileAppender, debugAppender);

            // ロガーを取得
            logger = LogManager.GetLogger("ErrorLoggerRepository", "MA");

            // プロセスID、プロセス名を追加
            GlobalContext.Properties["ProcessId"] = Environment.ProcessId;
            GlobalContext.Properties["ProcessName"] = Process.GetCurrentProcess().ProcessName;

            // 古いログを削除する
            CleanupOldLogFiles();
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        private ErrorLogger()
        {
        }

        /// <summary>
        /// 直近７日以外のログファイルを削除する。
        /// 不正な形式のファイル、読み取れないファイルはスキップする。
        /// </summary>
        private static void CleanupOldLogFiles([CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // The outer catch handles a failed folder listing. The inner one handles a single
            // file, so one bad file does not stop the loop.
            try
            {
                if (string.IsNullOrEmpty(logDirectoryPath) || !Directory.Exists(logDirectoryPath))
                {
                    return;
                }

                // ７日前の日付
                var weekAgo = DateTime.Today.AddDays(-7);
                string pattern = $"MouseAssistant.*";
                foreach (var file in Directory.GetFiles(logDirectoryPath, pattern))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        // 静的ファイル名のログファイルは削除する
                        if (fileName == "MouseAssistant.log")
                        {
                            // The fixed-name file has no date part, so the date check below would
                            // never remove it.
                            File.Delete(file);
                            continue;
                        }

                        // ファイル名内の日付を使う（更新日時は使わない）
                        // 形式が不正なファイルはログクリア対象外
                        DateTime? fileDate = null;
                        // Takes the first dot-separated part of exactly eight characters that
                        // parses as yyyyMMdd. A name with no such part keeps fileDate null, and
                        // that file is kept.
                        foreach (var part in fileName.Split('.'))
                        {
                            // yyyyMMdd 形式を探す
                            if (part.Length == 8 && DateTime.TryParseExact(part, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                            {
                                fileDate = parsedDate;
                                break;
                            }
                        }

                        // The comparison is strict. A file dated seven days ago equals weekAgo and
                        // stays, while one dated eight days ago is deleted, so today and the seven
                        // days before it are kept.
                        if (fileDate.HasValue && fileDate.Value < weekAgo)
                        {
                            File.Delete(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        // memberName and lineNumber here come from the call made by the static
                        // constructor, not from the line that failed.
                        SetContext(memberName, lineNumber);
                        logger.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                SetContext(memberName, lineNumber);
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// ログ出力に必要な情報をスレッドコンテキストにセットする
        /// </summary>
        /// <param name="memberName"></param>
        /// <param name="lineNumber"></param>
        private static void SetContext(string memberName, int lineNumber)
        {
            // ThreadContext is per thread, so concurrent callers do not overwrite each other's
            // Member and Line. The values stay on the thread until the next call replaces them.
            ThreadContext.Properties["Member"] = memberName;
            ThreadContext.Properties["Line"] = lineNumber;
        }

        /// <summary>
        /// 情報ログを出力する
        /// </summary>
        /// <param name="message"></param>
        /// <param name="memberName"></param>
        /// <param name="lineNumber"></param>
        public void LogInformation(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // The context is set on the same thread right before logging, so the layout's Member
            // and Line fields belong to this message.
            SetContext(memberName, lineNumber);
            logger.Info(message);
        }

        /// <summary>
        /// 警告ログを出力する
        /// </summary>
        /// <param name="message"></param>
        /// <param name="memberName"></param>
        /// <param name="lineNumber"></param>
        public void LogWarning(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            SetContext(memberName, lineNumber);
            logger.Warn(message);
        }

        /// <summary>
        /// エラーログを出力する
        /// </summary>
        /// <param name="message"></param>
        /// <param name="memberName"></param>
        /// <param name="lineNumber"></param>
        public void LogError(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            SetContext(memberName, lineNumber);
            logger.Error(message);
        }
    }
}
