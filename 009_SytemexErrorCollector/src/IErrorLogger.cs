/*
 * Declares the three log levels that ErrorLogger implements.
 */
using System.Runtime.CompilerServices;

namespace Sytemex.ErrorCollector
{
    /// <summary>
    /// The caller-info attributes let the compiler fill member and line even when callers hold only
    /// this interface.
    /// </summary>
    public interface IErrorLogger
    {
        void LogInformation(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
        void LogWarning(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
        void LogError(string message, [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0);
    }
}
