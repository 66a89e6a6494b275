/*
 * Resolves the per-user application data folder and its named subfolders, and creates each
 * subfolder every time its property is read, so callers can write into the returned path at once.
 * It also supplies small helpers: a lowercase hex SHA-256 digest, a file-name sanitiser, and a
 * pass-through to the device identifier held by DeviceSecurity.
 */
using System.Security.Cryptography;

namespace FenroRen;

public static class AppPaths
{
    /// <summary>
    /// AppData itself is not passed through Ensure, so reading it does not create the folder. Code
    /// that writes directly under it must create the folder first, as DeviceKeyManager.EnsureLoaded
    /// does.
    /// </summary>
    public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenroRen");
    public static string Books => Ensure(Path.Combine(AppData, "Books"));
    public static string Games => Ensure(Path.Combine(AppData, "GamePackages"));
    public static string Runtime => Ensure(Path.Combine(AppData, "Runtime"));
    public static string Licences => Ensure(Path.Combine(AppData, "Licences"));
    public static string RevokedLicences => Ensure(Path.Combine(AppData, "RevokedLicences"));
    public static string OnlineVerificationRequired => Ensure(Path.Combine(AppData, "OnlineVerificationRequired"));
    public static string RemovedBookVerificationGate => Ensure(Path.Combine(AppData, "RemovedBookVerificationGate"));
    public static string OfflineAudio => Ensure(Path.Combine(AppData, "OfflineAudio"));
    public static string OfflineVideos => Ensure(Path.Combine(AppData, "OfflineVideos"));
    public static string OfflineVideoRuntime => Ensure(Path.Combine(AppData, "OfflineVideoRuntime"));
    public static string OnlineDownloads => Ensure(Path.Combine(AppData, "OnlineDownloads"));
    public static string GameRuntime => Ensure(Path.Combine(AppData, "GameRuntime"));
    public static string Updates => Ensure(Path.Combine(AppData, "Updates"));
    public static string Logs => Ensure(Path.Combine(AppData, "logs"));
    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so repeated reads of
    /// the properties above do not fail, but each read still touches the file system.
    /// </summary>
    public static string Ensure(string p) { Directory.CreateDirectory(p); return p; }
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    /// <summary>
    /// Every invalid file-name character becomes an underscore, so "a:b?" becomes "a_b_". Trimming
    /// happens only after replacement, and a result that is empty or only whitespace falls back to
    /// "item".
    /// </summary>
    public static string SafeName(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return string.IsNullOrWhiteSpace(s) ? "item" : s.Trim(); }
    public static string DeviceId() => DeviceSecurity.DeviceId;
}
