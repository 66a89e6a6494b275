using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroRen;

/// <summary>
/// A clock anchored on the activation server's time, so moving the Windows clock cannot push a
/// deadline later. Within a run the reference is the last server time plus the monotonic time
/// elapsed since it; after a restart it is the last mandatory check's server time, read from
/// .trusted_time.dat, which the device clock must not fall behind.
/// </summary>
public static class TrustedTime
{
    /// <summary>
    /// How far the device clock may stray from the server, or fall behind the reference, before
    /// it counts as wrong: the same five minutes MainForm allows an anchor ahead of trusted time.
    /// </summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

    private static readonly object Sync = new();
    private static bool _loaded;
    private static DateTimeOffset? _lastServerUtc;
    private static DateTimeOffset? _lastMandatoryUtc;
    // Started when _lastServerUtc was recorded in this run; null while it only came from the file.
    private static Stopwatch? _sinceServer;

    private static string StatePath => Path.Combine(AppPaths.AppData, ".trusted_time.dat");

    /// <summary>
    /// The file is keyed from the device id like the mandatory deadline file, so an edited or
    /// copied file fails its MAC and is ignored.
    /// </summary>
    private static readonly byte[] StateKey = SHA256.HashData(
        Encoding.UTF8.GetBytes("CymeZo.Reader.TrustedTime.v1|" + AppPaths.DeviceId()));

    public static DateTimeOffset? LastServerUtc { get { lock (Sync) { EnsureLoaded(); return _lastServerUtc; } } }

    public static DateTimeOffset? LastMandatoryServerCheckUtc { get { lock (Sync) { EnsureLoaded(); return _lastMandatoryUtc; } } }

    /// <summary>
    /// The device clock until a server time is known; then the server's clock within a run, and
    /// never earlier than the persisted server time after a restart.
    /// </summary>
    public static DateTimeOffset UtcNow
    {
        get
        {
            lock (Sync)
            {
                EnsureLoaded();
                var now = DateTimeOffset.UtcNow;
                var reference = Reference();
                if (reference == null) return now;
                if (_sinceServer != null) return reference.Value;
                return now > reference.Value ? now : reference.Value;
            }
        }
    }

    public static bool HasTrustedServerTime()
    {
        lock (Sync) { EnsureLoaded(); return _lastServerUtc.HasValue; }
    }

    /// <summary>
    /// Recomputed from the device clock on every call and never latched, so a corrected clock
    /// clears it. Cheap: the file is read once per run.
    /// </summary>
    public static bool IsRollbackDetected()
    {
        lock (Sync)
        {
            EnsureLoaded();
            var reference = Reference();
            return reference != null && DateTimeOffset.UtcNow < reference.Value - Tolerance;
        }
    }

    /// <summary>
    /// Compares the device clock, not trusted time, with the server; difference is device minus
    /// server. Records nothing: callers record only after this passes.
    /// </summary>
    public static bool IsDeviceClockAccurate(DateTimeOffset serverUtc, out TimeSpan difference)
    {
        difference = DateTimeOffset.UtcNow - serverUtc;
        return difference.Duration() <= Tolerance;
    }

    /// <summary>
    /// Every server time re-anchors the clock of this run; only a mandatory check moves the
    /// mandatory mark and writes the file.
    /// </summary>
    public static void RecordServerUtc(DateTimeOffset serverUtc, bool recordMandatoryCheck)
    {
        lock (Sync)
        {
            EnsureLoaded();
            _lastServerUtc = serverUtc.ToUniversalTime();
            _sinceServer = Stopwatch.StartNew();
            if (!recordMandatoryCheck) return;
            _lastMandatoryUtc = _lastServerUtc;
            Persist(_lastServerUtc.Value);
        }
    }

    private static DateTimeOffset? Reference()
    {
        if (_lastServerUtc == null) return null;
        return _sinceServer == null ? _lastServerUtc.Value : _lastServerUtc.Value + _sinceServer.Elapsed;
    }

    private static string Mac(long ticks)
    {
        using var h = new HMACSHA256(StateKey);
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(
            ticks.ToString(CultureInfo.InvariantCulture) + "|" + AppPaths.DeviceId())));
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(StatePath)) return;
            using var document = JsonDocument.Parse(File.ReadAllText(StatePath));
            var root = document.RootElement;
            var ticks = root.TryGetProperty("serverUtcTicks", out var t) ? t.GetInt64() : 0L;
            var mac = Encoding.ASCII.GetBytes(root.TryGetProperty("mac", out var m) ? (m.GetString() ?? "") : "");
            var expected = Encoding.ASCII.GetBytes(Mac(ticks));
            if (ticks <= 0 || mac.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(mac, expected)) return;
            _lastServerUtc = _lastMandatoryUtc = new DateTimeOffset(ticks, TimeSpan.Zero);
        }
        catch
        {
            // An unreadable file is no trusted time; the next mandatory check writes a new one.
        }
    }

    /// <summary>
    /// A failed write loses only the mark across a restart; it must not fail the server check
    /// that called it.
    /// </summary>
    private static void Persist(DateTimeOffset serverUtc)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppData);
            var ticks = serverUtc.UtcDateTime.Ticks;
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new
            {
                serverUtc = serverUtc.ToString("O"),
                serverUtcTicks = ticks,
                mac = Mac(ticks)
            }), Encoding.UTF8);
        }
        catch
        {
        }
    }
}
