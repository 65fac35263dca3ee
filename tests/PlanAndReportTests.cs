/*
 * Tests the path from a scan to patch plans, PatchCatalog's KB and note per OS profile and branch,
 * and the text report in both languages. It also tests VersionUtil parsing and comparison, the L
 * text table, and a blank Windows Update search. Several tests set the static L.Language first,
 * because expected strings are looked up through L. FormatUsesTheInvariantCulture restores the
 * thread culture in a finally block so later tests on that thread keep it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using DotNet.NemesIIS.Hot.Fix.Core;
using Xunit;

namespace DotNet.NemesIIS.Hot.Fix.Tests
{
    public class PlanAndReportTests
    {
        [Fact]
        public void PlanFromTheScanIsTheWindows10_48Update()
        {
            L.Language = AppLanguage.English;
            // The default machine has 4.8 vulnerable and 3.5 safe, so exactly one plan comes back.
            // CurrentVersion is the System.Web.dll version, and the page URL and file name are
            // both built from the KB number.
            List<PatchPlan> plans = FixPlanBuilder.Build(new FakeMachine().Scan());

            PatchPlan plan = Assert.Single(plans);
            Assert.Equal(FrameworkBranch.Net48, plan.Branch);
            Assert.Equal("5137288", plan.KbNumber);
            Assert.Equal("4.8.4813.0", plan.RequiredVersion);
            Assert.Equal("4.8.4600.0", plan.CurrentVersion);
            Assert.Equal("Windows 10 22H2", plan.OsProfileName);
            Assert.Equal(PackageKind.MsuHotFix, plan.PackageKind);
            Assert.Equal("https://support.microsoft.com/help/5137288", plan.OfficialPageUrl);
            Assert.Equal("KB5137288.msu", plan.SuggestedFileName);
        }

        [Fact]
        public void OnlyVulnerableBranchesGetPlans()
        {
            // A snapshot built by hand: only the Vulnerable branch gets a plan, so neither Safe
            // nor Unknown does.
            var snap = new ScanSnapshot { Os = new OsInfo { Profile = OsProfile.Win10_22H2 } };
            snap.Frameworks.Add(new FrameworkInfo { Branch = FrameworkBranch.Net35, Risk = RiskLevel.Safe });
            snap.Frameworks.Add(new FrameworkInfo { Branch = FrameworkBranch.Net48, Risk = RiskLevel.Unknown });
            snap.Frameworks.Add(new FrameworkInfo { Branch = FrameworkBranch.Net472, Risk = RiskLevel.Vulnerable });
            Assert.Equal(FrameworkBranch.Net472, Assert.Single(FixPlanBuilder.Build(snap)).Branch);
        }

        [Theory]
        [InlineData(OsProfile.Win10_22H2, FrameworkBranch.Net481, "5137285", null)]
        [InlineData(OsProfile.Win10_1607_Server2016, FrameworkBranch.Net48, "5137295", null)]
        [InlineData(OsProfile.Win10_1607_Server2016, FrameworkBranch.Net35, "5134786", null)]
        [InlineData(OsProfile.Win10_1809_Server2019, FrameworkBranch.Net472, "5137290", null)]
        [InlineData(OsProfile.Win10_1809_Server2019, FrameworkBranch.Net48, "5137289", null)]
        [InlineData(OsProfile.Server2022, FrameworkBranch.Net481, "5137284", null)]
        [InlineData(OsProfile.Win11_24H2_25H2_Server2025, FrameworkBranch.Net35, "5137282", null)]
        [InlineData(OsProfile.Win11_26H1, FrameworkBranch.Net35, "5138063", "patch.note.26h1")]
        [InlineData(OsProfile.Win11_26H1, FrameworkBranch.Net481, "5137297", null)]
        [InlineData(OsProfile.Win11_26H2, FrameworkBranch.Net481, "5137299", "patch.note.26h2")]
        public void CatalogChoosesTheKbAndNote(OsProfile profile, FrameworkBranch branch, string kb, string noteKey)
        {
            // The version argument does not affect the KB here. A row without a note key expects
            // an empty string, not null.
            PatchPlan plan = PatchCatalog.BuildPlan(profile, branch, "1.0");
            Assert.Equal(kb, plan.KbNumber);
            Assert.Equal(noteKey == null ? string.Empty : L.Get(noteKey), plan.Note);
        }

        [Fact]
        public void OutOfSupportProfileGetsNoKbAndTheUpgradeNote()
        {
            // An out-of-support profile gets no KB number, no catalog search link, no restart and
            // the unsupported note, and its name is tagged with os.eolTag in parentheses.
            PatchPlan plan = PatchCatalog.BuildPlan(OsProfile.Win11_22H2, FrameworkBranch.Net48, "4.8.4600.0");
            Assert.Null(plan.KbNumber);
            Assert.Null(plan.CatalogSearchUrl);
            Assert.False(plan.RequiresRestart);
            Assert.Equal(L.Get("patch.note.unsupported"), plan.Note);
            Assert.Equal("Windows 11 22H2 (" + L.Get("os.eolTag") + ")", plan.OsProfileName);
        }

        [Fact]
        public void CatalogSelfCheckFindsNoErrors()
        {
            // ValidateAll returns the catalog's consistency errors, and the test passes only when
            // there are none.
            Assert.Empty(PatchCatalog.ValidateAll());
        }

        [Theory]
        [InlineData(AppLanguage.English)]
        [InlineData(AppLanguage.Chinese)]
        public void ReportHasItsSectionsAndVerdict(AppLanguage language)
        {
            L.Language = language;
            string report = ReportGenerator.Generate(new FakeMachine().Scan());
            foreach (string key in new[] { "report.title", "report.section.os", "report.section.iis",
                                           "report.section.framework", "report.section.conclusion",
                                           "report.vulnerable", "report.note" })
                Assert.Contains(L.Get(key), report);
            // A framework line is two spaces, "- ", the name, two spaces, then the risk label in
            // brackets.
            Assert.Contains("  - .NET Framework 4.8  [" + L.Get("risk.vulnerable") + "]", report);
            Assert.DoesNotContain(L.Get("report.osUnsupported"), report);
            // L.Get marks a missing key as "!!key!!", so no "!!" anywhere means every text the
            // report used exists in this language.
            Assert.DoesNotContain("!!", report);
        }

        [Theory]
        [InlineData(AppLanguage.English)]
        [InlineData(AppLanguage.Chinese)]
        public void ReportOfAnEmptyUnknownMachineSaysNoFrameworkButNotUnsupported(AppLanguage language)
        {
            L.Language = language;
            var m = new FakeMachine();
            // With both registries emptied, the build reads as 0 and no framework key exists. The
            // OS is then unknown rather than unsupported, and the report gives the no-framework
            // and safe texts.
            m.Os.Values.Clear();
            m.NetFx.Values.Clear();
            string report = ReportGenerator.Generate(m.Scan());
            Assert.DoesNotContain(L.Get("report.osUnsupported"), report);
            Assert.Contains(L.Get("report.noFramework"), report);
            Assert.Contains(L.Get("report.safe"), report);
        }
    }

    public class VersionAndLanguageTests
    {
        /// <summary>
        /// A leading "v" and whitespace are skipped, text after the version such as " built by: …"
        /// is ignored, and missing parts become 0. A non-numeric part, a fifth part, a bare "v" or
        /// an empty string give null.
        /// </summary>
        [Theory]
        [InlineData("v4.8", new[] { 4, 8, 0, 0 })]
        [InlineData(" 4.8.4600.0 built by: NET48REL1", new[] { 4, 8, 4600, 0 })]
        [InlineData("2", new[] { 2, 0, 0, 0 })]
        [InlineData("4.8.x", null)]
        [InlineData("1.2.3.4.5", null)]
        [InlineData("v", null)]
        [InlineData("", null)]
        public void ParseReadsUpToFourParts(string text, int[] expected)
        {
            Assert.Equal(expected, VersionUtil.Parse(text));
        }

        [Fact]
        public void CompareOrdersByEachPartAndIsLowerThanRejectsJunk()
        {
            Assert.Equal(-1, VersionUtil.Compare("4.8.4600.0", "4.8.4813"));
            Assert.Equal(1, VersionUtil.Compare("4.8.10011.0", "4.8.9366.0"));
            Assert.Equal(0, VersionUtil.Compare("v4.8", "4.8.0.0"));
            Assert.True(VersionUtil.IsLowerThan("2.0.50727.9000", "2.0.50727.9192"));
            Assert.False(VersionUtil.IsLowerThan("4.8.4813.0", "4.8.4813.0"));
            Assert.Throws<ArgumentException>(() => VersionUtil.IsLowerThan("junk", "4.8"));
            Assert.Throws<ArgumentException>(() => VersionUtil.IsLowerThan("4.8", "junk"));
        }

        [Fact]
        public void LanguageChoosesTheTextAndMarksMissingKeys()
        {
            // Peek reads one language without touching L.Language and returns null for a missing
            // key. Get follows the current language and wraps a missing or null key in "!!".
            Assert.Equal("Rescan", L.Peek("ui.button.rescan", AppLanguage.English));
            Assert.Equal("重新检测", L.Peek("ui.button.rescan", AppLanguage.Chinese));
            L.Language = AppLanguage.Chinese;
            Assert.Equal("重新检测", L.Get("ui.button.rescan"));
            L.Language = AppLanguage.English;
            Assert.Equal("Rescan", L.Get("ui.button.rescan"));
            Assert.Equal("!!no.such.key!!", L.Get("no.such.key"));
            Assert.Equal("!!null!!", L.Get(null));
            Assert.Null(L.Peek("no.such.key", AppLanguage.English));
        }

        [Fact]
        public void FormatUsesTheInvariantCulture()
        {
            L.Language = AppLanguage.English;
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            // With de-DE as the thread culture, 1.5 would print as "1,5"; the expected "1.5"
            // requires Format to ignore that culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("Installation failed, exit code 1.5. x", L.Format("install.fail", 1.5, "x"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void EveryKeyHoldsBothTexts()
        {
            // The key is the assertion message, naming the entry whose text is missing or empty.
            foreach (string key in L.AllKeys)
            {
                Assert.False(string.IsNullOrEmpty(L.Peek(key, AppLanguage.English)), key);
                Assert.False(string.IsNullOrEmpty(L.Peek(key, AppLanguage.Chinese)), key);
            }
        }

        [Fact]
        public void WindowsUpdateSearchForAnEmptyKbIsEmptyWithoutCom()
        {
            // A blank KB gives zero matches, no title and no error.
            WuaSearchResult r = new WuaInstaller().Search(" ");
            Assert.Equal(0, r.FoundCount);
            Assert.Null(r.FirstTitle);
            Assert.Null(r.Error);
        }
    }
}
