/*
 * Holds the patched-version thresholds for each OS profile and framework branch, and turns a
 * profile and branch into a PatchPlan with a KB number and links. GetRequiredVersion and
 * Threshold35 pick the version a branch must reach, and IsOutOfSupport cuts plans short for
 * profiles that get no fix. GetConservativeRequiredVersion gives the strictest threshold for when
 * the profile is uncertain. ValidateAll builds a plan for every profile and branch pair and
 * returns any inconsistencies as localized messages.
 */
using System;
using System.Collections.Generic;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 微软官方补丁目录与基线版本表。
    /// <para>
    /// 目录本身经过自检（见 <see cref="ValidateAll"/>），杜绝静默降级。
    /// </para>
    /// <para>
    /// 数据来源（2026 年 12 月更新）：
    /// learn.microsoft.com/dotnet/framework/release-notes/2026/12-08-december-cumulative-update
    /// 与微软更新目录 KB 号映射。版本阈值是「已修复的下限」：当前版本 ≥ 阈值视为已加固。
    /// </para>
    /// <para>维护提示：每次定期更新时，对照微软 release-notes 核对此表是否有新版本阈值。</para>
    /// </summary>
    public static class PatchCatalog
    {
        /// <summary>.NET 4.6.2 / 4.7 / 4.7.1 / 4.7.2 修复后的统一目标版本。</summary>
        public const string Threshold47 = "4.7.4152.0";

        /// <summary>.NET 4.8 修复后的目标版本。</summary>
        public const string Threshold48 = "4.8.4813.0";

        /// <summary>.NET 4.8.1 修复后的目标版本（Windows 11 26H2 以外的系统）。</summary>
        public const string Threshold481 = "4.8.9366.0";

        /// <summary>Windows 11 26H2 的 .NET 4.8.1 基线（文档 4.8.1 基线，非 KB 编号）。</summary>
        public const string Threshold481_26H2 = "4.8.10011.0";

        /// <summary>.NET 3.5 在 Windows 10 21H2/22H2 / Server 2022 上的目标版本。</summary>
        public const string Threshold35_Base = "2.0.50727.9192";

        /// <summary>.NET 3.5 在 Windows 10 1809 / Server 2019 上的目标版本。</summary>
        public const string Threshold35_1809 = "2.0.50727.9077";

        /// <summary>.NET 3.5 在 Windows 10 1607 / Server 2016 上的目标版本。</summary>
        public const string Threshold35_1607 = "2.0.50727.8990";

        /// <summary>本次更新的微软发布说明页（12 月）。</summary>
        private const string UpdateNotesRoot =
            "https://learn.microsoft.com/en-us/dotnet/framework/release-notes/2026/12-08-december-cumulative-update";

        /// <summary>微软更新目录搜索入口。</summary>
        private const string CatalogSearchRoot =
            "https://www.catalog.update.microsoft.com/Search.aspx?q=";

        /// <summary>返回指定操作系统档位下 .NET Framework 3.5 的目标版本。</summary>
        public static string Threshold35(OsProfile profile)
        {
            // Only the 1607 and 1809 profiles have their own 3.5 threshold. Every other profile,
            // Unknown and the Windows 11 ones included, gets Threshold35_Base.
            switch (profile)
            {
                case OsProfile.Win10_1607_Server2016: return Threshold35_1607;
                case OsProfile.Win10_1809_Server2019: return Threshold35_1809;
                default: return Threshold35_Base;
            }
        }

        /// <summary>
        /// 返回指定操作系统下某分支的目标版本。
        /// 4.8.1 在 26H2 使用文档 4.8.1 基线 4.8.10011.0；其他系统沿用 Threshold481。
        /// </summary>
        public static string GetRequiredVersion(OsProfile profile, FrameworkBranch branch)
        {
            // 4.6.2 through 4.7.2 share one threshold. A branch value not listed returns null,
            // which BuildPlan treats as "no plan" and ValidateAll reports as a missing baseline.
            switch (branch)
            {
                case FrameworkBranch.Net35: return Threshold35(profile);
                case FrameworkBranch.Net462:
                case FrameworkBranch.Net47:
                case FrameworkBranch.Net471:
                case FrameworkBranch.Net472: return Threshold47;
                case FrameworkBranch.Net48: return Threshold48;
                case FrameworkBranch.Net481:
                    // For 4.8.1 the threshold depends on the profile: 4.8.10011.0 on 26H2 and
                    // 4.8.9366.0 everywhere else.
                    return profile == OsProfile.Win11_26H2 ? Threshold481_26H2 : Threshold481;
                default: return null;
            }
        }

        /// <summary>截至 2026 年 12 月安全更新，下列产品族不再提供 .NET 修复。</summary>
        public static bool IsOutOfSupport(OsProfile profile)
        {
            // Unknown is not included: a machine whose profile could not be identified gets the
            // plan without a KB and the unknown-OS note from BuildPlan's default branch.
            return profile == OsProfile.Win11_21H2
                || profile == OsProfile.Win11_22H2
                || profile == OsProfile.Win11_23H2
                || profile == OsProfile.LegacyUnsupported;
        }

        /// <summary>按架构分支的保守阈值（保守假设，见 FrameworkDetector 注释）。</summary>
        public static string GetConservativeRequiredVersion(FrameworkBranch branch)
        {
            // Each branch gets the highest threshold it has on any profile: Threshold481_26H2 for
            // 4.8.1, and 9192 for 3.5, which is above 9077 and 8990. A version that passes this
            // check therefore passes on every profile.
            switch (branch)
            {
                case FrameworkBranch.Net35: return Threshold35_Base;
                case FrameworkBranch.Net462:
                case FrameworkBranch.Net47:
                case FrameworkBranch.Net471:
                case FrameworkBranch.Net472: return Threshold47;
                case FrameworkBranch.Net48: return Threshold48;
                case FrameworkBranch.Net481: return Threshold481_26H2;
                default: return null;
            }
        }

        /// <summary>
        /// 构建修补计划。
        /// 按「操作系统档位 + 框架分支」查表，返回该产品应安装的 KB。
        /// </summary>
        public static PatchPlan BuildPlan(OsProfile profile, FrameworkBranch branch, string currentVersion)
        {
            // No threshold means no plan. FixPlanBuilder skips null results.
            string required = GetRequiredVersion(profile, branch);
            if (required == null) return null;

            // Fields shared by every outcome are set first. OfficialPageUrl starts as the release
            // notes page, so it is never empty even when no KB is assigned.
            PatchPlan plan = new PatchPlan();
            plan.Branch = branch;
            plan.DisplayName = VersionUtil.DisplayName(branch);
            plan.RequiredVersion = required;
            plan.CurrentVersion = currentVersion;
            plan.OsProfileName = OsDetector.ProfileName(profile);
            plan.OfficialPageUrl = UpdateNotesRoot;
            plan.RequiresRestart = true;
            plan.Note = string.Empty;

            // Out-of-support profiles return here with no KB, catalog link or file name, and with
            // RequiresRestart cleared. Because of this early return, those profiles never reach
            // the switch below.
            if (IsOutOfSupport(profile))
            {
                plan.KbNumber = null;
                plan.CatalogSearchUrl = null;
                plan.SuggestedFileName = null;
                plan.RequiresRestart = false;
                plan.Note = L.Get("patch.note.unsupported");
                return plan;
            }

            string kb;
            // The KB depends on the profile and, for some profiles, on the branch. For example, on
            // 1809, 3.5 and 4.7.2 get 5137290 and every other branch gets 5137289.
            switch (profile)
            {
                case OsProfile.Win10_1607_Server2016:
                    // On 1607, only 4.8 has its own KB; 3.5 and the 4.6.2–4.7.2 group share the
                    // other one.
                    kb = branch == FrameworkBranch.Net48 ? "5137295" : "5134786";
                    break;
                case OsProfile.Win10_1809_Server2019:
                    kb = (branch == FrameworkBranch.Net35 || branch == FrameworkBranch.Net472)
                        ? "5137290" : "5137289";
                    break;
                case OsProfile.Win10_21H2:
                case OsProfile.Win10_22H2:
                    // On Windows 10 21H2/22H2, only 4.8.1 is split out; the other branches share
                    // one KB.
                    kb = branch == FrameworkBranch.Net481 ? "5137285" : "5137288";
                    break;
                case OsProfile.Win11_21H2:
                case OsProfile.Win11_22H2:
                case OsProfile.Win11_23H2:
                case OsProfile.Win11_24H2_25H2_Server2025:
                    kb = "5137282";
                    break;
                case OsProfile.Server2022:
                    kb = branch == FrameworkBranch.Net481 ? "5137284" : "5137287";
                    break;
                case OsProfile.Win11_26H1:
                    kb = branch == FrameworkBranch.Net35 ? "5138063" : "5137297";
                    // On 26H1, 3.5 gets both a separate KB and an explanatory note. Other branches
                    // keep the empty Note set above.
                    if (branch == FrameworkBranch.Net35) plan.Note = L.Get("patch.note.26h1");
                    break;
                case OsProfile.Win11_26H2:
                    // 26H2 uses one KB for every branch, and the note is always attached.
                    kb = "5137299";
                    plan.Note = L.Get("patch.note.26h2");
                    break;
                default:
                    // A profile not listed leaves the KB null, so the block below is skipped and
                    // only the release notes link remains.
                    kb = null;
                    plan.Note = L.Get("patch.note.unknown");
                    break;
            }

            plan.KbNumber = kb;
            // The links and file name are filled in only when a KB exists. Escaping "KB" + kb
            // keeps the search term as one query value; for example, KB5137282 becomes the query
            // "KB5137282" and the file name "KB5137282.msu".
            if (!string.IsNullOrEmpty(kb))
            {
                plan.OfficialPageUrl = "https://support.microsoft.com/help/" + kb;
                plan.CatalogSearchUrl = CatalogSearchRoot + Uri.EscapeDataString("KB" + kb);
                plan.SuggestedFileName = "KB" + kb + ".msu";
            }
            // PackageKind is set on every plan that gets past the support check, including one
            // with a null KB.
            plan.PackageKind = PackageKind.MsuHotFix;
            return plan;
        }

        /// <summary>
        /// 目录自检。
        /// 阈值缺失、表项错位、卫生边界超出校验范围
        /// 都在此暴露，绝不静默放过。
        /// </summary>
        public static List<string> ValidateAll()
        {
            // An empty list means the catalog passed; callers decide what to do with the messages.
            List<string> errors = new List<string>();

            // Every value of both enums is checked, so a newly added profile or branch without a
            // table entry shows up here.
            OsProfile[] profiles = (OsProfile[])Enum.GetValues(typeof(OsProfile));
            FrameworkBranch[] branches = (FrameworkBranch[])Enum.GetValues(typeof(FrameworkBranch));

            foreach (OsProfile p in profiles)
            {
                // Unknown is skipped, so only named profiles go through the per-pair checks.
                if (p == OsProfile.Unknown) continue;
                foreach (FrameworkBranch b in branches)
                {
                    // A missing threshold is recorded and the pair is skipped, since BuildPlan
                    // would return null for it anyway.
                    string req = GetRequiredVersion(p, b);
                    if (string.IsNullOrEmpty(req))
                    {
                        errors.Add(L.Format("patch.val.missingBaseline", p, b));
                        continue;
                    }
                    // A threshold that VersionUtil cannot parse is recorded, but the plan check
                    // still runs for that pair.
                    if (VersionUtil.Parse(req) == null)
                        errors.Add(L.Format("patch.val.malformed", p, b, req));

                    // The current version here is only a placeholder: BuildPlan copies it but
                    // never compares it.
                    PatchPlan plan = BuildPlan(p, b, "0.0.0.0");
                    if (plan == null)
                    {
                        errors.Add(L.Format("patch.val.noPlan", p, b));
                        continue;
                    }
                    // Out-of-support plans must have no KB but must have a note; every other
                    // profile's plan must have a KB.
                    if (IsOutOfSupport(p))
                    {
                        if (!string.IsNullOrEmpty(plan.KbNumber))
                            errors.Add(L.Format("patch.val.unsupportedHasKb", p, b));
                        if (string.IsNullOrEmpty(plan.Note))
                            errors.Add(L.Format("patch.val.unsupportedNoNote", p, b));
                    }
                    else if (string.IsNullOrEmpty(plan.KbNumber))
                    {
                        errors.Add(L.Format("patch.val.noKb", p, b));
                    }
                }
            }

            // Spot checks that each profile-specific threshold routes to the right constant.
            if (GetRequiredVersion(OsProfile.Win11_26H2, FrameworkBranch.Net481) != Threshold481_26H2)
                errors.Add(L.Get("patch.val.26h2") + Threshold481_26H2);
            if (GetRequiredVersion(OsProfile.Win11_24H2_25H2_Server2025, FrameworkBranch.Net481) != Threshold481)
                errors.Add(L.Get("patch.val.24h2") + Threshold481);
            if (Threshold35(OsProfile.Win10_1607_Server2016) != Threshold35_1607)
                errors.Add(L.Get("patch.val.1607"));
            if (Threshold35(OsProfile.Win10_1809_Server2019) != Threshold35_1809)
                errors.Add(L.Get("patch.val.1809"));
            if (GetConservativeRequiredVersion(FrameworkBranch.Net481) != Threshold481_26H2)
                errors.Add(L.Get("patch.val.conservative481"));
            // The conservative 4.8.1 value must rank strictly above the regular one (4.8.10011.0
            // against 4.8.9366.0); otherwise the uncertain-profile path would be no stricter than
            // the regular one.
            if (VersionUtil.Compare(GetConservativeRequiredVersion(FrameworkBranch.Net481),
                                    GetRequiredVersion(OsProfile.Win11_24H2_25H2_Server2025, FrameworkBranch.Net481)) <= 0)
                errors.Add(L.Get("patch.val.conservativeTooLow"));

            return errors;
        }
    }
}
