/*
 * Starts a child process and waits for it to exit, capturing its output only when it runs without
 * elevation. A start failure becomes a result with Started false instead of an exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>基于 <see cref="Process"/> 的子进程启动实现。</summary>
    public sealed class SystemProcessRunner : IProcessRunner
    {
        public ProcessRunResult Run(string fileName, string arguments, bool verbRunAs)
        {
            ProcessRunResult result = new ProcessRunResult();

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = fileName;
            psi.Arguments = arguments;
            // The runas verb needs shell execution, and shell execution rules out stream
            // redirection. So elevated runs return no output, and only non-elevated runs capture
            // stdout and stderr, with no window.
            psi.UseShellExecute = verbRunAs;
            if (verbRunAs)
            {
                psi.Verb = "runas";
            }
            else
            {
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
            }

            using (Process proc = new Process())
            {
                proc.StartInfo = psi;
                try
                {
                    bool ok = proc.Start();
                    if (!ok)
                    {
                        // When Start returns false, Started stays false and ExitCode stays 0.
                        return result;
                    }
                    result.Started = true;
                    if (!verbRunAs)
                    {
                        // The error stream is drained alongside the output, so a child that
                        // fills either pipe never waits on the other.
                        Task<string> error = proc.StandardError.ReadToEndAsync();
                        result.StandardOutput = proc.StandardOutput.ReadToEnd();
                        result.StandardError = error.GetAwaiter().GetResult();
                    }
                    proc.WaitForExit();
                    // ExitCode is read only after WaitForExit, once the process has ended.
                    result.ExitCode = proc.ExitCode;
                }
                catch (Win32Exception ex)
                {
                    // 用户取消 UAC 等（1223）由上层解释
                    result.ExitCode = ex.NativeErrorCode;
                    result.StandardError = ex.Message;
                }
                catch (Exception ex)
                {
                    // Any other failure maps to -1, with the message in StandardError; Started
                    // stays false if the start itself threw.
                    result.ExitCode = -1;
                    result.StandardError = ex.Message;
                }
            }

            return result;
        }
    }
}
