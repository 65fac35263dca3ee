/*
 * Runs an update package silently through the injected runner: wusa.exe for .msu hotfixes, or the
 * package itself for .exe installers. It then maps the exit code to success, restart required or
 * failure. It checks only that the file exists, not its signature.
 */
using System;
using System.IO;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 执行补丁的安装：选择安装方式 → 启动子进程 → 退出码解释。
    /// </summary>
    public sealed class Installer
    {
        private readonly IProcessRunner _runner;

        public Installer(IProcessRunner runner)
        {
            if (runner == null) throw new ArgumentNullException("runner");
            _runner = runner;
        }

        /// <summary>
        /// 安装指定补丁包。签名校验应在调用前完成；本方法只负责执行安装与解释退出码。
        /// </summary>
        /// <param name="packagePath">补丁包路径（受信任的本地文件）。</param>
        /// <param name="kind">补丁类型，决定使用 wusa 或 exe。</param>
        /// <param name="elevate">是否以管理员权限（runas）启动。</param>
        public InstallResult Install(string packagePath, PackageKind kind, bool elevate)
        {
            InstallResult result = new InstallResult();

            if (string.IsNullOrEmpty(packagePath) || !File.Exists(packagePath))
            {
                result.Success = false;
                result.Message = L.Get("install.notFound") + packagePath;
                return result;
            }

            string fileName;
            string arguments;
            // 判断包类型：.msu → wusa；.exe → 直接以静默参数运行
            string ext = Path.GetExtension(packagePath).ToLowerInvariant();
            // Kind MsuHotFix selects wusa even when the extension is .exe, and the path is quoted
            // so spaces survive. Example: "D:\p\kb.msu" runs wusa.exe "D:\p\kb.msu" /quiet
            // /norestart.
            if (kind == PackageKind.MsuHotFix || ext == ".msu")
            {
                fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wusa.exe");
                arguments = string.Format("\"{0}\" /quiet /norestart", packagePath);
            }
            else if (ext == ".exe")
            {
                // A package with an .exe extension and any other kind runs directly; other
                // extensions are refused before anything starts.
                fileName = packagePath;
                // .NET 安全更新 exe 常见静默参数；若不符可由调用方扩展
                arguments = "/q /norestart";
            }
            else
            {
                result.Success = false;
                result.Message = L.Get("install.unsupported") + ext;
                return result;
            }

            ProcessRunResult run = _runner.Run(fileName, arguments, elevate);
            result.ExitCode = run.ExitCode;

            // UAC 用户取消等（进程未真正执行）
            if (run.ExitCode == 1223)
            {
                // Tested before Started because a cancelled elevation prompt comes back as this
                // code from a start that never happened, and would otherwise get the generic
                // start-failure message.
                result.Success = false;
                result.Message = L.Get("install.uacCancel");
                return result;
            }

            if (!run.Started)
            {
                result.Success = false;
                result.Message = L.Get("install.startFail") + run.StandardError;
                return result;
            }

            // Exit code 0 is plain success; 3010 and 1641 also count as success but set
            // RestartRequired.
            if (run.ExitCode == 0 || run.ExitCode == 3010 || run.ExitCode == 1641)
            {
                result.Success = true;
                result.RestartRequired = (run.ExitCode == 3010 || run.ExitCode == 1641);
                result.Message = (run.ExitCode == 0)
                    ? L.Get("install.success")
                    : L.Get("install.restart");
            }
            else
            {
                result.Success = false;
                // StandardError is null for elevated runs, so the message then holds only the exit
                // code.
                result.Message = L.Format("install.fail", run.ExitCode, run.StandardError);
            }

            return result;
        }
    }
}
