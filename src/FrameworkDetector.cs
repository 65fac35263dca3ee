/*
 * Finds the installed .NET Framework branches from registry values in both the 64-bit and 32-bit
 * views, reads the file version of a representative assembly for each, and rates that version
 * against the patch baseline for the given OS profile. At most two entries come back: one for the
 * 2.0/3.5 branch and one for the 4.x family. The 4.x branch comes from the highest Release value
 * and is then refined by the file version. The risk rating rests on the file version; the registry
 * only decides which branches exist.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 枚举主机上 .NET Framework 的已安装分支，并按「注册表信息 + 程序集文件版本」
    /// 二者进行交叉验证，然后相对当前 OS 的适用基线半年版号判定安全状态。
    /// 依赖经由接口注入，可在无 Windows 的环境中被单元测试覆盖。
    /// </summary>
    public sealed class FrameworkDetector
    {
        /// <summary>.NET 4.x 家族在注册表中的「Release」所处位置。</summary>
        private const string Net4FullKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>NET 2.0/3.5 分支（以 2.0 为代表程序集作文件版本探测）。</summary>
        private const string Net35Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";

        private readonly INetFxRegistryReader _registry;
        private readonly IFileInspector _files;
        private readonly string _windowsDir;

        public FrameworkDetector(INetFxRegistryReader registry, IFileInspector files, string windowsDir)
        {
            if (registry == null) throw new ArgumentNullException("registry");
            if (files == null) throw new ArgumentNullException("files");
            _registry = registry;
            _files = files;
            // 优先使用参数传入的 windowsDir，为空时回退到系统 Windows 目录。
            _windowsDir = string.IsNullOrEmpty(windowsDir)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                : windowsDir;
        }

        /// <summary>扫描并评估所有检测到的 .NET Framework 分支（32/64 位注册表视图均探测）。</summary>
        public List<FrameworkInfo> Detect(OsProfile profile)
        {
            // Treats the profile as certain, so only the profile's own baseline applies.
            return Detect(profile, false);
        }

        /// <summary>
        /// 同 Detect(profile)，额外指定 profile 是否过于宽泛（UncertainProfile）。
        /// 当 profile 不确定时，以保守基线与适用基线中较高者判定风险。
        /// </summary>
        public List<FrameworkInfo> Detect(OsProfile profile, bool uncertainProfile)
        {
            List<FrameworkInfo> found = new List<FrameworkInfo>();

            // 1) .NET 2.0 / 3.5 分支：存在 v3.5 子键且 Install=1 即视为已安装；
            //    以 2.0 的代表程序集 mscorwks.dll 作为文件版本基准。
            bool has35 = false;
            // Stops at the first view whose v3.5 key has Install equal to 1; a key that has no
            // Install value, or any other value, does not count.
            foreach (RegistryViewLite view in BothViews())
            {
                if (_registry.KeyExists(Net35Key, view))
                {
                    int? install = _registry.GetDword(Net35Key, "Install", view);
                    if (install.GetValueOrDefault() == 1) { has35 = true; break; }
                }
            }
            if (has35)
            {
                FrameworkInfo info = new FrameworkInfo();
                info.Branch = FrameworkBranch.Net35;
                info.DisplayName = VersionUtil.DisplayName(FrameworkBranch.Net35);
                info.Release = 0;
                string v35 = null;
                // Takes the Version string from the first view that has a non-empty one; it is
                // stored for display and plays no part in the rating.
                foreach (RegistryViewLite view in BothViews())
                {
                    v35 = _registry.GetString(Net35Key, "Version", view);
                    if (!string.IsNullOrEmpty(v35)) break;
                }
                info.RegistryVersion = v35;
                // Prefers the Framework64 copy and falls back to the 32-bit folder; the fallback
                // path is kept even when that file is missing too, so the file read fails and the
                // rating becomes Unknown.
                info.FilePath = Path.Combine(_windowsDir, "Microsoft.NET", "Framework64", "v2.0.50727", "mscorwks.dll");
                if (!_files.FileExists(info.FilePath))
                {
                    info.FilePath = Path.Combine(_windowsDir, "Microsoft.NET", "Framework", "v2.0.50727", "mscorwks.dll");
                }
                ReadFileVersion(info);
                Evaluate(info, profile, uncertainProfile);
                found.Add(info);
            }

            // 2) .NET 4.x / 4.5+ 分支（v4.0 + v4.5 + v4.7/4.8 家族）：取所有视图中最大的 Release。
            int maxRelease = 0;
            // Takes the highest Release across both views, so only one 4.x entry is produced even
            // if the views disagree; a Release that is 0 or absent in both views means no 4.x
            // entry.
            foreach (RegistryViewLite view in BothViews())
            {
                int? r = _registry.GetDword(Net4FullKey, "Release", view);
                if (r.HasValue && r.Value > maxRelease) maxRelease = r.Value;
            }
            if (maxRelease > 0)
            {
                FrameworkBranch? branch = VersionUtil.ResolveBranchFromRelease(maxRelease);
                // A Release that VersionUtil cannot map to a branch yields no 4.x entry at all,
                // not an Unknown one.
                if (branch.HasValue)
                {
                    FrameworkInfo info = new FrameworkInfo();
                    info.Branch = branch.Value;
                    info.DisplayName = VersionUtil.DisplayName(branch.Value);
                    info.Release = maxRelease;
                    foreach (RegistryViewLite view in BothViews())
                    {
                        info.RegistryVersion = _registry.GetString(Net4FullKey, "Version", view);
                        if (!string.IsNullOrEmpty(info.RegistryVersion)) break;
                    }
                    info.FilePath = Path.Combine(_windowsDir, "Microsoft.NET", "Framework64", "v4.0.30319", "System.Web.dll");
                    if (!_files.FileExists(info.FilePath))
                    {
                        info.FilePath = Path.Combine(_windowsDir, "Microsoft.NET", "Framework", "v4.0.30319", "System.Web.dll");
                    }
                    ReadFileVersion(info);
                    // Must run before Evaluate, because the baseline is looked up by the corrected
                    // branch.
                    CorrectBranchByFileVersion(info);
                    Evaluate(info, profile, uncertainProfile);
                    found.Add(info);
                }
            }

            return found;
        }

        /// <summary>
        /// 读取代表程序集的文件版本与最近写入时间；读取失败时标记 FileVersionReadOk 为 false。
        /// </summary>
        private void ReadFileVersion(FrameworkInfo info)
        {
            // A null or empty version marks the read as failed, which Evaluate turns into Unknown;
            // the last write time is recorded either way.
            string v = _files.GetFileVersion(info.FilePath);
            if (!string.IsNullOrEmpty(v))
            {
                info.FileVersion = v;
                info.FileVersionReadOk = true;
            }
            else
            {
                info.FileVersion = null;
                info.FileVersionReadOk = false;
            }
            // 记录文件最近一次写入时间（UTC）。
            info.FileLastWriteUtc = _files.GetLastWriteTimeUtc(info.FilePath);
        }

        /// <summary>
        /// 依据程序集文件版本修正 4.x 分支：文件版本为 4.8 及以上时，
        /// 结合 Release 与修订号区分 4.8 / 4.8.1，并同步更新 DisplayName。
        /// </summary>
        private static void CorrectBranchByFileVersion(FrameworkInfo info)
        {
            // When Parse returns null, the branch and DisplayName are left unchanged.
            int[] ver = VersionUtil.Parse(info.FileVersion);
            if (ver == null) return;
            int major = ver[0];
            int minor = ver[1];
            // Example: file version 4.8.9032.0 gives a second part of 8 and a third part of 9032,
            // so with a Release below 533320 the third part selects Net481, while 4.8.4700.0 with
            // the same Release gives Net48. Versions whose second part is below 8 keep the branch
            // chosen from Release, but DisplayName is still rebuilt below.
            if (major >= 4 && minor >= 8)
            {
                // 文件次版本号 8 => .NET 4.8 家族；再依 Release 与第三段区分 4.8 / 4.8.1
                if (info.Release >= 533320)
                {
                    info.Branch = FrameworkBranch.Net481;
                }
                else if (ver[2] >= 9000)
                {
                    info.Branch = FrameworkBranch.Net481;
                }
                else
                {
                    info.Branch = FrameworkBranch.Net48;
                }
            }
            // Evaluate 依据 Branch 计算 RequiredVersion，故此处同步维护 DisplayName。
            info.DisplayName = VersionUtil.DisplayName(info.Branch);
        }

        /// <summary>依据文件 FileVersion 与半年基线进行风险判定，写入 info。</summary>
        private static void Evaluate(FrameworkInfo info, OsProfile profile, bool uncertainProfile)
        {
            // The baseline depends on both the profile and the branch; null means the catalog has
            // no entry, and the result is Unknown.
            string required = PatchCatalog.GetRequiredVersion(profile, info.Branch);
            // 宽泛 profile（如 Server-Unknown）下，若保守分支基线更高则以其作为判定基线。
            if (uncertainProfile)
            {
                string conservative = PatchCatalog.GetConservativeRequiredVersion(info.Branch);
                // Example: a required 4.8.4600.0 and a conservative 4.8.4700.0 give 4.8.4700.0; a
                // null profile baseline is replaced by any non-null conservative one.
                if (conservative != null && (required == null || VersionUtil.Compare(conservative, required) > 0))
                    required = conservative;
            }
            info.RequiredVersion = required;

            if (required == null)
            {
                info.Risk = RiskLevel.Unknown;
                info.RiskReason = L.Get("fw.noBaseline");
                return;
            }
            // Checked after the baseline, so a missing baseline is the reason given even when the
            // file also could not be read.
            if (!info.FileVersionReadOk || string.IsNullOrEmpty(info.FileVersion))
            {
                info.Risk = RiskLevel.Unknown;
                info.RiskReason = L.Format("fw.fileReadFail", info.FilePath);
                return;
            }
            try
            {
                // Example: file version 4.8.4600.0 against baseline 4.8.4700.0 is rated
                // Vulnerable; a version that is not lower is rated Safe.
                if (VersionUtil.IsLowerThan(info.FileVersion, required))
                {
                    info.Risk = RiskLevel.Vulnerable;
                    info.RiskReason = L.Format("fw.vulnerable", info.FileVersion, required);
                }
                else
                {
                    info.Risk = RiskLevel.Safe;
                    info.RiskReason = L.Format("fw.safe", info.FileVersion, required);
                }
            }
            catch (ArgumentException ex)
            {
                // A version string that the comparer rejects with ArgumentException gives Unknown
                // instead of ending the whole scan.
                info.Risk = RiskLevel.Unknown;
                info.RiskReason = L.Get("fw.badVersion") + ex.Message;
            }
        }

        /// <summary>32/64 位两种注册表视图。</summary>
        private static RegistryViewLite[] BothViews()
        {
            // The 64-bit view is listed first, so its values win wherever the loops stop at the
            // first hit.
            return new RegistryViewLite[] { RegistryViewLite.Registry64, RegistryViewLite.Registry32 };
        }
    }
}
