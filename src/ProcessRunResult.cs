/*
 * Small shared pieces used by the other classes: a plain record of how a child process ended, a
 * logger that drops every message, and an IProgress adapter that passes each report to a callback.
 */
using System;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>子进程结果（与具体进程实现解耦）。</summary>
    public sealed class ProcessRunResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
        /// <summary>
        /// False when the process never started; ExitCode then holds an error code or stays 0.
        /// </summary>
        public bool Started { get; set; }
    }

    /// <summary>空日志实现（用于不需要日志的场景，如测试）。</summary>
    public sealed class NullLogger : ILogger
    {
        public void Log(string message, LogLevel level)
        {
        }
    }

    /// <summary>
    /// 基于回调函数的进度报告实现，用于在 GUI 侧报进度。
    /// </summary>
    public sealed class DelegateProgress<T> : System.IProgress<T>
    {
        private readonly Action<T> _action;
        public DelegateProgress(Action<T> action)
        {
            _action = action;
        }

        public void Report(T value)
        {
            if (_action != null) _action(value);
        }
    }
}
