/*
 * Tests the full scan of the default FakeMachine and OsDetector.Analyze's mapping of build,
 * product name and display version to a profile. It also tests the .NET 4 release-to-branch table
 * and FrameworkDetector run directly against altered fakes. Each test builds its own FakeMachine
 * and changes single registry or file values to steer detection.
 */
using System.Linq;
using DotNet.NemesIIS.Hot.Fix.Core;
using Xunit;

namespace DotNet.NemesIIS.Hot.Fix.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanOfWindows10_22H2FindsTheVulnerable48Branch()
        {
            L.Language = AppLanguage.English;
            ScanSnapshot snap = new FakeMachine().Scan();

            // 4.8.4600.0 is below the required 4.8.4813.0, so 4.8 is vulnerable. IIS counts as
            // exposed because FakeIis reports it installed, registered and running.
            Assert.Equal(OsProfile.Win10_22H2, snap.Os.Profile);
            FrameworkInfo net48 = snap.Frameworks.Single(f => f.Branch == FrameworkBranch.Net48);
            Assert.Equal(RiskLevel.Vulnerable, net48.Risk);
            Assert.Equal("4.8.4813.0", net48.RequiredVersion);
            Assert.Equal(RiskLevel.Safe, snap.Frameworks.Single(f => f.Branch == FrameworkBranch.Net35).Risk);
            Assert.Equal(L.Get("iis.detail.exposed"), snap.Iis.Detail);
            Assert.True(snap.HasVulnerability);
        }

        /// <summary>
        /// On servers the build picks the profile, and an unrecognised server build is Unknown and
        /// uncertain. On clients the build, not the "Windows 10" product name, separates 10 from
        /// 11: 22621 with 22H2 is Windows 11. Tokens match regardless of case ("26h2"), and "122H2"
        /// is not read as 22H2. Build 26300 with no display version is uncertain, but 26299 with an
        /// empty one is not. Every result carries a reason.
        /// </summary>
        [Theory]
        [InlineData(20348, "Windows Server 2022 Datacenter", "21H2", OsProfile.Server2022, false)]
        [InlineData(26100, "Windows Server 2025 Standard", null, OsProfile.Win11_24H2_25H2_Server2025, false)]
        [InlineData(14393, "Windows Server 2016", null, OsProfile.Win10_1607_Server2016, false)]
        [InlineData(9600, "Windows Server 2012 R2", null, OsProfile.LegacyUnsupported, false)]
        [InlineData(12000, "Windows Server", null, OsProfile.Unknown, true)]
        [InlineData(19045, "Windows 10 Pro", "22H2", OsProfile.Win10_22H2, false)]
        [InlineData(22621, "Windows 10 Pro", "22H2", OsProfile.Win11_22H2, false)]
        [InlineData(19044, "Windows 10 Pro", "21H2", OsProfile.Win10_21H2, false)]
        [InlineData(22000, "Windows 10 Pro", "21H2", OsProfile.Win11_21H2, false)]
        [InlineData(26100, "Windows 10 Pro", "25H2", OsProfile.Win11_24H2_25H2_Server2025, false)]
        [InlineData(28000, "Windows 10 Pro", "26H1", OsProfile.Win11_26H1, false)]
        [InlineData(26300, "Windows 10 Pro", "26h2", OsProfile.Win11_26H2, false)]
        [InlineData(17763, "Windows 10 Pro", "122H2", OsProfile.Win10_1809_Server2019, false)]
        [InlineData(26300, "Windows 10 Pro", null, OsProfile.Win11_26H2, true)]
        [InlineData(26299, "Windows 10 Pro", "", OsProfile.Win11_24H2_25H2_Server2025, false)]
        [InlineData(22631, "Windows 10 Pro", null, OsProfile.Win11_23H2, false)]
        [InlineData(22625, "Windows 10 Pro", null, OsProfile.Win11_22H2, false)]
        [InlineData(19041, "Windows 10 Pro", null, OsProfile.Win10_21H2, false)]
        [InlineData(7641, "Windows 7", null, OsProfile.LegacyUnsupported, false)]
        [InlineData(9641, "Windows 8.1", null, OsProfile.Unknown, false)]
        [InlineData(10240, "Windows 10 Pro", null, OsProfile.Unknown, false)]
        public void AnalyzeMapsServersTokensAndBuilds(int build, string product, string dv, OsProfile expected, bool uncertain)
        {
            OsProfileAnalysis a = OsDetector.Analyze(build, product, dv);
            Assert.Equal(expected, a.Profile);
            Assert.Equal(uncertain, a.Uncertain);
            Assert.False(string.IsNullOrEmpty(a.Reason));
        }

        [Theory]
        [InlineData(533320, FrameworkBranch.Net481)]
        [InlineData(528040, FrameworkBranch.Net48)]
        [InlineData(461808, FrameworkBranch.Net472)]
        [InlineData(461308, FrameworkBranch.Net471)]
        [InlineData(460798, FrameworkBranch.Net47)]
        [InlineData(394802, FrameworkBranch.Net462)]
        public void ReleaseResolvesToItsBranch(int release, FrameworkBranch branch)
        {
            Assert.Equal(branch, VersionUtil.ResolveBranchFromRelease(release));
        }

        [Fact]
        public void ReleaseBelow462GivesNoBranchAndNo4xEntry()
        {
            // 394801 is one below the 394802 that resolves to Net462, so it gives no branch, and
            // the scan then lists only .NET 3.5.
            Assert.Null(VersionUtil.ResolveBranchFromRelease(394801));
            var m = new FakeMachine();
            m.NetFx.Values[FakeMachine.Net4 + "|Release"] = 394801;
            Assert.DoesNotContain(m.Scan().Frameworks, f => f.Branch != FrameworkBranch.Net35);
        }

        /// <summary>
        /// Runs the detector directly so profile and uncertainty can be chosen; Single fails the
        /// test unless exactly one non-3.5 entry comes back.
        /// </summary>
        private static FrameworkInfo Detect4x(FakeMachine m, OsProfile profile, bool uncertain)
        {
            return new FrameworkDetector(m.NetFx, m.Files, FakeMachine.Win)
                .Detect(profile, uncertain).Single(f => f.Branch != FrameworkBranch.Net35);
        }

        [Fact]
        public void FileVersionMoves48To481()
        {
            L.Language = AppLanguage.English;
            var m = new FakeMachine();
            // The registry release still says 4.8 (528372), but a System.Web.dll of 4.8.9032.0
            // makes the detector report 4.8.1 with its threshold.
            m.Files.Versions[FakeMachine.SystemWeb64] = "4.8.9032.0";
            FrameworkInfo info = Detect4x(m, OsProfile.Win10_22H2, false);
            Assert.Equal(FrameworkBranch.Net481, info.Branch);
            Assert.Equal(".NET Framework 4.8.1", info.DisplayName);
            Assert.Equal(PatchCatalog.Threshold481, info.RequiredVersion);
        }

        [Fact]
        public void UncertainProfileTakesTheStricterBaseline()
        {
            var m = new FakeMachine();
            // With a certain profile, 4.8.9400.0 meets the baseline. Marked uncertain, the
            // stricter 4.8.10011.0 applies, and the same file is vulnerable.
            m.NetFx.Values[FakeMachine.Net4 + "|Release"] = 533320;
            m.Files.Versions[FakeMachine.SystemWeb64] = "4.8.9400.0";
            Assert.Equal(RiskLevel.Safe, Detect4x(m, OsProfile.Win11_24H2_25H2_Server2025, false).Risk);
            FrameworkInfo strict = Detect4x(m, OsProfile.Win11_24H2_25H2_Server2025, true);
            Assert.Equal("4.8.10011.0", strict.RequiredVersion);
            Assert.Equal(RiskLevel.Vulnerable, strict.Risk);
        }

        [Theory]
        [InlineData(null, "fw.fileReadFail")]
        [InlineData("4.8.x", "fw.badVersion")]
        public void UnreadableOrMalformedFileVersionIsUnknown(string version, string reasonKey)
        {
            L.Language = AppLanguage.English;
            var m = new FakeMachine();
            // null keeps the file present but unreadable, while "4.8.x" fails parsing. Only the
            // first eight characters of the localized reason are compared, so the reason may carry
            // detail after them.
            m.Files.Versions[FakeMachine.SystemWeb64] = version;
            FrameworkInfo info = Detect4x(m, OsProfile.Win10_22H2, false);
            Assert.Equal(RiskLevel.Unknown, info.Risk);
            Assert.StartsWith(L.Get(reasonKey).Substring(0, 8), info.RiskReason);
        }

        [Fact]
        public void Net35FallsBackToThe32BitFolder()
        {
            var m = new FakeMachine();
            // With only the 32-bit mscorwks.dll present, its path is used, and 2.0.50727.9000
            // rates vulnerable.
            m.Files.Versions.Remove(FakeMachine.Mscorwks64);
            m.Files.Versions[FakeMachine.Mscorwks32] = "2.0.50727.9000";
            FrameworkInfo info = m.Scan().Frameworks.Single(f => f.Branch == FrameworkBranch.Net35);
            Assert.Equal(FakeMachine.Mscorwks32, info.FilePath);
            Assert.Equal(RiskLevel.Vulnerable, info.Risk);
        }

        [Fact]
        public void Net35NeedsInstallEqualToOne()
        {
            var m = new FakeMachine();
            // Install 0 instead of 1 removes the 3.5 entry entirely.
            m.NetFx.Values[FakeMachine.Net35 + "|Install"] = 0;
            Assert.DoesNotContain(m.Scan().Frameworks, f => f.Branch == FrameworkBranch.Net35);
        }
    }
}
