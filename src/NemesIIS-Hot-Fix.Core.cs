/*
 * Checks a file's Authenticode signature and signer, reads registry values, file metadata and IIS
 * state, compares four-part version strings, and searches for and installs Windows updates by KB
 * number. SignatureVerifier asks WinVerifyTrust whether the file's signature is trusted, then
 * reads the first signer's certificate name through crypt32 and fails any signer whose name lacks
 * "Microsoft". VersionUtil turns text such as "v4.8.9181.0" into four integers and maps a .NET
 * Framework Release DWORD to a FrameworkBranch. The registry, file and IIS classes turn most
 * failures into null, false, 0 or a localized status string instead of throwing. WuaInstaller
 * drives the Windows Update Agent through late-bound COM calls and releases every COM object it
 * made.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.ServiceProcess;
namespace DotNet.NemesIIS.Hot.Fix.Core
{
    /// <summary>
    /// Returns a SignatureResult whose Valid flag needs both a trusted signature and a signer name
    /// containing "Microsoft"; an unreadable signer name leaves Valid as the trust result but
    /// clears SignedByMicrosoft.
    /// </summary>
    public sealed class SignatureVerifier
    {
        /// <summary>
        /// WinVerifyTrust returns 0 when the signature is trusted; any other value is kept only as
        /// text in the failure message.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Action identifier passed by reference to each WinVerifyTrust call to pick the
        /// verification policy.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

        /// <summary>
        /// Copied to unmanaged memory by Verify; cbStruct must hold the marshalled size, and
        /// pcwszFilePath points at a separately allocated Unicode string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Passed by reference to both WinVerifyTrust calls so hWVTStateData, filled by the verify
        /// call, reaches the close call unchanged.
        /// </summary>
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFileInfo;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Verification runs with no UI and skips revocation checks, so an offline machine gets the
        /// same result as an online one.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_IGNORE = 0x4;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_USE_IE4_TRUST_FLAG = 0x4;

        /// <summary>
        /// P/Invoke declarations and layouts for reading the signer certificate out of a file's
        /// embedded PKCS #7 signature.
        /// </summary>
        private static class NativeMethods
        {
            internal const int CERT_QUERY_OBJECT_FILE = 1;
            internal const int CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED = 1024;
            internal const int CERT_QUERY_FORMAT_FLAG_BINARY = 2;
            internal const int CMSG_SIGNER_INFO_PARAM = 6;
            internal const uint X509_ASN_ENCODING = 0x00000001;
            internal const uint PKCS_7_ASN_ENCODING = 0x00010000;
            internal const int CERT_FIND_SUBJECT_CERT = 0x000B0000;
            internal const int CERT_NAME_SIMPLE_DISPLAY_TYPE = 4;

            /// <summary>
            /// A length and a pointer; in the signer info read below, pbData points into the buffer
            /// that CryptMsgGetParam filled.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CRYPT_BLOB
            {
                public int cbData;
                public IntPtr pbData;
            }

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            internal struct CRYPT_ALGORITHM_IDENTIFIER
            {
                public IntPtr pszObjId;
                public CRYPT_BLOB Parameters;
            }

            /// <summary>
            /// Read over the raw signer-info buffer; only Issuer and SerialNumber are used, to find
            /// the signer certificate.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct CMSG_SIGNER_INFO
            {
                public int dwVersion;
                public CRYPT_BLOB Issuer;
                public CRYPT_BLOB SerialNumber;
                public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
                public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
                public CRYPT_BLOB EncryptedHash;
                public IntPtr AuthAttrs;
                public IntPtr UnauthAttrs;
            }

            [StructLayout(LayoutKind.Sequential)]
            internal struct CERT_PUBLIC_KEY_INFO
            {
                public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
                public CRYPT_BLOB PublicKey;
            }

            /// <summary>
            /// Only SerialNumber and Issuer are set before the certificate search; the other fields
            /// stay zero.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            internal struct CERT_INFO
            {
                public int dwVersion;
                public CRYPT_BLOB SerialNumber;
                public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
                public CRYPT_BLOB Issuer;
                public long NotBefore;
                public long NotAfter;
                public CRYPT_BLOB Subject;
                public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
                public CRYPT_BLOB IssuerUniqueId;
                public CRYPT_BLOB SubjectUniqueId;
                public int cExtension;
                public IntPtr rgExtension;
            }

            /// <summary>
            /// Opens a file with an embedded signature and returns a certificate store and a
            /// message handle, which the caller must close.
            /// </summary>
            [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CryptQueryObject(
                int dwObjectType,
                string pvObject,
                int dwExpectedContentTypeFlags,
                int dwExpectedFormatTypeFlags,
                int dwFlags,
                out int pdwMsgAndCertEncodingType,
                out int pdwContentType,
                out int pdwFormatType,
                out IntPtr phCertStore,
                out IntPtr phMsg,
                out IntPtr ppvContext);

            /// <summary>
            /// Called twice: once with a null buffer to learn the size in pcbData, then with a
            /// buffer of that size.
            /// </summary>
            [DllImport("crypt32.dll", SetLastError = true)]
            internal static extern bool CryptMsgGetParam(
                IntPtr hCryptMsg,
                int dwParamType,
                int dwIndex,
                IntPtr pvData,
                ref int pcbData);

            /// <summary>
            /// Returns a certificate context that the caller frees with CertFreeCertificateContext,
            /// or IntPtr.Zero when no certificate matches.
            /// </summary>
            [DllImport("crypt32.dll", SetLastError = true)]
            internal static extern IntPtr CertFindCertificateInStore(
                IntPtr hCertStore,
                uint dwCertEncodingType,
                int dwFindFlags,
                int dwFindType,
                ref CERT_INFO pvFindPara,
                IntPtr pPrevCertContext);

            /// <summary>
            /// Returns the number of characters written including the terminating null, so an empty
            /// name returns 1.
            /// </summary>
            [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern int CertGetNameString(
                IntPtr pCertContext,
                int dwType,
                int dwFlags,
                IntPtr pvTypePara,
                StringBuilder pszNameString,
                int cchNameString);

            [DllImport("crypt32.dll", SetLastError = true)]
            internal static extern bool CertFreeCertificateContext(IntPtr pCertContext);

            [DllImport("crypt32.dll", SetLastError = true)]
            internal static extern bool CryptMsgClose(IntPtr hCryptMsg);

            [DllImport("crypt32.dll", SetLastError = true)]
            internal static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);
        }

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern int WinVerifyTrust(
            IntPtr hwnd,
            ref Guid pgActionID,
            ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// Empty paths and missing files return at once with Valid false, before any unmanaged
        /// memory is allocated.
        /// </summary>
        public SignatureResult Verify(string filePath)
        {
            SignatureResult sr = new SignatureResult();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                sr.Valid = false;
                sr.Message = L.Get("sig.notFound");
                return sr;
            }

            // Allocated before the try block and freed in the finally, so the path string outlives
            // both WinVerifyTrust calls.
            IntPtr fileNamePtr = Marshal.StringToHGlobalUni(filePath);
            IntPtr fileInfoPtr = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = fileNamePtr;
                fileInfo.hFile = IntPtr.Zero;
                fileInfo.pgKnownSubject = IntPtr.Zero;

                // The pointer is set only after the allocation succeeds, so the finally frees only
                // memory that exists; StructureToPtr gets false because the block is new and holds
                // nothing to free.
                fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WINTRUST_DATA wd = new WINTRUST_DATA();
                wd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                wd.pPolicyCallbackData = IntPtr.Zero;
                wd.pSIPClientData = IntPtr.Zero;
                wd.dwUIChoice = WTD_UI_NONE;
                // WTD_REVOKE_IGNORE and WTD_USE_IE4_TRUST_FLAG share the value 0x4 but go into
                // different fields, so they do not clash.
                wd.fdwRevocationChecks = WTD_REVOKE_IGNORE;
                wd.dwUnionChoice = WTD_CHOICE_FILE;
                wd.pFileInfo = fileInfoPtr;
                wd.dwStateAction = WTD_STATEACTION_VERIFY;
                wd.hWVTStateData = IntPtr.Zero;
                wd.pwszURLReference = IntPtr.Zero;
                wd.dwProvFlags = WTD_USE_IE4_TRUST_FLAG;
                wd.dwUIContext = 0;

                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // The verify call's return code decides validity; the close call below reuses wd
                // so WinVerifyTrust can release the state it left in hWVTStateData, and its own
                // return value is ignored.
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref wd);

                // close state data
                wd.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, ref action, ref wd);

                // A failure message carries the raw code between two localized parts; for example
                // a result of -2146762496 appears in the text as that decimal number.
                sr.Valid = (result == ERROR_SUCCESS);
                sr.Message = sr.Valid ? L.Get("sig.valid") : L.Get("sig.invalid") + result.ToString() + L.Get("sig.invalidTail");

                // 补充：提取签名者，并判定是否微软签名
                string signer;
                // The signer name is read separately from the file, so a file can pass
                // WinVerifyTrust and still fail here when its signer name lacks "Microsoft".
                if (TryGetSignerName(filePath, out signer) && !string.IsNullOrEmpty(signer))
                {
                    sr.SignerName = signer;
                    // A case-insensitive substring test: a signer name such as "Microsoft Windows"
                    // passes, and any name containing "microsoft" anywhere passes as well.
                    sr.SignedByMicrosoft = signer.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!sr.SignedByMicrosoft)
                    {
                        sr.Valid = false;
                        sr.Message += L.Get("sig.notMicrosoft") + signer + L.Get("sig.notMicrosoftTail");
                    }
                }
                else
                {
                    // Valid keeps the WinVerifyTrust result on this path; only the message and
                    // SignedByMicrosoft show that the signer could not be named.
                    sr.SignerName = null;
                    sr.SignedByMicrosoft = false;
                    sr.Message += L.Get("sig.noName");
                }
            }
            finally
            {
                if (fileInfoPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(fileInfoPtr);
                if (fileNamePtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(fileNamePtr);
            }
            return sr;
        }

        /// <summary>
        /// Returns true only when every step succeeds and the name is not empty; every failure,
        /// including an exception, gives false with signerName null, and the finally releases
        /// whichever handles were opened.
        /// </summary>
        private static bool TryGetSignerName(string filePath, out string signerName)
        {
            signerName = null;
            IntPtr phStore = IntPtr.Zero;
            IntPtr phMsg = IntPtr.Zero;
            IntPtr pCert = IntPtr.Zero;

            try
            {
                int encType, content, format;
                IntPtr ppvContext;
                // Only binary embedded PKCS #7 signatures are accepted; a file without one makes
                // this return false, and the handles stay zero so the finally skips them.
                if (!NativeMethods.CryptQueryObject(
                        NativeMethods.CERT_QUERY_OBJECT_FILE,
                        filePath,
                        NativeMethods.CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED,
                        NativeMethods.CERT_QUERY_FORMAT_FLAG_BINARY,
                        0,
                        out encType,
                        out content,
                        out format,
                        out phStore,
                        out phMsg,
                        out ppvContext))
                {
                    return false;
                }

                // First of two CryptMsgGetParam calls: with a null buffer it only writes the
                // needed byte count into size.
                int size = 0;
                // 仅第一个签名者
                if (!NativeMethods.CryptMsgGetParam(phMsg, NativeMethods.CMSG_SIGNER_INFO_PARAM, 0, IntPtr.Zero, ref size))
                    return false;

                // The signer-info blobs copied into signerInfo still point into buf, so buf must
                // stay allocated until CertFindCertificateInStore returns; the inner finally frees
                // it only after that.
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    if (!NativeMethods.CryptMsgGetParam(phMsg, NativeMethods.CMSG_SIGNER_INFO_PARAM, 0, buf, ref size))
                        return false;

                    // Reads the fixed header of the signer info; its Issuer and SerialNumber blobs
                    // still reference bytes inside buf.
                    NativeMethods.CMSG_SIGNER_INFO signerInfo =
                        (NativeMethods.CMSG_SIGNER_INFO)Marshal.PtrToStructure(buf,
                            typeof(NativeMethods.CMSG_SIGNER_INFO));

                    // Issuer plus serial number identifies one certificate, which is what the
                    // CERT_FIND_SUBJECT_CERT search below matches on.
                    NativeMethods.CERT_INFO certInfo = new NativeMethods.CERT_INFO();
                    certInfo.SerialNumber = signerInfo.SerialNumber;
                    certInfo.Issuer = signerInfo.Issuer;

                    // Searches only the store that came with the file's signature and starts from
                    // the beginning because the previous context is IntPtr.Zero.
                    pCert = NativeMethods.CertFindCertificateInStore(
                        phStore,
                        NativeMethods.PKCS_7_ASN_ENCODING | NativeMethods.X509_ASN_ENCODING,
                        0,
                        NativeMethods.CERT_FIND_SUBJECT_CERT,
                        ref certInfo,
                        IntPtr.Zero);

                    // No matching certificate means no name; pCert stays zero, so the outer
                    // finally has nothing to free.
                    if (pCert == IntPtr.Zero)
                        return false;

                    // Capacity 512 is also passed as the character limit, so the call writes at
                    // most 512 characters including the terminating null.
                    StringBuilder sb = new StringBuilder(512);
                    int len = NativeMethods.CertGetNameString(pCert, NativeMethods.CERT_NAME_SIMPLE_DISPLAY_TYPE, 0, IntPtr.Zero, sb, sb.Capacity);
                    // The returned count includes the terminating null, so 1 means an empty name,
                    // and only a count above 1 is taken as a real name.
                    if (len > 1)
                    {
                        signerName = sb.ToString();
                        return true;
                    }
                    return false;
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            catch (Exception)
            {
                // Any exception, for example while marshalling, becomes a plain false so Verify
                // falls back to its "no signer name" branch.
                return false;
            }
            finally
            {
                // Handles are released in reverse order of creation: the certificate context, then
                // the message, then the store.
                if (pCert != IntPtr.Zero)
                    NativeMethods.CertFreeCertificateContext(pCert);
                if (phMsg != IntPtr.Zero)
                    NativeMethods.CryptMsgClose(phMsg);
                if (phStore != IntPtr.Zero)
                    NativeMethods.CertCloseStore(phStore, 0);
            }
        }
    }

    /// <summary>
    /// Versions are held as exactly four integers, so every parse result and every comparison uses
    /// four segments.
    /// </summary>
    public static class VersionUtil
    {
        /// <summary>解析版本号字符串为 a.b.c.d。返回 null 表示无法解析。</summary>
        public static int[] Parse(string text)
        {
            // Returns an int[4] with missing segments set to 0, or null when the text cannot be
            // read; for example " V1.2 " becomes [1,2,0,0].
            if (string.IsNullOrWhiteSpace(text))
                return null;
            string t = text.Trim();

            // 去掉前导的 v/V
            if (t.Length > 0 && (t[0] == 'v' || t[0] == 'V'))
                t = t.Substring(1).Trim();

            if (t.Length == 0)
                return null;

            // The lookahead needs whitespace or the end after the number, so "4.8.9181.0 (build)"
            // keeps "4.8.9181.0", while "4.8-beta" and five-segment text such as "1.2.3.4.5" give
            // no match and return null.
            Match m = Regex.Match(t, @"^\d+(\.\d+){0,3}(?=\s|$)");
            if (!m.Success)
                return null;
            t = m.Value;

            // The regex already limits the text to one to four dot-separated digit runs, so this
            // split always gives between one and four parts.
            string[] parts = t.Split('.');
            if (parts.Length < 1 || parts.Length > 4)
                return null;

            // New int arrays start at zero, so a two-part version like "4.8" yields [4,8,0,0].
            int[] segs = new int[4];
            for (int i = 0; i < parts.Length; i++)
            {
                int v;
                // NumberStyles.None allows digits only; a segment too large for an int, such as
                // "99999999999", fails TryParse and the whole parse returns null.
                if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out v))
                    return null;
                if (v < 0)
                    return null;
                segs[i] = v;
            }
            return segs;
        }

        /// <summary>actual 是否严格低于 required。任一不可解析则抛 ArgumentException（fail-fast）。</summary>
        public static bool IsLowerThan(string actual, string required)
        {
            // Unlike Parse, this throws ArgumentException for unreadable text instead of returning
            // a result; "4.8" against "4.8.1" gives true because [4,8,0,0] is below [4,8,1,0].
            int[] a = Parse(actual);
            int[] r = Parse(required);
            if (a == null)
                throw new ArgumentException(L.Get("version.badActual") + actual, "actual");
            if (r == null)
                throw new ArgumentException(L.Get("version.badRequired") + required, "required");
            return Compare(a, r) < 0;
        }

        /// <summary>按 4 段比较：返回 -1 / 0 / 1。</summary>
        public static int Compare(int[] a, int[] b)
        {
            // Reads exactly indices 0 to 3, so both arrays need at least four elements, as Parse
            // always returns.
            if (a == null || b == null)
                throw new ArgumentNullException(a == null ? "a" : "b");
            // Segments are compared from the most significant down and the first difference
            // decides: [4,7,2,0] against [4,8,0,0] returns -1 at index 1.
            for (int i = 0; i < 4; i++)
            {
                if (a[i] < b[i]) return -1;
                if (a[i] > b[i]) return 1;
            }
            return 0;
        }

        public static int Compare(string a, string b)
        {
            int[] pa = Parse(a);
            int[] pb = Parse(b);
            if (pa == null) throw new ArgumentException(L.Get("version.badVersion") + a, "a");
            if (pb == null) throw new ArgumentException(L.Get("version.badVersion") + b, "b");
            return Compare(pa, pb);
        }

        /// <summary>Release DWORD → 分支。未识别返回 null。</summary>
        public static FrameworkBranch? ResolveBranchFromRelease(int release)
        {
            // The thresholds are checked from highest to lowest, so the first one the value
            // reaches wins; for example 528049 is below 533320 but at least 528040, which gives
            // Net48, and anything below 394802 gives null.
            if (release >= 533320) return FrameworkBranch.Net481;
            if (release >= 528040) return FrameworkBranch.Net48;
            if (release >= 461808) return FrameworkBranch.Net472;
            if (release >= 461308) return FrameworkBranch.Net471;
            if (release >= 460798) return FrameworkBranch.Net47;
            if (release >= 394802) return FrameworkBranch.Net462;
            return null;
        }

        /// <summary>
        /// Any branch without a case here is shown by its enum name.
        /// </summary>
        public static string DisplayName(FrameworkBranch branch)
        {
            switch (branch)
            {
                case FrameworkBranch.Net35: return ".NET Framework 3.5";
                case FrameworkBranch.Net462: return ".NET Framework 4.6.2";
                case FrameworkBranch.Net47: return ".NET Framework 4.7";
                case FrameworkBranch.Net471: return ".NET Framework 4.7.1";
                case FrameworkBranch.Net472: return ".NET Framework 4.7.2";
                case FrameworkBranch.Net48: return ".NET Framework 4.8";
                case FrameworkBranch.Net481: return ".NET Framework 4.8.1";
                default: return branch.ToString();
            }
        }
    }


    /// <summary>
    /// Reads HKLM values in the process's default registry view and returns null or 0 rather than
    /// throwing when a key or value is missing or access is denied.
    /// </summary>
    public sealed class WindowsOsRegistryReader : IOsRegistryReader
    {
        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Values of any registry type come back as text through Convert.ToString; only security
        /// and access errors are caught here, and other exceptions reach the caller.
        /// </summary>
        public string GetString(string keyPath, string valueName)
        {
            try
            {
                // The key path is normalized first, so "HKLM\SOFTWARE\X" and "SOFTWARE\X" open the
                // same key.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NormalizePath(keyPath)))
                {
                    if (key == null) return null;
                    object val = key.GetValue(valueName);
                    return val == null ? null : Convert.ToString(val);
                }
            }
            catch (SecurityException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// A missing value and text that is not an integer both give 0, so 0 cannot be told apart
        /// from a stored zero.
        /// </summary>
        public int GetInt(string keyPath, string valueName)
        {
            string s = GetString(keyPath, valueName);
            if (s == null) return 0;
            int i;
            return int.TryParse(s, out i) ? i : 0;
        }

        /// <summary>
        /// Strips leading backslashes and one HKLM prefix, because the path is opened relative to
        /// Registry.LocalMachine; for example "\HKEY_LOCAL_MACHINE\SOFTWARE\X" becomes
        /// "SOFTWARE\X".
        /// </summary>
        private static string NormalizePath(string keyPath)
        {
            if (string.IsNullOrEmpty(keyPath)) return keyPath;
            string p = keyPath.TrimStart('\\');
            // Prefixes are compared ignoring case, and only the first match is removed.
            string[] prefixes = { @"HKEY_LOCAL_MACHINE\", @"HKLM\", @"HKEY_LOCAL_MACHINE/", @"HKLM/" };
            foreach (string pre in prefixes)
            {
                if (p.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                    return p.Substring(pre.Length);
            }
            return p;
        }
    }

    /// <summary>
    /// Reads HKLM in an explicitly chosen 32-bit, 64-bit or default view; paths go to OpenSubKey
    /// unchanged, so they must already be relative to HKLM, and every exception becomes null or
    /// false.
    /// </summary>
    public sealed class WindowsNetFxRegistryReader : INetFxRegistryReader
    {
        /// <summary>
        /// Returns the value as an int when it is stored as one or when its text parses as an int;
        /// otherwise, or on any failure, returns null.
        /// </summary>
        public int? GetDword(string keyPath, string valueName, RegistryViewLite view)
        {
            try
            {
                // OpenBaseKey with an explicit view lets callers read the 32-bit or 64-bit
                // registry regardless of the process's own bitness.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ToView(view)))
                using (RegistryKey sub = baseKey.OpenSubKey(keyPath))
                {
                    if (sub == null) return null;
                    object val = sub.GetValue(valueName, null);
                    if (val == null) return null;
                    // A REG_DWORD comes back boxed as int and is returned directly.
                    if (val is int) return (int)val;
                    int parsed;
                    // Other value types, such as a string "528040", are accepted when their text
                    // parses as an int.
                    if (int.TryParse(val.ToString(), out parsed)) return parsed;
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Any value type comes back through ToString, so non-string values return their .NET text
        /// form rather than null.
        /// </summary>
        public string GetString(string keyPath, string valueName, RegistryViewLite view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ToView(view)))
                using (RegistryKey sub = baseKey.OpenSubKey(keyPath))
                {
                    if (sub == null) return null;
                    object val = sub.GetValue(valueName, null);
                    return val == null ? null : val.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception, including access denied, is reported as "key not found".
        /// </summary>
        public bool KeyExists(string keyPath, RegistryViewLite view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, ToView(view)))
                using (RegistryKey sub = baseKey.OpenSubKey(keyPath))
                {
                    return sub != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Any view besides the two named ones maps to RegistryView.Default, which follows the
        /// process's bitness.
        /// </summary>
        private static RegistryView ToView(RegistryViewLite view)
        {
            switch (view)
            {
                case RegistryViewLite.Registry32: return RegistryView.Registry32;
                case RegistryViewLite.Registry64: return RegistryView.Registry64;
                default: return RegistryView.Default;
            }
        }
    }

    // =========================================================================
    // 文件检查实现
    // =========================================================================
    public sealed class WindowsFileInspector : IFileInspector
    {
        /// <summary>
        /// All three methods report errors as false or null instead of throwing, so a denied path
        /// looks like a missing file.
        /// </summary>
        public bool FileExists(string path)
        {
            try { return File.Exists(path); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns the version resource's FileVersion text as stored, which may contain extra text
        /// that VersionUtil.Parse then trims or rejects.
        /// </summary>
        public string GetFileVersion(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
                return fvi.FileVersion;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Checks existence first so a missing file gives null and not the placeholder time that
        /// File.GetLastWriteTimeUtc reports for absent paths.
        /// </summary>
        public DateTime? GetLastWriteTimeUtc(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                return File.GetLastWriteTimeUtc(path);
            }
            catch (Exception) { return null; }
        }
    }

    // =========================================================================
    // IIS 检查实现
    // =========================================================================
    public sealed class WindowsIisInspector : IIisInspector
    {
        /// <summary>
        /// Treats IIS as installed when the W3SVC service can be queried, and otherwise falls back
        /// to the presence of the InetSrv registry key.
        /// </summary>
        public bool IsIisInstalled()
        {
            try
            {
                // Constructing a ServiceController does not touch the service; reading Status
                // does, and it throws when the service does not exist, which sends control to the
                // registry check.
                using (ServiceController sc = new ServiceController("W3SVC"))
                {
                    // 能打开服务即视作 IIS/HTTP.sys 已安装
                    var status = sc.Status; // 触发实际查询
                    return true;
                }
            }
            catch (Exception)
            {
                // 再用注册表兜底
                try
                {
                    // Any failure in this fallback read also counts as not installed.
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetSrv"))
                    {
                        return k != null;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Looks in the default registry view first and then the WOW6432Node key, so a registration
        /// seen only by 32-bit software still counts.
        /// </summary>
        public bool IsAspNetRegistered()
        {
            // 判断 ASP.NET 是否注册过——通过注册表
            try
            {
                // The first key found returns true at once, and the second read is skipped.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ASP.NET"))
                {
                    if (k != null) return true;
                }
                using (RegistryKey k2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\ASP.NET"))
                {
                    return k2 != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the ServiceControllerStatus name such as "Running" or "Stopped", or a localized
        /// "not found" text when the service cannot be queried.
        /// </summary>
        public string GetW3SvcStatus()
        {
            try
            {
                using (ServiceController sc = new ServiceController("W3SVC"))
                {
                    ServiceControllerStatus st = sc.Status;
                    return st.ToString();
                }
            }
            catch (Exception)
            {
                // Every failure, not only a missing service, yields this same text.
                return L.Get("service.notFound");
            }
        }

        /// <summary>
        /// Reports the feature as enabled or disabled only from whether aspnet_filter.dll exists
        /// under the Windows system32 folder; an exception yields a localized "unknown".
        /// </summary>
        public string GetAspNetFeatureState()
        {
            try
            {
                string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // The folder is combined from the Windows directory, so this tracks the real
                // Windows location rather than a fixed drive letter.
                string dll = Path.Combine(winDir, "system32", "aspnet_filter.dll");
                return File.Exists(dll) ? L.Get("service.enabled") : L.Get("service.disabled");
            }
            catch (Exception) { return L.Get("service.unknown"); }
        }
    }

    // =========================================================================
    // WUA 集成
    // 用 COM 的 IUpdateSearcher / IUpdateInstaller 搜索并执行安装
    // =========================================================================
    public sealed class WuaInstaller
    {
        /// <summary>
        /// Counts updates that are not installed and match the KB number, and records the first
        /// title; errors go into result.Error instead of being thrown.
        /// </summary>
        public WuaSearchResult Search(string kbNumber)
        {
            WuaSearchResult result = new WuaSearchResult();
            // Blank input returns FoundCount 0 with Error null, without creating any COM object.
            if (string.IsNullOrWhiteSpace(kbNumber)) return result;
            object session = null, searcher = null, searchResult = null, updates = null, u = null;

            try
            {
                // If the ProgID is not registered, sessionType is null and CreateInstance throws,
                // which ends up in result.Error.
                Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                session = Activator.CreateInstance(sessionType);

                searcher = Invoke(session, "CreateUpdateSearcher");
                // Single quotes are removed so the KB value stays inside the quoted literal; for
                // example "5034441" builds IsInstalled=0 and KBArticleID='5034441'.
                string query = "IsInstalled=0 and KBArticleID='" + (kbNumber ?? string.Empty).Replace("'", string.Empty) + "'";
                searchResult = Invoke(searcher, "Search", query);

                // Each intermediate COM object is kept in a local so the finally can release it
                // even when a later call throws.
                updates = Get(searchResult, "Updates");
                int count = Convert.ToInt32(Get(updates, "Count"));
                result.FoundCount = count;

                if (count > 0)
                {
                    // Only the first matching update is indexed; its title goes into the result
                    // while FoundCount keeps the full count.
                    u = Index(updates, 0);
                    result.FirstTitle = Convert.ToString(Get(u, "Title"));
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }
            finally
            {
                // Objects are released in reverse order of creation; ReleaseCom skips the ones
                // still null.
                ReleaseCom(u);
                ReleaseCom(updates);
                ReleaseCom(searchResult);
                ReleaseCom(searcher);
                ReleaseCom(session);
            }
            return result;
        }

        /// <summary>
        /// Searches, downloads and installs every not-yet-installed update matching the KB number,
        /// sending progress text to an optional IProgress and returning the outcome instead of
        /// throwing.
        /// </summary>
        public InstallResult Install(string kbNumber, IProgress<string> progress)
        {
            InstallResult ir = new InstallResult();
            object session = null, searcher = null, searchResult = null, updates = null, downloader = null, installer = null;

            try
            {
                // Progress is reported before the COM session is created, so the caller sees
                // activity even if creation then fails.
                if (progress != null) progress.Report(L.Get("wua.connecting") + kbNumber + " ...");

                // Unlike Search, a blank KB number is not rejected here; it produces an empty
                // KBArticleID in the query.
                Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                session = Activator.CreateInstance(sessionType);
                searcher = Invoke(session, "CreateUpdateSearcher");

                string query = "IsInstalled=0 and KBArticleID='" + (kbNumber ?? string.Empty).Replace("'", string.Empty) + "'";
                searchResult = Invoke(searcher, "Search", query);

                updates = Get(searchResult, "Updates");
                int count = Convert.ToInt32(Get(updates, "Count"));
                // A search with no match returns here; the finally still releases the session,
                // searcher, result and updates collection.
                if (count == 0)
                {
                    ir.Success = false;
                    ir.Message = L.Get("wua.notFound") + kbNumber + L.Get("wua.notFoundTail");
                    return ir;
                }

                if (progress != null) progress.Report(L.Get("wua.found") + count.ToString() + L.Get("wua.foundTail"));

                // The session makes both the downloader and the installer; the found updates are
                // downloaded first, then handed to the installer.
                downloader = Invoke(session, "CreateUpdateDownloader");
                Set(downloader, "Updates", updates);
                Invoke(downloader, "Download");
                installer = Invoke(session, "CreateUpdateInstaller");
                Set(installer, "Updates", updates);
                // IsForced is set explicitly to false before Install runs.
                Set(installer, "IsForced", false);

                // Install runs synchronously and returns a result object whose ResultCode and
                // RebootRequired are read below.
                object installResult = Invoke(installer, "Install");
                int resultCode = Convert.ToInt32(Get(installResult, "ResultCode"));

                // WUA result codes: 2 succeeded, 4 failed, 5 aborted; the restart need is the
                // result's RebootRequired.
                switch (resultCode)
                {
                    case 2:
                        ir.Success = true;
                        ir.RestartRequired = Convert.ToBoolean(Get(installResult, "RebootRequired"));
                        ir.Message = "KB" + kbNumber + L.Get(ir.RestartRequired ? "wua.restart" : "wua.success");
                        break;
                    case 4:
                        ir.Success = false;
                        ir.Message = "KB" + kbNumber + L.Get("wua.fail");
                        break;
                    case 5:
                        ir.Success = false;
                        ir.Message = "KB" + kbNumber + L.Get("wua.abort");
                        break;
                    default:
                        ir.Success = false;
                        ir.Message = "KB" + kbNumber + L.Get("wua.unknown") + resultCode.ToString() + L.Get("wua.unknownTail");
                        break;
                }
                // ExitCode keeps the raw result code for every outcome, so 2 appears both as
                // ExitCode and as Success true.
                ir.ExitCode = resultCode;
            }
            catch (COMException cex)
            {
                ir.Success = false;
                // A COM failure keeps its HRESULT as ExitCode; other exceptions leave ExitCode at
                // its default.
                ir.ExitCode = cex.ErrorCode;
                ir.Message = L.Get("wua.comFail") + cex.Message;
            }
            catch (Exception ex)
            {
                ir.Success = false;
                ir.Message = L.Get("wua.exception") + ex.Message;
            }
            finally
            {
                ReleaseCom(installer);
                ReleaseCom(downloader);
                ReleaseCom(updates);
                ReleaseCom(searchResult);
                ReleaseCom(searcher);
                ReleaseCom(session);
            }
            return ir;
        }

        // ----- COM late-bound 辅助 -----

        private static object Invoke(object target, string method, params object[] args)
        {
            // The runtime type of a COM object dispatches by name, so methods are invoked without
            // a compiled interop type; exceptions from the COM call come back wrapped by
            // reflection.
            return target.GetType().InvokeMember(method,
                System.Reflection.BindingFlags.InvokeMethod,
                null, target, args);
        }

        private static object Get(object target, string property)
        {
            // Reads a property by name through the same late binding, with no arguments.
            return target.GetType().InvokeMember(property,
                System.Reflection.BindingFlags.GetProperty,
                null, target, null);
        }

        private static void Set(object target, string property, object value)
        {
            target.GetType().InvokeMember(property,
                System.Reflection.BindingFlags.SetProperty,
                null, target, new object[] { value });
        }

        private static object Index(object target, int index)
        {
            // Indexes a COM collection by reading its Item property with the index as the
            // argument; Search passes 0 for the first element.
            return target.GetType().InvokeMember("Item",
                System.Reflection.BindingFlags.GetProperty,
                null, target, new object[] { index });
        }

        /// <summary>
        /// Ignores null and non-COM objects and swallows release errors, so cleanup in a finally
        /// block cannot throw.
        /// </summary>
        private static void ReleaseCom(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                try { Marshal.ReleaseComObject(obj); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Blank input or a search that finds nothing leaves FoundCount 0; Error is set only when an
    /// exception occurred, and FirstTitle only when at least one update matched.
    /// </summary>
    public sealed class WuaSearchResult
    {
        public int FoundCount { get; set; }
        public string FirstTitle { get; set; }
        public string Error { get; set; }
    }
}
