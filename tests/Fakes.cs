/*
 * In-test fakes for the host's probes only (registry, files, IIS, child processes), and a faked
 * Windows 10 22H2 machine built from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DotNet.NemesIIS.Hot.Fix.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotNet.NemesIIS.Hot.Fix.Tests
{
    /// <summary>
    /// Looks values up by value name alone and ignores keyPath, so one name under two different
    /// keys shares a single entry.
    /// </summary>
    internal sealed class FakeOsRegistry : IOsRegistryReader
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public string GetString(string keyPath, string valueName)
        {
            string v;
            return Values.TryGetValue(valueName, out v) ? v : null;
        }
        /// <summary>
        /// Parses the stored string; a missing or non-numeric value reads as 0, so after
        /// Values.Clear a scan sees build 0.
        /// </summary>
        public int GetInt(string keyPath, string valueName)
        {
            int i;
            return int.TryParse(GetString(keyPath, valueName), out i) ? i : 0;
        }
    }

    /// <summary>Values keyed by "key|name", seen the same in both views.</summary>
    internal sealed class FakeNetFxRegistry : INetFxRegistryReader
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// The stored object must be a boxed int, or the cast throws; an absent entry gives null.
        /// The view argument plays no part.
        /// </summary>
        public int? GetDword(string keyPath, string valueName, RegistryViewLite view)
        {
            object v;
            return Values.TryGetValue(keyPath + "|" + valueName, out v) ? (int?)(int)v : null;
        }
        public string GetString(string keyPath, string valueName, RegistryViewLite view)
        {
            object v;
            return Values.TryGetValue(keyPath + "|" + valueName, out v) ? (string)v : null;
        }
        /// <summary>
        /// A key exists only if at least one value is stored under it, because the text "keyPath|"
        /// must prefix an entry. A parent key therefore never counts as existing through its
        /// subkeys' values, and an emptied dictionary makes every key absent.
        /// </summary>
        public bool KeyExists(string keyPath, RegistryViewLite view)
        {
            foreach (string k in Values.Keys)
                if (k.StartsWith(keyPath + "|", StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>Files by path; a null version is a file whose version cannot be read.</summary>
    internal sealed class FakeFiles : IFileInspector
    {
        public readonly Dictionary<string, string> Versions = new Dictionary<string, string>();
        /// <summary>
        /// A path stored with a null version still exists; this is how a file whose version cannot
        /// be read is modelled.
        /// </summary>
        public bool FileExists(string path) { return Versions.ContainsKey(path); }
        public string GetFileVersion(string path)
        {
            string v;
            return Versions.TryGetValue(path, out v) ? v : null;
        }
        /// <summary>
        /// Always null: no timestamp is available for any file.
        /// </summary>
        public DateTime? GetLastWriteTimeUtc(string path) { return null; }
    }

    /// <summary>IIS installed with ASP.NET registered.</summary>
    internal sealed class FakeIis : IIisInspector
    {
        /// <summary>
        /// Fixed answers, so every scan sees IIS installed, ASP.NET registered and enabled, and
        /// W3SVC running.
        /// </summary>
        public bool IsIisInstalled() { return true; }
        public bool IsAspNetRegistered() { return true; }
        public string GetW3SvcStatus() { return "Running"; }
        public string GetAspNetFeatureState() { return "Enabled"; }
    }

    /// <summary>
    /// Counts calls and keeps the arguments of the last one, starting nothing. Each call returns
    /// the same Result object, which a test may replace beforehand; verbRunAs is not recorded.
    /// </summary>
    internal sealed class FakeRunner : IProcessRunner
    {
        public ProcessRunResult Result = new ProcessRunResult { Started = true };
        public string FileName, Arguments;
        public int Calls;
        public ProcessRunResult Run(string fileName, string arguments, bool verbRunAs)
        {
            Calls++;
            FileName = fileName;
            Arguments = arguments;
            return Result;
        }
    }

    /// <summary>A Windows 10 22H2 machine with IIS and ASP.NET, .NET 4.8 and 3.5.</summary>
    internal sealed class FakeMachine
    {
        /// <summary>
        /// Root folder handed to ScanService; the file paths below are built under it with the
        /// platform's path separator.
        /// </summary>
        public const string Win = "/win";
        public const string Net4 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        public const string Net35 = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
        public static readonly string SystemWeb64 = Path.Combine(Win, "Microsoft.NET", "Framework64", "v4.0.30319", "System.Web.dll");
        public static readonly string Mscorwks64 = Path.Combine(Win, "Microsoft.NET", "Framework64", "v2.0.50727", "mscorwks.dll");
        /// <summary>
        /// Not set by the constructor; tests add it to reach the 32-bit fallback.
        /// </summary>
        public static readonly string Mscorwks32 = Path.Combine(Win, "Microsoft.NET", "Framework", "v2.0.50727", "mscorwks.dll");

        public readonly FakeOsRegistry Os = new FakeOsRegistry();
        public readonly FakeNetFxRegistry NetFx = new FakeNetFxRegistry();
        public readonly FakeFiles Files = new FakeFiles();
        public readonly FakeIis Iis = new FakeIis();

        /// <summary>
        /// Defaults: build 19045 with display version 22H2; a .NET 4 release of 528372 whose
        /// System.Web.dll is 4.8.4600.0, below the 4.8.4813.0 the scan tests expect; and .NET 3.5
        /// installed, with a 64-bit mscorwks.dll of 2.0.50727.9200. Tests change single values
        /// after construction.
        /// </summary>
        public FakeMachine()
        {
            Os.Values["ProductName"] = "Windows 10 Pro";
            Os.Values["DisplayVersion"] = "22H2";
            Os.Values["CurrentBuild"] = "19045";
            Os.Values["UBR"] = "5371";
            NetFx.Values[Net4 + "|Release"] = 528372;
            NetFx.Values[Net4 + "|Version"] = "4.8.04084";
            NetFx.Values[Net35 + "|Install"] = 1;
            NetFx.Values[Net35 + "|Version"] = "3.5.30729.4926";
            Files.Versions[SystemWeb64] = "4.8.4600.0";
            Files.Versions[Mscorwks64] = "2.0.50727.9200";
        }

        /// <summary>
        /// Builds a fresh ScanService over the shared fakes on each call, so edits to Values or
        /// Versions made before Scan are seen.
        /// </summary>
        public ScanSnapshot Scan()
        {
            return new ScanService(Os, NetFx, Files, Iis, Win).Scan();
        }
    }
}
