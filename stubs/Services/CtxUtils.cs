// Stand-in for the native utilities library's logging bridge (CtxUtils.CLI): the interface a managed
// logger implements and the one place the host registers it; the GACS client replacement logs through it.
using System.IO;
using System.Runtime.CompilerServices;

namespace CtxUtils.CLI
{
    /// <summary>
    /// Receives the log lines of the native client libraries; every level has the same shape.
    /// </summary>
    public interface ICtxUtilsLoggerDelegateCLI
    {
        void LogFatal(string fileName, string functionName, string message, uint lineNumber);

        void LogError(string fileName, string functionName, string message, uint lineNumber);

        void LogWarning(string fileName, string functionName, string message, uint lineNumber);

        void LogInfo(string fileName, string functionName, string message, uint lineNumber);

        void LogVerbose(string fileName, string functionName, string message, uint lineNumber);

        void LogAOL(string fileName, string functionName, string message, uint lineNumber);
    }

    /// <summary>
    /// Holds the logger the host registered. Without one, the libraries' log lines are dropped.
    /// </summary>
    public static class CtxUtilsLoggerCLI
    {
        private static volatile ICtxUtilsLoggerDelegateCLI loggerDelegate;

        /// <summary>
        /// Registers (or, with null, removes) the logger every later log line goes to.
        /// </summary>
        public static void RegisterLoggerDelegate(ICtxUtilsLoggerDelegateCLI logger)
        {
            loggerDelegate = logger;
        }

        internal static void LogInfo(string message, [CallerMemberName] string functionName = "",
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            loggerDelegate?.LogInfo(Path.GetFileName(filePath), functionName, message, (uint)lineNumber);
        }

        internal static void LogError(string message, [CallerMemberName] string functionName = "",
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            loggerDelegate?.LogError(Path.GetFileName(filePath), functionName, message, (uint)lineNumber);
        }
    }
}
