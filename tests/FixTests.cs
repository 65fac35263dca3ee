/*
 * Tests FixService's install, acquire and signature checks, and SystemProcessRunner. xUnit creates
 * a new instance for each test, so each test gets its own temporary folder and its own FakeRunner.
 * The constructor makes the folder and Dispose deletes it recursively. FakeRunner records what
 * Install would launch without starting anything. The constructor also sets the static L.Language
 * to English, because expected messages are built with L.Get and L.Format. Some tests run real
 * tools: a loopback HttpListener, sh, gcab, openssl and osslsigncode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DotNet.NemesIIS.Hot.Fix.Core;
using Xunit;

namespace DotNet.NemesIIS.Hot.Fix.Tests
{
    public class FixTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits with no hyphens, giving each instance its own
        /// folder name.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "nemes-tests-" + Guid.NewGuid().ToString("N"));
        private readonly FakeRunner _runner = new FakeRunner();

        public FixTests()
        {
            Directory.CreateDirectory(_dir);
            L.Language = AppLanguage.English;
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The text "package" is read back by AcquireCopiesALocalFileIntoANewFolder to prove the
        /// copy.
        /// </summary>
        private string MakeFile(string name)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, "package");
            return path;
        }

        /// <summary>
        /// Each call builds a new FixService around the same _runner, so _runner.Calls counts every
        /// Install in a test.
        /// </summary>
        private InstallResult Install(string path, PackageKind kind)
        {
            return new FixService(new HttpDownloader(), _runner).Install(path, kind, true);
        }

        /// <summary>
        /// The rows cross extension and kind: a .msu run as Runtime and a .exe run as MsuHotFix
        /// both go through wusa.exe. The space in "kb 1.msu" checks that the path is quoted.
        /// </summary>
        [Theory]
        [InlineData("kb 1.msu", PackageKind.Runtime)]
        [InlineData("kb.exe", PackageKind.MsuHotFix)]
        public void MsuOrMsuHotFixRunsWusaWithTheQuotedPath(string name, PackageKind kind)
        {
            string path = MakeFile(name);
            Assert.True(Install(path, kind).Success);
            Assert.Equal("wusa.exe", Path.GetFileName(_runner.FileName));
            Assert.Equal("\"" + path + "\" /quiet /norestart", _runner.Arguments);
        }

        /// <summary>
        /// The package is the program itself, so its path is the FileName, unquoted, and only the
        /// switches are arguments.
        /// </summary>
        [Fact]
        public void ExeRunsItselfQuietly()
        {
            string path = MakeFile("ndp.exe");
            Install(path, PackageKind.Runtime);
            Assert.Equal(path, _runner.FileName);
            Assert.Equal("/q /norestart", _runner.Arguments);
        }

        /// <summary>
        /// Expects an unsupported-extension message ending with the extension itself (".zip") and a
        /// not-found message for an absent path. Neither case reaches the runner, so Calls is still
        /// 0 after both.
        /// </summary>
        [Fact]
        public void OtherExtensionsAndMissingFilesStartNothing()
        {
            InstallResult zip = Install(MakeFile("kb.zip"), PackageKind.Runtime);
            Assert.False(zip.Success);
            Assert.Equal(L.Get("install.unsupported") + ".zip", zip.Message);
            InstallResult missing = Install(Path.Combine(_dir, "none.msu"), PackageKind.MsuHotFix);
            Assert.False(missing.Success);
            Assert.StartsWith(L.Get("install.notFound"), missing.Message);
            Assert.Equal(0, _runner.Calls);
        }

        /// <summary>
        /// Exit 0 succeeds, and 3010 and 1641 succeed and ask for a restart. When the child did not
        /// start, 1223 maps to the UAC-cancel text and 2 to the start-failure text. A started child
        /// with another code, here 5, fails. ExitCode is passed through in every row.
        /// </summary>
        [Theory]
        [InlineData(0, true, true, false, "install.success")]
        [InlineData(3010, true, true, true, "install.restart")]
        [InlineData(1641, true, true, true, "install.restart")]
        [InlineData(1223, false, false, false, "install.uacCancel")]
        [InlineData(2, false, false, false, "install.startFail")]
        [InlineData(5, true, false, false, "install.fail")]
        public void ExitCodesMapToResults(int code, bool started, bool success, bool restart, string key)
        {
            _runner.Result = new ProcessRunResult { ExitCode = code, Started = started, StandardError = "err" };
            InstallResult r = Install(MakeFile("kb.msu"), PackageKind.MsuHotFix);
            Assert.Equal(success, r.Success);
            Assert.Equal(restart, r.RestartRequired);
            Assert.Equal(code, r.ExitCode);
            // Message shapes differ by key: install.fail is formatted with the code and the error
            // text, e.g. 5 and "err"; install.startFail has the error text appended; the rest are
            // plain text.
            string expected = key == "install.fail" ? L.Format(key, code, "err")
                : key == "install.startFail" ? L.Get(key) + "err" : L.Get(key);
            Assert.Equal(expected, r.Message);
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port. The listener stops at once, so
        /// the port is only known to be free at that moment; callers either listen on it or use it
        /// as a port with nothing listening.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Report may run on another thread, so both the adds and the test's final read lock the
        /// list.
        /// </summary>
        private sealed class ProgressLog : IProgress<long>
        {
            public readonly List<long> Values = new List<long>();
            public void Report(long value) { lock (Values) Values.Add(value); }
        }

        [Fact]
        public async Task AcquireDownloadsAnHttpUrlWithProgress()
        {
            // The server answers one request with 1 << 20 = 1,048,576 bytes of 'm', and status 200
            // only for /kb.msu. The target folder "dl" does not exist yet, so Acquire must create
            // it.
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task serve = Task.Run(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    byte[] body = Encoding.ASCII.GetBytes(new string('m', 1 << 20));
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/kb.msu" ? 200 : 404;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                });
                string dest = Path.Combine(_dir, "dl", "kb.msu");
                var progress = new ProgressLog();
                PackageAcquireResult r = new FixService(new HttpDownloader(), _runner).Acquire(prefix + "kb.msu", dest, progress);
                // Acquire returns only after the download, so this just lets the server task
                // finish, capped at 10 s so a stuck GetContext cannot hang the test.
                await Task.WhenAny(serve, Task.Delay(10000));
                Assert.True(r.Success, r.Message);
                Assert.Equal(L.Get("fix.remote") + prefix + "kb.msu", r.Message);
                Assert.Equal(1 << 20, new FileInfo(dest).Length);
                // Progress comes while the download runs, not only the final length after it.
                lock (progress.Values) Assert.Contains(progress.Values, v => v > 0 && v < 1 << 20);
            }
        }

        /// <summary>
        /// An http URL on a port with no listener ends as fix.acquireFail. A source that is neither
        /// a URL nor an existing file ends as fix.unknownSource. Both come back as results rather
        /// than exceptions.
        /// </summary>
        [Fact]
        public void AcquireTurnsAFailedDownloadOrUnknownSourceIntoAResult()
        {
            var fix = new FixService(new HttpDownloader(), _runner);
            PackageAcquireResult refused = fix.Acquire("http://127.0.0.1:" + FreePort() + "/kb.msu", Path.Combine(_dir, "kb.msu"), null);
            Assert.False(refused.Success);
            Assert.StartsWith(L.Get("fix.acquireFail"), refused.Message);
            PackageAcquireResult unknown = fix.Acquire(Path.Combine(_dir, "missing.msu"), Path.Combine(_dir, "kb.msu"), null);
            Assert.False(unknown.Success);
            Assert.StartsWith(L.Get("fix.unknownSource"), unknown.Message);
        }

        [Fact]
        public void AcquireCopiesALocalFileIntoANewFolder()
        {
            string source = MakeFile("local.msu");
            string dest = Path.Combine(_dir, "NemesIISHotFix", "KB5137288_Net48.msu");
            PackageAcquireResult r = new FixService(new HttpDownloader(), _runner).Acquire(source, dest, null);
            Assert.True(r.Success, r.Message);
            Assert.Equal(L.Get("fix.local") + source, r.Message);
            Assert.Equal("package", File.ReadAllText(dest));
        }

        /// <summary>Runs a shell script in the test folder with openssl, gcab and osslsigncode.</summary>
        private void Shell(string script)
        {
            // The script is wrapped in single quotes for sh, so it must contain none itself. With
            // -e, sh stops at the first failing command, and the combined output becomes the
            // assertion message. Relative names land in _dir.
            var psi = new ProcessStartInfo("sh", "-ec '" + script + "'")
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
            }
        }

        [Fact]
        public void SignatureCheckRefusesUnsignedAndUntrustedPackages()
        {
            // Builds a one-file cabinet named unsigned.msu, a 30-day self-signed certificate whose
            // organisation and common name are the same string, and a copy of the cabinet signed
            // with it.
            Shell("echo payload > a.txt; gcab -c unsigned.msu a.txt;"
                + " openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj \"/O=Contoso Ltd/CN=Contoso Ltd\" 2>/dev/null;"
                + " osslsigncode sign -certs c.pem -key k.pem -in unsigned.msu -out signed.msu >/dev/null");
            var fix = new FixService(new HttpDownloader(), _runner);

            SignatureResult unsigned = fix.VerifySignature(Path.Combine(_dir, "unsigned.msu"));
            Assert.False(unsigned.Valid);
            Assert.Null(unsigned.SignerName);
            Assert.Contains(L.Get("sig.invalid"), unsigned.Message);

            // A signature from the wrong publisher is still not valid; the signer name comes from
            // the certificate subject and is appended after sig.notMicrosoft.
            SignatureResult untrusted = fix.VerifySignature(Path.Combine(_dir, "signed.msu"));
            Assert.False(untrusted.Valid);
            Assert.False(untrusted.SignedByMicrosoft);
            Assert.Equal("Contoso Ltd", untrusted.SignerName);
            Assert.Contains(L.Get("sig.notMicrosoft") + "Contoso Ltd", untrusted.Message);
        }

        [Fact]
        public void RunnerReadsAFullErrorStreamWithoutBlocking()
        {
            // The child writes 200,000 bytes to standard error before any standard output. A
            // runner that drained standard output first would block once the error pipe filled,
            // and the 20 s Wait turns that hang into a failed assertion.
            Task<ProcessRunResult> run = Task.Run(() => new SystemProcessRunner().Run("sh", "-c \"head -c 200000 /dev/zero >&2; echo out\"", false));
            Assert.True(run.Wait(20000), "the runner blocked on the child's error stream");
            Assert.Equal("out\n", run.Result.StandardOutput);
            Assert.Equal(200000, run.Result.StandardError.Length);
        }

        [Fact]
        public void MsuInstallsThroughTheWusaStandIn()
        {
            // Uses the real SystemProcessRunner. Success also requires the cabinet's a.txt to
            // appear in a folder named after the package, without its extension, beside it.
            Shell("echo payload > a.txt; gcab -c KB5137288_Net48.msu a.txt");
            InstallResult r = new FixService(new HttpDownloader(), new SystemProcessRunner())
                .Install(Path.Combine(_dir, "KB5137288_Net48.msu"), PackageKind.MsuHotFix, true);
            Assert.True(r.Success, r.Message);
            Assert.Equal(L.Get("install.success"), r.Message);
            Assert.True(File.Exists(Path.Combine(_dir, "KB5137288_Net48", "a.txt")));
        }
    }
}
