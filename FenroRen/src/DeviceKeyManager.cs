/*
 * Keeps one RSA-2048 signing key per device, stored on disk encrypted with machine-scope DPAPI and
 * loaded lazily under a lock on first use. The key signs a newline-joined licence-check payload
 * that includes a fresh timestamp and a random nonce, and the signature fields are formatted as
 * query parameters that anyone holding the exported public key can check. The key id is derived
 * from the public key, so it stays the same for as long as the stored key file does.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenroRen;

/// <summary>
/// Plain carrier for the signing outputs; every value is a string ready for URL escaping.
/// </summary>
internal sealed class SignedLicenseCheck
{
    public string TimestampMs { get; set; } = "";
    public string Nonce { get; set; } = "";
    public string Signature { get; set; } = "";
    public string DeviceKeyId { get; set; } = "";
}

internal static class DeviceKeyManager
{
    /// <summary>
    /// Written before the base64 ciphertext in the key file; a file without this prefix is
    /// rejected, not regenerated.
    /// </summary>
    private const string KeyMagic = "PP-SIGNKEY-v1:";
    /// <summary>
    /// Serialises the lazy load so concurrent first callers read or create the key file only once.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Filled together inside EnsureLoaded with _rsa assigned last, so a non-null _rsa means the id
    /// and PEM are set as well.
    /// </summary>
    private static RSA? _rsa;
    private static string _keyId = "";
    private static string _publicKeyPem = "";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x00000004;
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x00000001;

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr, ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Uses AppData directly, which does not create the folder, so EnsureLoaded creates it before
    /// touching this path.
    /// </summary>
    private static string KeyPath => Path.Combine(AppPaths.AppData, ".device_signing_key.dat");
    public static string DeviceSecurityVersion => "phase2a-rsa-sha256";
    /// <summary>
    /// Reading either accessor triggers loading, which may generate and save a new key on the first
    /// call.
    /// </summary>
    public static string KeyId { get { EnsureLoaded(); return _keyId; } }
    public static string PublicKeyPem { get { EnsureLoaded(); return _publicKeyPem; } }

    /// <summary>
    /// Signs with SHA-256 and PKCS#1 v1.5 padding. The timestamp is UTC Unix milliseconds and the
    /// nonce is new on each call, so two signatures over the same ids differ.
    /// </summary>
    public static SignedLicenseCheck CreateLicenseCheckSignature(string deviceId, string bookId, string targetId, string sourceBookId)
    {
        EnsureLoaded();
        string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        string nonce = CreateNonce();
        string payload = CanonicalLicenseCheckPayload(deviceId, bookId, targetId, sourceBookId, ts, nonce);
        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        byte[] sig = _rsa!.SignData(payloadBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new SignedLicenseCheck { TimestampMs = ts, Nonce = nonce, Signature = Base64Url(sig), DeviceKeyId = _keyId };
    }

    /// <summary>
    /// Every value starts with '&amp;', so the result forms a valid query only when appended after
    /// an existing "?…" part.
    /// </summary>
    public static string BuildLicenseCheckQuery(string deviceId, string bookId, string targetId, string sourceBookId)
    {
        var sig = CreateLicenseCheckSignature(deviceId, bookId, targetId, sourceBookId);
        return "&ts=" + Uri.EscapeDataString(sig.TimestampMs)
            + "&nonce=" + Uri.EscapeDataString(sig.Nonce)
            + "&signature=" + Uri.EscapeDataString(sig.Signature)
            + "&deviceKeyId=" + Uri.EscapeDataString(sig.DeviceKeyId);
    }

    /// <summary>
    /// Decrypts the existing key or generates and saves a new one. If the prefix check or
    /// decryption throws, nothing is cached and the next call tries again.
    /// </summary>
    private static void EnsureLoaded()
    {
        lock (Sync)
        {
            if (_rsa != null) return;
            Directory.CreateDirectory(AppPaths.AppData);
            byte[] privateDer;
            if (File.Exists(KeyPath))
            {
                string raw = File.ReadAllText(KeyPath, Encoding.UTF8).Trim();
                if (!raw.StartsWith(KeyMagic, StringComparison.Ordinal)) throw new InvalidOperationException("Device signing key is invalid.");
                // The DPAPI entropy depends on the device id, so a changed device id leaves the
                // stored key undecryptable.
                privateDer = UnprotectMachine(Convert.FromBase64String(raw[KeyMagic.Length..]), Entropy());
            }
            else
            {
                // On first use the new key is encrypted and written to disk before it is imported
                // and cached.
                using var created = RSA.Create(2048);
                privateDer = created.ExportPkcs8PrivateKey();
                byte[] protectedForMachine = ProtectMachine(privateDer, Entropy());
                File.WriteAllText(KeyPath, KeyMagic + Convert.ToBase64String(protectedForMachine), Encoding.UTF8);
            }
            // Both branches end with PKCS#8 DER bytes, so import and derivation are shared from
            // here on.
            var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(privateDer, out _);
            byte[] publicDer = rsa.ExportSubjectPublicKeyInfo();
            _publicKeyPem = Pem("PUBLIC KEY", publicDer);
            // The id is the first 16 hex characters (8 bytes) of the SHA-256 of the
            // SubjectPublicKeyInfo DER, in upper case.
            _keyId = Hex(Sha256(publicDer))[..16].ToUpperInvariant();
            _rsa = rsa;
        }
    }

    /// <summary>
    /// Fields are trimmed, ids are upper-cased and null becomes empty, so differences in case or
    /// whitespace do not change the signed text. A verifier must rebuild this exact string for the
    /// signature to match.
    /// </summary>
    private static string CanonicalLicenseCheckPayload(string deviceId, string bookId, string targetId, string sourceBookId, string ts, string nonce) =>
        string.Join("\n", "CymeZo-License-Check-v1", (deviceId ?? "").Trim().ToUpperInvariant(), (bookId ?? "").Trim().ToUpperInvariant(), (targetId ?? "").Trim().ToUpperInvariant(), (sourceBookId ?? "").Trim().ToUpperInvariant(), (ts ?? "").Trim(), (nonce ?? "").Trim());

    /// <summary>
    /// 18 random bytes encode to exactly 24 base64 characters, so no padding is produced.
    /// </summary>
    private static string CreateNonce()
    {
        byte[] b = new byte[18];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(b);
        return Base64Url(b);
    }

    /// <summary>
    /// URL-safe base64 without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
    /// removed.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Wraps the base64 at 64 characters per line between BEGIN and END markers, the standard PEM
    /// layout.
    /// </summary>
    private static string Pem(string label, byte[] der)
    {
        string b64 = Convert.ToBase64String(der);
        StringBuilder sb = new();
        sb.Append("-----BEGIN ").Append(label).AppendLine("-----");
        for (int i = 0; i < b64.Length; i += 64) sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
        sb.Append("-----END ").Append(label).AppendLine("-----");
        return sb.ToString();
    }
    /// <summary>
    /// A 32-byte SHA-256 of a fixed label joined with the device id.
    /// </summary>
    private static byte[] Entropy() => Sha256(Encoding.UTF8.GetBytes("CymeZo-Device-Signing-Key-v1|" + AppPaths.DeviceId()));
    private static byte[] Sha256(byte[] data) { using var h = SHA256.Create(); return h.ComputeHash(data); }
    /// <summary>
    /// Writes each byte as two upper-case hex digits.
    /// </summary>
    private static string Hex(byte[] data) { var sb = new StringBuilder(data.Length * 2); foreach (byte b in data) sb.Append(b.ToString("X2")); return sb.ToString(); }
    private static byte[] ProtectMachine(byte[] data, byte[] entropy) => Dpapi(data, entropy, true);
    private static byte[] UnprotectMachine(byte[] data, byte[] entropy) => Dpapi(data, entropy, false);

    private static byte[] Dpapi(byte[] data, byte[] entropy, bool protect)
    {
        // ProtectedData is the same machine-scope DPAPI on Windows and is managed under Mono,
        // where Crypt32.dll does not exist.
        return protect ? ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine) : ProtectedData.Unprotect(data, entropy, DataProtectionScope.LocalMachine);
    }

    /// <summary>
    /// Copies the array into memory allocated with AllocHGlobal; a null or empty array leaves
    /// pbData as zero with cbData 0.
    /// </summary>
    private static DATA_BLOB ToBlob(byte[] data)
    {
        DATA_BLOB blob = new() { cbData = data?.Length ?? 0, pbData = IntPtr.Zero };
        if (blob.cbData > 0) { blob.pbData = Marshal.AllocHGlobal(blob.cbData); Marshal.Copy(data!, 0, blob.pbData, blob.cbData); }
        return blob;
    }
}
