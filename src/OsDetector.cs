/*
 * Works out which OS patch profile the machine is on. Detect reads four values from the Windows NT
 * CurrentVersion key through the injected reader and passes them to the static Analyze. Analyze
 * checks server products first, then DisplayVersion tokens, then build number ranges. It returns
 * the profile, a localized reason and an uncertainty flag, and OsInfo keeps all three. ProfileName
 * turns a profile into the display text used in plans.
 */
using System;

namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// 操作系统识别器。<br />
    /// 提供者无关：只消费 <see cref="IOsRegistryReader"/>，通过注入读取器，可离网测试。
    /// </summary>
    public sealed class OsDetector
    {
        /// <summary>
        /// The only source of registry data, which is why Detect can run against a fake reader.
        /// </summary>
        private readonly IOsRegistryReader _reader;

        public OsDetector(IOsRegistryReader reader)
        {
            // Rejected here so that Detect never dereferences a null reader.
            if (reader == null) throw new ArgumentNullException("reader");
            _reader = reader;
        }

        /// <summary>
        /// Reads ProductName, DisplayVersion, CurrentBuild and UBR, then classifies them. UBR is
        /// only shown in ToString and never affects the profile.
        /// </summary>
        public OsInfo Detect()
        {
            OsInfo info = new OsInfo();

            info.ProductName = _reader.GetString(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "ProductName");

            info.DisplayVersion = _reader.GetString(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "DisplayVersion");

            info.CurrentBuild = _reader.GetInt(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "CurrentBuild");

            info.Ubr = _reader.GetInt(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "UBR");

            // Comes from the environment rather than the reader, so an injected reader cannot set
            // it.
            info.Is64Bit = Environment.Is64BitOperatingSystem;

            // DisplayVersion is passed on so the token path in Analyze can confirm the version;
            // the UBR is not used.
            OsProfileAnalysis analysis = Analyze(
                info.CurrentBuild, info.ProductName, info.DisplayVersion);
            info.Profile = analysis.Profile;
            info.ProfileReason = analysis.Reason;
            info.IsProfileUncertain = analysis.Uncertain;

            return info;
        }

        /// <summary>
        /// 由构建号与产品名映射到操作系统修补档。<br />
        /// 静态且只消费入参，便于无注册表环境做边界测试。<br />
        /// <para>本方法只返回档位与 <paramref name="reason"/> 文字依据。需要「是否为保守假设」判定请用
        /// <see cref="Analyze"/>（独立的 OsProfileAnalysis.Uncertain，不再靠字符串子串判断）。</para>
        /// </summary>
        public static OsProfile MapProfile(int build, string productName, out string reason)
        {
            // Passes a null DisplayVersion, so only the server check and the build ranges apply.
            // For example, build 26100 with a client product name maps to
            // Win11_24H2_25H2_Server2025.
            OsProfileAnalysis a = Analyze(build, productName, null);
            reason = a.Reason;
            return a.Profile;
        }

        /// <summary>
        /// 由构建号、产品名与 DisplayVersion 映射，返回「档位 + 依据 + 是否可确认」。<br />
        /// <para>先识别 Server 产品族（构建号相近但内核与客户端不同）。</para>
        /// <para>判定优先级：<b>先用 DisplayVersion（操作系统社区版本标识，如 "24H2"）</b>——
        /// 这是微软对操作系统小版本的<b>官方精确断言</b>，足以确认同构建号下的客户端与 Server 产品族
        /// （如 Win11_24H2_25H2_Server2025）。仅 DisplayVersion 无法解读时，才退回构建号区间判定。</para>
        /// </summary>
        public static OsProfileAnalysis Analyze(int build, string productName, string displayVersion)
        {
            // A case-insensitive substring search for "server" anywhere in the product name. A
            // match sends the build to MapServer and ignores DisplayVersion.
            bool isServer = (productName ?? string.Empty).IndexOf(
                "server", StringComparison.OrdinalIgnoreCase) >= 0;
            // Null becomes empty, so a missing DisplayVersion skips the token block and falls
            // through to the build ranges.
            string dv = (displayVersion ?? string.Empty).Trim();

            // One result object serves every non-token branch. Uncertain starts false and is set
            // only where a branch needs it.
            OsProfileAnalysis result = new OsProfileAnalysis();

            if (isServer)
            {
                string serverReason;
                result.Profile = MapServer(build, out serverReason);
                result.Reason = serverReason;
                // For servers, only an Unknown profile is flagged as uncertain; the legacy and
                // named server profiles are treated as settled.
                result.Uncertain = result.Profile == OsProfile.Unknown;
                return result;
            }

            /* 1) 优先 DisplayVersion：最权威，官方文档化量 */
            if (dv.Length > 0)
            {
                // The first matching token wins, in the order written. A DisplayVersion that
                // contains no known token falls through to the build ranges, not to Unknown.
                if (HasToken(dv, "26H2"))      return Certain(OsProfile.Win11_26H2,                "DisplayVersion=" + dv + L.Get("os.dv26H2"));
                if (HasToken(dv, "26H1"))      return Certain(OsProfile.Win11_26H1,                "DisplayVersion=" + dv + L.Get("os.dv26H1"));
                if (HasToken(dv, "25H2") || HasToken(dv, "24H2"))
                                              return Certain(OsProfile.Win11_24H2_25H2_Server2025, "DisplayVersion=" + dv + L.Get("os.dv24H2"));
                if (HasToken(dv, "23H2"))      return Certain(OsProfile.Win11_23H2,                "DisplayVersion=" + dv + L.Get("os.dv23H2"));
                // 22H2 and 21H2 exist on both Windows 10 and Windows 11, so the build splits them
                // at 22000. For example, 22H2 with build 19045 gives Win10_22H2, and with build
                // 22621 gives Win11_22H2.
                if (HasToken(dv, "22H2"))
                {
                    if (build < 22000) return Certain(OsProfile.Win10_22H2, "DisplayVersion=22H2 + " + L.Get("os.build10"));
                    return Certain(OsProfile.Win11_22H2, "DisplayVersion=22H2 + " + L.Get("os.build11"));
                }
                if (HasToken(dv, "21H2"))
                {
                    if (build < 22000) return Certain(OsProfile.Win10_21H2, "DisplayVersion=21H2 + " + L.Get("os.build10"));
                    return Certain(OsProfile.Win11_21H2, "DisplayVersion=21H2 + " + L.Get("os.build11"));
                }
                if (HasToken(dv, "1809")) return Certain(OsProfile.Win10_1809_Server2019, "DisplayVersion=1809");
                if (HasToken(dv, "1607")) return Certain(OsProfile.Win10_1607_Server2016, "DisplayVersion=1607");
                /* 其余 DisplayVersion：落入构建号分支。 */
            }

            /* 2) DV 缺失/无法解读：退回构建号区间 */
            if (build >= 26300)
            {
                // The build checks run from highest to lowest, so the first match is the range the
                // build falls in. At 26300 or above, the profile is 26H2 and Uncertain is set to
                // true.
                result.Profile = OsProfile.Win11_26H2;
                result.Reason = L.Get("os.modernFallback") + build + L.Get("os.conservative26H2");
                result.Uncertain = true;
                return result;
            }
            if (build >= 26100)
            {
                // Builds from 26100 to 26299 map to the shared 24H2/25H2/Server 2025 profile,
                // which is marked as certain.
                result.Profile = OsProfile.Win11_24H2_25H2_Server2025;
                result.Reason = L.Get("os.26100") + " (" + build + ")";
                result.Uncertain = false;
                return result;
            }
            // The remaining ranges leave Uncertain false. For example, 22631 gives Win11_23H2,
            // while 22625 lands in the 22621 branch and gives Win11_22H2.
            if (build >= 22631)            { result.Profile = OsProfile.Win11_23H2;                result.Reason = L.Get("os.22631"); return result; }
            if (build >= 22621)            { result.Profile = OsProfile.Win11_22H2;                result.Reason = L.Get("os.22621"); return result; }
            if (build >= 22000)            { result.Profile = OsProfile.Win11_21H2;                result.Reason = L.Get("os.22000"); return result; }
            if (build >= 19045)            { result.Profile = OsProfile.Win10_22H2;                result.Reason = L.Get("os.19045"); return result; }
            if (build >= 19041)            { result.Profile = OsProfile.Win10_21H2;                result.Reason = L.Get("os.19041"); return result; }
            if (build >= 17763)            { result.Profile = OsProfile.Win10_1809_Server2019;     result.Reason = L.Get("os.17763"); return result; }
            if (build >= 14393)            { result.Profile = OsProfile.Win10_1607_Server2016;     result.Reason = L.Get("os.14393"); return result; }
            // Builds below 14393 are legacy only when they lie within 40 above one of the anchors
            // in IsLegacyBuild; any other build ends as Unknown.
            if (IsLegacyBuild(build))      { result.Profile = OsProfile.LegacyUnsupported;         result.Reason = L.Get("os.legacy") + build; return result; }

            // The reason carries the raw build number so the report can show what could not be
            // mapped.
            result.Profile = OsProfile.Unknown; result.Reason = L.Get("os.unknownBuild") + build;
            return result;
        }

        private static OsProfile MapServer(int build, out string reason)
        {
            // Same top-down scheme as the client ranges. A server at 26100 or above shares the
            // client 24H2/25H2 profile, and builds from 20348 to 26099 map to Server2022.
            if (build >= 26100) { reason = L.Get("os.server.ge26100"); return OsProfile.Win11_24H2_25H2_Server2025; }
            if (build >= 20348) { reason = L.Get("os.server.20348");   return OsProfile.Server2022; }
            if (build >= 17763) { reason = L.Get("os.server.17763");   return OsProfile.Win10_1809_Server2019; }
            if (build >= 14393) { reason = L.Get("os.server.14393");   return OsProfile.Win10_1607_Server2016; }
            if (IsLegacyBuild(build)) { reason = L.Get("os.legacy") + build; return OsProfile.LegacyUnsupported; }
            reason = L.Get("os.server.unknown") + build;
            return OsProfile.Unknown;
        }

        private static bool IsLegacyBuild(int build)
        {
            // True only when the build lies in one of four windows, each starting at its anchor
            // and reaching 40 above it.
            return Near(build, 6001) || Near(build, 7601)
                || Near(build, 9200) || Near(build, 9600);
        }

        // 随 MS 累积更新增长的构建号，允许约 40 的正向漂移
        private static bool Near(int build, int anchor)
        {
            // Inclusive on both ends: for anchor 9600, builds 9600 to 9640 match and 9641 does
            // not.
            return build >= anchor && build <= anchor + 40;
        }

        private static OsProfileAnalysis Certain(OsProfile profile, string reason)
        {
            // Used only by the DisplayVersion path, whose matches always count as confirmed.
            return new OsProfileAnalysis { Profile = profile, Reason = reason, Uncertain = false };
        }

        // DisplayVersion 子串匹配年份段，避免 24H1 命中 24H2、21H1 命中 21H2 等误匹配。
        private static bool HasToken(string dv, string token)
        {
            // The case-insensitive match must not touch a digit on either side. "24H2" matches at
            // index 0 with nothing after it, while "1809" inside "18090" fails because a digit
            // follows it. Only the first occurrence is checked.
            int i = dv.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            bool leftBoundary = i == 0 || !char.IsDigit(dv[i - 1]);
            int end = i + token.Length;
            bool rightBoundary = end >= dv.Length || !char.IsDigit(dv[end]);
            return leftBoundary && rightBoundary;
        }

        /// <summary>
        /// Gives the text shown as OsProfileName in a plan. The Windows 11 21H2, 22H2 and 23H2
        /// profiles carry a localized tag, and Unknown or any unlisted value falls to the default
        /// label.
        /// </summary>
        public static string ProfileName(OsProfile profile)
        {
            switch (profile)
            {
                case OsProfile.Win10_1607_Server2016: return "Windows 10 1607 / Server 2016";
                case OsProfile.Win10_1809_Server2019: return "Windows 10 1809 / Server 2019";
                case OsProfile.Win10_21H2: return "Windows 10 21H2";
                case OsProfile.Win10_22H2: return "Windows 10 22H2";
                case OsProfile.Win11_21H2: return "Windows 11 21H2 (" + L.Get("os.eolTag") + ")";
                case OsProfile.Win11_22H2: return "Windows 11 22H2 (" + L.Get("os.eolTag") + ")";
                case OsProfile.Win11_23H2: return "Windows 11 23H2 (" + L.Get("os.eolTag") + ")";
                case OsProfile.Win11_24H2_25H2_Server2025: return "Windows 11 24H2/25H2 / Server 2025";
                case OsProfile.Win11_26H1: return "Windows 11 26H1";
                case OsProfile.Win11_26H2: return "Windows 11 26H2";
                case OsProfile.Server2022: return "Windows Server 2022";
                case OsProfile.LegacyUnsupported: return L.Get("os.legacyName");
                default: return L.Get("os.unknown");
            }
        }
    }
}
