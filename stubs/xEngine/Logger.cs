// Stand-in for the maker's xEngine.Framework logging (not available here): a small file logger.
using System;
using System.IO;

namespace xEngine.Framework
{
    public enum LL
    {
        None,
        Error,
        Warning,
        Info,
        Debug,
        Debug1,
        Debug2,
        Debug3,
        Debug4,
        Max,
        ALL = Max
    }

    public interface IProvideLoggerContext
    {
        LL MaxLogLevel { get; }
        string CallerName { get; }
        string LogDirectory { get; }
    }

    /// <summary>Writes timestamped lines to LogDirectory/CallerName.log, up to the context's MaxLogLevel.</summary>
    public class Logger
    {
        readonly IProvideLoggerContext m_context;
        readonly object m_lock = new object();

        public Logger(IProvideLoggerContext context)
        {
            m_context = context;
        }

        public void Error(string message) => Write(LL.Error, message);
        public void Warning(string message) => Write(LL.Warning, message);
        public void Info(string message) => Write(LL.Info, message);
        public void Debug4(string message) => Write(LL.Debug4, message);

        void Write(LL level, string message)
        {
            if (level > m_context.MaxLogLevel)
                return;
            lock (m_lock)
            {
                Directory.CreateDirectory(m_context.LogDirectory);
                File.AppendAllText(Path.Combine(m_context.LogDirectory, m_context.CallerName + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }

    public class xLogger
    {
        public static xLogger Instance { get; } = new xLogger();
    }
}
