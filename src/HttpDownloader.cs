/*
 * Downloads a URL to a file with WebClient, creating the target folder first, and waits for it to
 * end. It passes byte counts to an optional progress sink, ending with the final file length.
 * Errors from the download itself reach the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 基于 <see cref="WebClient"/> 的 HTTP 下载器，带进度回调。
    /// </summary>
    public sealed class HttpDownloader : IDownloader
    {
        public HttpDownloader()
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing the others; a failure
            // is ignored and the download goes ahead with the existing settings.
            try
            {
                // 尽可能启用 TLS 1.2
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception) { }
        }

        public void DownloadFile(string url, string destinationPath, IProgress<long> progress)
        {
            if (string.IsNullOrEmpty(url))
                throw new ArgumentException(L.Get("http.emptyUrl"), "url");

            string dir = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.UserAgent] = "DotNet.NemesIIS.Hot.Fix/1.0";
                if (progress != null)
                {
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        // Reports the running total of bytes received, not the increment.
                        progress.Report(e.BytesReceived);
                    };
                }
                // WebClient raises its progress events only for an asynchronous download, so this
                // one starts on the thread pool, away from any caller's synchronization context,
                // and is waited for here.
                Task.Run(() => wc.DownloadFileTaskAsync(new Uri(url), destinationPath)).GetAwaiter().GetResult();
            }

            // 补一次最终长度进度
            if (progress != null)
            {
                try
                {
                    // A failure while reading the length is swallowed, so a finished download is
                    // not reported as failed.
                    progress.Report(new FileInfo(destinationPath).Length);
                }
                catch (Exception) { }
            }
        }
    }
}
