/*
 * Shared data types that carry one scan from detection to output. OsInfo, FrameworkInfo and
 * IisInfo are filled by the detectors and collected in a ScanSnapshot; the report and the plan
 * builder read only that snapshot. A PatchPlan is built for each Vulnerable branch from the
 * snapshot's OS profile and that branch's file version. PackageAcquireResult, SignatureResult and
 * InstallResult hold the outcome of getting, checking and installing a package, each as a success
 * flag plus a message. The types contain no logic beyond string formatting and the
 * HasVulnerability query.
 */
using System;
using System.Collections.Generic;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 操作系统修补档分析结果。<br />
    /// 把「是否可确认」纳入契约，避免构建号合理区间内被静默归入保守档。
    /// </summary>
    public sealed class OsProfileAnalysis
    {
        /// <summary>
        /// Set alongside Reason and Uncertain by OsDetector.Analyze, then copied field by field
        /// into OsInfo.Profile, ProfileReason and IsProfileUncertain.
        /// </summary>
        public OsProfile Profile { get; set; }

        /// <summary>分类依据，恒有值。</summary>
        public string Reason { get; set; }

        /// <summary>
        /// 是否为保守假设。<br />
        /// 独立字段，与 Reason 解耦。
        /// </summary>
        public bool Uncertain { get; set; }
    }

    /// <summary>
    /// 操作系统信息。
    /// </summary>
    public sealed class OsInfo
    {
        /// <summary>
        /// The next four values come straight from the registry key that OsDetector.Detect reads;
        /// the build number decides the profile when DisplayVersion cannot.
        /// </summary>
        public string ProductName { get; set; }
        public string DisplayVersion { get; set; }
        public int CurrentBuild { get; set; }
        public int Ubr { get; set; }
        /// <summary>
        /// Taken from the running environment, not from the registry.
        /// </summary>
        public bool Is64Bit { get; set; }
        public OsProfile Profile { get; set; }

        /// <summary>修补档分类依据，供报告与日志解释判定过程。</summary>
        public string ProfileReason { get; set; }

        /// <summary>修补档是否为保守假设（构建号落在本工具支持区间内但无法精确区分小版本）。</summary>
        public bool IsProfileUncertain { get; set; }

        public override string ToString()
        {
            // Gives a one-line summary for the report, such as "ProductName (24H2) build
            // 26100.1234 [Win11_24H2_25H2_Server2025]"; a null ProductName or DisplayVersion
            // prints as empty.
            return string.Format("{0} ({1}) build {2}.{3} [{4}]",
                ProductName, DisplayVersion, CurrentBuild, Ubr, Profile);
        }
    }

    /// <summary>
    /// 单个 .NET Framework 分支的探测结果。
    /// 同时记录「注册表声称」与「文件系统实际命中」两层事实。
    /// </summary>
    public sealed class FrameworkInfo
    {
        /// <summary>
        /// Checked by the plan builder and the catalog to choose the threshold and the KB.
        /// </summary>
        public FrameworkBranch Branch { get; set; }
        public string DisplayName { get; set; }

        /// <summary>注册表 Release 值；仅 4.x 分支有意义，3.5 为 0。</summary>
        public int Release { get; set; }

        /// <summary>注册表声称的版本（字符串形式，展示用）。</summary>
        public string RegistryVersion { get; set; }

        /// <summary>实际探测到的文件真实版本，找不到则为 null。</summary>
        public string FileVersion { get; set; }

        /// <summary>探测到的权威文件路径，找不到则为 null。</summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 真实版本文件是否读取成功。<br />
        /// 与「文件本来就不存在」物理分离，拒绝用 null 双重含义。
        /// </summary>
        public bool FileVersionReadOk { get; set; }

        /// <summary>文件最近写入时间（UTC）；文件不存在则为 null。</summary>
        public DateTime? FileLastWriteUtc { get; set; }

        /// <summary>风险判定。</summary>
        public RiskLevel Risk { get; set; }

        /// <summary>基线要求的版本（字符串形式，展示用）。</summary>
        public string RequiredVersion { get; set; }

        /// <summary>
        /// 给用户看的判定依据，一句话说清「为什么」。<br />
        /// 这是「科学、让用户满意」的核心：不给黑箱结论。
        /// </summary>
        public string RiskReason { get; set; }

        public override string ToString()
        {
            // A null FileVersion or RequiredVersion prints as empty text here, so this form is
            // only for logs; the report uses its own fallback labels.
            return string.Format("{0}: file={1} required={2} => {3}",
                DisplayName, FileVersion, RequiredVersion, Risk);
        }
    }

    /// <summary>
    /// IIS / ASP.NET 探测结果。<br />
    /// <para>本工具扫描 .NET，但 IIS + .NET 是最常见的受影响组合（公告影响面以此为主），
    /// 故额外探测 IIS 给出专项摘要，不扩大工具职责。只读探测，不修改 IIS 配置。</para>
    /// </summary>
    public sealed class IisInfo
    {
        /// <summary>是否安装 IIS（服务 W3SVC 存在，或安装注册表项存在）。</summary>
        public bool IisInstalled { get; set; }

        /// <summary>ASP.NET 是否已注册到 IIS（aspnet_regiis 注册状态）。</summary>
        public bool AspNetRegistered { get; set; }

        /// <summary>W3SVC 服务状态文本；未安装则为空串。</summary>
        public string W3SvcStatus { get; set; }

        /// <summary>ASP.NET 功能状态（ASP.NET45 / ASP 服务器扩展）；取不到则为空串。</summary>
        public string AspNetFeatureState { get; set; }

        /// <summary>探测依据说明，恒有值。</summary>
        public string Detail { get; set; }
    }

    /// <summary>
    /// 一次完整扫描的快照。<br />
    /// GUI 展示、报告导出、生成修补计划都以它为唯一数据源，保证三者口径一致。
    /// </summary>
    public sealed class ScanSnapshot
    {
        /// <summary>
        /// Stamped with DateTime.UtcNow when the scan finishes, and printed in the report with the
        /// "u" format.
        /// </summary>
        public DateTime ScannedAtUtc { get; set; }
        public string MachineName { get; set; }
        public OsInfo Os { get; set; }
        public IisInfo Iis { get; set; }
        public List<FrameworkInfo> Frameworks { get; set; }

        /// <summary>是否存在任何需要加固的分支。</summary>
        public bool HasVulnerability
        {
            get
            {
                // A null list counts as no vulnerability. Only RiskLevel.Vulnerable counts, so
                // branches marked Unknown or NotInstalled never make this true.
                if (Frameworks == null) return false;
                foreach (FrameworkInfo f in Frameworks)
                    if (f.Risk == RiskLevel.Vulnerable) return true;
                return false;
            }
        }

        /// <summary>
        /// The list starts empty, so a snapshot built with this constructor can be enumerated and
        /// counted before any detection result is assigned.
        /// </summary>
        public ScanSnapshot()
        {
            Frameworks = new List<FrameworkInfo>();
        }
    }

    /// <summary>
    /// 单个产品的修补计划。
    /// </summary>
    public sealed class PatchPlan
    {
        /// <summary>
        /// The next two fields are copied from the branch, so a plan can be shown without its
        /// FrameworkInfo.
        /// </summary>
        public FrameworkBranch Branch { get; set; }
        public string DisplayName { get; set; }

        /// <summary>要达到的基线版本。</summary>
        public string RequiredVersion { get; set; }

        /// <summary>当前文件版本，找不到则为 null。</summary>
        public string CurrentVersion { get; set; }

        /// <summary>所处操作系统产品族的人类可读名称，可为空（如 Unknown 档）。</summary>
        public string OsProfileName { get; set; }

        /// <summary>知识库号，不含「KB」前缀；Unsupported 档为 null。</summary>
        public string KbNumber { get; set; }

        /// <summary>微软官方安装记录页（用户审查入口），永不为空。</summary>
        public string OfficialPageUrl { get; set; }

        /// <summary>微软更新目录搜索链接（编码转义，避免 KB 号被拆解）。</summary>
        public string CatalogSearchUrl { get; set; }

        /// <summary>建议的文件名，便于用户存放；Unsupported 档为 null。</summary>
        public string SuggestedFileName { get; set; }

        /// <summary>打包格式；Unsupported 档为默认值。</summary>
        public PackageKind PackageKind { get; set; }

        /// <summary>是否需要重启。特殊情况（Win11_26H1 的 3.5 安全版）记于 Note。</summary>
        public bool RequiresRestart { get; set; }

        /// <summary>特殊提示，如「26H1 上 3.5 是安全基础包，不是漏洞修补包」。</summary>
        public string Note { get; set; }

        public override string ToString()
        {
            // A null or empty KbNumber, as in out-of-support plans, shows as "-". Otherwise the
            // result is, for example, "<name>  (KB5137282  →  4.8.9366.0)".
            string kb = string.IsNullOrEmpty(KbNumber) ? "-" : "KB" + KbNumber;
            return DisplayName + "  (" + kb + "  →  " + RequiredVersion + ")";
        }
    }

    /// <summary>
    /// 补丁文件获取结果。
    /// </summary>
    public sealed class PackageAcquireResult
    {
        /// <summary>
        /// A simple result record: Success tells whether LocalPath is usable, and Message explains
        /// a failure.
        /// </summary>
        public bool Success { get; set; }
        public string LocalPath { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 补丁签名校验结果。
    /// </summary>
    public sealed class SignatureResult
    {
        /// <summary>
        /// Valid and SignedByMicrosoft are separate flags, so a package can have a valid signature
        /// from another signer.
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>是否由 Microsoft 签名。本工具只把这条作为正常放行依据。</summary>
        public bool SignedByMicrosoft { get; set; }

        public string SignerName { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 安装执行结果。
    /// </summary>
    public sealed class InstallResult
    {
        /// <summary>
        /// Success and RestartRequired are both needed because a successful exit code can still
        /// require a restart.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>安装器退出码；3010 表示成功但需要重启。</summary>
        public int ExitCode { get; set; }

        public bool RestartRequired { get; set; }
        public string Message { get; set; }
    }
}
