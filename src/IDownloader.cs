/*
 * Fetches a URL into a local file, reporting progress as long values.
 */
using System;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface IDownloader
    {
        void DownloadFile(string url, string destinationPath, IProgress<long> progress);
    }
}
