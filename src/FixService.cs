/*
 * Gets an update package to a local path, checks its signature and installs it, handing each step
 * to the injected downloader, a private SignatureVerifier and a new Installer built around the
 * injected runner. Acquire turns every failure into a result with Success false instead of
 * throwing. Install does not check signatures, so callers should pass it only a file that
 * VerifySignature accepted.
 */
using System;
using System.IO;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 高层编排服务：获取补丁包、校验签名、安装补丁。
    /// </summary>
    public sealed class FixService
    {
        private readonly IDownloader _downloader;
        private readonly IProcessRunner _runner;
        private readonly SignatureVerifier _verifier;

        public FixService(IDownloader downloader, IProcessRunner runner)
        {
            _downloader = downloader ?? throw new ArgumentNullException("downloader");
            _runner = runner ?? throw new ArgumentNullException("runner");
            _verifier = new SignatureVerifier();
        }

        /// <summary>判断来源是否为本地文件路径。</summary>
        public static bool IsLocalFile(string source)
        {
            // Any absolute http or https URI counts as remote even if a file of that name exists;
            // everything else, including file URIs and plain paths, counts as local only if the
            // file exists.
            if (string.IsNullOrWhiteSpace(source)) return false;
            Uri uri;
            if (Uri.TryCreate(source, UriKind.Absolute, out uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    return false;
            }
            return File.Exists(source);
        }

        /// <summary>
        /// 获取补丁包到 destinationPath：为 URL 则用 HTTP 下载（带进度报告），为本地路径则复制。
        /// </summary>
        public PackageAcquireResult Acquire(string source, string destinationPath, IProgress<long> progress)
        {
            PackageAcquireResult result = new PackageAcquireResult();
            try
            {
                // Both the copy and the download need the destination's folder.
                string dir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (IsLocalFile(source))
                {
                    // Comparing full paths without regard to case skips copying a file onto
                    // itself, which File.Copy would reject; a different existing destination is
                    // overwritten.
                    if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destinationPath), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(source, destinationPath, true);
                    }
                    result.Success = true;
                    result.LocalPath = destinationPath;
                    result.Message = L.Get("fix.local") + source;
                }
                else
                {
                    Uri uri;
                    // A local path that does not exist also ends up here: "C:\x.msu" parses as a
                    // file URI, so it is reported as an unknown source rather than as a missing
                    // file.
                    if (!Uri.TryCreate(source, UriKind.Absolute, out uri)
                        || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    {
                        result.Success = false;
                        result.Message = L.Get("fix.unknownSource") + source;
                        return result;
                    }

                    _downloader.DownloadFile(source, destinationPath, progress);
                    result.Success = true;
                    result.LocalPath = destinationPath;
                    result.Message = L.Get("fix.remote") + source;
                }
            }
            catch (Exception ex)
            {
                // Copy, folder and download errors all end here, so callers always get a result
                // and never an exception.
                result.Success = false;
                result.Message = L.Get("fix.acquireFail") + ex.Message;
            }
            return result;
        }

        /// <summary>校验补丁包的 Authenticode 数字签名。</summary>
        public SignatureResult VerifySignature(string path)
        {
            return _verifier.Verify(path);
        }

        /// <summary>执行补丁安装。</summary>
        public InstallResult Install(string path, PackageKind kind, bool elevate)
        {
            // A new Installer is made for each call; it holds only the runner, so no state carries
            // over between installs.
            return new Installer(_runner).Install(path, kind, elevate);
        }
    }
}
