/*
 * Forwards the CLI utility library's logger callbacks to the GACS tracer, formatting each message
 * as "[file:line] function: message". Fatal and error go through the error-with-AOT path. Info,
 * verbose and AOL go through the info-with-AOT path. Warning goes only to the tracer.
 */
using CtxUtils.CLI;
using Dazzle;
using Dazzle.Logger;
using System.Runtime.Versioning;

namespace AccountConfig.GACS
{
    /// <summary>
    /// Windows-only, so platform analyzers flag calls from other targets.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SimpleLoggerDelegate : ICtxUtilsLoggerDelegateCLI
    {
        public void LogFatal(
        string fileName,
        string functionName,
        string message,
        uint lineNumber)
        {
            // Fatal has no separate level here and is logged exactly as an error.
            Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"[{fileName}:{lineNumber}] {functionName}: {message}");

        }
        public void LogError(string fileName,
        string functionName,
        string message,
        uint lineNumber)
        {
            Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"[{fileName}:{lineNumber}] {functionName}: {message}");
        }

        public void LogWarning(string fileName,
        string functionName,
        string message,
        uint lineNumber)
        {
            // Warnings skip the Log helper and the supportability setting and reach only the
            // tracer.
            Tracer.GACS.Trace($"[{fileName}:{lineNumber}] {functionName}: {message}");
        }

        public void LogInfo(string fileName,
        string functionName,
        string message,
        uint lineNumber)
        {
            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"[{fileName}:{lineNumber}] {functionName}: {message}");
        }

        public void LogVerbose(string fileName,
        string functionName,
        string message,
        uint lineNumber)
        {
            // Verbose is raised to info level and appears wherever info output does.
            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"[{fileName}:{lineNumber}] {functionName}: {message}");

        }



        public void LogAOL(string fileName,
        string functionName,
        string message,
        uint lineNumber)
        {
            // AOL messages are also logged at info level with no marker, so they look like
            // ordinary info lines.
            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"[{fileName}:{lineNumber}] {functionName}: {message}");

        }
    }
}
