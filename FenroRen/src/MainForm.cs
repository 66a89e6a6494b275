/*
 * Hosts the reader's main WebView2 window and enforces book licensing around it. Page messages go
 * to Bridge, and activation state is pushed back to the page as "activation-check" events. Three
 * WinForms timers share the fields _securityReady, _activationLocked, _lastRestriction and
 * _nextActivationCheckUtc: a one-shot timer for the mandatory activation deadline, a 30-second
 * clock-rollback watch and a 5-second live licence sync. Startup runs Load, then InitAsync, then
 * the first NavigationCompleted, then VerifyActivationNowAsync, then ScheduleNextActivationTimer,
 * which re-arms all three timers after each decision. Book and offline-video windows open only
 * while access holds, and they are closed again when a lock or restriction appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRen
{
    /// <summary>
    /// Main window of the reader. It derives from the base fullscreen form, so IsFullScreen,
    /// SetFullScreen and ToggleFullScreen come from there. Every activation decision funnels
    /// through a small set of flags. Each verification or sync path sets those flags, closes
    /// windows where needed, posts the result to the page and reschedules the timers, in that
    /// order.
    /// </summary>
    public sealed class MainForm : CymeZoFullscreenForm
    {
        private readonly PackageService _packages;
        private readonly OnlineService _online;
        private readonly Bridge _bridge;
        private readonly string _root;
        /// <summary>
        /// Single WebView2 filling the main window. Its CoreWebView2 is null until InitAsync
        /// finishes, so PostActivationCheckEvent checks for that before posting.
        /// </summary>
        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// One-shot timer for the mandatory online check. Each tick stops it first, and
        /// ScheduleNextActivationTimer restarts it with a fresh interval computed from
        /// _nextActivationCheckUtc.
        /// </summary>
        private readonly System.Windows.Forms.Timer _activationTimer = new();
        /// <summary>
        /// Periodic rollback watch. It is re-armed only while monitoring has started, security is
        /// ready, the window is unlocked and TrustedTime reports server time.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clockWatchTimer = new();
        /// <summary>
        /// Live sync timer. It is not stopped inside its own tick, so ticks can overlap a slow
        /// request; _licenceRefreshRunning makes the extra ticks return early.
        /// </summary>
        private readonly System.Windows.Forms.Timer _licenceRefreshTimer = new();
        /// <summary>
        /// Starts locked, so protected windows cannot open before the first verification decides
        /// otherwise.
        /// </summary>
        private bool _activationLocked = true;
        /// <summary>
        /// Parent of every book window's linked token. CloseProtectedContentWindows swaps in a new
        /// source and cancels the old one, which cancels all windows opened under it at once.
        /// </summary>
        private CancellationTokenSource _protectedContentCancellation = new();
        /// <summary>
        /// Set once, by the first successful navigation of the main page. Until then the scheduling
        /// methods only stop timers.
        /// </summary>
        private bool _activationMonitoringStarted;
        /// <summary>
        /// True only while the mandatory server call is awaited. A second non-manual call returns
        /// "busy", and the monitor reports "Checking activation...".
        /// </summary>
        private bool _activationCheckRunning;
        private bool _licenceRefreshRunning;
        /// <summary>
        /// False until the first verification path finishes. While false, SecurityChecking is true
        /// and ProtectedAccessAllowed is false.
        /// </summary>
        private bool _securityReady;
        /// <summary>
        /// Used as an interlocked 0/1 flag so that only one book window initializes at a time. It
        /// is reset in the book Load finally block, when Show is refused or fails, and by
        /// CloseProtectedContentWindows.
        /// </summary>
        private int _bookOpenInProgress;
        /// <summary>
        /// DateTimeOffset.MinValue means no deadline is set. The scheduling code then falls back to
        /// the persisted deadline or to an anchor plus
        /// BuildSettings.ActivationCheckIntervalMilliseconds.
        /// </summary>
        private DateTimeOffset _nextActivationCheckUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// In-memory copy of the grace start read from activation_grace_state.json. It is cached
        /// after the first successful read and cleared together with the file.
        /// </summary>
        private DateTimeOffset? _serverMaintenanceGraceStartedUtc = null;
        /// <summary>
        /// Time of the last successful silent sync. It is shown only in the monitor data.
        /// </summary>
        private DateTimeOffset? _lastLiveSyncUtc = null;
        private const string CurrentUpgradeStateVersion = "win10-v2.9.120w";
        /// <summary>
        /// Five seconds between live sync ticks; it is also reported to the page as
        /// liveSyncIntervalMs.
        /// </summary>
        private const int LiveLicenceSyncIntervalMilliseconds = 5000;
        /// <summary>
        /// Lower bound for the activation timer interval. A deadline already past or less than a
        /// second away still waits one second, so the timer does not tick in a tight loop.
        /// </summary>
        private const long MinimumLicencePollIntervalMilliseconds = 1000;
        /// <summary>
        /// True at startup when the upgrade marker file does not hold the current build string.
        /// While true, and with a working connection, automatic verification goes to the server
        /// instead of taking the offline fast path.
        /// </summary>
        private bool _startupUpgradeStateRebuildPending;
        /// <summary>
        /// Text reason for the current global restriction. HasGlobalActivationLockReason,
        /// HasActiveLocalBookAccess and AddMonitorInfo search it for substrings such as "clock",
        /// "blocked" and "online verification", so the wording of these strings affects behavior.
        /// </summary>
        private string _lastRestriction = "";
        /// <summary>
        /// Maps each open book window to its book id. It is used to focus duplicates, to close
        /// restricted books and to close every book window on a lock. Entries are removed in
        /// FormClosed and pruned when found disposed.
        /// </summary>
        private readonly Dictionary<Form, string> _openBookForms = new();
        /// <summary>
        /// Injected into every page document. A window flag makes it install once per document. The
        /// keydown listener uses the capture phase, so it sees keys before the page does. Alt+Enter
        /// posts a toggle message. Escape posts an exit message only while the host has set
        /// __cymezoHostFullscreen to true. Propagation is stopped only when postMessage actually
        /// succeeded.
        /// </summary>
        private const string FullscreenHotkeyScript = @"(function(){
  if(window.__cymezoFullscreenKeysInstalled)return;
  window.__cymezoFullscreenKeysInstalled=true;
  if(typeof window.__cymezoHostFullscreen!=='boolean')window.__cymezoHostFullscreen=false;
  function send(type){try{if(window.chrome&&chrome.webview&&chrome.webview.postMessage){chrome.webview.postMessage({type:type});return true;}}catch(_){ }return false;}
  window.addEventListener('keydown',function(e){
    try{
      var key=String(e.key||'').toLowerCase();
      var altEnter=!!e.altKey&&(key==='enter'||e.keyCode===13);
      if(altEnter){
        if(send('cymezo-window-fullscreen-toggle')){e.preventDefault();e.stopPropagation();if(e.stopImmediatePropagation)e.stopImmediatePropagation();}
        return;
      }
      var escape=(key==='escape'||key==='esc'||e.keyCode===27);
      if(escape&&window.__cymezoHostFullscreen===true){
        if(send('cymezo-window-fullscreen-exit')){e.preventDefault();e.stopPropagation();if(e.stopImmediatePropagation)e.stopImmediatePropagation();}
      }
    }catch(_){ }
  },true);
})();";

        /// <summary>
        /// Builds the services in dependency order: PackageService, then OnlineService using it,
        /// then Bridge using both and this form. It also wires the timer, close and load handlers.
        /// No timer starts here; they start only after the first page navigation has completed.
        /// </summary>
        public MainForm()
        {
            Text = "CymeZo Reader WebView2 v2.9.120w";
            Width = 1100;
            Height = 760;
            MinimumSize = new Size(900, 650);
            _root = AppContext.BaseDirectory;
            _packages = new PackageService(_root);
            _online = new OnlineService(_root, _packages);
            _bridge = new Bridge(this, _packages, _online);
            Controls.Add(_web);

            // The 1000 ms value is only a placeholder, because ScheduleNextActivationTimer sets
            // the real interval before each Start. The tick stops the timer first and always
            // reschedules in finally, so an exception during the check cannot leave the timer
            // running or dead.
            _activationTimer.Interval = 1000;
            _activationTimer.Tick += async (_, _) =>
            {
                _activationTimer.Stop();
                try
                {
                    // An expired grace window locks immediately and skips the online check. The
                    // finally block still reschedules, and while locked that only keeps the live
                    // sync running.
                    if (EnforceExpiredGraceImmediateLock("activation-timer")) return;
                    // The timer may wake early, because intervals are capped at one hour and grace
                    // ends can shorten them. The server check runs only once the stored deadline
                    // has truly passed.
                    if (TrustedTime.UtcNow >= _nextActivationCheckUtc)
                    {
                        RuntimeSafety.LogException("PeriodicActivationDue", new InvalidOperationException("Periodic activation deadline reached; online verification is required."));
                        await VerifyActivationNowAsync(false);
                    }
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("ActivationTimer", ex);
                }
                finally
                {
                    ScheduleNextActivationTimer();
                }
            };

            _clockWatchTimer.Interval = 30000;
            _clockWatchTimer.Tick += (_, _) =>
            {
                _clockWatchTimer.Stop();
                try
                {
                    // Rollback is checked only while the window is unlocked and ready. When
                    // already locked there is nothing further to lock, and ScheduleClockWatcher
                    // would not re-arm the timer anyway.
                    if (_activationMonitoringStarted && _securityReady && !_activationLocked && TrustedTime.IsRollbackDetected())
                        TriggerClockTamperLock();
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("ClockWatchTimer", ex);
                }
                finally
                {
                    ScheduleClockWatcher();
                }
            };

            _licenceRefreshTimer.Interval = LiveLicenceSyncIntervalMilliseconds;
            _licenceRefreshTimer.Tick += async (_, _) =>
            {
                try
                {
                    // Passes false for startupDelayRefresh; the flag does not change what the sync
                    // does.
                    await SilentLicenceRefreshFromServerAsync(false);
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("LicenceRefreshTimer", ex);
                }
                finally
                {
                    ScheduleLicenceRefreshTimer();
                }
            };

            // Stops and disposes all timers and cancels the protected content token, so open book
            // windows see cancellation. Each step has its own try, so one failure does not skip
            // the rest.
            FormClosed += (_, _) =>
            {
                try { _activationTimer.Stop(); _activationTimer.Dispose(); } catch { }
                try { _clockWatchTimer.Stop(); _clockWatchTimer.Dispose(); } catch { }
                try { _licenceRefreshTimer.Stop(); _licenceRefreshTimer.Dispose(); } catch { }
                try { _protectedContentCancellation.Cancel(); _protectedContentCancellation.Dispose(); } catch { }
            };

            // Any failure in WebView2 setup is logged and reported in a message box. The main form
            // stays open, with no page loaded.
            Load += async (_, _) =>
            {
                try
                {
                    await InitAsync();
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("MainForm.InitAsync", ex);
                    MessageBox.Show(this, "CymeZo Reader could not start. Please close and reopen the Reader.", "CymeZo Reader", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
        }

        /// <summary>
        /// The existence of this file is the clock lock, so the lock survives restarts. Only a
        /// verified mandatory or silent result deletes it.
        /// </summary>
        private static string ClockTamperLockPath => Path.Combine(AppPaths.AppData, ".clock_tamper_lock");
        private static string UpgradeStateVersionPath => Path.Combine(AppPaths.AppData, ".win10_state_version");

        /// <summary>
        /// Returns true when the marker file is missing, unreadable, or its trimmed text differs
        /// case-insensitively from CurrentUpgradeStateVersion. Any read error therefore counts as
        /// pending.
        /// </summary>
        private static bool IsUpgradeStateRebuildPending()
        {
            try
            {
                if (!File.Exists(UpgradeStateVersionPath)) return true;
                var value = (File.ReadAllText(UpgradeStateVersionPath) ?? "").Trim();
                return !string.Equals(value, CurrentUpgradeStateVersion, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Writes the build string, a UTC timestamp and the source, separated by " | ". Write
        /// failures are ignored, and the in-memory pending flag is cleared by the callers
        /// regardless.
        /// </summary>
        private static void MarkUpgradeStateRebuildDone(string source)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.AppData);
                File.WriteAllText(UpgradeStateVersionPath, CurrentUpgradeStateVersion + " | " + DateTimeOffset.UtcNow.ToString("O") + " | " + (source ?? "startup"));
            }
            catch
            {
            }
        }

        private static bool IsClockTamperLockActive()
        {
            try { return File.Exists(ClockTamperLockPath); }
            catch { return false; }
        }

        /// <summary>
        /// Writes a timestamp and the source for logging purposes; only the file's presence is
        /// checked later. A failed write leaves the lock in memory only, through _activationLocked.
        /// </summary>
        private static void PersistClockTamperLock(string source)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.AppData);
                File.WriteAllText(ClockTamperLockPath, DateTimeOffset.UtcNow.ToString("O") + " | " + (source ?? "clock"));
            }
            catch
            {
            }
        }

        private static void ClearClockTamperLock()
        {
            try
            {
                if (File.Exists(ClockTamperLockPath)) File.Delete(ClockTamperLockPath);
            }
            catch
            {
            }
        }

        private static string MandatoryDeadlineStatePath =>
            Path.Combine(AppPaths.AppData, ".mandatory_deadline_v2.json");

        /// <summary>
        /// The HMAC key is the SHA-256 of a fixed prefix plus the device id. A deadline file copied
        /// from another device therefore fails the MAC check in LoadPersistedMandatoryDeadlineUtc.
        /// </summary>
        private static readonly byte[] MandatoryDeadlineKey = SHA256.HashData(
            Encoding.UTF8.GetBytes("CymeZo.Reader.MandatoryDeadline.v2|" + AppPaths.DeviceId()));

        /// <summary>
        /// MAC over the invariant-culture tick count joined with the device id by "|", returned as
        /// uppercase hex. The same ticks on the same device always give the same string, which is
        /// what the load-side comparison relies on.
        /// </summary>
        private static string MandatoryDeadlineMac(long ticks)
        {
            using var h = new HMACSHA256(MandatoryDeadlineKey);
            return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(
                ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + AppPaths.DeviceId())));
        }

        /// <summary>
        /// Returns the stored deadline only when every check passes: ticks are positive, the MAC is
        /// present and matches through a fixed-time byte comparison, and the value lies between 30
        /// days before and 3700 days after TrustedTime.UtcNow. Anything else, including malformed
        /// JSON, yields null and callers recompute.
        /// </summary>
        private DateTimeOffset? LoadPersistedMandatoryDeadlineUtc()
        {
            try
            {
                if (!File.Exists(MandatoryDeadlineStatePath)) return null;
                using var document = JsonDocument.Parse(File.ReadAllText(MandatoryDeadlineStatePath));
                var root = document.RootElement;
                var ticks = root.TryGetProperty("nextUtcTicks", out var t) ? t.GetInt64() : 0L;
                var mac = root.TryGetProperty("mac", out var m) ? (m.GetString() ?? "") : "";
                if (ticks <= 0 || string.IsNullOrWhiteSpace(mac)) return null;
                var macBytes = Encoding.ASCII.GetBytes(mac);
                var expectedBytes = Encoding.ASCII.GetBytes(MandatoryDeadlineMac(ticks));
                if (macBytes.Length != expectedBytes.Length ||
                    !CryptographicOperations.FixedTimeEquals(macBytes, expectedBytes))
                    return null;
                var value = new DateTimeOffset(ticks, TimeSpan.Zero);
                var now = TrustedTime.UtcNow;
                // Example: with now at day 0, a stored deadline at day -31 or at day 3701 is
                // rejected, while day -29 is accepted and reported as already due.
                if (value < now.AddDays(-30) || value > now.AddDays(3700)) return null;
                return value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing while no deadline is set, so MinValue is never written. The ISO string and
        /// source are informational; only nextUtcTicks and mac are read back.
        /// </summary>
        private void PersistMandatoryDeadlineUtc(string source)
        {
            try
            {
                if (_nextActivationCheckUtc == DateTimeOffset.MinValue) return;
                var value = _nextActivationCheckUtc.ToUniversalTime();
                Directory.CreateDirectory(AppPaths.AppData);
                var json = JsonSerializer.Serialize(new
                {
                    nextUtc = value.ToString("O"),
                    nextUtcTicks = value.UtcDateTime.Ticks,
                    mac = MandatoryDeadlineMac(value.UtcDateTime.Ticks),
                    source = source ?? "unknown"
                }, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(MandatoryDeadlineStatePath, json, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private void ClearPersistedMandatoryDeadlineUtc()
        {
            try
            {
                if (File.Exists(MandatoryDeadlineStatePath)) File.Delete(MandatoryDeadlineStatePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops every timer and closes protected windows so nothing keeps running. A background
        /// task then waits 700 ms, starts a new instance of the same executable and marshals Close
        /// back onto the UI thread. Close is attempted even when the process start throws.
        /// </summary>
        private void RestartAfterClockRecovery()
        {
            try
            {
                RuntimeSafety.LogEvent("ClockRecoverySelfRestart", LocalLicenceSummaryForLog());
                CloseProtectedContentWindows();
                _activationTimer.Stop();
                _clockWatchTimer.Stop();
                _licenceRefreshTimer.Stop();
                var exe = Application.ExecutablePath;
                Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(700);
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exe,
                            UseShellExecute = true,
                            WorkingDirectory = AppContext.BaseDirectory
                        });
                    }
                    catch (Exception processEx)
                    {
                        RuntimeSafety.LogException("ClockRecoverySelfRestartStart", processEx);
                    }
                    try
                    {
                        this.BeginInvoke(new Action(() => Close()));
                    }
                    catch
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("RestartAfterClockRecovery", ex);
            }
        }

        /// <summary>
        /// Serializing and re-parsing lets the check read any result shape in the same way, whether
        /// an anonymous object, a JsonObject or a dictionary. Three reason values or a
        /// "clockIncorrect" status count as a clock problem; parse errors count as none.
        /// </summary>
        private static bool IsClockProblemResult(object result)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                var root = doc.RootElement;
                var reason = root.TryGetProperty("reason", out var reasonEl) ? (reasonEl.GetString() ?? "") : "";
                var status = root.TryGetProperty("status", out var statusEl) ? (statusEl.GetString() ?? "") : "";
                return string.Equals(reason, "clockRollback", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(reason, "clockIncorrect", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(reason, "clockTamper", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "clockIncorrect", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// clockTamperGate is true only for the "startup" source, which tells the page that the
        /// lock was carried over from a previous run.
        /// </summary>
        private static object BuildClockTamperGateResult(string source)
        {
            var manual = string.Equals(source, "startup", StringComparison.OrdinalIgnoreCase);
            return new
            {
                ok = false,
                verified = false,
                reason = "clockRollback",
                error = "Windows date or time is incorrect. Correct Windows date and time, then click Check Activation Now.",
                clockTamperGate = manual
            };
        }

        /// <summary>
        /// Locks in a fixed order: stop the timers, mark ready and locked, persist the lock file,
        /// clear the deadline, close protected windows, tell the page, then restore and raise the
        /// main window. Clearing the deadline drops any pending due time. Timers stay stopped until
        /// a caller runs ScheduleNextActivationTimer, which while locked re-arms only the live
        /// sync.
        /// </summary>
        private void ApplyClockTamperGate(string source)
        {
            try
            {
                _activationTimer.Stop();
                _clockWatchTimer.Stop();
                _licenceRefreshTimer.Stop();
                _securityReady = true;
                _activationLocked = true;
                PersistClockTamperLock(source);
                _lastRestriction = "Device clock changed - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                PostActivationCheckEvent(BuildClockTamperGateResult(source));
                try
                {
                    if (IsFullScreen) SetFullScreen(false);
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ApplyClockTamperGate", ex);
            }
        }

        /// <summary>
        /// All three conditions are required. Example: locked with an empty restriction and no
        /// active licences gives false, so book-window guards do not close windows on this property
        /// alone.
        /// </summary>
        public bool ActivationLocked => _securityReady && _activationLocked && HasGlobalActivationLockReason();

        /// <summary>
        /// Returns true when the restriction mentions a clock problem or "blocked". Otherwise the
        /// lock counts as global only when at least one local licence is active. Errors return
        /// false.
        /// </summary>
        private bool HasGlobalActivationLockReason()
        {
            try
            {
                var reason = (_lastRestriction ?? string.Empty).ToLowerInvariant();
                if (reason.Contains("clock") || reason.Contains("device clock") || reason.Contains("blocked")) return true;
                return HasAnyActiveLocalLicence();
            }
            catch
            {
                return false;
            }
        }

        public bool SecurityChecking => !_securityReady;

        public bool ProtectedAccessAllowed => _securityReady && !_activationLocked;

        /// <summary>
        /// Per-book access check used as an alternative to ProtectedAccessAllowed. It requires a
        /// ready, unlocked state, no clock lock file, "active" true in the package status and no
        /// clock or blocked restriction. Any exception denies access.
        /// </summary>
        public bool HasActiveLocalBookAccess(string? bookId)
        {
            try
            {
                if (!_securityReady) return false;
                if (_activationLocked) return false;
                if (IsClockTamperLockActive()) return false;
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(_packages.Status(bookId)));
                var root = doc.RootElement;
                if (!(root.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True))
                    return false;
                var reason = (_lastRestriction ?? "").ToLowerInvariant();
                if (reason.Contains("clock") || reason.Contains("blocked")) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool HasAnyActiveLocalLicence()
        {
            try { return _packages.ActivationVerificationTargets().Any(t => t.Active); }
            catch { return false; }
        }

        /// <summary>
        /// Reported as verified and ok with protectedAccessAllowed false. The page can then offer
        /// activation without the Reader presenting a global lock.
        /// </summary>
        private object BuildNoActiveLocalLicenceAllowedResult(string source)
        {
            return new
            {
                ok = true,
                verified = true,
                allowReactivation = true,
                protectedAccessAllowed = false,
                noActiveLocalLicence = true,
                reason = "noActiveLocalLicence",
                source = source,
                checkedAt = TrustedTime.UtcNow.ToString("o"),
                error = "No active local licence is available. The Reader remains open; activate this book or reconnect so the server can restore a valid licence."
            };
        }

        /// <summary>
        /// Builds a short "active=a; restricted=r; total=t" string for log entries, where
        /// restricted here means every non-active target. Errors are returned as text instead of
        /// being thrown.
        /// </summary>
        private string LocalLicenceSummaryForLog()
        {
            try
            {
                var list = _packages.ActivationVerificationTargets();
                var active = list.Count(t => t.Active);
                var restricted = list.Count - active;
                return "active=" + active + "; restricted=" + restricted + "; total=" + list.Count;
            }
            catch (Exception ex)
            {
                return "summary-error=" + ex.Message;
            }
        }

        /// <summary>
        /// Clears a leftover grace window once a later mandatory check has succeeded. The condition
        /// is that the last mandatory check is more than 5 seconds after the grace start and an
        /// active licence exists. Example: grace started at 10:00:00; a mandatory check at 10:00:06
        /// clears it, one at 10:00:04 does not.
        /// </summary>
        private bool ClearStaleServerMaintenanceGraceIfRecovered(string source)
        {
            try
            {
                var geraceStart = LoadServerMaintenanceGraceStart();
                if (!geraceStart.HasValue) return false;
                if (!HasAnyActiveLocalLicence()) return false;
                var lastMandatory = TrustedTime.LastMandatoryServerCheckUtc;
                if (lastMandatory.HasValue && lastMandatory.Value.ToUniversalTime() > geraceStart.Value.ToUniversalTime().AddSeconds(5))
                {
                    RuntimeSafety.LogEvent("ClearStaleGrace", source + " | graceStart=" + geraceStart.Value.ToString("O") + " | lastMandatory=" + lastMandatory.Value.ToString("O") + " | " + LocalLicenceSummaryForLog());
                    ClearServerMaintenanceGraceState();
                    _lastRestriction = string.Empty;
                    return true;
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ClearStaleServerMaintenanceGraceIfRecovered", ex);
            }
            return false;
        }

        /// <summary>
        /// Unlocks after an expired grace window only when all of these hold: the grace end has
        /// passed, an active licence exists and the independent connectivity probe succeeds. It
        /// then clears grace and the restriction and recomputes the deadline from the last
        /// mandatory check.
        /// </summary>
        private async Task<bool> ClearExpiredGraceIfConnectivityRecoveredAsync(string source)
        {
            try
            {
                var graceUntil = CurrentServerMaintenanceGraceUntil();
                if (!graceUntil.HasValue) return false;
                if (TrustedTime.UtcNow <= graceUntil.Value) return false;
                if (!HasAnyActiveLocalLicence()) return false;
                if (!await HasIndependentInternetConnectivityAsync()) return false;
                RuntimeSafety.LogEvent("ClearExpiredGraceAfterConnectivityRecovered", source + " | graceUntil=" + graceUntil.Value.ToString("O") + " | " + LocalLicenceSummaryForLog());
                ClearServerMaintenanceGraceState();
                _activationLocked = false;
                _securityReady = true;
                _lastRestriction = string.Empty;
                RefreshNextActivationCheckFromLastMandatory("silent-sync-ok");
                return true;
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ClearExpiredGraceIfConnectivityRecovered", ex);
                return false;
            }
        }

        private object BuildGraceExpiredResult(string source)
        {
            RuntimeSafety.LogEvent("GraceExpiredResult", source + " | " + LocalLicenceSummaryForLog());
            _lastRestriction = "Online verification required";
            return new
            {
                ok = false,
                verified = false,
                reason = "graceExpired",
                error = "Online verification is required to continue.",
                source = source
            };
        }

        /// <summary>
        /// Expiry is strictly after start plus
        /// BuildSettings.ActivationServerMaintenanceGraceMilliseconds. No stored start means not
        /// expired, and so does a read error.
        /// </summary>
        private bool IsServerMaintenanceGraceExpired()
        {
            try
            {
                var geraceStart = LoadServerMaintenanceGraceStart();
                if (!geraceStart.HasValue) return false;
                return TrustedTime.UtcNow > geraceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
            }
            catch
            {
                return false;
            }
        }

        private DateTimeOffset? CurrentServerMaintenanceGraceUntil()
        {
            try
            {
                var geraceStart = LoadServerMaintenanceGraceStart();
                if (!geraceStart.HasValue) return null;
                return geraceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when the caller must stop because the window has just been locked. Stale
        /// grace is cleared first, so a grace window superseded by a later mandatory check never
        /// locks. The live sync is kept scheduled so a recovered server can unlock again.
        /// </summary>
        private bool EnforceExpiredGraceImmediateLock(string source)
        {
            try
            {
                ClearStaleServerMaintenanceGraceIfRecovered(source);
                if (!IsServerMaintenanceGraceExpired()) return false;
                RuntimeSafety.LogEvent("GraceExpiredLock", source + " | " + LocalLicenceSummaryForLog());
                _securityReady = true;
                _activationLocked = true;
                _lastRestriction = "Online verification required";
                CloseProtectedContentWindows();
                try
                {
                    if (IsFullScreen) SetFullScreen(false);
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                }
                catch
                {
                }
                PostActivationCheckEvent(new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["verified"] = false,
                    ["reason"] = "graceExpired",
                    ["error"] = "Online verification is required to continue.",
                    ["source"] = source
                });
                ScheduleLicenceRefreshTimer();
                return true;
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("EnforceExpiredGraceImmediateLock", ex);
                return false;
            }
        }

        /// <summary>
        /// Counts every target, counts the active ones, and counts as restricted only inactive
        /// targets whose reason is "expired" or "revoked". PrimaryRestriction holds the first such
        /// target as "id reason". Example: targets A active, B expired, C notActivated give (3, 1,
        /// 1, "B expired"). An exception returns the counts reached so far.
        /// </summary>
        private (int LicenseCount, int ActiveCount, int RestrictedCount, string PrimaryRestriction) CurrentLicenseCountsForMonitor()
        {
            var licenseCount = 0;
            var activeCount = 0;
            var restrictedCount = 0;
            var firstRestriction = "";
            try
            {
                foreach (var target in _packages.ActivationVerificationTargets())
                {
                    licenseCount++;
                    if (target.Active)
                    {
                        activeCount++;
                        continue;
                    }

                    var reason = string.IsNullOrWhiteSpace(target.Reason) ? "" : target.Reason.Trim();
                    if (string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase))
                    {
                        restrictedCount++;
                        var target_name = string.IsNullOrWhiteSpace(target.TargetId) ? "license" : target.TargetId;
                        if (string.IsNullOrWhiteSpace(firstRestriction))
                            firstRestriction = target_name + " " + reason.ToLowerInvariant();
                    }
                }
            }
            catch
            {
            }
            return (licenseCount, activeCount, restrictedCount, firstRestriction);
        }

        /// <summary>
        /// Reasons that concern individual books rather than the device. Callers clear the global
        /// lock for these and close only the affected books. Comparison is on the trimmed,
        /// lowercased reason, so "NotActivated" matches "notactivated".
        /// </summary>
        private bool IsBookLevelOnlyRestrictionResult(object result)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                var root = doc.RootElement;
                var reason = root.TryGetProperty("reason", out var reasonEl) ? (reasonEl.GetString() ?? "") : "";
                reason = reason.Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(reason)) return false;
                return reason == "revoked"
                    || reason == "expired"
                    || reason == "nocurrentserveractivation"
                    || reason == "servermissing"
                    || reason == "notactivated"
                    || reason == "needsonlineverification"
                    || reason == "invalid"
                    || reason == "localinvalid";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports a local restriction only when no licence is active. With at least one active
        /// licence, expired books do not make the whole Reader appear locked.
        /// </summary>
        private string CurrentLocalRestrictionForMonitor()
        {
            var counts = CurrentLicenseCountsForMonitor();
            if (counts.ActiveCount == 0 && !string.IsNullOrWhiteSpace(counts.PrimaryRestriction))
                return counts.PrimaryRestriction;
            return "";
        }

        /// <summary>
        /// Phase text, by precedence: a local lock, then any stored grace window, then a running
        /// check, then a mix of active and restricted licences, then no active licence, then
        /// locked, then waiting.
        /// </summary>
        private string CurrentMonitorPhase()
        {
            var counts = CurrentLicenseCountsForMonitor();
            var localRestriction = CurrentLocalRestrictionForMonitor();
            if (!string.IsNullOrWhiteSpace(localRestriction)) return "Locked: " + localRestriction;
            var graceStart = LoadServerMaintenanceGraceStart();
            if (graceStart.HasValue)
            {
                var graceUntil = graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds);
                if (TrustedTime.UtcNow <= graceUntil) return "Online verification required";
                return "Online verification required";
            }
            if (_activationCheckRunning) return "Checking activation...";
            if (counts.ActiveCount > 0 && counts.RestrictedCount > 0) return "Monitoring active licenses; restricted licenses: " + counts.RestrictedCount;
            if (counts.ActiveCount <= 0) return "No active license yet";
            if (_activationLocked) return "Activation gate / blocked";
            return "Waiting next mandatory check";
        }

        /// <summary>
        /// Public snapshot for the bridge, with the same fields as the "monitor" object that
        /// AddMonitorInfo attaches. activationLocked is reported false while a check is running,
        /// and lastRestriction is blank when no licence is active.
        /// </summary>
        public object CurrentLicenseMonitor()
        {
            var now = TrustedTime.UtcNow;
            var graceStart = LoadServerMaintenanceGraceStart();
            var counts = CurrentLicenseCountsForMonitor();
            return new
            {
                build = CurrentUpgradeStateVersion,
                phase = CurrentMonitorPhase(),
                checkedAt = now.ToString("o"),
                lastMandatoryServerCheckAt = TrustedTime.LastMandatoryServerCheckUtc?.ToString("o"),
                lastLiveSyncAt = _lastLiveSyncUtc?.ToString("o"),
                nextMandatoryCheckAt = _nextActivationCheckUtc == DateTimeOffset.MinValue ? (string?)null : _nextActivationCheckUtc.ToString("o"),
                mandatoryIntervalMs = BuildSettings.ActivationCheckIntervalMilliseconds,
                liveSyncIntervalMs = LiveLicenceSyncIntervalMilliseconds,
                graceMs = BuildSettings.ActivationServerMaintenanceGraceMilliseconds,
                graceStartedAt = graceStart?.ToString("o"),
                graceUntil = graceStart?.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds).ToString("o"),
                activationChecking = _activationCheckRunning,
                activationLocked = !_activationCheckRunning && _activationLocked,
                licenseCount = counts.LicenseCount,
                activeLicenseCount = counts.ActiveCount,
                restrictedLicenseCount = counts.RestrictedCount,
                lastRestriction = counts.ActiveCount <= 0 ? string.Empty : (string.IsNullOrWhiteSpace(_lastRestriction) ? CurrentLocalRestrictionForMonitor() : _lastRestriction)
            };
        }

        /// <summary>
        /// Ordered so that state exists before the page runs. It creates AppData, records whether
        /// the upgrade marker is stale, recovers copied data, clears the video cache, and creates
        /// WebView2 with its own user data folder. Hotkeys and the bridge handler are attached, and
        /// the bridge script registered, before the first navigation. The page source is set last.
        /// </summary>
        private async Task InitAsync()
        {
            AppPaths.Ensure(AppPaths.AppData);
            _startupUpgradeStateRebuildPending = IsUpgradeStateRebuildPending();
            RuntimeSafety.LogEvent("StartupUpgradeState", "pending=" + _startupUpgradeStateRebuildPending + " | version=win10-v2.9.120w");
            // Runs only when DeviceSecurity reports a clone. The recovered data is then left for
            // reactivation instead of being trusted as is.
            if (DeviceSecurity.CloneDetected) DeviceSecurity.RecoverCopiedDataForReactivation();
            _packages.ClearOfflineVideoRuntimeCache();
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.AppData, "WebView2UserData"));
            await _web.EnsureCoreWebView2Async(env);
            await AttachFullscreenHotkeysAsync(_web, this);
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Every page message goes to Bridge.HandleAsync. Exceptions are logged here because an
            // async event handler has no caller to receive them.
            _web.CoreWebView2.WebMessageReceived += async (_, e) =>
            {
                try { await _bridge.HandleAsync(_web, e.WebMessageAsJson); }
                catch (Exception ex) { RuntimeSafety.LogException("MainWebView.WebMessageReceived", ex); }
            };
            // Registered before Source is set, so the bridge script runs in the very first
            // document and every later one.
            await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(System.IO.Path.Combine(_root, "ui", "webview2_bridge.js")));
            _web.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                // Activation monitoring starts once, after the first successful navigation. Failed
                // or repeated navigations do nothing here.
                if (!e.IsSuccess || _activationMonitoringStarted) return;
                _activationMonitoringStarted = true;
                // A clock lock file left by a previous run skips the server check entirely. The
                // Reader starts locked until a manual check verifies.
                if (IsClockTamperLockActive())
                {
                    RuntimeSafety.LogEvent("StartupClockTamperGate", LocalLicenceSummaryForLog());
                    ApplyClockTamperGate("startup");
                    ScheduleNextActivationTimer();
                    return;
                }
                // Recompute and repair the deadline before verifying, so the offline fast path and
                // the timer see a consistent _nextActivationCheckUtc. The silent sync is queued
                // only after the first verification has set _securityReady.
                RefreshMandatoryScheduleFromTrustedState("startup-webview-ready");
                RepairMandatoryMonitorState("startup-webview-ready");
                await Task.Delay(100);
                await VerifyActivationNowAsync(false);
                QueueSilentLicenceRefreshFromServer();
                ScheduleNextActivationTimer();
            };
            _web.Source = new Uri(System.IO.Path.Combine(_root, "ui", "index.html"));
        }

        /// <summary>
        /// Central verification. It returns a result object for the bridge, posts the same result
        /// to the page and always reschedules timers before returning. Paths are tried in order:
        /// busy, clock rollback, offline cache fast path, server call, clock result, offline
        /// failure, verified, book-level restriction, and finally the general lock rule.
        /// </summary>
        public async Task<object> VerifyActivationNowAsync(bool manual)
        {
            // Automatic calls give up at once when a check is running. Manual calls poll every 150
            // ms for up to 12 seconds, about 80 polls, before returning "busy".
            if (_activationCheckRunning)
            {
                if (!manual) return new { ok = false, verified = false, reason = "busy", error = "Activation verification is already in progress." };
                var waitUntil = DateTimeOffset.UtcNow.AddSeconds(12);
                while (_activationCheckRunning && DateTimeOffset.UtcNow < waitUntil)
                    await Task.Delay(150);
                if (_activationCheckRunning)
                    return new { ok = false, verified = false, reason = "busy", error = "The previous activation check is still finishing. Please try again in a moment." };
            }
            RuntimeSafety.LogEvent("VerifyActivationStart", "manual=" + manual + " | locked=" + _activationLocked + " | securityReady=" + _securityReady + " | " + LocalLicenceSummaryForLog());
            ClearStaleServerMaintenanceGraceIfRecovered(manual ? "manual-start" : "auto-start");
            // A manual check discards any stored grace window and restriction, so the user always
            // gets a fresh server verdict.
            if (manual) { ClearServerMaintenanceGraceState(); _lastRestriction = string.Empty; }
            // Captured before any state changes. A verified manual check later uses it to decide
            // on a restart.
            var clockLockActive = IsClockTamperLockActive();
            // Detecting a rollback skips the server call and applies the persistent clock lock.
            if (TrustedTime.IsRollbackDetected())
            {
                ApplyClockTamperGate("verify-rollback");
                ScheduleNextActivationTimer();
                return BuildClockTamperGateResult("verify-rollback");
            }
            try { _packages.PruneLicenceCacheForUninstalledTargets(); } catch { }
            try { _packages.DeleteUnsafeLocalLicenceCache(manual ? "manual-verify-start" : "auto-verify-start"); } catch { }
            var geraceStart = LoadServerMaintenanceGraceStart();
            var hasPersistedServerGrace = geraceStart.HasValue;
            var forceServerAfterUpgradeState = false;
            // After an upgrade, an automatic check forces a server round trip when the
            // connectivity probe succeeds, so local state is rebuilt. If the probe fails, the
            // offline path is still allowed.
            if (!manual && _startupUpgradeStateRebuildPending && !clockLockActive)
            {
                try
                {
                    forceServerAfterUpgradeState = await HasIndependentInternetConnectivityAsync();
                    RuntimeSafety.LogEvent("UpgradeStateRebuildDecision", "forceServer=" + forceServerAfterUpgradeState + " | " + LocalLicenceSummaryForLog());
                }
                catch
                {
                    forceServerAfterUpgradeState = false;
                }
            }
            // Offline fast path: automatic, no clock lock, no stored grace, no forced rebuild, and
            // the mandatory deadline not yet due. Otherwise control falls through to the server
            // call.
            if (!manual && !clockLockActive && !hasPersistedServerGrace && !forceServerAfterUpgradeState && !IsMandatoryCheckDueNow())
            {
                var localValid = ValidateStoredLicencesForOfflineUse();
                if (localValid.Valid)
                {
                    // Keeps the persisted deadline if it is valid. Otherwise it anchors on the
                    // last mandatory check, else the last server time, else now, adds the
                    // configured interval and persists the result, so restarts do not move the
                    // deadline.
                    var persistedMandatoryDeadline = LoadPersistedMandatoryDeadlineUtc();
                    if (persistedMandatoryDeadline.HasValue)
                        _nextActivationCheckUtc = persistedMandatoryDeadline.Value;
                    else
                    {
                        var mandatoryAnchor = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc ?? TrustedTime.UtcNow;
                        _nextActivationCheckUtc = mandatoryAnchor.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                        PersistMandatoryDeadlineUtc("local-offline-valid-initial");
                    }
                    RepairMandatoryMonitorState("local-offline-valid");
                    _securityReady = true;
                    _activationLocked = false;
                    var localSummary = new
                    {
                        ok = true,
                        verified = true,
                        allowReactivation = true,
                        source = "offlineVerifiedCache",
                        checkedAt = TrustedTime.UtcNow.ToString("o")
                    };
                    PostActivationCheckEvent(localSummary);
                    ScheduleNextActivationTimer();
                    QueueSilentLicenceRefreshFromServer();
                    return localSummary;
                }
                // Invalid cache with no active licence: the cache is deleted and the Reader stays
                // unlocked with the no-active-licence result, because there is nothing to protect.
                if (!HasAnyActiveLocalLicence())
                {
                    RuntimeSafety.LogEvent("NoActiveLocalLicenceInvalidCacheNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                    try { _packages.DeleteUnsafeLocalLicenceCache("local-invalid-no-active"); } catch { }
                    ClearServerMaintenanceGraceState();
                    _securityReady = true;
                    _activationLocked = false;
                    _lastRestriction = string.Empty;
                    var allowedNoLicence = BuildNoActiveLocalLicenceAllowedResult(manual ? "manual-local-invalid" : "auto-local-invalid");
                    PostActivationCheckEvent(allowedNoLicence);
                    ScheduleNextActivationTimer();
                    QueueSilentLicenceRefreshFromServer();
                    return allowedNoLicence;
                }
                // An active licence exists but the cache failed validation. The Reader locks and
                // reports localInvalid with the validation error until a server check succeeds.
                _securityReady = true;
                _activationLocked = true;
                CloseProtectedContentWindows();
                var localResult = new { ok = false, verified = false, reason = "localInvalid", error = localValid.Error };
                PostActivationCheckEvent(localResult);
                ScheduleNextActivationTimer();
                return localResult;
            }
            // Before the first decision, protected windows are closed only when an active licence
            // exists to protect.
            if (!_securityReady)
            {
                _securityReady = false;
                _activationLocked = HasAnyActiveLocalLicence();
                if (_activationLocked) CloseProtectedContentWindows();
            }
            // The running flag covers only the network call and is reset in finally. Exceptions
            // become an "offline" result and so follow the offline path below.
            _activationCheckRunning = true;
            object result;
            try { result = await _online.VerifyActivationAsync(true); }
            catch (Exception ex) { result = new { ok = false, verified = false, reason = "offline", error = "CymeZo could not reach the activation server. Online verification is required before protected books can continue.", detail = ex.Message }; }
            finally { _activationCheckRunning = false; }
            // The upgrade marker is written only when the server was actually reached. An offline
            // failure leaves the rebuild pending for the next check.
            if (_startupUpgradeStateRebuildPending && !IsOfflineServerFailure(result))
            {
                MarkUpgradeStateRebuildDone("verify-activation-result");
                _startupUpgradeStateRebuildPending = false;
                RuntimeSafety.LogEvent("UpgradeStateRebuildDone", LocalLicenceSummaryForLog());
            }
            // A server verdict about the clock persists the lock just as local rollback detection
            // does, and the server's own result is posted after the gate event.
            if (IsClockProblemResult(result))
            {
                RuntimeSafety.LogEvent("ClockTamperPersistentLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                ApplyClockTamperGate("server-clock-result");
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }
            // Server unreachable. With no active licence the Reader stays open. With one it locks
            // and clears the deadline, so AddMonitorInfo shows "Check required - connect to
            // Internet" instead of a countdown.
            if (IsOfflineServerFailure(result))
            {
                if (!HasAnyActiveLocalLicence())
                {
                    RuntimeSafety.LogEvent("NoActiveLocalLicenceOfflineNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                    try { _packages.DeleteUnsafeLocalLicenceCache("offline-no-active"); } catch { }
                    ClearServerMaintenanceGraceState();
                    _securityReady = true;
                    _activationLocked = false;
                    _lastRestriction = string.Empty;
                    var allowedNoLicence = BuildNoActiveLocalLicenceAllowedResult(manual ? "manual-offline" : "auto-offline");
                    PostActivationCheckEvent(allowedNoLicence);
                    ScheduleNextActivationTimer();
                    QueueSilentLicenceRefreshFromServer();
                    return allowedNoLicence;
                }
                RuntimeSafety.LogEvent("NoGraceServerUnavailableLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                ClearServerMaintenanceGraceState();
                _securityReady = true;
                _activationLocked = true;
                _lastRestriction = "Activation server unavailable - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                try { if (IsFullScreen) SetFullScreen(false); Show(); WindowState = FormWindowState.Normal; BringToFront(); Activate(); } catch { }
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }
            if (!IsOfflineServerFailure(result)) ClearServerMaintenanceGraceState();
            if (IsOfflineServerFailure(result) && IsServerMaintenanceGraceExpired())
            {
                RuntimeSafety.LogEvent("GraceExpiredResult", LocalLicenceSummaryForLog());
                _lastRestriction = "Online verification required";
                try
                {
                    var obj = JsonNode.Parse(JsonSerializer.Serialize(result)) as JsonObject ?? new JsonObject();
                    obj["ok"] = false;
                    obj["verified"] = false;
                    obj["reason"] = "graceExpired";
                    obj["error"] = "Online verification is required to continue.";
                    result = obj;
                }
                catch
                {
                    result = new { ok = false, verified = false, reason = "graceExpired", error = "Online verification is required to continue." };
                }
            }
            // allowReactivation counts only for the three server-reset reasons and only when the
            // result sets allowReactivation to true.
            var verified = IsVerificationSuccessful(result);
            var allowReactivation = IsReactivationAllowedAfterServerReset(result);
            RuntimeSafety.LogEvent("VerifyActivationResult", "verified=" + verified + " | allowReactivation=" + allowReactivation + " | offline=" + IsOfflineServerFailure(result) + " | " + LocalLicenceSummaryForLog());
            // A verified result clears the clock lock, grace and restriction, and anchors the next
            // deadline on the mandatory check just recorded.
            if (verified)
            {
                ClearClockTamperLock();
                ClearServerMaintenanceGraceState();
                _lastRestriction = string.Empty;
                RefreshNextActivationCheckFromLastMandatory("mandatory-verified");
                // When a manual check verifies while the clock lock file existed at the start, the
                // app restarts, and the page receives a restartRequired result instead of the raw
                // server reply.
                if (manual && clockLockActive)
                {
                    RestartAfterClockRecovery();
                    try
                    {
                        result = new
                        {
                            ok = true,
                            verified = true,
                            restartRequired = true,
                            reason = "clockRecoveryRestart",
                            error = "Activation verified. Restarting Reader to finish time recovery."
                        };
                    }
                    catch
                    {
                    }
                }
            }
            _securityReady = true;
            // Book-level restriction without verification or reactivation: normally the global
            // lock is lifted and only affected books close. When a grace window has expired,
            // connectivity must be shown first, and an automatic check locks instead.
            if ((!verified && !allowReactivation && IsBookLevelOnlyRestrictionResult(result)))
            {
                var geraceUntil = CurrentServerMaintenanceGraceUntil();
                if (geraceUntil.HasValue && TrustedTime.UtcNow > geraceUntil.Value)
                {
                    if (await ClearExpiredGraceIfConnectivityRecoveredAsync(manual ? "manual-book-level-restriction" : "auto-book-level-restriction"))
                    {
                        RuntimeSafety.LogEvent("BookLevelRestrictionClearedExpiredGraceOnline", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                        CloseRestrictedOpenBooks();
                        PostActivationCheckEvent(result);
                        ScheduleNextActivationTimer();
                        return result;
                    }
                    // A manual check skips this lock and falls through to the unlocked book-level
                    // path below.
                    if (!manual)
                    {
                        var graceExpiredResult = BuildGraceExpiredResult("book-level-restriction-offline-grace-expired");
                        _activationLocked = true;
                        CloseProtectedContentWindows();
                        PostActivationCheckEvent(graceExpiredResult);
                        ScheduleNextActivationTimer();
                        return graceExpiredResult;
                    }
                }
                RuntimeSafety.LogEvent("BookLevelOnlyRestrictionNoGlobalLock", "manual=" + manual + " | " + LocalLicenceSummaryForLog());
                _activationLocked = false;
                _lastRestriction = string.Empty;
                CloseRestrictedOpenBooks();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return result;
            }
            // General rule: unlocked when verified or reactivation is allowed, otherwise locked,
            // with windows closed and the main window brought forward. Restricted books are closed
            // in either case.
            _activationLocked = !(verified || allowReactivation);
            if (allowReactivation) { _activationLocked = false; _lastRestriction = string.Empty; }
            if (_activationLocked) { CloseProtectedContentWindows(); try { if (IsFullScreen) SetFullScreen(false); Show(); WindowState = FormWindowState.Normal; BringToFront(); Activate(); } catch { } }
            CloseRestrictedOpenBooks();
            PostActivationCheckEvent(result);
            ScheduleNextActivationTimer();
            return result;
        }

        /// <summary>
        /// Waits 1.5 seconds on a pool thread, then marshals the sync onto the UI thread with
        /// BeginInvoke, so it runs after the verification result has been posted. All failures are
        /// swallowed.
        /// </summary>
        private void QueueSilentLicenceRefreshFromServer()
        {
            try
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(1500);
                        if (IsDisposed || Disposing) return;
                        BeginInvoke(new Action(async () =>
                        {
                            await SilentLicenceRefreshFromServerAsync(true);
                        }));
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Non-mandatory server sync. It returns at once when a sync is running, before the first
        /// verification, or while closing. Licence counts are taken before and after so a change
        /// from none to active can be detected. A failed call is only logged and leaves state
        /// untouched.
        /// </summary>
        private async Task SilentLicenceRefreshFromServerAsync(bool startupDelayRefresh)
        {
            if (_licenceRefreshRunning || !_securityReady || IsDisposed || Disposing)
                return;
            _licenceRefreshRunning = true;
            var countsBeforeSync = CurrentLicenseCountsForMonitor();
            object result;
            try
            {
                // The false argument marks this as a non-mandatory call, as distinct from the true
                // passed by VerifyActivationNowAsync.
                result = await _online.VerifyActivationAsync(false);
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("SilentLicenceRefreshFromServer", ex);
                return;
            }
            finally
            {
                _licenceRefreshRunning = false;
            }

            var countsAfterSync = CurrentLicenseCountsForMonitor();
            RuntimeSafety.LogEvent("SilentLicenceRefreshResult", "success=" + IsVerificationSuccessful(result) + " | offline=" + IsOfflineServerFailure(result) + " | beforeActive=" + countsBeforeSync.ActiveCount + " | afterActive=" + countsAfterSync.ActiveCount + " | " + LocalLicenceSummaryForLog());
            if (_startupUpgradeStateRebuildPending && !IsOfflineServerFailure(result))
            {
                MarkUpgradeStateRebuildDone("silent-sync-result");
                _startupUpgradeStateRebuildPending = false;
                RuntimeSafety.LogEvent("UpgradeStateRebuildDoneSilent", LocalLicenceSummaryForLog());
            }
            // Same outcome as ApplyClockTamperGate but without stopping timers or raising the
            // window. The result posted is marked silentSync.
            if (IsClockProblemResult(result))
            {
                RuntimeSafety.LogEvent("SilentClockTamperPersistentLock", LocalLicenceSummaryForLog());
                PersistClockTamperLock("silent-clock-result");
                _securityReady = true;
                _activationLocked = true;
                _lastRestriction = "Device clock changed - online verification required";
                _nextActivationCheckUtc = DateTimeOffset.MinValue;
                CloseProtectedContentWindows();
                PostActivationCheckEvent(MarkResultAsSilentSync(result));
                ScheduleNextActivationTimer();
                return;
            }
            // Mirrors the book-level branch of VerifyActivationNowAsync, except that there is no
            // manual exemption. After an expired grace window the Reader locks unless connectivity
            // recovery clears the grace.
            if (IsBookLevelOnlyRestrictionResult(result))
            {
                var geraceUntil = CurrentServerMaintenanceGraceUntil();
                if (geraceUntil.HasValue && TrustedTime.UtcNow > geraceUntil.Value)
                {
                    if (await ClearExpiredGraceIfConnectivityRecoveredAsync("silent-book-level-restriction"))
                    {
                        RuntimeSafety.LogEvent("SilentBookLevelRestrictionClearedExpiredGraceOnline", LocalLicenceSummaryForLog());
                        CloseRestrictedOpenBooks();
                        PostActivationCheckEvent(MarkResultAsSilentSync(result));
                        ScheduleNextActivationTimer();
                        return;
                    }
                    var graceExpiredResult = BuildGraceExpiredResult("silent-book-level-restriction-offline-grace-expired");
                    _activationLocked = true;
                    CloseProtectedContentWindows();
                    PostActivationCheckEvent(MarkResultAsSilentSync(graceExpiredResult));
                    ScheduleNextActivationTimer();
                    return;
                }
                RuntimeSafety.LogEvent("SilentBookLevelRestrictionPreserveGrace", "graceUntil=" + (geraceUntil?.ToString("O") ?? "none") + " | " + LocalLicenceSummaryForLog());
                _activationLocked = false;
                _lastRestriction = string.Empty;
                CloseRestrictedOpenBooks();
                PostActivationCheckEvent(MarkResultAsSilentSync(result));
                ScheduleNextActivationTimer();
                return;
            }
            // A verified sync unlocks and clears the clock lock and grace. The mandatory deadline
            // changes only under the two conditions described below.
            if (IsVerificationSuccessful(result))
            {
                _securityReady = true;
                _activationLocked = false;
                // Shown to the page as lastLiveSyncAt; nothing else reads it.
                _lastLiveSyncUtc = TrustedTime.UtcNow;
                ClearClockTamperLock();
                _lastRestriction = string.Empty;
                ClearServerMaintenanceGraceState();
                // Live sync is additive only. It must never restart the mandatory
                // window, except when local licences just changed from none -> active.
                // Normal expiry-extension checks keep the mandatory countdown untouched.
                if (countsBeforeSync.ActiveCount <= 0 && countsAfterSync.ActiveCount > 0) StartFreshMandatoryWindowFromLastServer("silent-sync-first-active");
                else if (_nextActivationCheckUtc == DateTimeOffset.MinValue) RefreshNextActivationCheckFromLastMandatory("silent-sync-ok-initial-only");
                CloseRestrictedOpenBooks();
                PostActivationCheckEvent(MarkResultAsSilentSync(result));
                ScheduleNextActivationTimer();
                return;
            }
            if (!IsOfflineServerFailure(result))
            {
                ClearServerMaintenanceGraceState();
                if (IsBookLevelOnlyRestrictionResult(result))
                {
                    if (await ClearExpiredGraceIfConnectivityRecoveredAsync("silent-book-level-nonoffline"))
                        RuntimeSafety.LogEvent("SilentBookLevelNonOfflineClearedExpiredGrace", LocalLicenceSummaryForLog());
                    RuntimeSafety.LogEvent("SilentBookLevelOnlyRestrictionNoGlobalLock", LocalLicenceSummaryForLog());
                    _activationLocked = false;
                    _lastRestriction = string.Empty;
                    CloseRestrictedOpenBooks();
                    PostActivationCheckEvent(MarkResultAsSilentSync(result));
                    ScheduleNextActivationTimer();
                    return;
                }
                // Any other non-offline failure locks globally. This result is posted without the
                // silentSync mark.
                _activationLocked = true;
                CloseProtectedContentWindows();
                PostActivationCheckEvent(result);
                ScheduleNextActivationTimer();
                return;
            }
            {
                // Offline/server problem during silent sync must not reopen
                // one active book while clock tamper lock still exists.
                if (IsClockTamperLockActive())
                {
                    RuntimeSafety.LogEvent("SilentClockTamperOfflineStayLocked", LocalLicenceSummaryForLog());
                    _securityReady = true;
                    _activationLocked = true;
                    _lastRestriction = "Device clock changed - online verification required";
                    CloseProtectedContentWindows();
                    PostActivationCheckEvent(MarkResultAsSilentSync(result));
                }

                // Offline silent sync must NOT restart the reader timer.
                // The next mandatory check stays on its original deadline.
                ScheduleNextActivationTimer();
                return;
            }
        }

        /// <summary>
        /// Reports a licence change when syncedExpiryChanged is true or when syncedLicences or
        /// restrictedLicenceCount is a positive integer. Missing or non-integer fields count as no
        /// change.
        /// </summary>
        private static bool ResultHasLicenceSyncChange(object result)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                var root = doc.RootElement;
                if (root.TryGetProperty("syncedExpiryChanged", out var changedEl) && changedEl.ValueKind == JsonValueKind.True)
                    return true;
                if (root.TryGetProperty("syncedLicences", out var syncedEl) &&
                    syncedEl.TryGetInt32(out var synced) && synced > 0)
                    return true;
                if (root.TryGetProperty("restrictedLicenceCount", out var restrictedEl) &&
                    restrictedEl.TryGetInt32(out var restricted) && restricted > 0)
                    return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Adds silentSync: true so AddMonitorInfo can show the "Live sync" phase. Results that do
        /// not serialize to a JSON object are returned unchanged.
        /// </summary>
        private static object MarkResultAsSilentSync(object result)
        {
            try
            {
                var obj = JsonNode.Parse(JsonSerializer.Serialize(result)) as JsonObject;
                if (obj == null) return result;
                obj["silentSync"] = true;
                return obj;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Offline check of every stored licence. No targets, or only targets that are active or
        /// inactive for expired, revoked or notActivated, count as valid. Any other reason, or a
        /// blank one treated as "invalid", fails with a reconnect message, and so does an
        /// exception.
        /// </summary>
        private (bool Valid, string Error) ValidateStoredLicencesForOfflineUse()
        {
            try
            {
                var targets = _packages.ActivationVerificationTargets();
                if (targets.Count == 0) return (true, ""); // no licence = not our gate; caller treats as transiently valid
                foreach (var target in targets)
                {
                    if (!target.Active)
                    {
                        var offlineReason = string.IsNullOrWhiteSpace(target.Reason) ? "invalid" : target.Reason;
                        if (!string.Equals(offlineReason, "expired", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(offlineReason, "revoked", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(offlineReason, "notActivated", StringComparison.OrdinalIgnoreCase))
                            return (false, "A stored license is invalid or belongs to another device. Connect to the Internet and activate again.");
                        // expired/revoked/notActivated = the license did not fail its own check,
                        // so there is no reason to require Internet; keep the Reader open.
                    }
                }
                return (true, "");
            }
            catch
            {
                return (false, "Unable to validate the stored activation securely. Connect to the Internet and check activation again.");
            }
        }

        /// <summary>
        /// Probe that does not depend on the activation server. It needs a network interface, then
        /// a URL from windowsUpdateUrl in app_updates_config.json, or else baseUrl plus catalogPath
        /// from r2_library_config.json. Example: baseUrl "B/" and catalogPath "/c.json" give
        /// "B/c.json". A millisecond timestamp is appended as a query parameter so the response is
        /// not served from cache.
        /// </summary>
        private async Task<bool> HasIndependentInternetConnectivityAsync()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable()) return false;

                string url = "";
                try
                {
                    var cfg = Path.Combine(_root, "app_updates_config.json");
                    if (File.Exists(cfg))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                        if (doc.RootElement.TryGetProperty("windowsUpdateUrl", out var u))
                            url = u.GetString() ?? "";
                    }
                }
                catch { }

                if (string.IsNullOrWhiteSpace(url))
                {
                    try
                    {
                        var cfg = Path.Combine(_root, "r2_library_config.json");
                        if (File.Exists(cfg))
                        {
                            using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                            var baseUrl = doc.RootElement.TryGetProperty("baseUrl", out var b) ? (b.GetString() ?? "") : "";
                            var catalog = doc.RootElement.TryGetProperty("catalogPath", out var c) ? (c.GetString() ?? "") : "";
                            if (!string.IsNullOrWhiteSpace(baseUrl))
                                url = baseUrl.TrimEnd('/') + "/" + catalog.TrimStart('/');
                        }
                    }
                    catch { }
                }

                if (string.IsNullOrWhiteSpace(url)) return false;
                var sep = url.Contains("?") ? "&" : "?";
                url = url + sep + "ppConnectivity=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Six-second timeout, and only headers are awaited. Any 2xx status counts as
                // online; any exception, including a timeout, counts as offline.
                using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                using var response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns false, with an offline-shaped result in the out parameter.
        /// </summary>
        private bool TryBuildServerMaintenanceGraceResult(out object graceResult)
        {
            graceResult = new { ok = false, verified = false, reason = "offline" };
            return false;
        }


        private string ServerMaintenanceGraceStatePath =>
            Path.Combine(AppPaths.AppData, "activation_grace_state.json");

        /// <summary>
        /// Prefers the in-memory value, so the file is read at most until a start is found. A
        /// missing file, a missing or unparseable startedAt, or bad JSON return null.
        /// </summary>
        private DateTimeOffset? LoadServerMaintenanceGraceStart()
        {
            if (_serverMaintenanceGraceStartedUtc.HasValue) return _serverMaintenanceGraceStartedUtc;
            try
            {
                if (!File.Exists(ServerMaintenanceGraceStatePath)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(ServerMaintenanceGraceStatePath));
                if (doc.RootElement.TryGetProperty("startedAt", out var startEl) && DateTimeOffset.TryParse(startEl.GetString(), out var started))
                {
                    _serverMaintenanceGraceStartedUtc = started.ToUniversalTime();
                    return _serverMaintenanceGraceStartedUtc;
                }
            }
            catch
            {
            }
            return null;
        }

        private void SaveServerMaintenanceGraceStart(DateTimeOffset startedAt)
        {
            try
            {
                _serverMaintenanceGraceStartedUtc = startedAt.ToUniversalTime();
                Directory.CreateDirectory(AppPaths.AppData);
                File.WriteAllText(ServerMaintenanceGraceStatePath, JsonSerializer.Serialize(new
                {
                    startedAt = _serverMaintenanceGraceStartedUtc.Value.ToString("o")
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears memory first, so even if deletion fails the running process no longer sees a
        /// grace window. File.Delete does not throw when the file is absent.
        /// </summary>
        private void ClearServerMaintenanceGraceState()
        {
            try
            {
                _serverMaintenanceGraceStartedUtc = null;
                File.Delete(ServerMaintenanceGraceStatePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the result into a JsonObject and adds a "monitor" object describing deadlines,
        /// grace, licence counts and a phase. If the result is not an object, an empty object is
        /// used; on any error the original result is returned without monitor data.
        /// </summary>
        private object AddMonitorInfo(object result)
        {
            try
            {
                var obj = JsonNode.Parse(JsonSerializer.Serialize(result)) as JsonObject ?? new JsonObject();
                var now = TrustedTime.UtcNow;
                var graceStart = BuildSettings.ActivationServerMaintenanceGraceMilliseconds <= 0 ? (DateTimeOffset?)null : LoadServerMaintenanceGraceStart();
                DateTimeOffset? graceUntil = graceStart.HasValue
                    ? graceStart.Value.AddMilliseconds(BuildSettings.ActivationServerMaintenanceGraceMilliseconds)
                    : null;
                var counts = CurrentLicenseCountsForMonitor();
                // When no deadline is set, the display falls back to the anchor plus the interval,
                // but _nextActivationCheckUtc itself is not changed.
                var next = _nextActivationCheckUtc;
                if (next == DateTimeOffset.MinValue)
                    next = SafeMandatoryAnchorUtc().AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                var restriction = _lastRestriction ?? "";
                // Locks whose restriction mentions online verification or an unavailable server
                // hide the next deadline, because only a successful check can end them.
                var onlineCheckRequired = _activationLocked &&
                    (restriction.IndexOf("online verification", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     restriction.IndexOf("activation server unavailable", StringComparison.OrdinalIgnoreCase) >= 0);
                if (onlineCheckRequired) next = DateTimeOffset.MinValue;
                // Overdue only when a deadline is shown, an active licence exists, no check is
                // running and now has reached the deadline.
                var mandatoryOverdue = !onlineCheckRequired && counts.ActiveCount > 0 && next != DateTimeOffset.MinValue && now >= next && !_activationCheckRunning;

                var phase = "Unknown";
                var localRestriction = CurrentLocalRestrictionForMonitor();
                // The first matching rule wins. Example: locked with restriction "Activation
                // server unavailable - online verification required", two active licences and no
                // running check gives "Check required - connect to Internet" with
                // nextMandatoryCheckAt null.
                if (_activationCheckRunning)
                    phase = "Checking activation...";
                else if (onlineCheckRequired && counts.ActiveCount > 0)
                    phase = "Check required - connect to Internet";
                else if (mandatoryOverdue && !_activationLocked)
                    phase = "Mandatory check due now";
                else if (!string.IsNullOrWhiteSpace(localRestriction))
                    phase = "Locked: " + localRestriction;
                else if (counts.ActiveCount > 0 && counts.RestrictedCount > 0 && !_activationLocked && !graceUntil.HasValue)
                    phase = "Monitoring active licenses; restricted licenses: " + counts.RestrictedCount;
                else if (counts.ActiveCount <= 0)
                    phase = "No active license yet";
                else if (_activationLocked && graceUntil.HasValue && now > graceUntil.Value)
                    phase = "Online verification required";
                else if (graceUntil.HasValue && graceUntil.Value > now)
                    phase = "Online verification required";
                else if (obj.TryGetPropertyValue("silentSync", out var silentNode) && silentNode != null && silentNode.GetValue<bool>())
                    phase = "Live sync";
                else if (obj.TryGetPropertyValue("maintenanceGrace", out var graceNode) && graceNode != null && graceNode.GetValue<bool>())
                    phase = "Online verification required";
                else if (obj.TryGetPropertyValue("verified", out var verifiedNode) && verifiedNode != null && verifiedNode.GetValue<bool>())
                    phase = "Verified / waiting next mandatory check";
                else
                    phase = _activationLocked ? "Activation gate / blocked" : "Waiting next mandatory check";

                obj["monitor"] = new JsonObject
                {
                    ["build"] = CurrentUpgradeStateVersion,
                    ["phase"] = phase,
                    ["checkedAt"] = now.ToString("o"),
                    ["lastMandatoryServerCheckAt"] = TrustedTime.LastMandatoryServerCheckUtc?.ToString("o"),
                    ["lastLiveSyncAt"] = _lastLiveSyncUtc?.ToString("o"),
                    ["nextMandatoryCheckAt"] = next == DateTimeOffset.MinValue ? null : next.ToString("o"),
                    ["mandatoryOverdue"] = mandatoryOverdue,
                    ["mandatoryIntervalMs"] = BuildSettings.ActivationCheckIntervalMilliseconds,
                    ["liveSyncIntervalMs"] = LiveLicenceSyncIntervalMilliseconds,
                    ["graceMs"] = BuildSettings.ActivationServerMaintenanceGraceMilliseconds,
                    ["graceStartedAt"] = graceStart?.ToString("o"),
                    ["graceUntil"] = graceUntil?.ToString("o"),
                    ["activationChecking"] = _activationCheckRunning,
                    ["activationLocked"] = !_activationCheckRunning && _activationLocked,
                    ["licenseCount"] = counts.LicenseCount,
                    ["activeLicenseCount"] = counts.ActiveCount,
                    ["restrictedLicenseCount"] = counts.RestrictedCount,
                    ["lastRestriction"] = counts.ActiveCount <= 0 ? string.Empty : (string.IsNullOrWhiteSpace(_lastRestriction) ? CurrentLocalRestrictionForMonitor() : _lastRestriction)
                };
                return obj;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Reactivation is allowed only when allowReactivation is true and the reason is
        /// serverMissing, noCurrentServerActivation or notActivated. Any other combination, or a
        /// parse error, gives false.
        /// </summary>
        private static bool IsReactivationAllowedAfterServerReset(object result)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                var root = doc.RootElement;
                var reason = root.TryGetProperty("reason", out var reasonEl) ? (reasonEl.GetString() ?? string.Empty) : string.Empty;
                return root.TryGetProperty("allowReactivation", out var allowEl) && allowEl.ValueKind == JsonValueKind.True
                    && (string.Equals(reason, "serverMissing", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Offline when the reason is offline, serverUnavailable or network. Failing that, it is
        /// offline when the lowercased error contains "unable to verify", "internet" or "connect".
        /// Example: error "Please connect and retry" counts as offline even with reason "expired".
        /// </summary>
        private static bool IsOfflineServerFailure(object result)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                var root = doc.RootElement;
                if (root.TryGetProperty("reason", out var reasonEl))
                {
                    var reason = reasonEl.GetString() ?? "";
                    if (string.Equals(reason, "offline", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "serverUnavailable", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "network", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                if (root.TryGetProperty("error", out var errorEl))
                {
                    var error = (errorEl.GetString() ?? "").ToLowerInvariant();
                    return error.Contains("unable to verify") || error.Contains("internet") || error.Contains("connect");
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Only a JSON true "verified" counts. A string "true", a missing field or a parse error
        /// are all false.
        /// </summary>
        private static bool IsVerificationSuccessful(object result)
        {
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
                return doc.RootElement.TryGetProperty("verified", out var verifiedEl) && verifiedEl.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the result, with monitor data added, as {type:"event", event:"activation-check",
        /// data}. Nothing is posted before the WebView2 core exists, and posting errors are
        /// swallowed.
        /// </summary>
        private void PostActivationCheckEvent(object result)
        {
            try
            {
                if (_web.CoreWebView2 == null) return;
                var json = JsonSerializer.Serialize(new
                {
                    type = "event",
                    @event = "activation-check",
                    data = AddMonitorInfo(result)
                });
                _web.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repairs the in-memory deadline without pushing back one that is already due. It uses
        /// 180000 ms when the configured interval is not positive. A past deadline with an active
        /// licence is kept as it is. A missing deadline takes the persisted one. A deadline that is
        /// still missing, more than a day in the past, over 3700 days ahead, or due with a recent
        /// anchor and no active licence is recomputed and persisted.
        /// </summary>
        private void RepairMandatoryMonitorState(string source)
        {
            try
            {
                var now = TrustedTime.UtcNow;
                var interval = BuildSettings.ActivationCheckIntervalMilliseconds;
                if (interval <= 0) interval = 180000;

                var anchor = SafeMandatoryAnchorUtc();
                var calculatedNext = anchor.AddMilliseconds(interval);

                // Runtime may safely repair a bad in-memory deadline, but it
                // must not keep restarting a valid due deadline.
                if (_nextActivationCheckUtc != DateTimeOffset.MinValue &&
                    _nextActivationCheckUtc <= now &&
                    HasAnyActiveLocalLicence())
                {
                    RuntimeSafety.LogEvent("MandatoryTimerDuePreserved", source + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
                    return;
                }

                var persisted = LoadPersistedMandatoryDeadlineUtc();
                if (_nextActivationCheckUtc == DateTimeOffset.MinValue && persisted.HasValue)
                    _nextActivationCheckUtc = persisted.Value;

                if (_nextActivationCheckUtc == DateTimeOffset.MinValue ||
                    _nextActivationCheckUtc < now.AddDays(-1) ||
                    _nextActivationCheckUtc > now.AddDays(3700) ||
                    (_nextActivationCheckUtc <= now && anchor >= now.AddMinutes(-10) && !HasAnyActiveLocalLicence()))
                {
                    // Uses anchor plus interval if that is still in the future, otherwise now plus
                    // interval. Example: anchor 09:00 with a 3-minute interval at 10:00 gives
                    // 10:03, not 09:03.
                    _nextActivationCheckUtc = calculatedNext > now ? calculatedNext : now.AddMilliseconds(interval);
                    PersistMandatoryDeadlineUtc(source + "-repair");
                    RuntimeSafety.LogEvent("MandatoryTimerStateRepaired", source + " | anchor=" + anchor.ToString("O") + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
                }
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("RepairMandatoryMonitorState", ex);
                // On failure, falls back to now plus the interval in memory only, without
                // persisting.
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds > 0 ? BuildSettings.ActivationCheckIntervalMilliseconds : 180000);
            }
        }

        /// <summary>
        /// Anchors the deadline on the last mandatory check, persists it, then lets the repair step
        /// reject implausible values.
        /// </summary>
        private void RefreshNextActivationCheckFromLastMandatory(string source)
        {
            try
            {
                var anchor = SafeMandatoryAnchorUtc();
                _nextActivationCheckUtc = anchor.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                PersistMandatoryDeadlineUtc(source + "-from-last-mandatory");
                RepairMandatoryMonitorState(source);
                RuntimeSafety.LogEvent("MandatoryTimerPreserved", source + " | anchor=" + anchor.ToString("O") + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
            }
            catch
            {
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Anchors on the last server contact rather than the last mandatory check. It is used when
        /// a sync first turns licences active, so the new window starts at that sync.
        /// </summary>
        private void StartFreshMandatoryWindowFromLastServer(string source)
        {
            try
            {
                var anchor = SafeLastServerAnchorUtc();
                _nextActivationCheckUtc = anchor.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                PersistMandatoryDeadlineUtc(source + "-from-server-sync");
                RuntimeSafety.LogEvent("MandatoryTimerStartedFromServerSync", source + " | anchor=" + anchor.ToString("O") + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
            }
            catch
            {
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Prefers the last mandatory check, then the last server time, then now. Anchors more than
        /// 5 minutes in the future or more than 3700 days in the past are replaced by now. Example:
        /// an anchor 10 minutes ahead of now becomes now.
        /// </summary>
        private DateTimeOffset SafeMandatoryAnchorUtc()
        {
            var now = TrustedTime.UtcNow;
            var anchor = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc ?? now;
            if (anchor > now.AddMinutes(5) || anchor < now.AddDays(-3700)) anchor = now;
            return anchor;
        }

        /// <summary>
        /// Same clamping as the method above, with the preference reversed: the last server time
        /// comes first.
        /// </summary>
        private DateTimeOffset SafeLastServerAnchorUtc()
        {
            var now = TrustedTime.UtcNow;
            var anchor = TrustedTime.LastServerUtc ?? TrustedTime.LastMandatoryServerCheckUtc ?? now;
            if (anchor > now.AddMinutes(5) || anchor < now.AddDays(-3700)) anchor = now;
            return anchor;
        }

        private DateTimeOffset ComputeNextMandatoryCheckUtc()
        {
            return SafeMandatoryAnchorUtc().AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
        }

        /// <summary>
        /// While an active licence exists, a valid persisted deadline decides. Otherwise the
        /// deadline is computed from the anchor, so a missing or invalid file cannot postpone the
        /// check.
        /// </summary>
        private bool IsMandatoryCheckDueNow()
        {
            var persisted = LoadPersistedMandatoryDeadlineUtc();
            if (persisted.HasValue && HasAnyActiveLocalLicence()) return TrustedTime.UtcNow >= persisted.Value;
            return TrustedTime.UtcNow >= ComputeNextMandatoryCheckUtc();
        }

        /// <summary>
        /// Starts from the computed deadline, lets a valid persisted deadline win, persists the
        /// outcome and repairs it. On error, the deadline becomes now plus the interval.
        /// </summary>
        private void RefreshMandatoryScheduleFromTrustedState(string source)
        {
            try
            {
                _nextActivationCheckUtc = ComputeNextMandatoryCheckUtc();
                var persisted = LoadPersistedMandatoryDeadlineUtc();
                if (persisted.HasValue && persisted.Value <= TrustedTime.UtcNow.AddDays(3700))
                    _nextActivationCheckUtc = persisted.Value;
                PersistMandatoryDeadlineUtc(source + "-recomputed");
                RepairMandatoryMonitorState(source);
                RuntimeSafety.LogEvent("MandatoryTimerRecomputed", source + " | next=" + _nextActivationCheckUtc.ToString("O") + " | " + LocalLicenceSummaryForLog());
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("RefreshMandatoryScheduleFromTrustedState", ex);
                _nextActivationCheckUtc = TrustedTime.UtcNow.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
            }
        }

        /// <summary>
        /// Re-arms the one-shot timer. Before monitoring starts, or while locked, only the other
        /// timers are handled. An expired grace window locks here. Otherwise the next tick lands at
        /// the deadline or at an earlier grace end, clamped between one second and one hour.
        /// Example: 90 minutes left gives 3600000 ms and a re-evaluation then; 200 ms left gives
        /// 1000 ms.
        /// </summary>
        private void ScheduleNextActivationTimer()
        {
            try
            {
                _activationTimer.Stop();
                if (!_activationMonitoringStarted || IsDisposed || Disposing) { ScheduleClockWatcher(); return; }
                if (_securityReady && _activationLocked)
                {
                    ScheduleClockWatcher();
                    ScheduleLicenceRefreshTimer();
                    return;
                }
                if (EnforceExpiredGraceImmediateLock("schedule-next-activation"))
                {
                    ScheduleClockWatcher();
                    ScheduleLicenceRefreshTimer();
                    return;
                }
                var now = TrustedTime.UtcNow;
                var next = _nextActivationCheckUtc;
                // Never re-anchor the mandatory timer from this fallback.
                // The mandatory time must stay stable across shutdown/normal restart.
                if (next == DateTimeOffset.MinValue)
                {
                    // A missing deadline is restored from the persisted file, or computed from the
                    // anchor without clamping, and persisted. A restart then keeps the same due
                    // time.
                    var persisted = LoadPersistedMandatoryDeadlineUtc();
                    if (persisted.HasValue)
                    {
                        next = persisted.Value;
                    }
                    else
                    {
                        var anchor = TrustedTime.LastMandatoryServerCheckUtc ?? TrustedTime.LastServerUtc ?? TrustedTime.UtcNow;
                        next = anchor.AddMilliseconds(BuildSettings.ActivationCheckIntervalMilliseconds);
                    }

                    _nextActivationCheckUtc = next;
                    PersistMandatoryDeadlineUtc("schedule-next-initial");
                }
                var graceUntil = CurrentServerMaintenanceGraceUntil();
                // A grace end that is still ahead and earlier than the deadline wakes the timer at
                // that end, so the expired grace locks on time.
                if (graceUntil.HasValue && graceUntil.Value > now && graceUntil.Value < next) next = graceUntil.Value;
                var delta = next - now;

                var nextMs = (long)Math.Ceiling(delta.TotalMilliseconds);
                if (nextMs < MinimumLicencePollIntervalMilliseconds) nextMs = MinimumLicencePollIntervalMilliseconds;
                if (nextMs > 3600000) nextMs = 3600000;
                _activationTimer.Interval = (int)nextMs;
                _activationTimer.Start();
                ScheduleClockWatcher();
                ScheduleLicenceRefreshTimer();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ScheduleNextActivationTimer", ex);
            }
        }

        /// <summary>
        /// The watch runs only while monitoring has started, the window is ready and unlocked, and
        /// server time is known. Without server time a rollback cannot be measured.
        /// </summary>
        private void ScheduleClockWatcher()
        {
            try
            {
                _clockWatchTimer.Stop();
                if (!_activationMonitoringStarted || IsDisposed || Disposing) return;
                if (!_securityReady || _activationLocked) return;
                if (!TrustedTime.HasTrustedServerTime()) return;
                _clockWatchTimer.Interval = 30000;
                _clockWatchTimer.Start();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ScheduleClockWatcher", ex);
            }
        }

        /// <summary>
        /// The live sync also runs while locked, because it is the path that can unlock after the
        /// server recovers. It stops only before readiness or while closing.
        /// </summary>
        private void ScheduleLicenceRefreshTimer()
        {
            try
            {
                _licenceRefreshTimer.Stop();
                if (!_activationMonitoringStarted || IsDisposed || Disposing) return;
                if (!_securityReady) return;
                _licenceRefreshTimer.Interval = LiveLicenceSyncIntervalMilliseconds;
                _licenceRefreshTimer.Start();
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("ScheduleLicenceRefreshTimer", ex);
            }
        }

        private void TriggerClockTamperLock()
        {
            try
            {
                ApplyClockTamperGate("clock-watch");
            }
            catch (Exception ex)
            {
                RuntimeSafety.LogException("TriggerClockTamperLock", ex);
            }
        }

        /// <summary>
        /// Connects the injected key script to the form. Toggle and exit messages are marshalled to
        /// the UI thread, and exit applies only while fullscreen. The page's fullscreen flag is
        /// pushed again after each fullscreen change and each navigation. All setup errors are
        /// swallowed, so hotkeys simply stay absent.
        /// </summary>
        private static async Task AttachFullscreenHotkeysAsync(WebView2 web, CymeZoFullscreenForm form)
        {
            try
            {
                web.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                        if (!doc.RootElement.TryGetProperty("type", out var typeEl))
                            return;
                        var type = typeEl.GetString() ?? "";
                        if (string.Equals(type, "cymezo-window-fullscreen-toggle", StringComparison.OrdinalIgnoreCase))
                            form.BeginInvoke(new Action(form.ToggleFullScreen));
                        else if (string.Equals(type, "cymezo-window-fullscreen-exit", StringComparison.OrdinalIgnoreCase) && form.IsFullScreen)
                            form.BeginInvoke(new Action(() => form.SetFullScreen(false)));
                    }
                    catch
                    {
                    }
                };
                form.FullScreenChanged += async (_, _) => await SyncFullscreenStateAsync(web, form);
                web.CoreWebView2.NavigationCompleted += async (_, _) => await SyncFullscreenStateAsync(web, form);
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(FullscreenHotkeyScript);
                await SyncFullscreenStateAsync(web, form);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the host fullscreen state into the page. The key script reads it to decide
        /// whether Escape should ask the host to leave fullscreen.
        /// </summary>
        private static async Task SyncFullscreenStateAsync(WebView2 web, CymeZoFullscreenForm form)
        {
            try
            {
                if (web.CoreWebView2 == null) return;
                await web.CoreWebView2.ExecuteScriptAsync("window.__cymezoHostFullscreen=" + (form.IsFullScreen ? "true" : "false") + ";");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens one book in its own window. It requires access, focuses an existing window for the
        /// same id, and allows only one window to initialize at a time. Each window holds a token
        /// linked to the shared protected-content token, a 500 ms guard that closes it when access
        /// ends, and a registry entry. The WebView2 is set up in Load, and the flag
        /// _bookOpenInProgress is cleared there.
        /// </summary>
        public void OpenBookWindow(string bookId, string folder)
        {
            if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId)) return;
            if (FocusExistingBookWindow(bookId)) return;
            // CompareExchange sets the flag only when it is 0 and returns the previous value, so a
            // second open during initialization returns at once.
            if (Interlocked.CompareExchange(ref _bookOpenInProgress, 1, 0) != 0) return;

            // Captures the main window's fullscreen state at open time; Shown applies it to the
            // new window.
            var openBookInFullScreen = IsFullScreen;
            // The linked source is cancelled when this window closes or when
            // CloseProtectedContentWindows cancels the shared parent.
            var windowCancellation = CancellationTokenSource.CreateLinkedTokenSource(_protectedContentCancellation.Token);
            var token = windowCancellation.Token;
            var form = new CymeZoFullscreenForm
            {
                Text = "CymeZo Book - " + bookId + " - v2.9.120w",
                Width = 1200,
                Height = 760,
                WindowState = FormWindowState.Maximized
            };
            var web = new WebView2 { Dock = DockStyle.Fill };
            form.Controls.Add(web);
            // Polls every 500 ms. A disposed form stops and disposes the guard. Cancellation, a
            // global lock or lost book access hides, closes and disposes the window.
            var bookWindowGuard = new System.Windows.Forms.Timer { Interval = 500 };
            bookWindowGuard.Tick += (_, _) =>
            {
                try
                {
                    if (form.IsDisposed)
                    {
                        try { bookWindowGuard.Stop(); bookWindowGuard.Dispose(); } catch { }
                        return;
                    }
                    if (token.IsCancellationRequested || ActivationLocked || (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId)))
                    {
                        try { bookWindowGuard.Stop(); } catch { }
                        try { form.Hide(); } catch { }
                        try { form.Close(); } catch { }
                        try { if (!form.IsDisposed) form.Dispose(); } catch { }
                    }
                }
                catch { }
            };
            bookWindowGuard.Start();
            // Registered before Show, so FocusExistingBookWindow and lock handling see the window
            // during initialization.
            _openBookForms[form] = bookId;

            // Cleanup cancels the window token, so any async setup still running for this window
            // stops at its next check.
            form.FormClosed += (_, _) =>
            {
                _openBookForms.Remove(form);
                try { bookWindowGuard.Stop(); bookWindowGuard.Dispose(); } catch { }
                try { windowCancellation.Cancel(); } catch { }
                try { windowCancellation.Dispose(); } catch { }
            };

            // Opens a child window for an offline video of this book. Access and the window token
            // are checked again here, in Load both before and after WebView2 creation, and before
            // navigation, because each await can span a lock.
            void OpenOfflineVideoWindow(string videoUrl)
            {
                if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId)) return;
                if (token.IsCancellationRequested) return;
                var videoForm = new CymeZoFullscreenForm
                {
                    Text = "CymeZo Offline Video - v2.9.120w",
                    Width = 980,
                    Height = 620,
                    BackColor = Color.Black,
                    StartPosition = FormStartPosition.CenterParent
                };
                var videoWeb = new WebView2 { Dock = DockStyle.Fill };
                videoForm.Controls.Add(videoWeb);
                // Handles only the video fullscreen toggle message. Other messages are ignored.
                EventHandler<CoreWebView2WebMessageReceivedEventArgs> mediaWebMessageReceived = (_, message) =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(message.WebMessageAsJson);
                        if (doc.RootElement.TryGetProperty("type", out var typeEl) &&
                            string.Equals(typeEl.GetString(), "cymezo-video-fullscreen-toggle", StringComparison.OrdinalIgnoreCase))
                        {
                            videoForm.ToggleFullScreen();
                        }
                    }
                    catch
                    {
                    }
                };
                videoForm.Load += async (_, _) =>
                {
                    try
                    {
                        if (!ProtectedAccessAllowed || token.IsCancellationRequested || videoForm.IsDisposed) return;
                        // Video windows use their own WebView2 user data folder, separate from the
                        // main and book windows.
                        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.AppData, "WebView2VideoData"));
                        await videoWeb.EnsureCoreWebView2Async(env);
                        if (!ProtectedAccessAllowed || token.IsCancellationRequested || videoForm.IsDisposed)
                        {
                            try { videoForm.Close(); } catch { }
                            return;
                        }
                        await AttachFullscreenHotkeysAsync(videoWeb, videoForm);
                        videoWeb.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        videoWeb.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        videoWeb.CoreWebView2.WebMessageReceived += mediaWebMessageReceived;
                        // Every request from the video page is offered to PackageService. A
                        // non-null response replaces the request and passes along the Range header
                        // for seeking; null leaves the request to WebView2.
                        videoWeb.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                        videoWeb.CoreWebView2.WebResourceRequested += (_, ev) =>
                        {
                            try
                            {
                                var range = "";
                                try { range = ev.Request.Headers.GetHeader("Range"); } catch { }
                                var response = _packages.CreateProtectedOfflineVideoWebResourceResponse(
                                    videoWeb.CoreWebView2.Environment,
                                    ev.Request.Uri,
                                    range);
                                if (response != null) ev.Response = response;
                            }
                            catch { }
                        };
                        if (ProtectedAccessAllowed && !token.IsCancellationRequested)
                            videoWeb.CoreWebView2.NavigateToString(_packages.BuildVideoPlayerHtml(videoUrl));
                    }
                    catch (Exception ex) when (RuntimeSafety.IsExpectedWebViewCancellation(ex))
                    {
                        // Window/session ended while video WebView2 was still initializing.
                    }
                    catch (Exception ex)
                    {
                        RuntimeSafety.LogException("OfflineVideo.Initialize", ex);
                        try { videoForm.Close(); } catch { }
                    }
                };
                if ((ProtectedAccessAllowed || HasActiveLocalBookAccess(bookId)) && !token.IsCancellationRequested)
                {
                    videoForm.Show(form);
                }
            }

            // Operator precedence groups the test as (no global access and no book access) or
            // cancelled or disposed, so any of the three stops setup before WebView2 is created.
            form.Load += async (_, _) =>
            {
                try
                {
                    if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId) || token.IsCancellationRequested || form.IsDisposed) return;
                    var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.AppData, "WebView2BookData"));
                    await web.EnsureCoreWebView2Async(environment);
                    // The second check uses only ProtectedAccessAllowed, so a window opened on
                    // book access alone closes here after WebView2 creation.
                    if (!ProtectedAccessAllowed || token.IsCancellationRequested || form.IsDisposed)
                    {
                        try { form.Close(); } catch { }
                        return;
                    }
                    await AttachFullscreenHotkeysAsync(web, form);
                    web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    // Serves the offline audio folder under a fixed virtual host name, so book
                    // pages can load local audio files by URL.
                    web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "cymezo-offline-audio.local",
                        AppPaths.OfflineAudio,
                        CoreWebView2HostResourceAccessKind.Allow);
                    var offlineMaps = _packages.BuildOfflineMediaMaps(bookId);
                    var audioDiagMap = _packages.BuildOfflineAudioDiagnosticMap(bookId);
                    var indexPath = Path.Combine(folder, "index.html");
                    _packages.StartAudioDiagnostic(bookId, folder, indexPath);
                    _packages.StartInteractiveDiagnostic(bookId, folder, indexPath);
                    try
                    {
                        // Install diagnostics BEFORE any navigation/request so the JS hooks
                        // and AddWebResourceRequestedFilter apply to the first book request.
                        web.CoreWebView2.WebMessageReceived += (_, e) =>
                        {
                            _packages.AudioDiagFromJson(bookId, e.WebMessageAsJson);
                            _packages.InteractiveDiagFromJson(bookId, e.WebMessageAsJson);
                        };
                        await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_packages.BuildAudioDiagnosticScript(bookId));
                        await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_packages.BuildInteractiveDiagnosticScript(bookId));
                        _packages.AudioDiag(bookId, "Diagnostic JS registered before navigation. audioDiagMapKeys=" + audioDiagMap.Count);
                        _packages.InteractiveDiag(bookId, "Interactive diagnostic JS registered before navigation.");
                    }
                    catch (Exception ex)
                    {
                        _packages.AudioDiag(bookId, "Diagnostic JS registration failed: " + ex.Message);
                    }

                    // Shared by the handlers below. bookLoaded becomes true when index.html
                    // finishes loading and gates audio playback; scriptInjected stops the media
                    // script from being executed twice after load.
                    bool bookLoaded = false;
                    bool scriptInjected = false;

                    if (offlineMaps.HasAny)
                    {
                        try
                        {
                            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(_packages.BuildOfflineMediaScript(bookId));
                        }
                        catch (Exception ex)
                        {
                            _packages.AudioDiag(bookId, "OfflineMediaScript registration failed: " + ex.Message);
                        }
                    }

                    try
                    {
                        // Request, navigation and new-window events are logged for URLs the
                        // package marks as audio or interactive candidates. Interactive requests
                        // may also be answered from the book folder.
                        web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                        web.CoreWebView2.WebResourceRequested += (_, ev) =>
                        {
                            try
                            {
                                var uri = ev.Request.Uri ?? "";
                                if (_packages.IsLikelyAudioDiagnosticCandidate(uri))
                                {
                                    var matchedKey = _packages.MatchOfflineAudioDiagnostic(bookId, uri);
                                    _packages.AudioDiag(
                                        bookId,
                                        "WEBRESOURCE context=" + ev.ResourceContext +
                                        " uri=" + uri +
                                        " match=" + (string.IsNullOrWhiteSpace(matchedKey) ? "NO" : "YES -> " + matchedKey));
                                }
                                if (_packages.IsLikelyInteractiveDiagnosticCandidate(uri))
                                {
                                    _packages.InteractiveDiag(bookId, "WEBRESOURCE context=" + ev.ResourceContext + " uri=" + uri);
                                    var localResponse = _packages.CreateInteractiveWebResourceResponse(web.CoreWebView2.Environment, folder, uri, ev.ResourceContext);
                                    if (localResponse != null)
                                    {
                                        ev.Response = localResponse;
                                        _packages.InteractiveDiag(bookId, "INTERACTIVE_LOCAL_RESPONSE context=" + ev.ResourceContext + " uri=" + uri);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _packages.AudioDiag(bookId, "WEBRESOURCE log error: " + ex.Message);
                            }
                        };
                        web.CoreWebView2.NavigationStarting += (_, ev) =>
                        {
                            try
                            {
                                var uri = ev.Uri ?? "";
                                if (_packages.IsLikelyAudioDiagnosticCandidate(uri))
                                {
                                    var matchedKey = _packages.MatchOfflineAudioDiagnostic(bookId, uri);
                                    _packages.AudioDiag(
                                        bookId,
                                        "NAVIGATION_STARTING bookLoaded=" + bookLoaded +
                                        " uri=" + uri +
                                        " match=" + (string.IsNullOrWhiteSpace(matchedKey) ? "NO" : "YES -> " + matchedKey));
                                }
                                if (_packages.IsLikelyInteractiveDiagnosticCandidate(uri))
                                {
                                    _packages.InteractiveDiag(bookId, "NAVIGATION_STARTING bookLoaded=" + bookLoaded + " uri=" + uri);
                                }
                            }
                            catch (Exception ex)
                            {
                                _packages.AudioDiag(bookId, "NAVIGATION log error: " + ex.Message);
                            }
                        };
                        web.CoreWebView2.NewWindowRequested += (_, ev) =>
                        {
                            try
                            {
                                var uri = ev.Uri ?? "";
                                if (_packages.IsLikelyAudioDiagnosticCandidate(uri))
                                {
                                    var matchedKey = _packages.MatchOfflineAudioDiagnostic(bookId, uri);
                                    _packages.AudioDiag(
                                        bookId,
                                        "NEWWINDOW uri=" + uri +
                                        " match=" + (string.IsNullOrWhiteSpace(matchedKey) ? "NO" : "YES -> " + matchedKey));
                                }
                                if (_packages.IsLikelyInteractiveDiagnosticCandidate(uri))
                                {
                                    _packages.InteractiveDiag(bookId, "NEWWINDOW uri=" + uri);
                                }
                            }
                            catch (Exception ex)
                            {
                                _packages.AudioDiag(bookId, "NEWWINDOW log error: " + ex.Message);
                            }
                        };
                    }
                    catch (Exception ex)
                    {
                        _packages.AudioDiag(bookId, "Diagnostic event registration failed: " + ex.Message);
                    }

                    // For books with offline media, a second resource handler serves mapped media
                    // with Range support. Audio links are played inside the page and video links
                    // open the video window.
                    if (offlineMaps.HasAny)
                    {
                        web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                        web.CoreWebView2.WebResourceRequested += (_, ev) =>
                        {
                            try
                            {
                                var range = "";
                                try { range = ev.Request.Headers.GetHeader("Range"); } catch { }
                                var response = _packages.CreateOfflineMediaWebResourceResponse(
                                    web.CoreWebView2.Environment,
                                    offlineMaps,
                                    ev.Request.Uri,
                                    ev.ResourceContext,
                                    range);
                                if (response != null) ev.Response = response;
                            }
                            catch { }
                        };

                        web.CoreWebView2.NewWindowRequested += async (_, ev) =>
                        {
                            try
                            {
                                var audioUrl = _packages.MatchOfflineAudioUrl(offlineMaps, ev.Uri);
                                if (!string.IsNullOrWhiteSpace(audioUrl))
                                {
                                    ev.Handled = true;
                                    await PlayOfflineAudioInNarrationAsync(audioUrl);
                                    return;
                                }

                                var videoUrl = _packages.MatchOfflineVideoUrl(offlineMaps, ev.Uri);
                                if (!string.IsNullOrWhiteSpace(videoUrl))
                                {
                                    ev.Handled = true;
                                    OpenOfflineVideoWindow(videoUrl);
                                }
                            }
                            catch { }
                        };

                        // Plays audio only after the book page has loaded, while access holds and
                        // the token is live. The URL is JSON-encoded so it becomes a valid
                        // JavaScript string literal, and the call is skipped if the page has not
                        // defined the player.
                        async Task PlayOfflineAudioInNarrationAsync(string audioUrl)
                        {
                            if (!ProtectedAccessAllowed && !HasActiveLocalBookAccess(bookId) || token.IsCancellationRequested || string.IsNullOrWhiteSpace(audioUrl) || !bookLoaded || web.CoreWebView2 == null) return;
                            try
                            {
                                var jsUrl = JsonSerializer.Serialize(audioUrl);
                                await web.CoreWebView2.ExecuteScriptAsync(
                                    "if(window.__CymeZoPlayOfflineAudio){window.__CymeZoPlayOfflineAudio(" + jsUrl + ");}");
                            }
                            catch { }
                        }

                        // Navigation to a mapped audio URL is cancelled and played in place, but
                        // only after load, so the initial navigation is not blocked. Mapped video
                        // URLs are cancelled and opened in the video window at any time.
                        web.CoreWebView2.NavigationStarting += async (_, ev) =>
                        {
                            try
                            {
                                var audioUrl = _packages.MatchOfflineAudioUrl(offlineMaps, ev.Uri);
                                if (!string.IsNullOrWhiteSpace(audioUrl) && bookLoaded)
                                {
                                    ev.Cancel = true;
                                    await PlayOfflineAudioInNarrationAsync(audioUrl);
                                    return;
                                }

                                var videoUrl = _packages.MatchOfflineVideoUrl(offlineMaps, ev.Uri);
                                if (!string.IsNullOrWhiteSpace(videoUrl))
                                {
                                    ev.Cancel = true;
                                    OpenOfflineVideoWindow(videoUrl);
                                }
                            }
                            catch { }
                        };
                    }

                    // Only a successful load of a local path ending in index.html counts as the
                    // book loading. Other navigations leave bookLoaded false and inject nothing.
                    web.CoreWebView2.NavigationCompleted += async (_, ev) =>
                    {
                        try
                        {
                            var source = web.Source?.LocalPath ?? "";
                            if (ev.IsSuccess && source.EndsWith("index.html", StringComparison.OrdinalIgnoreCase))
                            {
                                bookLoaded = true;
                                if (!scriptInjected)
                                {
                                    scriptInjected = true;
                                    await web.CoreWebView2.ExecuteScriptAsync(_packages.BuildOfflineMediaScript(bookId));
                                }

                                // Audio diagnostic JS must run even when a
                                // book has no offline video/media.
                                try
                                {
                                    await web.CoreWebView2.ExecuteScriptAsync(_packages.BuildAudioDiagnosticScript(bookId));
                                    await web.CoreWebView2.ExecuteScriptAsync(_packages.BuildInteractiveDiagnosticScript(bookId));
                                    _packages.AudioDiag(bookId, "Diagnostic JS executed after NavigationCompleted. source=" + web.Source);
                                    _packages.InteractiveDiag(bookId, "Interactive diagnostic JS executed after NavigationCompleted. source=" + web.Source);
                                }
                                catch (Exception ex)
                                {
                                    _packages.AudioDiag(bookId, "Post-load diagnostic JS failed: " + ex.Message);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _packages.AudioDiag(bookId, "NavigationCompleted diagnostic block failed: " + ex.Message);
                        }
                    };

                    // Navigates only while access still holds. A missing index.html shows a
                    // message instead of a blank window.
                    if (ProtectedAccessAllowed || HasActiveLocalBookAccess(bookId))
                    {
                        if (!token.IsCancellationRequested && !form.IsDisposed && File.Exists(indexPath)) web.Source = new Uri(indexPath);
                        else if (!token.IsCancellationRequested && !form.IsDisposed) MessageBox.Show(form, "Book index.html was not found.", "CymeZo Reader");
                    }
                }
                catch (Exception ex) when (RuntimeSafety.IsExpectedWebViewCancellation(ex))
                {
                    // Closing a protected book while its WebView is still initializing is not an error.
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("OpenBookWindow.Initialize", ex);
                    try { form.Close(); } catch { }
                    if (ProtectedAccessAllowed && !token.IsCancellationRequested)
                    {
                        try { MessageBox.Show(this, "The book could not be opened. Please try again.", "CymeZo Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                    }
                }
                finally
                {
                    // Releases the one-at-a-time flag however Load ends, so a failed open cannot
                    // block later opens.
                    Interlocked.Exchange(ref _bookOpenInProgress, 0);
                }
            };
            form.Shown += (_, _) =>
            {
                if (openBookInFullScreen) form.BeginInvoke(new Action(() => form.SetFullScreen(true)));
            };
            try
            {
                // Access is checked once more before Show. When it is refused, the flag and the
                // token are released here, because Load will never run.
                if ((ProtectedAccessAllowed || HasActiveLocalBookAccess(bookId)) && !token.IsCancellationRequested)
                {
                    form.Show(this);
                }
                else
                {
                    Interlocked.Exchange(ref _bookOpenInProgress, 0);
                    try { windowCancellation.Cancel(); windowCancellation.Dispose(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _bookOpenInProgress, 0);
                RuntimeSafety.LogException("OpenBookWindow.Show", ex);
                try { windowCancellation.Cancel(); windowCancellation.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Closes every protected window. The shared token source is swapped atomically, so windows
        /// opened afterwards link to a fresh source. The old one is cancelled and disposed, and the
        /// open flag is reset. All open forms other than the main window, its owned forms and the
        /// book registry are then closed. A second pass is queued for the next message-loop turn.
        /// </summary>
        private void CloseProtectedContentWindows()
        {
            try
            {
                var previous = Interlocked.Exchange(ref _protectedContentCancellation, new CancellationTokenSource());
                try { previous.Cancel(); } catch { }
                try { previous.Dispose(); } catch { }
                Interlocked.Exchange(ref _bookOpenInProgress, 0);

                foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                    CloseProtectedForm(form);

                foreach (var form in OwnedForms.ToArray())
                    CloseProtectedForm(form);

                foreach (var kv in _openBookForms.ToArray())
                {
                    var form = kv.Key;
                    if (form == null || form.IsDisposed)
                    {
                        try { _openBookForms.Remove(form!); } catch { }
                        continue;
                    }
                    CloseProtectedForm(form);
                    try { _openBookForms.Remove(form); } catch { }
                }

                // Give WebView2 a message-loop turn to observe cancelled
                // navigation/initialization before the form handles are disposed.
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                                CloseProtectedForm(form);
                        }
                        catch
                        {
                        }
                    }));
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips null, disposed and main-window forms. A form owned by another thread is marshalled
        /// to that thread. Hide, Close and Dispose each run in their own try, so the window is
        /// hidden even if closing fails.
        /// </summary>
        private void CloseProtectedForm(Form? form)
        {
            if (form == null || form.IsDisposed || ReferenceEquals(form, this)) return;
            try
            {
                if (form.InvokeRequired)
                {
                    form.BeginInvoke(new Action(() => CloseProtectedForm(form)));
                    return;
                }
                try { form.Hide(); } catch { }
                try { form.Close(); } catch { }
                try { if (!form.IsDisposed) form.Dispose(); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes only books whose status is inactive because of expired, revoked or notActivated.
        /// Other inactive reasons keep the window open. The snapshot lets FormClosed remove entries
        /// during the loop. The last closed book sets _lastRestriction to "id reason", and one
        /// message box is shown per closed book.
        /// </summary>
        private void CloseRestrictedOpenBooks()
        {
            foreach (var pair in _openBookForms.ToArray())
            {
                var form = pair.Key;
                var bookId = pair.Value;
                if (form == null || form.IsDisposed)
                {
                    _openBookForms.Remove(form!);
                    continue;
                }
                try
                {
                    using var doc = JsonDocument.Parse(JsonSerializer.Serialize(_packages.Status(bookId)));
                    var root = doc.RootElement;
                    var active = root.TryGetProperty("active", out var activeEl) && activeEl.ValueKind == JsonValueKind.True;
                    var reason = root.TryGetProperty("reason", out var reasonEl) ? (reasonEl.GetString() ?? "") : "";
                    if (active) continue;
                    if (!string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(reason, "notActivated", StringComparison.OrdinalIgnoreCase))
                        continue;
                    try { form.Close(); } catch { }
                    _lastRestriction = bookId + " " + reason;
                    var message = string.Equals(reason, "revoked", StringComparison.OrdinalIgnoreCase)
                        ? "This book license has been revoked. The book has been closed. Please activate again or contact your administrator."
                        : string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase)
                            ? "This book license has expired. The book has been closed. Please activate again or contact your administrator."
                            : "This book is no longer activated. The book has been closed.";
                    try { MessageBox.Show(this, message, "CymeZo Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                }
                catch (Exception ex)
                {
                    RuntimeSafety.LogException("CloseRestrictedOpenBooks", ex);
                }
            }
        }
        /// <summary>
        /// Matches the book id case-insensitively, treating null as an empty string. A minimized
        /// window is restored and brought forward on its own thread. Disposed entries are pruned
        /// along the way. Returns true as soon as a live window is found.
        /// </summary>
        private bool FocusExistingBookWindow(string? bookId)
        {
            try
            {
                foreach (var pair in _openBookForms.ToArray())
                {
                    var form = pair.Key;
                    if (form == null || form.IsDisposed)
                    {
                        try { _openBookForms.Remove(form!); } catch { }
                        continue;
                    }
                    if (!string.Equals(pair.Value ?? string.Empty, bookId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        continue;

                    Action focus = () =>
                    {
                        try
                        {
                            if (form.WindowState == FormWindowState.Minimized)
                                form.WindowState = FormWindowState.Normal;
                            form.BringToFront();
                            form.Activate();
                        }
                        catch { }
                    };
                    try
                    {
                        if (form.InvokeRequired) form.BeginInvoke(focus);
                        else focus();
                    }
                    catch { }
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
