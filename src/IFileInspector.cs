/*
 * File queries: existence, version string and a nullable UTC last-write time.
 */
using System;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    public interface IFileInspector
    {
        bool FileExists(string path);
        string GetFileVersion(string path);
        DateTime? GetLastWriteTimeUtc(string path);
    }
}
