/*
 * Renders a ScanSnapshot as localized plain text in fixed sections: host and time, OS, IIS, each
 * framework branch, and a conclusion. Every label comes from L.Get, and the data comes only from
 * the snapshot. RiskText maps risk levels to the tags shown next to each branch.
 */
using System.Text;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 扫描报告生成器。<br />
    /// 输出「判定依据与证据」而非建议。
    /// </summary>
    public static class ReportGenerator
    {
        /// <summary>把快照渲染为纯文本报告。</summary>
        public static string Generate(ScanSnapshot snapshot)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(L.Get("report.title"));
            sb.AppendLine("========================================");
            sb.AppendLine(L.Get("report.host") + snapshot.MachineName);
            // The "u" format writes the UTC time as yyyy-MM-dd HH:mm:ssZ.
            sb.AppendLine(L.Get("report.time") + snapshot.ScannedAtUtc.ToString("u"));
            sb.AppendLine();

            sb.AppendLine(L.Get("report.section.os"));
            sb.AppendLine("  " + snapshot.Os?.ToString());
            sb.AppendLine(L.Get("report.profileReason") + snapshot.Os.ProfileReason);
            // Two warnings can appear under the OS section: the uncertainty line when the profile
            // was a conservative guess, and the unsupported line for every profile in
            // IsOutOfSupport.
            if (snapshot.Os.IsProfileUncertain)
                sb.AppendLine(L.Get("report.profileUncertain"));
            if (PatchCatalog.IsOutOfSupport(snapshot.Os.Profile))
                sb.AppendLine(L.Get("report.osUnsupported"));
            sb.AppendLine();

            sb.AppendLine(L.Get("report.section.iis"));
            // The two booleans are rendered as localized yes/no text; W3SvcStatus and Detail are
            // printed as stored.
            sb.AppendLine(L.Get("report.iisInstalled") + (snapshot.Iis.IisInstalled ? L.Get("text.yes") : L.Get("text.no")));
            sb.AppendLine(L.Get("report.aspRegistered") + (snapshot.Iis.AspNetRegistered ? L.Get("text.yes") : L.Get("text.no")));
            sb.AppendLine(L.Get("report.w3svc") + snapshot.Iis.W3SvcStatus);
            sb.AppendLine("  " + snapshot.Iis.Detail);
            sb.AppendLine();

            sb.AppendLine(L.Get("report.section.framework"));
            // An empty list prints a single notice instead of branch entries.
            if (snapshot.Frameworks.Count == 0)
            {
                sb.AppendLine(L.Get("report.noFramework"));
            }
            else
            {
                foreach (FrameworkInfo f in snapshot.Frameworks)
                {
                    sb.AppendLine("  - " + f.DisplayName + "  [" + RiskText(f.Risk) + "]");
                    // A null FileVersion shows the "unreadable" label, and a null FilePath leaves
                    // the parentheses empty.
                    sb.AppendLine(L.Get("report.fileVersion") + (f.FileVersion ?? L.Get("text.unreadable"))
                        + "  (" + f.FilePath + ")");
                    // Release is always printed as a number, so 3.5 shows 0 here.
                    sb.AppendLine(L.Get("report.registryRelease") + f.Release + L.Get("report.registryVersion")
                        + (f.RegistryVersion ?? L.Get("text.none")));
                    sb.AppendLine(L.Get("report.required") + (f.RequiredVersion ?? L.Get("text.none")));
                    sb.AppendLine(L.Get("report.verdict") + f.RiskReason);
                }
            }
            sb.AppendLine();

            sb.AppendLine(L.Get("report.section.conclusion"));
            // The conclusion follows HasVulnerability, so it shows the "safe" text whenever no
            // branch is Vulnerable, including when branches are Unknown or NotInstalled.
            sb.AppendLine(snapshot.HasVulnerability
                ? L.Get("report.vulnerable")
                : L.Get("report.safe"));
            sb.AppendLine();
            sb.AppendLine(L.Get("report.note"));

            return sb.ToString();
        }

        /// <summary>把风险枚举转成报告里的文字标签。</summary>
        public static string RiskText(RiskLevel risk)
        {
            // A risk value without a label falls back to its enum name.
            switch (risk)
            {
                case RiskLevel.Safe: return L.Get("risk.safe");
                case RiskLevel.Vulnerable: return L.Get("risk.vulnerable");
                case RiskLevel.Unknown: return L.Get("risk.unknown");
                case RiskLevel.NotInstalled: return L.Get("risk.notInstalled");
                default: return risk.ToString();
            }
        }
    }
}
