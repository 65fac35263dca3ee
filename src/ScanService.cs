/*
 * ScanService runs the OS, framework and IIS detectors in a fixed order and packs their results
 * into one ScanSnapshot. FixPlanBuilder then turns the snapshot's Vulnerable branches into
 * PatchPlans through PatchCatalog.BuildPlan, using the snapshot's OS profile. All probes are
 * injected through interfaces, and the Windows directory can be overridden.
 */
using System;
using System.Collections.Generic;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 扫描编排。<br />
    /// 初始化操作系统与 .NET 分支探测，返回可展示、可导出、可生成计划的
    /// 一次性快照。
    /// </summary>
    public sealed class ScanService
    {
        /// <summary>
        /// Kept only to be passed on: each Scan call builds new detectors from these probes.
        /// </summary>
        private readonly IOsRegistryReader _osReader;
        private readonly INetFxRegistryReader _netFxReader;
        private readonly IFileInspector _files;
        private readonly IIisInspector _iis;
        private readonly string _windowsDir;

        /// <param name="osReader">操作系统注册表读取器。</param>
        /// <param name="netFxReader">.NET Framework 注册表读取器。</param>
        /// <param name="files">文件系统探针。</param>
        /// <param name="iis">IIS 探针。</param>
        /// <param name="windowsDir">Windows 目录的覆盖路径（测试注入用，生产传 null）。</param>
        public ScanService(IOsRegistryReader osReader, INetFxRegistryReader netFxReader,
                           IFileInspector files, IIisInspector iis,
                           string windowsDir = null)
        {
            // Every probe is required; windowsDir alone may be null, which the parameter docs give
            // as the production value.
            _osReader = osReader ?? throw new ArgumentNullException("osReader");
            _netFxReader = netFxReader ?? throw new ArgumentNullException("netFxReader");
            _files = files ?? throw new ArgumentNullException("files");
            _iis = iis ?? throw new ArgumentNullException("iis");
            _windowsDir = windowsDir;
        }

        /// <summary>执行一次完整扫描并返回快照。</summary>
        public ScanSnapshot Scan()
        {
            // The OS must be detected first because the framework detector needs both the profile
            // and its uncertainty flag to choose thresholds. IIS detection depends on neither.
            OsInfo os = new OsDetector(_osReader).Detect();
            List<FrameworkInfo> frameworks = new FrameworkDetector(_netFxReader, _files, _windowsDir)
                .Detect(os.Profile, os.IsProfileUncertain);
            IisInfo iis = new IisDetector(_iis).Detect();

            // The timestamp is taken after all detectors have finished.
            return new ScanSnapshot
            {
                ScannedAtUtc = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                Os = os,
                Iis = iis,
                Frameworks = frameworks
            };
        }
    }

    /// <summary>
    /// 修补计划生成器。<br />
    /// 只为 <see cref="RiskLevel.Vulnerable"/> 生成计划。
    /// </summary>
    public static class FixPlanBuilder
    {
        /// <summary>为快照中的漏洞分支生成计划；其余风险等级均跳过。</summary>
        public static List<PatchPlan> Build(ScanSnapshot snapshot)
        {
            List<PatchPlan> plans = new List<PatchPlan>();
            // A null snapshot or a null framework list gives an empty list rather than an
            // exception.
            if (snapshot == null || snapshot.Frameworks == null) return plans;

            foreach (FrameworkInfo info in snapshot.Frameworks)
            {
                // Safe, Unknown and NotInstalled branches are all skipped; only Vulnerable gets a
                // plan.
                if (info.Risk != RiskLevel.Vulnerable) continue;
                // The plan uses the machine's profile and the branch's file version, which may be
                // null and is copied into CurrentVersion as it is.
                PatchPlan plan = PatchCatalog.BuildPlan(
                    snapshot.Os.Profile, info.Branch, info.FileVersion);
                // BuildPlan returns null when the branch has no threshold, so such branches add
                // nothing.
                if (plan != null) plans.Add(plan);
            }
            return plans;
        }
    }
}
