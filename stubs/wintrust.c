/*
 * Stand-in for the Windows trust API (wintrust.dll and crypt32.dll) on this machine: the eight
 * functions that SignatureVerifier calls, built as libwintrust.so and libcrypt32.so. The real work
 * is handed to osslsigncode: "osslsigncode verify -in FILE" checks the Authenticode signature
 * against the system's trusted roots, and its report names the signer. A store, message and
 * certificate are each a heap copy of the signer's display name.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include <errno.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define WTD_STATEACTION_VERIFY 1
#define CERT_FIND_SUBJECT_CERT 0x000B0000

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData; void *pSIPClientData; uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks; uint32_t dwUnionChoice; WINTRUST_FILE_INFO *pFileInfo;
    uint32_t dwStateAction; void *hWVTStateData; void *pwszURLReference; uint32_t dwProvFlags; uint32_t dwUIContext;
} WINTRUST_DATA;
typedef struct { int32_t cbData; void *pbData; } CRYPT_BLOB;
typedef struct { char *pszObjId; CRYPT_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct {
    int32_t dwVersion; CRYPT_BLOB Issuer; CRYPT_BLOB SerialNumber; CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
    CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm; CRYPT_BLOB EncryptedHash; void *AuthAttrs; void *UnauthAttrs;
} CMSG_SIGNER_INFO;

/* UTF-16 path from the caller to a UTF-8 string for osslsigncode. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* Runs "osslsigncode verify -in PATH"; returns its exit status (-1 when it could not run) and its
 * whole report in *report. */
static int verify(const uint16_t *path, char **report)
{
    char *file = utf16_to_utf8(path);
    int fd[2], status = -1;
    size_t len = 0, cap = 4096;
    *report = malloc(cap);
    pid_t pid = pipe(fd) == 0 ? fork() : -1;
    if (pid == 0) {
        dup2(fd[1], 1); dup2(fd[1], 2); close(fd[0]); close(fd[1]);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", file, (char *)NULL);
        _exit(127);
    }
    if (pid > 0) {
        close(fd[1]);
        for (;;) {
            if (len + 1024 > cap) *report = realloc(*report, cap *= 2);
            ssize_t r = read(fd[0], *report + len, cap - len - 1);
            if (r > 0) len += r;
            else if (r == 0 || errno != EINTR) break;
        }
        close(fd[0]);
        while (waitpid(pid, &status, 0) < 0 && errno == EINTR) {}
    }
    (*report)[len] = 0;
    free(file);
    return status >= 0 && WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    if (data->dwStateAction != WTD_STATEACTION_VERIFY) return 0;
    char *report;
    int rc = verify(data->pFileInfo->pcwszFilePath, &report);
    int32_t result = rc == 0 ? 0 : strstr(report, "No signature found") ? TRUST_E_NOSIGNATURE : TRUST_E_SUBJECT_NOT_TRUSTED;
    free(report);
    return result;
}

/* The signer's simple display name: the CN of the first "Subject:" line after "Signer's
 * certificate:", else its O. */
static char *signer_name(const char *report)
{
    const char *p = strstr(report, "Signer's certificate:");
    p = p ? strstr(p, "Subject:") : NULL;
    if (!p) return NULL;
    size_t n = strcspn(p, "\n");
    char *subject = strndup(p, n), *name = NULL;
    const char *keys[] = { "/CN=", "/O=" };
    for (int k = 0; k < 2 && !name; k++) {
        char *v = strstr(subject, keys[k]);
        if (v) { v += strlen(keys[k]); name = strndup(v, strcspn(v, "/\r")); }
    }
    free(subject);
    return name;
}

int32_t CryptQueryObject(int32_t type, const uint16_t *path, int32_t content, int32_t format, int32_t flags,
                         int32_t *enc, int32_t *contentType, int32_t *formatType, void **store, void **msg, void **context)
{
    char *report;
    verify(path, &report);
    char *name = signer_name(report);
    free(report);
    *enc = *contentType = *formatType = 0;
    *store = *msg = *context = NULL;
    if (!name) return 0;
    *store = name;
    *msg = strdup(name);
    return 1;
}

/* Two-call size query: the first call asks for the size, the second fills the signer info. */
int32_t CryptMsgGetParam(void *msg, int32_t type, int32_t index, void *data, int32_t *size)
{
    if (!msg || index != 0) return 0;
    if (data && *size < (int32_t)sizeof(CMSG_SIGNER_INFO)) return 0;
    if (data) memset(data, 0, sizeof(CMSG_SIGNER_INFO));
    *size = sizeof(CMSG_SIGNER_INFO);
    return 1;
}

/* The store holds the signer's certificate alone, so a search for the signer info's subject
 * certificate finds it; any other find type finds nothing. */
void *CertFindCertificateInStore(void *store, uint32_t enc, int32_t flags, int32_t type, const void *para, void *prev)
{
    return store && !prev && type == CERT_FIND_SUBJECT_CERT ? strdup(store) : NULL;
}

/* Writes the name as UTF-16 into a buffer of cch characters; returns the characters written,
 * the terminating null included. */
int32_t CertGetNameString(void *cert, int32_t type, int32_t flags, void *typePara, uint16_t *out, int32_t cch)
{
    const unsigned char *s = cert;
    int32_t n = 0;
    while (s && *s && n + 2 < cch) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 | c >> 10; out[n++] = 0xDC00 | (c & 0x3FF); }
        else out[n++] = (uint16_t)c;
    }
    if (cch > 0) out[n] = 0;
    return cch > 0 ? n + 1 : 0;
}

int32_t CertFreeCertificateContext(void *cert) { free(cert); return 1; }
int32_t CryptMsgClose(void *msg) { free(msg); return 1; }
int32_t CertCloseStore(void *store, int32_t flags) { free(store); return 1; }
