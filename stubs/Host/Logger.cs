// Stand-in for the host's trace logger: named trace modules (Dazzle.Logger) and the supportability
// log helpers (Dazzle.Log); each call writes one line "[Module] Level: message" to standard error.
using System;
using Dazzle.Logger;

namespace Dazzle.Logger
{
    public enum TraceKind
    {
        TraceVerbose
    }

    /// <summary>
    /// One named trace channel. Every method writes a single line to standard error.
    /// </summary>
    public class TraceModule
    {
        internal TraceModule(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public void Trace(string message)
        {
            Write("Trace", message);
        }

        public void Trace(string format, params object[] args)
        {
            string message;
            try
            {
                message = string.Format(format, args);
            }
            catch (FormatException)
            {
                message = format + " " + string.Join(", ", args);
            }

            Write("Trace", message);
        }

        public void Trace(TraceKind kind, string message)
        {
            Write(kind.ToString(), message);
        }

        public void Error(string message)
        {
            Write("Error", message);
        }

        public void Error(Exception ex, string message)
        {
            Write("Error", message + " " + ex);
        }

        public void Error(string message, Exception ex)
        {
            Write("Error", message + " " + ex);
        }

        public void AOLogUserActivityInfo(string message)
        {
            Write("UserActivityInfo", message);
        }

        public void AOLogUserActivityWarning(string message)
        {
            Write("UserActivityWarning", message);
        }

        public void AOLogUserActivityError(string message)
        {
            Write("UserActivityError", message);
        }

        public void AOLogUserActivityFatal(string message)
        {
            Write("UserActivityFatal", message);
        }

        public void AOLogCriticalInfo(string message)
        {
            Write("CriticalInfo", message);
        }

        public void AOLogCriticalError(string message, Exception ex)
        {
            Write("CriticalError", message + " " + ex);
        }

        internal void Write(string level, string message)
        {
            Console.Error.WriteLine("[" + Name + "] " + level + ": " + message);
        }
    }

    /// <summary>
    /// The trace modules the module logs through.
    /// </summary>
    public static class Tracer
    {
        public static readonly TraceModule AccountConfig = new TraceModule("AccountConfig");
        public static readonly TraceModule AccountConfigJS = new TraceModule("AccountConfigJS");
        public static readonly TraceModule AccountMigration = new TraceModule("AccountMigration");
        public static readonly TraceModule Controller = new TraceModule("Controller");
        public static readonly TraceModule DServices = new TraceModule("DServices");
        public static readonly TraceModule GACS = new TraceModule("GACS");
        public static readonly TraceModule Misc = new TraceModule("Misc");
        public static readonly TraceModule SessionRecording = new TraceModule("SessionRecording");
        public static readonly TraceModule UI = new TraceModule("UI");
        public static readonly TraceModule Web = new TraceModule("Web");
        public static readonly TraceModule WebToNativeAccountMigration = new TraceModule("WebToNativeAccountMigration");
    }
}

namespace Dazzle
{
    /// <summary>
    /// Writes to a trace module with the supportability category in front of the message.
    /// </summary>
    public static class Log
    {
        public static void LogErrorWithAOT(this TraceModule module, string category, string message, Exception ex = null)
        {
            module.Write("Error", category + " " + message + (ex == null ? string.Empty : " " + ex));
        }

        public static void LogInfoWithAOT(this TraceModule module, string category, string message)
        {
            module.Write("Info", category + " " + message);
        }
    }
}
