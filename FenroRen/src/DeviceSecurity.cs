/*
 * Binds activation data to the current Windows machine. On first access, EnsureLoaded builds a
 * device ID from the machine and domain names, and a hardware fingerprint from MachineGuid, the
 * system volume serial and the machine name. It then either writes a binding file protected by
 * machine-scope DPAPI, or checks an existing one and sets the clone flag when that file can't be
 * decrypted or no longer matches. Licence JSON is stored as a prefixed Base64 DPAPI blob whose
 * entropy comes from the device ID. While the clone flag is set, protecting or reading a licence
 * throws; recovery or rebinding deletes the binding file and loads again.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FenroRen;

/// <summary>
/// Windows device fingerprinting for activation binding.
/// The device ID remains compatible with old machine-specific licences.
/// The licence JSON is encrypted at rest with DPAPI machine-scope protection,
/// so a licence file copied to another PC cannot be decrypted there.
/// </summary>
internal static class DeviceSecurity
{
    private const string BindingMagic = "PPBIND2";
    private const string LicenceMagic = "PPLIC2:";

    private static readonly object Sync = new();
    /// <summary>
    /// Setting this back to false makes the next EnsureLoaded recompute both IDs and check or
    /// rewrite the binding file.
    /// </summary>
    private static bool _loaded;
    private static bool _cloneDetected;
    private static string _deviceId = "";
    private static string _hardwareFingerprint = "";

    public static bool CloneDetected { get { EnsureLoaded(); return _cloneDetected; } }
    public static string DeviceId { get { EnsureLoaded(); return _deviceId; } }

    private static string BindingPath => Path.Combine(AppPaths.AppData, ".device_binding.dat");

    public static string ProtectLicenceJson(string json)
    {
        EnsureLoaded();
        if (_cloneDetected) throw new System.Security.SecurityException("This activation data was copied from another device.");
        // A null JSON string is stored as an empty one. Because the entropy comes from the device
        // ID, renaming the machine or domain makes older licence files fail to decrypt even on the
        // same PC.
        var protectedBytes = ProtectMachine(Encoding.UTF8.GetBytes(json ?? ""), Entropy());
        return LicenceMagic + Convert.ToBase64String(protectedBytes);
    }

    public static string ReadLicenceJson(string path)
    {
        EnsureLoaded();
        if (_cloneDetected) throw new System.Security.SecurityException("This activation belongs to another device.");
        var text = File.ReadAllText(path, Encoding.UTF8);
        // Text without the prefix is returned unchanged, so plain licence files still read;
        // prefixed text must decrypt, or the call throws.
        if (!text.StartsWith(LicenceMagic, StringComparison.Ordinal)) return text;
        var raw = Convert.FromBase64String(text.Substring(LicenceMagic.Length));
        return Encoding.UTF8.GetString(UnprotectMachine(raw, Entropy()));
    }

    public static void WriteLicenceJson(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.Licences);
        // When the clone flag is set, ProtectLicenceJson throws before anything is written, so an
        // existing file is left as it was.
        File.WriteAllText(path, ProtectLicenceJson(json), Encoding.UTF8);
    }

    public static bool IsProtectedLicenceFile(string path)
    {
        try
        {
            // Any read error counts as not protected.
            return File.Exists(path) && File.ReadAllText(path, Encoding.UTF8).StartsWith(LicenceMagic, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    public static void RecoverCopiedDataForReactivation()
    {
        lock (Sync)
        {
            EnsureLoaded();
            if (!_cloneDetected) return;
            try
            {
                if (Directory.Exists(AppPaths.Licences))
                {
                    // Copied licences get a ".invalid" suffix in a separate folder, so the
                    // "*.json" search in the licence folder no longer finds them; if a move fails,
                    // the file is deleted instead.
                    var q = Path.Combine(AppPaths.AppData, "Licences_Copied_Invalid");
                    Directory.CreateDirectory(q);
                    foreach (var f in Directory.GetFiles(AppPaths.Licences, "*.json"))
                    {
                        var dest = Path.Combine(q, Path.GetFileName(f) + ".invalid");
                        try { File.Move(f, dest); } catch { try { File.Delete(f); } catch { } }
                    }
                }
                try { File.Delete(Path.Combine(AppPaths.AppData, ".trusted_time.dat")); } catch { }
                try { if (File.Exists(BindingPath)) File.Delete(BindingPath); } catch { }
                // The binding file is gone, so this reload writes a fresh binding for the current
                // machine and clears the copied state.
                _loaded = false; _cloneDetected = false; EnsureLoaded();
            }
            catch { }
        }
    }

    public static void RebindAfterSuccessfulActivation()
    {
        lock (Sync)
        {
            try { if (File.Exists(BindingPath)) File.Delete(BindingPath); } catch { }
            _loaded = false; _cloneDetected = false; EnsureLoaded();
            // After the delete, the reload writes a new binding, so the flag ends up set only if
            // that write fails inside EnsureLoaded's catch.
            if (_cloneDetected) throw new System.Security.SecurityException("The device binding could not be renewed.");
        }
    }

    private static void EnsureLoaded()
    {
        // Monitor locks are re-entrant, so callers that already hold Sync can call this without
        // deadlocking.
        lock (Sync)
        {
            if (_loaded) return;
            Directory.CreateDirectory(AppPaths.AppData);
            _deviceId = BuildLegacyCompatibleDeviceId();
            _hardwareFingerprint = BuildHardwareFingerprint();

            try
            {
                if (File.Exists(BindingPath))
                {
                    var raw = File.ReadAllBytes(BindingPath);
                    var text = Encoding.UTF8.GetString(UnprotectMachine(raw, BindingEntropy()));
                    var parts = text.Split('|');
                    // A file counts as valid only with exactly four fields, the right tag and
                    // matching device ID and fingerprint; the nonce field is not compared.
                    if (parts.Length != 4 || parts[0] != BindingMagic || !FixedEquals(parts[1], _deviceId) || !FixedEquals(parts[2], _hardwareFingerprint))
                        _cloneDetected = true;
                }
                else
                {
                    // 24 random bytes give 48 hex characters, so two bindings written on the same
                    // machine still differ.
                    var nonce = Hex(RandomBytes(24));
                    var content = Encoding.UTF8.GetBytes(BindingMagic + "|" + _deviceId + "|" + _hardwareFingerprint + "|" + nonce);
                    File.WriteAllBytes(BindingPath, ProtectMachine(content, BindingEntropy()));
                }
            }
            catch
            {
                // Any failure here sets the clone flag, including a file that DPAPI can't decrypt
                // under this machine's key or a binding file that can't be written.
                _cloneDetected = true;
            }
            _loaded = true;
        }
    }

    private static string BuildLegacyCompatibleDeviceId()
    {
        var raw = Environment.MachineName + "|" + Environment.UserDomainName + "|CymeZo-WebView2";
        var hash = Hex(Sha256(Encoding.UTF8.GetBytes(raw))).ToUpperInvariant();
        // The uppercase SHA-256 hex has 64 digits, and only the first 16 are used, giving the form
        // PP-XXXX-XXXX-XXXX-XXXX.
        return "PP-" + hash.Substring(0, 4) + "-" + hash.Substring(4, 4) + "-" + hash.Substring(8, 4) + "-" + hash.Substring(12, 4);
    }

    private static string BuildHardwareFingerprint()
    {
        // The fixed fallback strings keep the fingerprint the same from run to run when a value
        // can't be read.
        var guid = ReadMachineGuid();
        var volume = ReadSystemVolumeSerial();
        var raw = guid + "|" + volume + "|" + Environment.MachineName + "|CymeZo-Hardware-v2";
        return Hex(Sha256(Encoding.UTF8.GetBytes(raw))).ToUpperInvariant();
    }

    private static string ReadMachineGuid()
    {
        // The 64-bit registry view is tried first, and the 32-bit view is used when the first
        // gives no value or throws.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                var value = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value!.Trim();
            }
            catch { }
        }
        return "NO-MACHINE-GUID";
    }

    private static string ReadSystemVolumeSerial()
    {
        try
        {
            // The volume is the root of the system directory, with "C:\" used only when
            // GetPathRoot returns null. The serial is formatted as eight uppercase hex digits, so
            // 0x1A2B becomes "00001A2B".
            if (GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", null, 0, out var serial, out _, out _, null, 0))
                return serial.ToString("X8");
        }
        catch { }
        return "NO-VOLUME-SERIAL";
    }

    private static byte[] Entropy() => Sha256(Encoding.UTF8.GetBytes("CymeZo-Licence-v2|" + _deviceId));
    /// <summary>
    /// This entropy is fixed rather than tied to the device ID, so the binding file can still be
    /// decrypted after the machine or domain name changes, and the mismatch is then caught by the
    /// field comparison.
    /// </summary>
    private static byte[] BindingEntropy() => Sha256(Encoding.UTF8.GetBytes("CymeZo-Device-Binding-v2"));

    private static bool FixedEquals(string? a, string? b)
    {
        var x = Encoding.UTF8.GetBytes(a ?? "");
        var y = Encoding.UTF8.GetBytes(b ?? "");
        // Only the lengths decide early. Equal-length inputs are compared over every byte, so the
        // time taken doesn't depend on where the first difference lies.
        if (x.Length != y.Length) return false;
        var diff = 0;
        // For example, "AB" against "AC" gives 0x42 ^ 0x43 = 0x01, so diff is not zero and the
        // result is false.
        for (var i = 0; i < x.Length; i++) diff |= x[i] ^ y[i];
        return diff == 0;
    }

    private static byte[] Sha256(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
    private static byte[] RandomBytes(int count) { var b = new byte[count]; using var rng = RandomNumberGenerator.Create(); rng.GetBytes(b); return b; }
    private static string Hex(byte[] data) { var sb = new StringBuilder(data.Length * 2); foreach (var b in data) sb.Append(b.ToString("X2")); return sb.ToString(); }
    private static byte[] ProtectMachine(byte[] data, byte[] entropy) => Dpapi(data, entropy, true);
    private static byte[] UnprotectMachine(byte[] data, byte[] entropy) => Dpapi(data, entropy, false);

    private static byte[] Dpapi(byte[] data, byte[] entropy, bool protect)
    {
        // ProtectedData is the same machine-scope DPAPI on Windows and is managed under Mono,
        // where Crypt32.dll does not exist.
        return protect ? ProtectedData.Protect(data, entropy, DataProtectionScope.LocalMachine) : ProtectedData.Unprotect(data, entropy, DataProtectionScope.LocalMachine);
    }

    private static DATA_BLOB ToBlob(byte[] data)
    {
        var blob = new DATA_BLOB { cbData = data != null ? data.Length : 0, pbData = IntPtr.Zero };
        if (blob.cbData > 0)
        {
            blob.pbData = Marshal.AllocHGlobal(blob.cbData);
            Marshal.Copy(data!, 0, blob.pbData, blob.cbData);
        }
        return blob;
    }

    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    private const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr, ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("Crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformation(string rootPathName, System.Text.StringBuilder? volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, System.Text.StringBuilder? fileSystemNameBuffer, int nFileSystemNameSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);
}
