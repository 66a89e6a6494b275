/*
 * Downloads library content (books, games packs, offline video packs, extra materials and app
 * updates) from a configured base URL and hands each file to PackageService to import or register.
 * It also keeps local book licences in step with an activation server through device sync,
 * per-book licence checks, pairing codes and school codes, and it installs downloaded updates. All
 * downloads share one HttpClient and one map of cancellation sources keyed by download id:
 * BeginDownload fills a slot, CancelDownload signals it, and EndDownload in each method's finally
 * frees it. Activation flows first compare the device clock with a server-supplied UTC time, then
 * call the server, then save licences, and only then record the server time. Public methods return
 * anonymous result objects with an ok flag instead of throwing.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenroRen;

/// <summary>
/// Every public method catches its own exceptions and reports them as an object with ok=false and a
/// message from RuntimeSafety.SafeUserMessage, so callers inspect result objects rather than handle
/// exceptions; the one HttpClient and the download-token map are shared by all of them.
/// </summary>
public sealed class OnlineService
{
    /// <summary>
    /// Install folder of the app; the library, activation and update config files and the smart
    /// updater executable are all resolved relative to it.
    /// </summary>
    private readonly string _root;
    private readonly PackageService _packages;
    /// <summary>
    /// One client is reused for catalog, download, activation and update requests; the ten-minute
    /// timeout set in the constructor bounds every request, including large downloads, on top of
    /// any per-call cancellation token.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Case-insensitive binding lets config and metadata JSON spell names as "baseUrl" or "BaseUrl"
    /// and still fill the same properties.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Maps a download id (book id, video pack id, or "windows-update") to the token source of the
    /// download that currently owns that id; BeginDownload replaces entries, EndDownload removes
    /// only its own entry, CancelDownload signals whatever is stored.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _downloadTokens = new();

    /// <summary>
    /// Default headers are set once for the shared client: a fixed user agent, and no-cache plus
    /// no-store on every request so that caches are asked not to answer catalog, licence or
    /// manifest requests with stored copies.
    /// </summary>
    public OnlineService(string root, PackageService packages) { _root = root; _packages = packages; _http.Timeout = TimeSpan.FromMinutes(10); _http.DefaultRequestHeaders.UserAgent.ParseAdd("FenroRen/2.9.120w"); _http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true }; }

    /// <summary>
    /// Returns the live catalog together with the base URL that relative paths in it are resolved
    /// against; any failure, including a missing library config file, becomes ok=false with a
    /// sanitized message.
    /// </summary>
    public async Task<object> CatalogAsync()
    {
        try
        {
            // Entitlement sync runs first and any failure is ignored, so an unreachable activation
            // server never stops the catalog from loading.
            try { await SyncDeviceEntitlementsFromServerAsync(false); } catch { }
            var cfg = ReadConfig();
            var url = JoinUrl(cfg.BaseUrl, cfg.CatalogPath);
            // CacheBust appends a millisecond timestamp so each request has a distinct URL; for
            // example "catalog/catalog.json" is requested as "catalog/catalog.json?t=" followed by
            // the current Unix milliseconds.
            var json = await _http.GetStringAsync(CacheBust(url));
            using var doc = JsonDocument.Parse(json);
            // Clone detaches the root from the JsonDocument, which is disposed when the method
            // returns; the cloned element stays valid inside the returned object and during
            // reconciliation.
            var catalogClone = doc.RootElement.Clone();
            // The cache is written only after parsing succeeded, so the stored file always holds
            // text that parsed as JSON.
            TrySaveCatalogCacheAndReconcile(json, catalogClone, cfg.BaseUrl);
            return new { ok = true, baseUrl = cfg.BaseUrl, catalog = catalogClone };
        }
        catch (Exception ex) { return new { ok = false, error = RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// The two steps sit in separate try blocks so a failed cache write still lets reconciliation
    /// run, and neither step can turn a loaded catalog into an error result.
    /// </summary>
    private void TrySaveCatalogCacheAndReconcile(string json, JsonElement catalog, string baseUrl)
    {
        // Important: save last-known-good catalog before any side effects.
        // This keeps Book Management usable from cache after the first verified online load.
        try
        {
            Directory.CreateDirectory(AppPaths.AppData);
            // The raw response text, not the cloned element, is stored, and it overwrites the
            // previous cache each time.
            File.WriteAllText(Path.Combine(AppPaths.AppData, "online_catalog_cache.json"), json);
        }
        catch { }

        // Passes the parsed catalog and its base URL to PackageService so already imported books
        // can be matched against the current listing.
        try { _packages.ReconcileAllImportsWithCatalog(catalog, baseUrl); }
        catch { }
    }

    /// <summary>
    /// Downloads the book package named by the catalog item's path, imports it, saves its metadata,
    /// refreshes device entitlements and, when the imported book then reports active, rechecks
    /// activation without advancing the mandatory-check watermark. The import result is returned
    /// unchanged; a canceled download returns canceled=true and any other exception returns
    /// ok=false.
    /// </summary>
    public async Task<object> DownloadBookAsync(JsonElement item, Action<object>? progress = null)
    {
        // Declared outside the try so the finally block can release the download slot; it stays
        // empty when the path check throws, and then nothing is ended because nothing was begun.
        string bookId = "";
        CancellationTokenSource? cts = null;
        try
        {
            var path = Get(item, "path"); if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Book path is missing.");
            var cfg = ReadConfig();
            var url = JoinUrl(cfg.BaseUrl, path);
            bookId = Get(item, "bookId");
            // Without a bookId the file name is used, e.g. path "books/eng-sb.ppbook" gives the id
            // "eng-sb".
            if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(path);
            // The token is registered before any network I/O so CancelDownload(bookId) can reach
            // this download; an older download still holding the same id is canceled and replaced.
            cts = BeginDownload(bookId);
            // The file name is built from the id through SafeName and given the .ppbook extension,
            // inside the online-downloads folder.
            var temp = Path.Combine(AppPaths.OnlineDownloads, AppPaths.SafeName(bookId) + ".ppbook");
            await DownloadFileAsync(url, temp, progress, new { kind = "book", id = bookId, title = Get(item, "title") }, cts.Token);
            var imported = _packages.ImportBook(temp);
            // Metadata is saved only after ImportBook returned; an import exception skips it and
            // goes straight to the error result.
            TrySaveBookMeta(bookId, item, cfg.BaseUrl);
            try { await SyncDeviceEntitlementsFromServerAsync(false); } catch { }
            try
            {
                var st = _packages.Status(bookId);
                // Status returns an untyped object, so it is serialized and searched for the exact
                // text "active":true; only the compact form the default serializer writes will
                // match.
                var statusJson = JsonSerializer.Serialize(st);
                if (statusJson.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase))
                    await VerifyActivationAsync(recordMandatoryCheck: false);
            }
            catch { }
            // The import result is returned as it is, whether or not the follow-up activation
            // check succeeded.
            return imported;
        }
        catch (OperationCanceledException) { return new { ok = false, canceled = true, error = "Download canceled." }; }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
        finally { if (!string.IsNullOrWhiteSpace(bookId)) EndDownload(bookId, cts); }
    }

    /// <summary>
    /// Downloads a games package and imports it against a book id; GameAttachmentAllowed is checked
    /// first, and a refused item returns ok=false before any network call.
    /// </summary>
    public async Task<object> DownloadGamesAsync(JsonElement item, Action<object>? progress = null)
    {
        string bookId = "";
        CancellationTokenSource? cts = null;
        try
        {
            if (!GameAttachmentAllowed(item)) return new { ok = false, error = "Games are available for the Student Book only." };

            var path = Get(item, "path");
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Games path is missing.");

            var cfg = ReadConfig();
            var url = JoinUrl(cfg.BaseUrl, path);
            // The games are attached to linkedBookId first, then bookId, then the path's file
            // name; e.g. {linkedBookId:"", bookId:"eng-sb"} attaches to "eng-sb".
            bookId = Get(item, "linkedBookId");
            if (string.IsNullOrWhiteSpace(bookId)) bookId = Get(item, "bookId");
            if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(path);
            cts = BeginDownload(bookId);

            var temp = Path.Combine(AppPaths.OnlineDownloads, AppPaths.SafeName(bookId) + ".ppgames");
            await DownloadFileAsync(url, temp, progress, new { kind = "games", id = bookId, title = Get(item, "title") }, cts.Token);
            // The package is imported from the downloaded temp file and PackageService's result is
            // returned directly.
            return _packages.ImportGamesForBook(temp, bookId);
        }
        catch (OperationCanceledException) { return new { ok=false, canceled=true, error="Download canceled." }; }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
        finally { if (!string.IsNullOrWhiteSpace(bookId)) EndDownload(bookId, cts); }
    }

    /// <summary>
    /// Downloads an offline video pack described by an object on the catalog item and registers it;
    /// the pack's own explicit targets decide eligibility before the Student Book default does.
    /// </summary>
    public async Task<object> DownloadVideosAsync(JsonElement item, Action<object>? progress = null)
    {
        string downloadId = "";
        CancellationTokenSource? cts = null;
        try
        {
            // FindPack returns a default element when no pack exists; Get on it yields "", so the
            // path check below then reports that no pack is published.
            var pack = FindPack(item);
            if (!StudentOnlyAttachmentAllowed(item, pack)) return new { ok = false, error = "Offline videos are available for the Student Book only." };

            var path = Get(pack, "path"); if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("No offline video pack is published for this book.");
            var cfg = ReadConfig();
            var url = JoinUrl(cfg.BaseUrl, path);
            // The pack id comes from packId, then the item's bookId, then the path's file name.
            var packId = Get(pack, "packId");
            if (string.IsNullOrWhiteSpace(packId)) packId = Get(item, "bookId");
            if (string.IsNullOrWhiteSpace(packId)) packId = Path.GetFileNameWithoutExtension(path);
            // The download is keyed by the pack id, not the book id, so CancelDownload must be
            // given the pack id to stop it.
            downloadId = packId;
            cts = BeginDownload(downloadId);
            // Unlike books and games, the pack is written straight to the offline-videos folder
            // and kept there; RegisterDownloadedVideoPack receives that final path.
            var dest = Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(packId) + ".ppvpack");
            await DownloadFileAsync(url, dest, progress, new { kind="videos", id=downloadId, title=Get(pack, "title") }, cts.Token);
            // An extra event at 100 percent with status "Importing offline videos..." is sent so
            // the UI has a state to show while registration runs.
            progress?.Invoke(MergeProgress(new { kind="videos", id=downloadId, title=Get(pack, "title") }, 0, 0, 100, 0, "Importing offline videos..."));
            return _packages.RegisterDownloadedVideoPack(dest, packId);
        }
        catch (OperationCanceledException) { return new { ok=false, canceled=true, error="Download canceled." }; }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
        finally { if (!string.IsNullOrWhiteSpace(downloadId)) EndDownload(downloadId, cts); }
    }

    /// <summary>
    /// Downloads an update named by a manifest object into the updates folder, as a zip patch or an
    /// exe installer, and verifies its SHA-256 when one is given. Nothing is run here;
    /// InstallDownloadedUpdate uses the returned file and updateType to install it.
    /// </summary>
    public async Task<object> DownloadUpdateAsync(JsonElement info, Action<object>? progress = null)
    {
        CancellationTokenSource? cts = null;
        try
        {
            // Patch mode decides both the order of URL fields searched and the file extension the
            // saved file must have.
            var smartPatch = IsSmartPatchInfo(info);
            // Setup mode searches downloadUrl, setupUrl, exeUrl and url; patch mode uses
            // GetUpdatePackageUrl, which puts packageUrl, patchUrl and zipUrl ahead of those.
            var url = smartPatch ? GetUpdatePackageUrl(info) : FirstNonEmpty(Get(info, "downloadUrl"), Get(info, "setupUrl"), Get(info, "exeUrl"), Get(info, "url"));
            UpdateDebug("UPDATE_DOWNLOAD_BEGIN", ("smartPatch", smartPatch), ("url", url ?? ""), ("expectedSha", GetUpdateSha(info)));
            // Both the debug log and the result use the same mode-specific message when no URL was
            // found.
            if (string.IsNullOrWhiteSpace(url))
            {
                UpdateDebug("UPDATE_DOWNLOAD_ERROR", ("error", smartPatch ? "Update package URL is missing." : "Update download URL is missing."));
                return new { ok = false, error = smartPatch ? "Update package URL is missing." : "Update download URL is missing." };
            }

            // Default file names, used when the URL yields no file name or one with the wrong
            // extension.
            var fileName = smartPatch
                ? "CymeZo_Reader_SmartPatch.zip"
                : "CymeZo_Reader_Update.exe";
            try
            {
                // Takes the last segment of the URL path, which excludes any query string; a
                // relative or malformed URL makes the Uri constructor throw and the default name
                // stays.
                var name = Path.GetFileName(new Uri(url).AbsolutePath);
                if (!string.IsNullOrWhiteSpace(name)) fileName = name;
            }
            catch { }
            // Forces the extension to match the mode: a patch URL ending in ".bin" falls back to
            // the zip default, and a setup URL ending in ".msi" falls back to the exe default, so
            // InstallDownloadedUpdate later infers the same mode from the extension.
            if (smartPatch && !string.Equals(Path.GetExtension(fileName), ".zip", StringComparison.OrdinalIgnoreCase)) fileName = "CymeZo_Reader_SmartPatch.zip";
            if (!smartPatch && !string.Equals(Path.GetExtension(fileName), ".exe", StringComparison.OrdinalIgnoreCase)) fileName = "CymeZo_Reader_Update.exe";
            var file = Path.Combine(AppPaths.Updates, fileName);
            UpdateDebug("UPDATE_DOWNLOAD_TARGET", ("fileName", fileName), ("file", file), ("updatesDir", AppPaths.Updates));

            // Every update download uses the fixed id "windows-update", so starting a second
            // update download cancels the first.
            cts = BeginDownload("windows-update");
            await DownloadFileAsync(url, file, progress, new { kind = "update", id = "windows-update", title = smartPatch ? "CymeZo Smart Update" : "CymeZo Reader Update" }, cts.Token);
            // Logs whether the file arrived and its size, with 0 bytes written when it is absent.
            UpdateDebug("UPDATE_DOWNLOAD_DONE", ("file", file), ("exists", File.Exists(file)), ("bytes", File.Exists(file) ? new FileInfo(file).Length : 0));

            // An empty expected hash means the file is kept without verification.
            var expected = GetUpdateSha(info);
            if (!string.IsNullOrWhiteSpace(expected))
            {
                // The whole file is read into memory and hashed; ToHexString produces upper-case
                // hex, which is lowered to compare with the already lowered value from
                // GetUpdateSha.
                var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
                var shaMatch = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                UpdateDebug("UPDATE_SHA256", ("expected", expected), ("actual", actual), ("match", shaMatch));
                // On a mismatch only the result reports failure; the downloaded file stays in the
                // updates folder.
                if (!shaMatch) return new { ok=false, error="Update file verification failed." };
            }
            UpdateDebug("UPDATE_DOWNLOAD_RESULT", ("ok", true), ("file", file), ("smartPatch", smartPatch));
            // updateType holds "smartPatch" or "setup", the same two values CleanUpdateType
            // produces, and file holds the full path that InstallDownloadedUpdate checks against
            // the updates folder.
            return new { ok=true, file, installed=true, smartPatch, updateType=(smartPatch ? "smartPatch" : "setup") };
        }
        catch (OperationCanceledException exCanceled) { UpdateDebug("UPDATE_DOWNLOAD_EXCEPTION", ("type", exCanceled.GetType().Name), ("error", exCanceled.Message)); return new { ok=false, canceled=true, error="Download canceled." }; }
        catch (Exception ex) { UpdateDebug("UPDATE_DOWNLOAD_EXCEPTION", ("type", ex.GetType().Name), ("error", ex.Message)); return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
        finally { EndDownload("windows-update", cts); }
    }

    /// <summary>
    /// Starts a downloaded update. An exe is launched through the shell and the app keeps running;
    /// a zip is handed to the updater executable in the install folder, after which the app exits
    /// so that program can replace the app's files. The file must resolve to a path inside the
    /// updates folder.
    /// </summary>
    public object InstallDownloadedUpdate(JsonElement info)
    {
        try
        {
            UpdateDebug("UPDATE_INSTALL_BEGIN", ("root", _root), ("updatesDir", AppPaths.Updates), ("rawFile", Get(info, "file")), ("downloadUrl", GetUpdatePackageUrl(info)), ("updateType", Get(info, "updateType")));
            var file = Get(info, "file");
            if (string.IsNullOrWhiteSpace(file)) { UpdateDebug("UPDATE_INSTALL_ERROR", ("error", "Downloaded update file is missing.")); return new { ok=false, error="Downloaded update file is missing." }; }
            // GetFullPath resolves relative parts such as ".." before the folder comparison below.
            var full = Path.GetFullPath(file);
            // The root ends with exactly one separator, so a sibling folder whose name merely
            // begins with the same text does not pass the prefix test; e.g. root "C:\App\Updates\"
            // rejects "C:\App\Updates2\x.exe".
            var updatesRoot = Path.GetFullPath(AppPaths.Updates).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            UpdateDebug("UPDATE_PACKAGE_PATH", ("full", full), ("updatesRoot", updatesRoot), ("exists", File.Exists(full)), ("extension", Path.GetExtension(full)));
            // Any path outside the updates folder is refused before the file is even checked for
            // existence.
            if (!full.StartsWith(updatesRoot, StringComparison.OrdinalIgnoreCase)) { UpdateDebug("UPDATE_INSTALL_ERROR", ("error", "Update path is invalid."), ("full", full), ("updatesRoot", updatesRoot)); return new { ok=false, error="Update path is invalid." }; }
            if (!File.Exists(full)) { UpdateDebug("UPDATE_INSTALL_ERROR", ("error", "Downloaded update file was not found."), ("full", full)); return new { ok=false, error="Downloaded update file was not found." }; }

            // Accept both the explicit patch metadata and the actual .zip package,
            // so a missing patch type field does not launch the setup installer.
            var smartPatch = IsSmartPatchInfo(info) || string.Equals(Path.GetExtension(full), ".zip", StringComparison.OrdinalIgnoreCase);
            // Logs the inferred mode together with the extension and the metadata flag it was
            // derived from.
            UpdateDebug("UPDATE_INSTALL_MODE", ("smartPatch", smartPatch), ("extension", Path.GetExtension(full)), ("isSmartInfo", IsSmartPatchInfo(info)));
            // Setup mode accepts only an .exe file; anything else is rejected here without
            // starting a process.
            if (!smartPatch)
            {
                if (!string.Equals(Path.GetExtension(full), ".exe", StringComparison.OrdinalIgnoreCase)) { UpdateDebug("UPDATE_INSTALLER_PATH_INVALID", ("full", full), ("extension", Path.GetExtension(full)), ("smartPatch", smartPatch), ("isSmartInfo", IsSmartPatchInfo(info))); return new { ok=false, error="Update installer path is invalid." }; }
                UpdateDebug("UPDATE_SETUP_START", ("file", full));
                // The installer is started through the shell and the method returns at once,
                // neither waiting for the installer nor closing the app.
                Process.Start(new ProcessStartInfo { FileName = full, UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(full) ?? AppPaths.Updates });
                UpdateDebug("UPDATE_SETUP_STARTED", ("file", full));
                return new { ok=true, file=full, mode="setup" };
            }

            // The updater is looked up at a fixed name in the install folder; without it a zip
            // update cannot be applied and the user is told to run the full setup.
            var updater = Path.Combine(_root, "ZenriRa.exe");
            UpdateDebug("UPDATE_INSTALLER_PATH", ("updater", updater), ("exists", File.Exists(updater)), ("root", _root));
            if (!File.Exists(updater)) { UpdateDebug("UPDATE_INSTALL_ERROR", ("error", "Smart updater is missing."), ("updater", updater)); return new { ok=false, error="Smart updater is missing. Please install the full setup once, then try again." }; }

            // Trailing separators are trimmed so the --app-dir value has one form however _root
            // was written.
            var appDir = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var appExe = Path.Combine(appDir, "CymeZo Reader WebView2.exe");
            UpdateDebug("UPDATE_HANDOFF_PATHS", ("appDir", appDir), ("appExe", appExe), ("appExeExists", File.Exists(appExe)), ("package", full));
            // The backup folder is named "backup-" plus the UTC time as yyyyMMdd-HHmmss, giving
            // each install attempt its own folder unless two start within the same second.
            var backupDir = Path.Combine(AppPaths.Updates, "backup-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss"));
            var updaterLog = Path.Combine(AppPaths.Updates, "last_smart_update.log");
            var handoffLog = Path.Combine(AppPaths.Updates, "smart_update_handoff.log");

            // Paths may contain spaces, so each argument is passed separately.
            // The app cannot overwrite its own locked files while running.
            // Hand off to the updater, ZenriRa.exe, which applies the app
            // ZIP payload and relaunches the app.
            var updaterStart = new ProcessStartInfo
            {
                FileName = updater,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = appDir
            };
            // Arguments go as name/value pairs in this fixed order; the value after --pid is this
            // process's id.
            updaterStart.ArgumentList.Add("--pid");
            updaterStart.ArgumentList.Add(Process.GetCurrentProcess().Id.ToString());
            updaterStart.ArgumentList.Add("--app-dir");
            updaterStart.ArgumentList.Add(appDir);
            updaterStart.ArgumentList.Add("--package");
            updaterStart.ArgumentList.Add(full);
            updaterStart.ArgumentList.Add("--exe");
            updaterStart.ArgumentList.Add(appExe);
            updaterStart.ArgumentList.Add("--backup-dir");
            updaterStart.ArgumentList.Add(backupDir);
            updaterStart.ArgumentList.Add("--log");
            updaterStart.ArgumentList.Add(updaterLog);

            try
            {
                // All handoff logging is best effort; any I/O failure is swallowed and does not
                // prevent the updater from being started.
                Directory.CreateDirectory(AppPaths.Updates);
                File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Starting SmartUpdater: " + updater + Environment.NewLine);
                File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  AppDir: " + appDir + Environment.NewLine);
                File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Package: " + full + Environment.NewLine);
                File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  Exe: " + appExe + Environment.NewLine);
                File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  UpdaterLog: " + updaterLog + Environment.NewLine);
                UpdateDebug("UPDATE_HANDOFF_LOG_WRITTEN", ("handoffLog", handoffLog), ("updaterLog", updaterLog));
            }
            catch { }

            Process? started = null;
            try
            {
                // Process.Start can return null, in which case the log records "unknown" and the
                // handoff still proceeds; an exception instead returns ok=false and the app keeps
                // running.
                started = Process.Start(updaterStart);
                File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  SmartUpdater process started: " + (started?.Id.ToString() ?? "unknown") + Environment.NewLine);
                UpdateDebug("UPDATE_INSTALLER_START_RESULT", ("started", started != null), ("pid", started?.Id.ToString() ?? "unknown"));
            }
            catch (Exception exStart)
            {
                try { File.AppendAllText(handoffLog, DateTimeOffset.UtcNow.ToString("o") + "  SmartUpdater start failed: " + exStart + Environment.NewLine); } catch { }
                UpdateDebug("UPDATE_INSTALLER_START_EXCEPTION", ("type", exStart.GetType().Name), ("error", exStart.Message));
                return new { ok=false, error="Smart updater could not start. Please install the full setup once, then try again." };
            }

            // Application.Exit asks the message loop to close, and the background task calls
            // Environment.Exit after 500 ms so the process also ends when the loop has not.
            System.Windows.Forms.Application.Exit();
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(500); } catch { }
                try { Environment.Exit(0); } catch { }
            });
            // This result is returned while the process is shutting down, so the caller may have
            // little or no time to act on it.
            UpdateDebug("UPDATE_INSTALL_RESULT", ("ok", true), ("mode", "smartPatch"), ("file", full));
            return new { ok=true, file=full, mode="smartPatch" };
        }
        catch (Exception ex) { UpdateDebug("UPDATE_INSTALL_EXCEPTION", ("type", ex.GetType().Name), ("error", ex.Message)); return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Reads the pairing server URL and poll interval from the activation config in the install
    /// folder; a missing file or any parse error yields an empty URL and 5 seconds, which callers
    /// treat as "server not configured".
    /// </summary>
    private (string ServerUrl, int Interval) ReadActivationConfig()
    {
        try
        {
            // Activation pairing URL is always read from local config, never typed by users.
            var file = Path.Combine(_root, "online_activation_config.json");
            if (!File.Exists(file)) return (string.Empty, 5);
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var serverUrl = doc.RootElement.TryGetProperty("pairingServerUrl", out var s) ? (s.GetString() ?? "") : "";
            var interval = doc.RootElement.TryGetProperty("pollIntervalSeconds", out var i) && i.TryGetInt32(out var n) ? n : 5;
            // Trailing slashes are removed and the interval is clamped to at least 3 seconds: 1
            // becomes 3, 10 stays 10, and a missing or non-integer value gives 5.
            return (serverUrl.TrimEnd('/'), Math.Max(3, interval));
        }
        catch { return (string.Empty, 5); }
    }

    /// <summary>
    /// Posts the body as JSON and returns the parsed reply, which the caller owns and must dispose.
    /// A non-JSON body throws with the raw text as the message; a non-success status or a top-level
    /// "ok":false throws with the server's "error" string.
    /// </summary>
    private async Task<JsonDocument> PostJsonAsync(string url, object body)
    {
        using var res = await _http.PostAsJsonAsync(url, body);
        var text = await res.Content.ReadAsStringAsync();
        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch { throw new InvalidOperationException(text.Length > 0 ? text : "Invalid server response."); }

        // Either condition fails the call: HTTP 200 with {"ok":false,"error":"x"} throws "x", and
        // HTTP 500 with {} throws "Server error.".
        if (!res.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
        {
            var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Server error.";
            // The document is disposed here because the caller never receives it once the
            // exception is thrown.
            doc.Dispose();
            throw new InvalidOperationException(err ?? "Server error.");
        }
        return doc;
    }

    private async Task<JsonDocument> GetJsonAsync(string url)
    {
        return await GetJsonAsync(url, CancellationToken.None);
    }

    private async Task<JsonDocument> GetJsonAsync(string url, CancellationToken cancellationToken)
    {
        using var res = await _http.GetAsync(url, cancellationToken);
        var text = await res.Content.ReadAsStringAsync();

        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch { throw new InvalidOperationException(text.Length > 0 ? text : "Invalid server response."); }

        if (!res.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
        {
            var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Server error.";
            doc.Dispose();
            throw new InvalidOperationException(err ?? "Server error.");
        }

        return doc;
    }

    /// <summary>
    /// Depth-first search over objects and arrays for the first property whose name matches any
    /// entry of names, ignoring case, and whose value is a non-blank string, number or boolean;
    /// numbers come back as their JSON text, e.g. 42 gives "42". Properties are visited in document
    /// order and each value is searched before the next sibling, so {"a":{"code":"X"},"code":"Y"}
    /// with ["code"] returns "X".
    /// </summary>
    private static bool TryFindStringRecursive(JsonElement element, string[] names, out string value)
    {
        value = "";
        try
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (names.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        // A matched property holding an object, array or null is not taken as a
                        // value, but its contents are still searched below.
                        if (prop.Value.ValueKind == JsonValueKind.String)
                        {
                            value = prop.Value.GetString() ?? "";
                            if (!string.IsNullOrWhiteSpace(value)) return true;
                        }
                        else if (prop.Value.ValueKind == JsonValueKind.Number || prop.Value.ValueKind == JsonValueKind.True || prop.Value.ValueKind == JsonValueKind.False)
                        {
                            value = prop.Value.ToString();
                            if (!string.IsNullOrWhiteSpace(value)) return true;
                        }
                    }
                    // Every property value is searched, including a matched one whose own value
                    // was blank, so deeper matches are still found.
                    if (TryFindStringRecursive(prop.Value, names, out value)) return true;
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in element.EnumerateArray())
                    if (TryFindStringRecursive(child, names, out value)) return true;
            }
        }
        catch { }
        // Clears the out value so a failed search does not carry back text left by a recursive
        // call.
        value = "";
        return false;
    }

    /// <summary>
    /// Same traversal for booleans, accepting JSON true or false and strings bool.TryParse
    /// understands such as "true" or "False". The first match wins even when false:
    /// {"blocked":false,"x":{"blocked":true}} returns found with value false.
    /// </summary>
    private static bool TryFindBoolRecursive(JsonElement element, string[] names, out bool value)
    {
        value = false;
        try
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in element.EnumerateObject())
                {
                    if (names.Any(n => string.Equals(n, prop.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.True) { value = true; return true; }
                        if (prop.Value.ValueKind == JsonValueKind.False) { value = false; return true; }
                        if (prop.Value.ValueKind == JsonValueKind.String && bool.TryParse(prop.Value.GetString(), out var b)) { value = b; return true; }
                    }
                    if (TryFindBoolRecursive(prop.Value, names, out value)) return true;
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in element.EnumerateArray())
                    if (TryFindBoolRecursive(child, names, out value)) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Parses the first of eight expiry-style property names found anywhere in the response; if
    /// that text does not parse, null is returned without trying later matches. The result is
    /// converted to UTC.
    /// </summary>
    private static DateTimeOffset? FindServerExpiry(JsonElement root)
    {
        if (TryFindStringRecursive(root, new[] { "expiresAt", "expiry", "expires", "expires_at", "validUntil", "validTo", "endAt", "endDate" }, out var v))
        {
            // Text without an offset is read as local time by DateTimeOffset.TryParse before the
            // UTC conversion.
            if (DateTimeOffset.TryParse(v, out var dto)) return dto.ToUniversalTime();
        }
        return null;
    }

    /// <summary>
    /// Returns the first value found, in traversal order, under any of the licence-code names,
    /// including the generic "code"; "" when none is present.
    /// </summary>
    private static string FindServerLicenceCode(JsonElement root)
    {
        return TryFindStringRecursive(root, new[] { "licenceCode", "licenseCode", "licence", "license", "code" }, out var v) ? (v ?? "") : "";
    }

    /// <summary>
    /// Maps the first state-like property to "revoked", "expired", "none" or "active"; any other
    /// value comes back normalized but unmapped, and a missing property gives "". Normalization
    /// lowercases and drops "-", "_" and spaces, so "Not-Activated" becomes "notactivated" and maps
    /// to "none", and "CANCELED" maps to "revoked".
    /// </summary>
    private static string NormalizeServerCurrentState(JsonElement root)
    {
        if (!TryFindStringRecursive(root, new[] { "currentState", "licenseState", "licenceState", "status", "state", "reason" }, out var raw))
            return string.Empty;

        var s = (raw ?? string.Empty).Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        if (s == "revoked" || s == "revoke" || s == "cancelled" || s == "canceled") return "revoked";
        if (s == "expired" || s == "expire") return "expired";
        if (s == "none" || s == "missing" || s == "notfound" || s == "nolicense" || s == "nolicence" || s == "noactive" ||
            s == "notactivated" || s == "nocurrentserveractivation" || s == "servermissing") return "none";
        if (s == "active" || s == "valid") return "active";
        return s;
    }

    /// <summary>
    /// Pairs a parsed reply with the server time taken from it; disposing the wrapper disposes the
    /// document, so RootElement must not be used after the using block ends.
    /// </summary>
    private sealed class ServerJsonResponse : IDisposable
    {
        public JsonDocument Document { get; }
        public DateTimeOffset ServerUtc { get; }

        public ServerJsonResponse(JsonDocument document, DateTimeOffset serverUtc)
        {
            Document = document;
            ServerUtc = serverUtc;
        }

        public void Dispose() => Document.Dispose();
    }

    /// <summary>
    /// Reads a server response while keeping both the fresh HTTP response and parsed body in memory only.
    /// This prevents a Windows clock rollback from re-reading a stale browser cache entry after TrustedTime has
    /// already captured the authoritative server time for the current attempt.
    /// </summary>
    private Task<ServerJsonResponse> GetServerJsonAsync(string url)
    {
        return GetServerJsonAsync(url, CancellationToken.None);
    }

    private async Task<ServerJsonResponse> GetServerJsonAsync(string url, CancellationToken cancellationToken)
    {
        url = CacheBust(url);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        req.Headers.Pragma.ParseAdd("no-cache");

        // ResponseHeadersRead completes once headers arrive; the body is then read in full as
        // text.
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var text = await res.Content.ReadAsStringAsync();

        JsonDocument doc;
        try { doc = JsonDocument.Parse(text); }
        catch { throw new InvalidOperationException(text.Length > 0 ? text : "Invalid server response."); }

        if (!res.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False))
        {
            var err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "Server error.";
            doc.Dispose();
            throw new InvalidOperationException(err ?? "Server error.");
        }

        DateTimeOffset? serverUtc = null;
        if (doc.RootElement.TryGetProperty("serverUtc", out var serverUtcElement) &&
            serverUtcElement.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(serverUtcElement.GetString(), out var parsedServerUtc))
        {
            // An offset in the server string is honoured and the value is stored in UTC.
            serverUtc = parsedServerUtc.ToUniversalTime();
        }
        else if (doc.RootElement.TryGetProperty("serverTimeMs", out var serverTimeMs) &&
                 serverTimeMs.TryGetInt64(out var parsedServerTimeMs))
        {
            // serverTimeMs counts milliseconds since the Unix epoch; it is only used when no
            // parsable serverUtc string exists.
            serverUtc = DateTimeOffset.FromUnixTimeMilliseconds(parsedServerTimeMs).ToUniversalTime();
        }
        else if (res.Headers.Date.HasValue)
        {
            // The HTTP Date header is authenticated by TLS and generated by the server process.
            // Use it as a strict fallback so old/partially deployed API handlers still enforce the check.
            serverUtc = res.Headers.Date.Value.ToUniversalTime();
        }

        // A reply that passed the status checks but carries no time source is still refused, and
        // its document is disposed first.
        if (!serverUtc.HasValue)
        {
            doc.Dispose();
            throw new InvalidOperationException("The activation server did not provide an authoritative UTC time.");
        }

        return new ServerJsonResponse(doc, serverUtc.Value);
    }

    /// <summary>
    /// Gets the server's current UTC for the clock preflight. It reads serverUtc, then time, then
    /// serverTimeMs from the time endpoint's body, and otherwise the time GetServerJsonAsync
    /// captured; if that whole path throws, it issues a plain GET to the server root and uses only
    /// its Date header.
    /// </summary>
    private async Task<DateTimeOffset> GetAuthoritativeServerUtcAsync(string serverUrl, CancellationToken cancellationToken)
    {
        try
        {
            // The current Unix milliseconds are appended as a query value so each call uses a
            // distinct URL.
            var timeUrl = serverUrl.TrimEnd('/') + "/api/time?cymezoTimeCheck=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using var secureResponse = await GetServerJsonAsync(timeUrl, cancellationToken);
            var root = secureResponse.Document.RootElement;
            // GetString throws when serverUtc is not a string, which sends control to the fallback
            // below.
            if (root.TryGetProperty("serverUtc", out var serverUtc) &&
                DateTimeOffset.TryParse(serverUtc.GetString(), out var parsedServerUtc))
            {
                return parsedServerUtc.ToUniversalTime();
            }
            if (root.TryGetProperty("time", out var oldServerUtc) &&
                DateTimeOffset.TryParse(oldServerUtc.GetString(), out var parsedOldServerUtc))
            {
                return parsedOldServerUtc.ToUniversalTime();
            }
            if (root.TryGetProperty("serverTimeMs", out var serverTimeMs) &&
                serverTimeMs.TryGetInt64(out var parsedServerTimeMs))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(parsedServerTimeMs).ToUniversalTime();
            }
            return secureResponse.ServerUtc.ToUniversalTime();
        }
        catch
        {
            // Compatibility fallback for deployments where /api/time is not available yet.
            // This still uses the authenticated HTTP Date from the server response.
            var healthUrl = serverUrl.TrimEnd('/') + "/?cymezoTimeCheck=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Only the response headers are needed, so the fallback request reads no body.
            using var request = new HttpRequestMessage(HttpMethod.Get, healthUrl);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.Headers.Date.HasValue)
                throw new InvalidOperationException("The activation server did not provide an authoritative UTC time.");
            return response.Headers.Date.Value.ToUniversalTime();
        }
    }

    /// <summary>
    /// Best-effort cancel of a pairing token: blank inputs return at once and every error is
    /// swallowed, so the caller's clock-error result is returned unchanged.
    /// </summary>
    private async Task TryCancelPairingSilentlyAsync(string serverUrl, string token)
    {
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token)) return;
        try
        {
            using var doc = await PostJsonAsync(JoinUrl(serverUrl, "api/pair/cancel"), new { token, reason = "Device clock changed during activation" });
        }
        catch { }
    }

    /// <summary>
    /// Checks every local licence target against the activation server. It syncs entitlements,
    /// reports sync success as activation when there are no targets, blocks on hard-invalid local
    /// states, then for each target tries candidate ids against the licence-check endpoint and
    /// removes or updates local licences from the answer. The whole pass is retried up to three
    /// times; recordMandatoryCheck decides whether TrustedTime persists the server time.
    /// </summary>
    public async Task<object> VerifyActivationAsync(bool recordMandatoryCheck = true)
    {
        // First, pull the server-side device entitlement cache. This prevents an
        // activation made on Windows from showing as "not activated" simply
        // because the local code-to-book mapping is still incomplete.
        try { await SyncDeviceEntitlementsFromServerAsync(recordMandatoryCheck); } catch { }

        // Targets are read after the sync above, so they reflect any licences that sync added or
        // removed.
        var targets = _packages.ActivationVerificationTargets();
        if (targets.Count == 0)
        {
            // A second sync, this time with its result inspected.
            var sync = await SyncDeviceEntitlementsFromServerAsync(recordMandatoryCheck);
            var syncOk = false;
            try
            {
                // The anonymous result is round-tripped through JSON so its ok flag can be read as
                // a JSON boolean.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(sync));
                syncOk = doc.RootElement.TryGetProperty("ok", out var oe) && oe.ValueKind == JsonValueKind.True;
            }
            catch { syncOk = false; }

            if (!syncOk)
            {
                return new
                {
                    ok = false,
                    active = false,
                    blocked = false,
                    importedBooks = 0,
                    mode = "offline",
                    date = TrustedTime.UtcNow.ToString("o"),
                    error = "Unable to verify your activation. Connect this device to the Internet, then click Check Activation Now."
                };
            }

            return new { ok = true, verified = true, active = true, blocked = false, importedBooks = 0, date = TrustedTime.UtcNow.ToString("o"), message = "Activation server reached and device entitlements synced." };
        }

        // Pre-pass over local state only: an inactive target whose reason is outside the
        // book-level list below blocks the whole reader before the server is asked.
        foreach (var target in targets)
        {
            if (!target.Active)
            {
                // An empty reason is treated as "invalid", which is not in the book-level list and
                // so blocks.
                var state = string.IsNullOrWhiteSpace(target.Reason) ? "invalid" : target.Reason;

                // Only clock tampering is an intentional hard block.
                // Expired/revoked/missing-server are book-specific: keep the selected
                // book locked but do not block the whole reader if another active
                // book is installed.
                var isBookRestriction = string.Equals(state, "expired", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(state, "serverMissing", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(state, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(state, "notActivated", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(state, "needsOnlineVerification", StringComparison.OrdinalIgnoreCase);
                // E.g. a target with reason "expired" is skipped here and rechecked online, while
                // one with reason "invalid" returns a blocked result immediately.
                if (!isBookRestriction)
                {
                    var missingMsg = string.Equals(state, "serverMissing", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(state, "noCurrentServerActivation", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(state, "notActivated", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(state, "revoked", StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(state, "needsOnlineVerification", StringComparison.OrdinalIgnoreCase);
                    return new
                    {
                        ok = false,
                        active = false,
                        blocked = true,
                        requiresActivation = missingMsg,
                        reason = state,
                        bookId = target.TargetId,
                        book = target.Title,
                        expiresAt = target.ExpiresAt,
                        message = missingMsg
                            ? "Activation was not found on the server. Activate this book again from Online Activation."
                            : "The saved activation is not valid. CymeZo Reader cannot be used on this device."
                    };
                }
            }
        }

        // The server URL is only checked after the local pre-pass, so a hard-invalid local state
        // is reported even without a configured server.
        var cfg = ReadActivationConfig();
        if (string.IsNullOrWhiteSpace(cfg.ServerUrl))
            return new { ok = false, active = false, blocked = true, reason = "serverNotConfigured", message = "The online activation server is not configured. Please contact CymeZo support." };

        Exception? lastError = null;
        // Up to three full passes; an exception anywhere in a pass, including a rethrown
        // per-target error, waits one second and restarts with fresh counters and lists. After the
        // third failure the last error's message is returned with reason "offline".
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var syncedLicences = 0;
                var syncedExpiryChanged = false;
                var restrictedLicences = new List<object>();

                foreach (var target in targets)
                {
                    // Candidate ids are the target id, the book id and each with a book-type
                    // suffix removed; blanks are dropped, values trimmed and duplicates removed
                    // ignoring case, keeping first order. E.g. TargetId "eng-SB" and BookId
                    // "eng-sb" give ["eng-SB", "eng"].
                    var candidateIds = new[] { target.TargetId, target.BookId, NormalizeCatalogTargetIdForActivation(target.TargetId), NormalizeCatalogTargetIdForActivation(target.BookId) }
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Guarantees at least one request even when every id was blank.
                    if (candidateIds.Count == 0) candidateIds.Add(target.TargetId);

                    Exception? targetLastError = null;
                    var targetCheckedSuccessfully = false;

                    foreach (var candidateId in candidateIds)
                    {
                        try
                        {
                            // Each candidate request has its own 8-second timeout, separate from
                            // the client's overall timeout.
                            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                            var checkUrl = JoinUrl(cfg.ServerUrl, "api/license/check")
                                           + "?deviceId=" + Uri.EscapeDataString(AppPaths.DeviceId())
                                           + "&bookId=" + Uri.EscapeDataString(candidateId)
                                           + "&targetId=" + Uri.EscapeDataString(target.TargetId)
                                           + "&sourceBookId=" + Uri.EscapeDataString(target.BookId)
                                           + DeviceKeyManager.BuildLicenseCheckQuery(AppPaths.DeviceId(), candidateId, target.TargetId, target.BookId);
                            using var secureResponse = await GetServerJsonAsync(checkUrl, timeout.Token);
                            var root = secureResponse.Document.RootElement;
                            var clockDifference = TimeSpan.Zero;
                            // A clock mismatch returns at once, leaving the retry loop, with the
                            // difference in seconds; no licence is changed and no server time is
                            // recorded.
                            if (!TrustedTime.IsDeviceClockAccurate(secureResponse.ServerUtc, out clockDifference))
                            {
                                return new { ok = false, active = false, blocked = true, reason = "clockIncorrect", bookId = target.TargetId, book = target.Title, secondsOut = (long)clockDifference.TotalSeconds, message = "The device date or time is incorrect. Correct Windows date and time, then click Check Activation Now again." };
                            }

                            // Only non-tampering semantic server responses may advance or persist the mandatory-check watermark.
                            TrustedTime.RecordServerUtc(secureResponse.ServerUtc, recordMandatoryCheck);

                            // The blocked flag is checked before revocation, so a blocked device
                            // returns immediately and the remaining targets are not checked.
                            var blocked = TryFindBoolRecursive(root, new[] { "blocked", "deviceBlocked", "isBlocked" }, out var isBlocked) && isBlocked;
                            var currentState = NormalizeServerCurrentState(root);

                            // Treat currentState as the authoritative restriction.
                            // A server response may still contain an old licenceCode while
                            // currentState=revoked/expired/none. Do not keep that license
                            // active just because an old top-level code is present.
                            var revoked = string.Equals(currentState, "revoked", StringComparison.OrdinalIgnoreCase)
                                          || (TryFindBoolRecursive(root, new[] { "revoked", "licenceRevoked", "licenseRevoked", "isRevoked" }, out var isRevoked) && isRevoked);
                            if (blocked)
                                return new { ok = false, active = false, blocked = true, reason = "blocked", bookId = target.TargetId, book = target.Title, message = "This device has been blocked by CymeZo. The program cannot be used on this device." };

                            // Revocation removes the local licence; syncedLicences grows only when
                            // a licence was actually removed, but the target is listed as
                            // restricted either way.
                            if (revoked)
                            {
                                if (_packages.RemoveLicenceForTarget(target, "revoked"))
                                {
                                    syncedLicences++;
                                    syncedExpiryChanged = true;
                                }
                                restrictedLicences.Add(new { reason = "revoked", bookId = target.TargetId, book = target.Title, expiresAt = target.ExpiresAt });
                                targetCheckedSuccessfully = true;
                                break;
                            }

                            // An expired state removes the licence and lists the target, without
                            // adding to syncedLicences.
                            if (string.Equals(currentState, "expired", StringComparison.OrdinalIgnoreCase))
                            {
                                _packages.RemoveLicenceForTarget(target, "expired");
                                restrictedLicences.Add(new { reason = "expired", bookId = target.TargetId, book = target.Title, expiresAt = target.ExpiresAt, message = "This book license has expired. Renew the license to continue." });
                                targetCheckedSuccessfully = true;
                                break;
                            }

                            if (string.Equals(currentState, "none", StringComparison.OrdinalIgnoreCase))
                            {
                                // Try the canonical target on the next candidate before restricting.
                                // Do not let one failed alias remove a license that the older check
                                // used to keep usable.
                                if (!string.Equals(candidateId, candidateIds[^1], StringComparison.OrdinalIgnoreCase))
                                {
                                    targetLastError = null;
                                    continue;
                                }

                                _packages.RemoveLicenceForTarget(target, "serverMissing");
                                restrictedLicences.Add(new { reason = "serverMissing", bookId = target.TargetId, book = target.Title, expiresAt = target.ExpiresAt, message = "No active license was found for this device/book. Activate this book." });
                                targetCheckedSuccessfully = true;
                                break;
                            }

                            var code = FindServerLicenceCode(root);
                            var serverExpiresAt = FindServerExpiry(root);
                            // Absence of activationFound, or any value other than JSON false,
                            // counts as found.
                            var activationFound = !root.TryGetProperty("activationFound", out var activationFoundElement) || activationFoundElement.ValueKind != JsonValueKind.False;
                            targetCheckedSuccessfully = true;
                            if (!activationFound)
                            {
                                if (!string.Equals(candidateId, candidateIds[^1], StringComparison.OrdinalIgnoreCase))
                                {
                                    targetLastError = null;
                                    continue;
                                }

                                targetCheckedSuccessfully = true;
                                // A missing activation on the final candidate restricts the target
                                // only when a local licence exists; a target without one is left
                                // alone and not counted as restricted.
                                if (!target.HasLicence) break;
                                _packages.RemoveLicenceForTarget(target, "serverMissing");
                                restrictedLicences.Add(new { reason = "serverMissing", bookId = target.TargetId, book = target.Title, expiresAt = target.ExpiresAt, message = "No current activation was found on the server for this device and book." });
                                break;
                            }

                            // With an expiry, the code and expiry are handed to
                            // SyncLicenceFromServer together with the server time, and the
                            // candidate loop ends here.
                            if (serverExpiresAt.HasValue)
                            {
                                if (_packages.SyncLicenceFromServer(target, code, serverExpiresAt, secureResponse.ServerUtc, out var savedExpiry))
                                {
                                    syncedLicences++;
                                    syncedExpiryChanged = true;
                                }

                                // A license with an expiry date that is already in the past must
                                // be locked immediately, even if a previous session did not receive
                                // an explicit state=expired value.
                                if (serverExpiresAt.Value <= secureResponse.ServerUtc)
                                {
                                    // The comparison is inclusive, so an expiry exactly equal to
                                    // the server time already counts as expired; the listed expiry
                                    // is the one the sync saved.
                                    restrictedLicences.Add(new { reason = "expired", bookId = target.TargetId, book = target.Title, expiresAt = savedExpiry });
                                }
                                break;
                            }

                            // No state and no expiry: a non-final candidate moves on, the final
                            // one ends the loop, and the target then counts as active.
                            if (string.Equals(candidateId, candidateIds[^1], StringComparison.OrdinalIgnoreCase))
                                break;

                            continue;
                        }
                        catch (Exception exCandidate)
                        {
                            // The error only matters if no candidate produced a usable answer,
                            // because targetCheckedSuccessfully is tested after the loop.
                            targetLastError = exCandidate;
                            continue;
                        }
                    }

                    // When every candidate failed, a missing-device-key error restricts just this
                    // target as serverMissing; any other error aborts the pass and falls into the
                    // retry loop.
                    if (!targetCheckedSuccessfully && targetLastError != null)
                    {
                        if (IsServerResetDeviceKeyMissingError(targetLastError))
                        {
                            _packages.RemoveLicenceForTarget(target, "serverMissing");
                            restrictedLicences.Add(new { reason = "serverMissing", bookId = target.TargetId, book = target.Title, expiresAt = target.ExpiresAt, message = "No current activation/device key was found on the server for this device and book. Activate this book again from Online Activation." });
                            continue;
                        }
                        throw targetLastError;
                    }
                    targetLastError = null;
                }

                // Active books are targets minus restricted ones; e.g. 3 targets with 1 revoked
                // give 2 active and an ok result listing the revoked one, while 3 of 3 restricted
                // give the blocked noCurrentServerActivation result.
                var activeCount = Math.Max(0, targets.Count - restrictedLicences.Count);
                if (targets.Count > 0 && activeCount == 0 && restrictedLicences.Count > 0)
                {
                    return new
                    {
                        ok = false,
                        active = false,
                        blocked = true,
                        requiresActivation = true,
                        reason = "noCurrentServerActivation",
                        importedBooks = targets.Count,
                        activeBooks = activeCount,
                        syncedLicences = syncedLicences,
                        syncedExpiryChanged = syncedExpiryChanged,
                        restrictedBooks = restrictedLicences.Count,
                        restrictedLicences = restrictedLicences,
                        date = TrustedTime.UtcNow.ToString("o"),
                        message = "No current server activation is available for the saved local license. Activate this book again from Online Activation."
                    };
                }

                return new
                {
                    ok = true,
                    active = true,
                    verified = true,
                    importedBooks = targets.Count,
                    activeBooks = activeCount,
                    syncedLicences = syncedLicences,
                    syncedExpiryChanged = syncedExpiryChanged,
                    restrictedBooks = restrictedLicences.Count,
                    restrictedLicences = restrictedLicences,
                    date = TrustedTime.UtcNow.ToString("o"),
                    message = restrictedLicences.Count > 0
                        ? "Activation verified. Expired, revoked, or missing-server titles remain locked; other active titles are available."
                        : syncedLicences > 0
                            ? "Activation verified and license information updated."
                            : "Activation verified successfully."
                };
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < 3) await Task.Delay(1000);
            }
        }

        return new { ok=false, active=false, blocked=true, reason="offline", message="Unable to verify your activation. Connect this device to the Internet, then click Check Activation Now.", error=lastError?.Message ?? "Activation server could not be reached." };
    }

    /// <summary>
    /// Recognizes, by lowercased substring match on the exception message, the server replies that
    /// say a device key is missing.
    /// </summary>
    private static bool IsServerResetDeviceKeyMissingError(Exception ex)
    {
        var text = (ex.Message ?? string.Empty).ToLowerInvariant();
        return text.Contains("signed device key is required") ||
               text.Contains("missing_device_key") ||
               text.Contains("device key is required for this license check");
    }

    /// <summary>
    /// Removes one trailing book-type suffix after a hyphen, ignoring case: "eng-SB" becomes "eng",
    /// "eng-workbook" becomes "eng", "eng-sb-wb" becomes "eng-sb"; null becomes "".
    /// </summary>
    internal static string NormalizeCatalogTargetIdForActivation(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value ?? "", @"-(SB|WB|TB|AB|PB|STUDENT|WORKBOOK|TEACHER|ANSWER|ANSWERS)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
    }

    /// <summary>
    /// Starts a pairing session: a server-time preflight with an 8-second limit, then a POST with
    /// the device id, resolved book and target ids and the device key details. Returns the token,
    /// the code to show the user, its lifetime (900 seconds when absent) and the poll interval; the
    /// caller then polls PairingStatusAsync with the token.
    /// </summary>
    public async Task<object> StartPairingAsync(string bookId)
    {
        try
        {
            var cfg = ReadActivationConfig();
            if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return new { ok=false, error="Online pairing server URL is not configured." };

            // The preflight token is disposed when this block ends, so the POST below is bounded
            // only by the client timeout.
            using (var preflightTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            {
                var serverUtc = await GetAuthoritativeServerUtcAsync(cfg.ServerUrl, preflightTimeout.Token);
                if (!TrustedTime.IsDeviceClockAccurate(serverUtc, out var preflightDifference))
                    return new { ok=false, blockReason="clockIncorrect", secondsOut=(long)preflightDifference.TotalSeconds, error="The device date or time is incorrect. Correct Windows date and time, then try again." };
            }

            // LicenceTargetForBook returns a pair: Item1 is sent as bookId and echoed back to the
            // caller, Item2 is sent as targetId.
            var target = _packages.LicenceTargetForBook(bookId);
            using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/pair/start"), new
            {
                deviceId = AppPaths.DeviceId(),
                bookId = target.Item1,
                targetId = target.Item2,
                app = "win10-v2.9.120w",
                devicePublicKey = DeviceKeyManager.PublicKeyPem,
                keyId = DeviceKeyManager.KeyId,
                deviceSecurityMode = DeviceKeyManager.DeviceSecurityVersion,
            });
            var root = doc.RootElement;
            // A missing pairingCode is shown as six dashes rather than failing the call.
            return new
            {
                ok = true,
                token = root.TryGetProperty("token", out var t) ? t.GetString() : "",
                code = root.TryGetProperty("pairingCode", out var c) ? c.GetString() : "------",
                expiresInSeconds = root.TryGetProperty("expiresInSeconds", out var x) && x.TryGetInt32(out var e) ? e : 900,
                pollIntervalSeconds = cfg.Interval,
                serverUrl = cfg.ServerUrl,
                bookId = target.Item1
            };
        }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Canceling with no configured server or no token is reported as ok with skipped=true, since
    /// there is nothing on the server to cancel.
    /// </summary>
    public async Task<object> CancelPairingAsync(string token)
    {
        try
        {
            var cfg = ReadActivationConfig();
            if (string.IsNullOrWhiteSpace(cfg.ServerUrl) || string.IsNullOrWhiteSpace(token)) return new { ok=true, skipped=true };
            using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/pair/cancel"), new { token, reason = "Canceled by reader" });
            return new { ok=true, status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : "canceled" };
        }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Performs one poll of a pairing token. A clock mismatch cancels the token on the server and
    /// returns a blocked result; status "activated" saves the licence, confirms the book is active
    /// and records the server time; any other status is passed through, with a missing one read as
    /// "pending".
    /// </summary>
    public async Task<object> PairingStatusAsync(string bookId, string token)
    {
        try
        {
            var cfg = ReadActivationConfig();
            if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return new { ok=false, error="Online pairing server URL is not configured." };
            if (string.IsNullOrWhiteSpace(token)) return new { ok=false, error="Pairing token is missing." };

            using var serverResponse = await GetServerJsonAsync(JoinUrl(cfg.ServerUrl, "api/pair/status") + "?token=" + Uri.EscapeDataString(token));
            var root = serverResponse.Document.RootElement;
            if (!TrustedTime.IsDeviceClockAccurate(serverResponse.ServerUtc, out var differenceAfterServer))
            {
                await TryCancelPairingSilentlyAsync(cfg.ServerUrl, token);
                return new { ok=false, status="clockIncorrect", blockReason="clockIncorrect", blocked=true, canceled=true, message="The device date or time is incorrect. Correct Windows date and time, then start activation again.", secondsOut=(long)differenceAfterServer.TotalSeconds };
            }

            var status = root.TryGetProperty("status", out var s) ? (s.GetString() ?? "pending") : "pending";
            if (string.Equals(status, "activated", StringComparison.OrdinalIgnoreCase))
            {
                // licenceCode is preferred and licenseCode is used only when the first is blank.
                var code = root.TryGetProperty("licenceCode", out var lc) ? (lc.GetString() ?? "") : "";
                if (string.IsNullOrWhiteSpace(code))
                    code = root.TryGetProperty("licenseCode", out var enc) ? (enc.GetString() ?? "") : "";

                DateTimeOffset? serverExpiresAt = null;
                if (root.TryGetProperty("expiresAt", out var exv) && DateTimeOffset.TryParse(exv.GetString(), out var edto))
                    serverExpiresAt = edto;

                var saved = _packages.SaveOnlineLicenceForBook(bookId, code ?? "", serverExpiresAt);
                var status0 = JsonSerializer.Serialize(saved);
                // The exact, case-sensitive text "active":true must appear in the saved status;
                // server time is recorded only after that check passes.
                if (!status0.Contains("\"active\":true")) return new { ok=false, status="activated", message="Received license but validation failed." };

                TrustedTime.RecordServerUtc(serverResponse.ServerUtc, recordMandatoryCheck: true);
                using var d = JsonDocument.Parse(status0);
                // expiresAt is read from the saved status rather than the server reply, so the
                // caller sees the value actually stored.
                return new { ok=true, status="activated", code, expiresAt = d.RootElement.TryGetProperty("expiresAt", out var x) ? x.GetString() : "" };
            }
            return new { ok=true, status=status };
        }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Activates a school code for the clicked book. The target is resolved from the book id via
    /// the catalog, then the book's licence target, then the explicit arguments; after a clock
    /// preflight the code is posted and every returned licence saved. Success needs the clicked
    /// book's licence saved and its status active, with one entitlement resync allowed before
    /// giving up.
    /// </summary>
    public async Task<object> ActivateSchoolCodeAsync(string code, string bookId = "", string targetId = "", string entitlementId = "", string subjectId = "", string title = "")
    {
        try
        {
            var cfg = ReadActivationConfig();
            if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) return new { ok=false, error="Online activation server URL is not configured." };

            var cleanCode = (code ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cleanCode)) return new { ok=false, error="School code is missing." };

            var sourceBookId = (bookId ?? "").Trim();

            // A school code can unlock a subject/course with up to three books.
            // The book screen may pass either the currently selected book ID or
            // the clicked title target. Always reconcile both against the catalog
            // BEFORE calling the server, otherwise an old slot target such as
            // "20260521" can be sent instead of the current "cie-igcse-english-as-sb".
            var normalized = string.IsNullOrWhiteSpace(sourceBookId)
                ? ("", "")
                : _packages.SchoolCodeEntitlementTargetForBook(sourceBookId);

            // An online book must only be unlocked by an activation code for that
            // same book. If the current/clicked book has no school-code entitlement
            // match, fall back to its own licence target.
            if (string.IsNullOrWhiteSpace(normalized.Item1) && !string.IsNullOrWhiteSpace(sourceBookId))
                normalized = _packages.LicenceTargetForBook(sourceBookId);

            // The first non-blank value wins: with no catalog match, entitlementId "" and
            // subjectId "math", the target is "math"; the same value is then sent as targetId,
            // entitlementId and subjectId.
            var requestedTarget = FirstNonEmpty(normalized.Item1, entitlementId, subjectId, targetId, sourceBookId);
            // A caller-supplied title wins, then the resolved title, then the target id itself.
            var requestedTitle = FirstNonEmpty(title, normalized.Item2, requestedTarget);

            if (string.IsNullOrWhiteSpace(requestedTarget))
                return new { ok=false, error="Book/subject target is missing." };

            DateTimeOffset serverUtc;
            using (var preflightTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
            {
                serverUtc = await GetAuthoritativeServerUtcAsync(cfg.ServerUrl, preflightTimeout.Token);
                if (!TrustedTime.IsDeviceClockAccurate(serverUtc, out var differenceBeforeActivation))
                {
                    return new
                    {
                        ok = false,
                        blockReason = "clockIncorrect",
                        secondsOut = (long)differenceBeforeActivation.TotalSeconds,
                        error = "The device date or time is incorrect. Correct Windows date and time, then try again."
                    };
                }
            }

            using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/school-code/activate"), new
            {
                code = cleanCode,
                deviceId = AppPaths.DeviceId(),
                app = "win10-v2.9.120w",
                platform = "win10",
                devicePublicKey = DeviceKeyManager.PublicKeyPem,
                keyId = DeviceKeyManager.KeyId,
                deviceSecurityMode = DeviceKeyManager.DeviceSecurityVersion,
                bookId = sourceBookId,
                targetId = requestedTarget,
                entitlementId = requestedTarget,
                subjectId = requestedTarget,
                title = requestedTitle
            });
            var root = doc.RootElement;

            if (root.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.False)
            {
                return new
                {
                    ok = false,
                    error = root.TryGetProperty("error", out var eee) ? eee.GetString() : "School code activation failed.",
                    bookId = requestedTarget
                };
            }

            int saved = 0;
            int failed = 0;
            bool selectedSaved = false;
            var errors = new List<string>();
            var returnedTargets = new List<string>();
            // displayCode is the server's "code" when present, else the trimmed input; it is
            // stored with each licence and returned as bookId on success.
            var displayCode = root.TryGetProperty("code", out var codeEl) ? (codeEl.GetString() ?? cleanCode) : cleanCode;

            if (root.TryGetProperty("licenses", out var licenses) && licenses.ValueKind == JsonValueKind.Array)
            {
                foreach (var lic in licenses.EnumerateArray())
                {
                    // The id comes from entitlementId, then targetId, then bookId; numeric values
                    // are accepted as text.
                    var entId = JsonFirst(lic, "entitlementId", "targetId", "bookId");
                    var title0 = JsonFirst(lic, "title", "bookTitle");
                    var licCode = JsonFirst(lic, "licenseCode", "licenceCode");
                    if (!string.IsNullOrWhiteSpace(entId)) returnedTargets.Add(entId);

                    DateTimeOffset? expiresAt = null;
                    var expiresIso = JsonFirst(lic, "expiresAt", "expiresAtIso");
                    if (!string.IsNullOrWhiteSpace(expiresIso) && DateTimeOffset.TryParse(expiresIso, out var exp0))
                        expiresAt = exp0;

                    // A blank title falls back to the entitlement id, and the save result is
                    // judged by searching its serialized text.
                    var saveResult = JsonSerializer.Serialize(_packages.SaveSchoolCodeLicenceForEntitlement(entId, string.IsNullOrWhiteSpace(title0) ? entId : title0, licCode, expiresAt, displayCode));
                    if (saveResult.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase))
                    {
                        saved++;
                        // The clicked book counts as saved when a saved licence's id equals the
                        // requested target or the source book id, ignoring case.
                        if (string.Equals(entId, requestedTarget, StringComparison.OrdinalIgnoreCase) || string.Equals(entId, sourceBookId, StringComparison.OrdinalIgnoreCase))
                            selectedSaved = true;
                    }
                    else
                    {
                        failed++;
                        // The whole serialized save result is kept as the error text for that
                        // entitlement.
                        errors.Add($"{entId}: {saveResult}");
                    }
                }
            }

            // The recorded time is the preflight value, not one from the activation reply, and it
            // is recorded only after the save loop.
            TrustedTime.RecordServerUtc(serverUtc, recordMandatoryCheck: true);

            // A school code can cover multiple books. The clicked book must be
            // active, but unrelated books should not be blocked because this
            // lock screen asked for a different entitlement first.
            object currentStatus = !string.IsNullOrWhiteSpace(sourceBookId) ? _packages.Status(sourceBookId) : new { ok = false, reason = "missingBook" };
            // With no source book id, status is a fixed not-ok object, so currentActive is false
            // and the method ends in the failure result.
            var currentStatusJson = JsonSerializer.Serialize(currentStatus);
            var currentActive = currentStatusJson.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase);
            // One resync without recording time; exceptions are ignored and the earlier status
            // stays in effect.
            if (!currentActive)
            {
                try
                {
                    await SyncDeviceEntitlementsFromServerAsync(recordTrustedTime: false);
                    currentStatus = !string.IsNullOrWhiteSpace(sourceBookId) ? _packages.Status(sourceBookId) : currentStatus;
                    currentStatusJson = JsonSerializer.Serialize(currentStatus);
                    currentActive = currentStatusJson.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase);
                }
                catch { }
            }

            // This failure can follow saved licences for other books; counts and returned targets
            // are included so the UI can report them.
            if (!selectedSaved || !currentActive)
            {
                // Returned ids are listed once each, ignoring case: ["A", "a", "B"] becomes "A,
                // B", and an empty list becomes "none".
                var returned = returnedTargets.Count == 0 ? "none" : string.Join(", ", returnedTargets.Distinct(StringComparer.OrdinalIgnoreCase));
                return new
                {
                    ok = false,
                    saved = saved,
                    imported = saved,
                    failed = failed,
                    errors = errors,
                    bookId = requestedTarget,
                    returnedTargets = returnedTargets,
                    currentBookActive = currentActive,
                    selectedBookSaved = selectedSaved,
                    error = "School code was accepted, but no school-code licence was issued for this book. Confirm the school code includes this book. Requested target: " + requestedTarget + ". Returned targets: " + returned + "."
                };
            }

            return new
            {
                ok = true,
                saved = saved,
                imported = saved,
                failed = failed,
                errors = errors,
                bookId = displayCode,
                schoolName = root.TryGetProperty("schoolName", out var sn) ? sn.GetString() : "",
                requestedBookId = requestedTarget,
                currentBookActive = currentActive,
                selectedBookSaved = selectedSaved
            };
        }
        catch (Exception ex) { return new { ok=false, error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Trims, returns "" for blank input, and strips one book-type suffix with the same pattern
    /// NormalizeCatalogTargetIdForActivation uses.
    /// </summary>
    private static string SyncStripBookSuffix(string value)
    {
        var s = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        return System.Text.RegularExpressions.Regex.Replace(s, @"-(SB|WB|TB|AB|PB|STUDENT|WORKBOOK|TEACHER|ANSWER|ANSWERS)$", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Decides whether a server entitlement belongs to an installed book by exact id, by
    /// suffix-stripped id, or by any installed id whose stripped form equals either. E.g. installed
    /// {"eng-sb"} matches server id "eng-wb": its stripped form "eng" equals the stripped "eng" of
    /// the installed id.
    /// </summary>
    private static bool SyncTargetInstalled(HashSet<string> installedTargets, string targetId, string bookId)
    {
        // Has trims the candidate and relies on the installed set's own comparer for case.
        bool Has(string v) => !string.IsNullOrWhiteSpace(v) && installedTargets.Contains(v.Trim());
        if (Has(targetId) || Has(bookId)) return true;

        var baseTarget = SyncStripBookSuffix(targetId);
        var baseBook = SyncStripBookSuffix(bookId);
        if (Has(baseTarget) || Has(baseBook)) return true;

        // The loop compares case-insensitively, so matches found here ignore case even if the
        // set's comparer does not.
        foreach (var installed in installedTargets)
        {
            var installedBase = SyncStripBookSuffix(installed);
            if (!string.IsNullOrWhiteSpace(targetId) && string.Equals(installedBase, targetId, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrWhiteSpace(bookId) && string.Equals(installedBase, bookId, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrWhiteSpace(baseTarget) && string.Equals(installedBase, baseTarget, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrWhiteSpace(baseBook) && string.Equals(installedBase, baseBook, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Pulls every licence the server holds for this device and mirrors it locally for installed
    /// books. Rows for uninstalled books are skipped, school-code and online licences go through
    /// their own save paths, restricted and revoked rows apply restrictions, and a licensed local
    /// target the server did not name loses its licence. Cached licences for uninstalled targets
    /// are then pruned.
    /// </summary>
    public async Task<object> SyncDeviceEntitlementsFromServerAsync(bool recordTrustedTime = false)
    {
        try
        {
            var cfg = ReadActivationConfig();
            if (string.IsNullOrWhiteSpace(cfg.ServerUrl))
                return new { ok = false, offline = true, error = "Activation server URL is not configured." };

            using var sync = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var doc = await PostJsonAsync(JoinUrl(cfg.ServerUrl, "api/license/sync-device"), new
            {
                deviceId = AppPaths.DeviceId(),
                app = "win10-v2.9.120w",
                platform = "win10",
                devicePublicKey = DeviceKeyManager.PublicKeyPem,
                keyId = DeviceKeyManager.KeyId,
                deviceSecurityMode = DeviceKeyManager.DeviceSecurityVersion
            });

            var root = doc.RootElement;

            // Use the server's authoritative time also for background
            // device entitlement sync, but do not persist the trusted-time watermark
            // unless this is an explicit mandatory activation check.
            if (root.TryGetProperty("serverTimeMs", out var serverTimeEl) && serverTimeEl.ValueKind == JsonValueKind.Number && serverTimeEl.TryGetInt64(out var serverTimeMs) && serverTimeMs > 0)
                TrustedTime.RecordServerUtc(DateTimeOffset.FromUnixTimeMilliseconds(serverTimeMs), recordTrustedTime);

            if (root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False)
            {
                var sameDeviceErr = JsonFirst(root, "error");
                return new { ok = false, error = sameDeviceErr };
            }

            var imported = 0;
            var failed = 0;
            var pruned = 0;
            var skippedUninstalled = 0;
            // Collects every id the server named for an installed book, active or restricted; the
            // pruning pass below keeps any local licence whose id is in it.
            var authoritativeTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The installed ids are read once before the rows are processed, so every row is
            // judged against the same snapshot.
            HashSet<string> installedTargets = _packages.InstalledLicenceTargetIds();

            // Reads a named array of non-active rows; a status or reason of "expired" gives the
            // expired state and anything else revoked, and rows for books not installed are
            // ignored.
            void ApplyRestrictedEntitlements(string arrayName)
            {
                if (!root.TryGetProperty(arrayName, out var restrictedElement) || restrictedElement.ValueKind != JsonValueKind.Array)
                    return;

                foreach (var item in restrictedElement.EnumerateArray())
                {
                    var entId = JsonFirst(item, "entitlementId", "targetId", "bookId");
                    var bookId = JsonFirst(item, "bookId", "targetId");
                    if (!SyncTargetInstalled(installedTargets, entId, bookId)) continue;

                    var state = string.Equals(JsonFirst(item, "status", "reason"), "expired", StringComparison.OrdinalIgnoreCase)
                        ? "expired"
                        : "revoked";

                    if (!string.IsNullOrWhiteSpace(entId)) authoritativeTargets.Add(entId);
                    if (!string.IsNullOrWhiteSpace(bookId)) authoritativeTargets.Add(bookId);

                    // pruned counts a restriction only when PackageService reports it changed
                    // something.
                    if (_packages.ApplyServerRestrictionForTarget(entId, bookId, state)) pruned++;
                }
            }

            if (root.TryGetProperty("licenses", out var licenses) && licenses.ValueKind == JsonValueKind.Array)
            {
                foreach (var lic in licenses.EnumerateArray())
                {
                    var source = JsonFirst(lic, "source", "licenseSource");
                    var schoolCode = JsonFirst(lic, "schoolCode", "schoolCodeDisplay");
                    var entId = JsonFirst(lic, "entitlementId", "targetId", "bookId");
                    var bookId = JsonFirst(lic, "bookId", "targetId");
                    var title = JsonFirst(lic, "title", "bookTitle");
                    var licCode = JsonFirst(lic, "licenseCode", "licenceCode");

                    DateTimeOffset? expiresAt = null;
                    var expiresIso = JsonFirst(lic, "expiresAt", "expiresAtIso");
                    if (!string.IsNullOrWhiteSpace(expiresIso) && DateTimeOffset.TryParse(expiresIso, out var exp0))
                        expiresAt = exp0;

                    // Uninstalled rows are counted but never added to authoritativeTargets.
                    if (!SyncTargetInstalled(installedTargets, entId, bookId))
                    {
                        skippedUninstalled++;
                        continue;
                    }

                    // Ids are recorded before the licence-code check, so a row missing its code
                    // still keeps the local licence from being pruned, while counting as failed.
                    if (!string.IsNullOrWhiteSpace(entId)) authoritativeTargets.Add(entId);
                    if (!string.IsNullOrWhiteSpace(bookId)) authoritativeTargets.Add(bookId);

                    if (string.IsNullOrWhiteSpace(licCode) || string.IsNullOrWhiteSpace(entId))
                    {
                        failed++;
                        continue;
                    }

                    object saveResult;
                    // A row is treated as a school-code licence when its source says so or any
                    // school-code value is present; otherwise it is saved as an online licence by
                    // book id.
                    if (string.Equals(source, "schoolCode", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrWhiteSpace(schoolCode))
                        saveResult = _packages.SaveSchoolCodeLicenceForEntitlement(entId, string.IsNullOrWhiteSpace(title) ? entId : title, licCode, expiresAt, schoolCode);
                    else
                        saveResult = _packages.SaveOnlineLicenceForBook(bookId, licCode, expiresAt);

                    var jsonResult = JsonSerializer.Serialize(saveResult);
                    if (jsonResult.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase)) imported++;
                    else failed++;
                }

                // Respect the server's explicit non-active rows, for example
                // `{ status:"expired", reason:"expired" }`.
                ApplyRestrictedEntitlements("restrictedLicenses");
                // Both arrays are applied only inside this branch, after the active rows, so their
                // ids join authoritativeTargets before pruning.
                ApplyRestrictedEntitlements("revokedLicenses");

                // If the server sync succeeds but a currently installed book is no
                // longer present in the authoritative license list, remove that local
                // license instead of leaving a previously active book unlocked.
                foreach (var target in _packages.ActivationVerificationTargets())
                {
                    // Targets without a licence are never pruned; a target counts as assigned when
                    // either its target id or its book id is among the server's ids.
                    if (target == null || !target.HasLicence) continue;
                    var tid = (target.TargetId ?? string.Empty).Trim();
                    var bid = (target.BookId ?? string.Empty).Trim();
                    var serverAssignedToTarget =
                        (!string.IsNullOrWhiteSpace(tid) && authoritativeTargets.Contains(tid)) ||
                        (!string.IsNullOrWhiteSpace(bid) && authoritativeTargets.Contains(bid));

                    if (!serverAssignedToTarget)
                    {
                        if (_packages.RemoveLicenceForTarget(target, "serverMissing")) pruned++;
                    }
                }
            }

            // This pruning runs whether or not the reply held a licenses array.
            pruned += _packages.PruneLicenceCacheForUninstalledTargets();

            return new
            {
                ok = true,
                imported = imported,
                failed = failed,
                pruned = pruned,
                skippedUninstalled = skippedUninstalled,
                importedBooks = imported,
                fromLicenses = true
            };
        }
        catch (Exception ex) { return new { ok=false, offline=true, error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Always reports ok with canceled=true, even when no download holds the id; canceling only
    /// signals the token, and the running download's finally block frees the slot.
    /// </summary>
    public object CancelDownload(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return new { ok=false, error="Download ID is missing." };
        if (_downloadTokens.TryGetValue(id, out var cts))
        {
            try { cts.Cancel(); } catch { }
            return new { ok=true, canceled=true, id };
        }
        return new { ok=true, canceled=true, id };
    }

    private CancellationTokenSource BeginDownload(string id)
    {
        // If the same item is downloaded again before the previous stream
        // has finished unwinding, cancel the old request and replace it.
        // The old finally block removes itself only when it owns the slot.
        var cts = new CancellationTokenSource();
        // AddOrUpdate stores the new source either way, canceling and disposing any previous one
        // in the update delegate, and returns the stored value.
        return _downloadTokens.AddOrUpdate(
            id,
            cts,
            (_, existing) =>
            {
                try
                {
                    existing.Cancel();
                    existing.Dispose();
                }
                catch { }
                return cts;
            });
    }

    /// <summary>
    /// Frees the slot only if this download still owns it, then disposes its own source; a null
    /// source means BeginDownload never ran and there is nothing to release.
    /// </summary>
    private void EndDownload(string id, CancellationTokenSource? cts)
    {
        if (cts is null) return;
        if (_downloadTokens.TryGetValue(id, out var current) && ReferenceEquals(current, cts))
            _downloadTokens.TryRemove(id, out _);
        try { cts.Dispose(); } catch { }
    }

    /// <summary>
    /// Reads the library config and throws when it is missing or yields no base URL. Without
    /// baseUrl but with catalogUrl: a URL whose path ends in "catalog/catalog.json" becomes the
    /// base minus that suffix, with that path kept; any other URL becomes its scheme and host as
    /// base and its whole path as catalogPath. A missing catalogPath defaults to
    /// "catalog/catalog.json".
    /// </summary>
    private OnlineConfig ReadConfig() { var file = Path.Combine(_root, "r2_library_config.json"); if (!File.Exists(file)) throw new FileNotFoundException("r2_library_config.json was not found."); var cfg = JsonSerializer.Deserialize<OnlineConfig>(File.ReadAllText(file), _json) ?? new OnlineConfig(); if (string.IsNullOrWhiteSpace(cfg.BaseUrl) && !string.IsNullOrWhiteSpace(cfg.CatalogUrl)) { var u = new Uri(cfg.CatalogUrl.Trim()); var path = u.AbsolutePath.TrimStart('/'); if (path.EndsWith("catalog/catalog.json", StringComparison.OrdinalIgnoreCase)) { cfg.BaseUrl = cfg.CatalogUrl.Trim()[..^"catalog/catalog.json".Length].TrimEnd('/'); cfg.CatalogPath = "catalog/catalog.json"; } else { cfg.BaseUrl = u.GetLeftPart(UriPartial.Authority); cfg.CatalogPath = path; } } if (string.IsNullOrWhiteSpace(cfg.BaseUrl)) throw new InvalidOperationException("R2 baseUrl is not configured. Set r2_library_config.json with baseUrl and catalogPath."); if (string.IsNullOrWhiteSpace(cfg.CatalogPath)) cfg.CatalogPath = "catalog/catalog.json"; return cfg; }
    /// <summary>
    /// One JSON file in app data holds an extra-materials record per book id.
    /// </summary>
    private static string ExtraMetaFile => Path.Combine(AppPaths.AppData, "extra_materials_meta.json");

    /// <summary>
    /// One record per book, keyed by book id in the stored map; Version and FileCount are compared
    /// against the catalog by ExtraMaterialsStatus.
    /// </summary>
    private sealed class ExtraMetaRecord
    {
        public string BookId { get; set; } = "";
        public string Version { get; set; } = "";
        public string TargetFolder { get; set; } = "";
        public string SavedAt { get; set; } = "";
        public int FileCount { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// A book counts as downloaded when a file named by the raw id with the .ppbook extension
    /// exists in the books folder; any exception counts as not downloaded.
    /// </summary>
    private static bool IsBookDownloaded(string bookId)
    {
        try { return !string.IsNullOrWhiteSpace(bookId) && File.Exists(Path.Combine(AppPaths.Books, bookId + ".ppbook")); }
        catch { return false; }
    }

    /// <summary>
    /// The status object is round-tripped through JSON and "active" must be the JSON value true;
    /// any error counts as inactive.
    /// </summary>
    private bool IsBookActive(string bookId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(bookId)) return false;
            var status = _packages.Status(bookId);
            var json = JsonSerializer.Serialize(status, _json);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>
    /// Succeeds only when a record exists and its folder still exists, so deleting the folder makes
    /// the status report the materials as not saved.
    /// </summary>
    private bool TryReadExtraMeta(string bookId, out ExtraMetaRecord meta)
    {
        meta = new ExtraMetaRecord();
        try
        {
            if (string.IsNullOrWhiteSpace(bookId) || !File.Exists(ExtraMetaFile)) return false;
            var map = JsonSerializer.Deserialize<Dictionary<string, ExtraMetaRecord>>(File.ReadAllText(ExtraMetaFile), _json) ?? new Dictionary<string, ExtraMetaRecord>();
            if (!map.TryGetValue(bookId, out var saved) || saved is null) return false;
            meta = saved;
            return !string.IsNullOrWhiteSpace(meta.TargetFolder) && Directory.Exists(meta.TargetFolder);
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the whole map, replaces this book's entry with a fresh timestamped record and writes
    /// it back indented; any error is swallowed, so a failed save only loses the record.
    /// </summary>
    private void SaveExtraMeta(string bookId, string version, string targetFolder, int fileCount, string sha256)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.AppData);
            var map = File.Exists(ExtraMetaFile)
                ? JsonSerializer.Deserialize<Dictionary<string, ExtraMetaRecord>>(File.ReadAllText(ExtraMetaFile), _json) ?? new Dictionary<string, ExtraMetaRecord>()
                : new Dictionary<string, ExtraMetaRecord>();
            map[bookId] = new ExtraMetaRecord { BookId = bookId, Version = version ?? "", TargetFolder = targetFolder ?? "", SavedAt = DateTimeOffset.UtcNow.ToString("o"), FileCount = fileCount, Sha256 = sha256 ?? "" };
            File.WriteAllText(ExtraMetaFile, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Returns a default element when extraMaterials is absent or not an object; later checks then
    /// see it as not enabled.
    /// </summary>
    private static JsonElement FindExtraMaterials(JsonElement item)
    {
        if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("extraMaterials", out var extra) && extra.ValueKind == JsonValueKind.Object) return extra;
        return default;
    }

    /// <summary>
    /// Only an explicit false disables the materials; with enabled missing, a non-blank path is
    /// enough.
    /// </summary>
    private static bool ExtraEnabled(JsonElement extra)
    {
        if (extra.ValueKind != JsonValueKind.Object) return false;
        if (extra.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False) return false;
        return !string.IsNullOrWhiteSpace(Get(extra, "path"));
    }

    /// <summary>
    /// Reports extra-materials state for the UI without downloading. The checks run in order
    /// (eligibility, enabled, book downloaded, book active), and the first to fail decides the
    /// flags returned; any exception reports unavailable.
    /// </summary>
    public object ExtraMaterialsStatus(JsonElement item)
    {
        try
        {
            var extra = FindExtraMaterials(item);
            if (!StudentOnlyAttachmentAllowed(item, extra))
                return new { ok = true, available = false, saved = false };
            if (!ExtraEnabled(extra)) return new { ok = true, available = false };
            var bookId = Get(item, "bookId");
            if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(Get(item, "path"));
            if (!IsBookDownloaded(bookId)) return new { ok = true, available = false, saved = false, requiresDownload = true };
            if (!IsBookActive(bookId)) return new { ok = true, available = false, saved = false, requiresActivation = true };
            var version = Get(extra, "version");
            var fileCount = GetInt(extra, "fileCount");
            var savedRecord = TryReadExtraMeta(bookId, out var meta);
            // A version mismatch marks the materials as not saved so a newly published version can
            // be downloaded again: stored "1" against catalog "2" gives saved=false, while a blank
            // catalog version keeps any record.
            if (savedRecord && !string.IsNullOrWhiteSpace(version) && !string.Equals(meta.Version, version, StringComparison.OrdinalIgnoreCase)) savedRecord = false;
            // The stored file count is preferred when positive; otherwise the catalog's fileCount
            // is shown.
            return new { ok = true, available = true, saved = savedRecord, bookId, version, fileCount = savedRecord && meta.FileCount > 0 ? meta.FileCount : fileCount, folder = savedRecord ? meta.TargetFolder : "" };
        }
        catch { return new { ok = true, available = false, saved = false }; }
    }

    /// <summary>
    /// Downloads the extra-materials zip, checks its SHA-256 when given, extracts allowed files
    /// into a fixed subfolder of the chosen folder named after the book title, records the result
    /// and deletes the temp file. The book must be eligible, downloaded and active first.
    /// </summary>
    public async Task<object> DownloadExtraMaterialsAsync(JsonElement item, string? selectedFolder, Action<object>? progress = null)
    {
        string bookId = "";
        CancellationTokenSource? cts = null;
        try
        {
            var extra = FindExtraMaterials(item);
            if (!StudentOnlyAttachmentAllowed(item, extra)) return new { ok = false, error = "Extra Materials are available for the Student Book only." };
            if (!ExtraEnabled(extra)) return new { ok = false, error = "Extra Materials are not available for this book." };
            var path = Get(extra, "path");
            bookId = Get(item, "bookId");
            if (string.IsNullOrWhiteSpace(bookId)) bookId = Path.GetFileNameWithoutExtension(path);
            if (!IsBookDownloaded(bookId)) return new { ok = false, error = "Please download the book first." };
            if (!IsBookActive(bookId)) return new { ok = false, error = "Please activate the book first." };
            // A missing folder returns canceled without an error, after the book checks so the
            // caller still learns about download or activation needs.
            if (string.IsNullOrWhiteSpace(selectedFolder)) return new { ok = false, canceled = true };

            var title = FirstNonEmpty(Get(item, "title"), Get(item, "bookTitle"), bookId);
            var cfg = ReadConfig();
            var url = JoinUrl(cfg.BaseUrl, path);
            var temp = Path.Combine(AppPaths.OnlineDownloads, AppPaths.SafeName(bookId) + ".ppextras");
            // The slot is keyed by book id, the same key a book download uses, so starting one of
            // the two for the same id cancels the other.
            cts = BeginDownload(bookId);
            progress?.Invoke(MergeProgress(new { kind = "extras", id = bookId, title = "Extra Materials" }, 0, 0, 0, 0, "Downloading Extra Materials..."));
            await DownloadFileAsync(url, temp, progress, new { kind = "extras", id = bookId, title = "Extra Materials" }, cts.Token);

            // The expected hash is trimmed and lowered; a mismatch deletes the temp file and asks
            // the user to retry.
            var expectedHash = Get(extra, "sha256").Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(expectedHash))
            {
                var actualHash = Sha256File(temp).ToLowerInvariant();
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(temp);
                    return new { ok = false, error = "Extra Materials download is incomplete. Please try again." };
                }
            }

            var parent = Path.Combine(selectedFolder, "CymeZo Extra Materials");
            var safeTitle = AppPaths.SafeName(title);
            // A title that sanitizes to nothing falls back to the sanitized book id for the folder
            // name.
            if (string.IsNullOrWhiteSpace(safeTitle)) safeTitle = AppPaths.SafeName(bookId);
            var target = Path.Combine(parent, safeTitle);
            Directory.CreateDirectory(target);
            progress?.Invoke(MergeProgress(new { kind = "extras", id = bookId, title = "Extra Materials" }, 0, 0, 100, 0, "Extracting files..."));
            // The returned count is the number of files actually extracted after filtering, and it
            // is what the record stores.
            var count = SafeExtractExtras(temp, target);
            var version = Get(extra, "version");
            var sha = Get(extra, "sha256");
            SaveExtraMeta(bookId, version, target, count, sha);
            TryDelete(temp);
            return new { ok = true, folder = target, count, version, message = "Extra Materials saved successfully." };
        }
        catch (OperationCanceledException) { return new { ok = false, canceled = true, error = "Download canceled." }; }
        catch (Exception) { return new { ok = false, error = "Extra Materials could not be downloaded. Please check your internet connection and try again." }; }
        finally { if (!string.IsNullOrWhiteSpace(bookId)) EndDownload(bookId, cts); }
    }

    /// <summary>
    /// Reads an integer from a JSON number or a numeric string; anything else, including a
    /// non-object element, gives 0.
    /// </summary>
    private static int GetInt(JsonElement e, string name)
    {
        try
        {
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
                if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var n2)) return n2;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Extracts zip entries into the destination, skipping blank names, folders, names starting
    /// with "/" or containing "../" or "..\", macOS metadata, thumbnail caches and extensions
    /// outside AllowedExtraExt. Each resolved path must start with the destination plus a
    /// separator; existing files are replaced and the number extracted is returned.
    /// </summary>
    private static int SafeExtractExtras(string zipPath, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        var count = 0;
        var full = Path.GetFullPath(destinationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = full + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Backslashes become forward slashes so the name checks below see one separator form.
            var name = (entry.FullName ?? "").Replace('\\', '/').Trim();
            if (string.IsNullOrWhiteSpace(name) || name.EndsWith("/", StringComparison.Ordinal) || name.StartsWith("/", StringComparison.Ordinal) || name.Contains("../", StringComparison.Ordinal) || name.Contains("..\\", StringComparison.Ordinal)) continue;
            var fileName = Path.GetFileName(name);
            if (string.IsNullOrWhiteSpace(fileName) || name.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase) || fileName.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase) || fileName.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase)) continue;
            if (!AllowedExtraExt(Path.GetExtension(fileName).ToLowerInvariant())) continue;
            var outPath = Path.GetFullPath(Path.Combine(destinationDirectory, name));
            // An entry whose resolved path falls outside the destination is skipped rather than
            // failing the whole extraction.
            if (!outPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var outDir = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(outDir)) Directory.CreateDirectory(outDir);
            if (File.Exists(outPath)) File.Delete(outPath);
            entry.ExtractToFile(outPath);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Only document, spreadsheet, presentation, image and plain-text extensions are extracted;
    /// comparison is on the lowered extension including its dot.
    /// </summary>
    private static bool AllowedExtraExt(string ext) => (ext ?? "").ToLowerInvariant() switch
    {
        ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx" or ".jpg" or ".jpeg" or ".png" or ".txt" => true,
        _ => false,
    };

    /// <summary>
    /// Streams the file through SHA-256 and returns lower-case hex, two characters per byte.
    /// </summary>
    private static string Sha256File(string file)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(file);
        var hash = sha.ComputeHash(stream);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static void TryDelete(string file)
    {
        try { if (!string.IsNullOrWhiteSpace(file) && File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>
    /// True for JSON true or a string that bool.TryParse reads as true; anything else, including a
    /// missing property, is false.
    /// </summary>
    private static bool JsonTrue(JsonElement item, string name)
    {
        try
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var v)) return false;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Maps free-form update types to two values: " Smart-Patch " becomes "smartPatch", while
    /// "full" or "" becomes "setup".
    /// </summary>
    private static string CleanUpdateType(string? value)
    {
        value = (value ?? "").Trim().ToLowerInvariant();
        return value is "smart" or "patch" or "smartpatch" or "smart-patch" ? "smartPatch" : "setup";
    }

    /// <summary>
    /// Patch mode is chosen by either the updateType text or a smartPatch flag, so either one in a
    /// manifest or result object is enough.
    /// </summary>
    private static bool IsSmartPatchInfo(JsonElement info)
    {
        return CleanUpdateType(Get(info, "updateType")) == "smartPatch" || JsonTrue(info, "smartPatch");
    }

    /// <summary>
    /// Patch-specific URL fields are searched before the generic ones; the first non-blank value is
    /// returned trimmed.
    /// </summary>
    private static string GetUpdatePackageUrl(JsonElement info)
    {
        return FirstNonEmpty(
            Get(info, "packageUrl"),
            Get(info, "patchUrl"),
            Get(info, "zipUrl"),
            Get(info, "downloadUrl"),
            Get(info, "setupUrl"),
            Get(info, "exeUrl"),
            Get(info, "url"));
    }

    /// <summary>
    /// Returns the first non-blank hash field trimmed and lowered, or "" when none is set, which
    /// skips verification.
    /// </summary>
    private static string GetUpdateSha(JsonElement info)
    {
        return FirstNonEmpty(
            Get(info, "packageSha256"),
            Get(info, "patchSha256"),
            Get(info, "sha256")).Trim().ToLowerInvariant();
    }

    private static string QuoteArg(string? value)
    {
        return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
    }

    private static string UpdateDebugLogPath => Path.Combine(AppPaths.Logs, "update_debug.log");

    /// <summary>
    /// Appends one line per event: local timestamp, event name and key=value pairs joined by " | ",
    /// with line breaks in values replaced by spaces. The log moves to a ".1" file once it passes
    /// 512,000 bytes, replacing any older one; all I/O errors are swallowed.
    /// </summary>
    private static void UpdateDebug(string evt, params (string Key, object? Value)[] data)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Logs);
            var path = UpdateDebugLogPath;
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length > 512_000)
                {
                    var old = path + ".1";
                    try { if (File.Exists(old)) File.Delete(old); } catch { }
                    try { File.Move(path, old); } catch { }
                }
            }
            catch { }

            var parts = new List<string>
            {
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"),
                evt
            };
            foreach (var kv in data)
            {
                var raw = kv.Value?.ToString() ?? "";
                raw = raw.Replace("\r", " ").Replace("\n", " ");
                parts.Add(kv.Key + "=" + raw);
            }
            File.AppendAllText(path, string.Join(" | ", parts) + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Reads the manifest URL from the updates config, fetches the manifest with a 25-second limit,
    /// and requires a positive versionCode and a matching channel. Availability compares
    /// versionCode with the built-in code 29120; a newer version with no package URL is reported as
    /// an error.
    /// </summary>
    public async Task<object> CheckUpdateAsync()
    {
        try
        {
            UpdateDebug("UPDATE_CHECK_BEGIN", ("currentVersion", "v2.9.120w"), ("currentVersionCode", 29120), ("root", _root));
            var cfgPath = Path.Combine(_root, "app_updates_config.json");
            UpdateDebug("UPDATE_CONFIG_PATH", ("path", cfgPath), ("exists", File.Exists(cfgPath)));
            if (!File.Exists(cfgPath))
            {
                UpdateDebug("UPDATE_CHECK_ERROR", ("error", "Update URL is not configured."));
                return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion="Update URL missing.", error="Update URL is not configured." };
            }
            var cfgText = File.ReadAllText(cfgPath);
            using var cfg = JsonDocument.Parse(cfgText);
            string manifestUrl = cfg.RootElement.TryGetProperty("windowsUpdateUrl", out var wu) ? (wu.GetString() ?? "") : "";
            UpdateDebug("UPDATE_MANIFEST_URL", ("url", manifestUrl));
            if (string.IsNullOrWhiteSpace(manifestUrl)) { UpdateDebug("UPDATE_CHECK_ERROR", ("error", "Update URL missing.")); return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion="Update URL missing.", error="Update URL is not configured." }; }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            string json = await _http.GetStringAsync(CacheBust(manifestUrl), timeout.Token);
            UpdateDebug("UPDATE_MANIFEST_RESPONSE", ("length", json.Length));
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            int code = root.TryGetProperty("versionCode", out var vc) && vc.TryGetInt32(out var n) ? n : 0;
            // The version label falls back to the code as text, e.g. only versionCode 29121 gives
            // "29121".
            string? latest = FirstNonEmpty(Get(root, "latestVersion"), Get(root, "versionName"), Get(root, "version"),
                                           (code > 0 ? code.ToString() : ""));
            string updateType = CleanUpdateType(Get(root, "updateType"));
            bool smartPatch = updateType == "smartPatch";
            // Setup mode here searches setupUrl first, then exeUrl, downloadUrl and url.
            string? downloadUrl = smartPatch
                ? GetUpdatePackageUrl(root)
                : FirstNonEmpty(Get(root, "setupUrl"), Get(root, "exeUrl"), Get(root, "downloadUrl"), Get(root, "url"));
            string? expectedSha = GetUpdateSha(root);
            // A manifest without channel or target defaults to "win10-webview" and so passes the
            // channel check.
            string? channel = FirstNonEmpty(Get(root, "channel"), Get(root, "target"), "win10-webview");
            string? notes = "";
            if (root.TryGetProperty("releaseNotes", out var rn))
            {
                // A notes array is joined one bullet per line; a string is used as is.
                if (rn.ValueKind == JsonValueKind.Array)
                    notes = string.Join("\n", rn.EnumerateArray().Select(x => "• " + x.GetString()));
                else notes = rn.GetString() ?? "";
            }

            if (code <= 0)
                return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion=latest, latestVersionCode=code, error="Update file is invalid.", details="Update manifest is missing versionCode." };

            if (!string.Equals(channel, "win10-webview", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(channel, "windows-webview", StringComparison.OrdinalIgnoreCase))
                return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion=latest, latestVersionCode=code, channel, error="Update channel mismatch.", details="This update is not for this Reader edition." };

            // E.g. versionCode 29121 makes an update available; 29120 or lower does not.
            bool available = code > 29120;
            UpdateDebug("UPDATE_MANIFEST_PARSED", ("latestVersion", latest), ("versionCode", code), ("channel", channel), ("updateType", updateType), ("smartPatch", smartPatch), ("downloadUrl", downloadUrl ?? ""), ("sha", expectedSha ?? ""), ("available", available));
            if (available && string.IsNullOrWhiteSpace(downloadUrl))
            {
                UpdateDebug("UPDATE_CHECK_ERROR", ("error", "Newer version found but package URL is missing."));
                return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion=latest, latestVersionCode=code, error="Update file is missing.", details="A newer version was found, but the update package URL is missing." };
            }
            var message = available ? $"Update available: {latest}" : "Latest version • v2.9.120w";
            UpdateDebug("UPDATE_CHECK_RESULT", ("ok", true), ("available", available), ("latestVersion", latest), ("versionCode", code));
            return new
            {
                ok=true,
                available,
                latestVersion=latest,
                latestVersionCode=code,
                channel,
                updateType,
                smartPatch,
                updateUrl=downloadUrl,
                downloadUrl=smartPatch ? downloadUrl : "",
                packageSha256=smartPatch ? expectedSha : "",
                expectedSha256=expectedSha,
                releaseNotes=notes,
                forceUpdate = root.TryGetProperty("forceUpdate", out var fu) && fu.ValueKind==JsonValueKind.True,
                currentVersion="v2.9.120w",
                currentVersionCode=29120,
                message=message
            };
        }
        catch (TaskCanceledException ex) { UpdateDebug("UPDATE_CHECK_EXCEPTION", ("type", ex.GetType().Name), ("error", ex.Message)); return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion="Update check timed out.", error="Update check timed out." }; }
        catch (Exception ex) { UpdateDebug("UPDATE_CHECK_EXCEPTION", ("type", ex.GetType().Name), ("error", ex.Message)); return new { ok=false, available=false, currentVersion="v2.9.120w", currentVersionCode=29120, latestVersion="Update check failed.", error=RuntimeSafety.SafeUserMessage(ex) }; }
    }

    /// <summary>
    /// Streams the response to the target path plus ".download" in 128 KiB chunks, reporting
    /// progress after each chunk, then moves it over the target. An existing target is replaced
    /// only after a complete download, and any failure deletes the partial file and rethrows.
    /// </summary>
    private async Task DownloadFileAsync(string url, string file, Action<object>? progress = null, object? meta = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".download";
        try { File.Delete(tmp); } catch { }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length, total stays 0 and percent stays 0 until the final event,
            // which reports the bytes received as the total.
            long total = resp.Content.Headers.ContentLength ?? 0;
            var start = DateTimeOffset.UtcNow;
            long done = 0;
            progress?.Invoke(MergeProgress(meta, done, total, 0, 0, "Starting download..."));
            using (var src = await resp.Content.ReadAsStreamAsync(cancellationToken))
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    // Elapsed time has a 0.25-second floor: 65,536 bytes after 0.1 seconds gives
                    // 65536 / 0.25 = 262,144 bytes per second.
                    var seconds = Math.Max(0.25, (DateTimeOffset.UtcNow - start).TotalSeconds);
                    var speed = done / seconds;
                    // E.g. 5,000,000 of 20,000,000 bytes rounds to 25 percent.
                    var percent = total > 0 ? (int)Math.Round(done * 100.0 / total) : 0;
                    progress?.Invoke(MergeProgress(meta, done, total, percent, speed, "Downloading..."));
                }
                await dst.FlushAsync(cancellationToken);
            }
            // Cancellation is checked once more so a download canceled after its last read is not
            // moved into place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(tmp, file, true);
            progress?.Invoke(MergeProgress(meta, done, total > 0 ? total : done, 100, 0, "Download complete. Verifying..."));
        }
        catch (OperationCanceledException)
        {
            TryDelete(tmp);
            throw;
        }
        catch { TryDelete(tmp); throw; }
    }

    /// <summary>
    /// Builds a progress dictionary of byte counts, percent, speed and status, then copies every
    /// public property of meta into it; a meta property with the same name as a fixed key
    /// overwrites it.
    /// </summary>
    private static object MergeProgress(object? meta, long downloaded, long total, int percent, double speed, string status)
    {
        var d = new Dictionary<string, object?> { ["downloadedBytes"]=downloaded, ["totalBytes"]=total, ["percent"]=percent, ["speedBytesPerSecond"]=speed, ["status"]=status };
        if (meta != null) foreach (var p in meta.GetType().GetProperties()) d[p.Name] = p.GetValue(meta);
        return d;
    }
    /// <summary>
    /// Joins with exactly one slash: "a/" and "/b" give "a/b".
    /// </summary>
    private static string JoinUrl(string b, string p) => (b.TrimEnd('/') + "/" + p.TrimStart('/'));
    /// <summary>
    /// Adds t=&lt;Unix milliseconds&gt; with "?" or "&amp;" as needed: "x?y=1" becomes
    /// "x?y=1&amp;t=" followed by the current milliseconds.
    /// </summary>
    private static string CacheBust(string u) => u + (u.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Returns "" for a non-object element or a missing property; a present property must hold a
    /// string, since GetString throws for other kinds and the caller's catch then handles it.
    /// </summary>
    private static string Get(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? (v.GetString() ?? "") : "";

    /// <summary>
    /// Joins the identity and type fields of an item into one lowercased, space-separated label for
    /// the book-type test; any error gives "".
    /// </summary>
    private static string AttachmentBookLabel(JsonElement item)
    {
        try
        {
            return string.Join(" ", new[]
            {
                Get(item, "bookId"),
                Get(item, "id"),
                Get(item, "title"),
                Get(item, "bookTitle"),
                Get(item, "bookType"),
                Get(item, "type"),
                Get(item, "role"),
                Get(item, "targetBookId"),
                Get(item, "targetBookTitle"),
                Get(item, "targetBookType")
            }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Workbook-like means a standalone "wb" token bounded by whitespace, "_" or "-", or the
    /// substrings workbook, answer, teacher, practice or activity; "eng-wb" and "Teacher Guide"
    /// match, "ewbook" does not.
    /// </summary>
    private static bool IsWorkbookLikeAttachmentTarget(JsonElement item)
    {
        return System.Text.RegularExpressions.Regex.IsMatch(AttachmentBookLabel(item) ?? "", @"(^|[\s_\-])wb($|[\s_\-])|workbook|answer|teacher|practice|activity", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    private static bool IsStudentBookLikeAttachmentTarget(JsonElement item)
    {
        // Default is the Student Book. Any book without a workbook/teacher/answer/practice/activity marker is treated as SB.
        return !IsWorkbookLikeAttachmentTarget(item);
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased: "Eng-SB 1" becomes "engsb1".
    /// </summary>
    private static string NormalizeAttachmentId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Collects target ids from three single-value fields and three array fields; non-string values
    /// are ignored.
    /// </summary>
    private static List<string> AttachmentTargetValues(JsonElement pack)
    {
        var result = new List<string>();
        try
        {
            if (pack.ValueKind != JsonValueKind.Object) return result;
            foreach (var name in new[] { "bookId", "linkedBookId", "targetBookId" })
                if (pack.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String) result.Add(e.GetString() ?? "");
            foreach (var name in new[] { "bookIds", "linkedBookIds", "targetBookIds" })
            {
                if (!pack.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array) continue;
                foreach (var child in e.EnumerateArray())
                    if (child.ValueKind == JsonValueKind.String) result.Add(child.GetString() ?? "");
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// True when at least one target value is non-blank after normalization.
    /// </summary>
    private static bool AttachmentHasExplicitTarget(JsonElement pack)
    {
        return AttachmentTargetValues(pack).Select(NormalizeAttachmentId).Any(x => !string.IsNullOrWhiteSpace(x));
    }

    /// <summary>
    /// True when any normalized pack target equals any normalized alias of the item; e.g. pack
    /// bookIds ["ENG SB"] and item bookId "eng-sb" both normalize to "engsb". An item with no
    /// aliases never matches.
    /// </summary>
    private static bool AttachmentTargetsItem(JsonElement pack, JsonElement item)
    {
        try
        {
            var aliases = new HashSet<string>(new[] { Get(item, "bookId"), Get(item, "id"), Get(item, "title"), Get(item, "bookTitle"), Get(item, "targetBookId"), Get(item, "targetBookTitle") }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(NormalizeAttachmentId), StringComparer.OrdinalIgnoreCase);
            if (aliases.Count == 0) return false;
            return AttachmentTargetValues(pack).Select(NormalizeAttachmentId).Where(x => !string.IsNullOrWhiteSpace(x)).Any(aliases.Contains);
        }
        catch { return false; }
    }

    private static bool StudentOnlyAttachmentAllowed(JsonElement item, JsonElement pack)
    {
        // Explicit targets are authoritative because offline videos may also apply to
        // Workbook/Activity Book and may be intentionally locked on other books.
        if (pack.ValueKind == JsonValueKind.Object)
        {
            // E.g. a pack targeting only "eng-wb" allows the item "eng-wb", and the next line
            // refuses "eng-sb" because the pack names explicit targets.
            if (AttachmentTargetsItem(pack, item)) return true;
            if (AttachmentHasExplicitTarget(pack)) return false;
        }

        // Without an explicit target, fall back to the Student Book rule.
        return IsStudentBookLikeAttachmentTarget(item);
    }

    /// <summary>
    /// Same rule as JsonTrue: JSON true or a string that parses as true.
    /// </summary>
    private static bool JsonBool(JsonElement item, string name)
    {
        try
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var v)) return false;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// With explicitBookTarget set, the item's own target fields must match its own id or title
    /// aliases; otherwise the Student Book rule applies.
    /// </summary>
    private static bool GameAttachmentAllowed(JsonElement item)
    {
        if (JsonBool(item, "explicitBookTarget")) return AttachmentTargetsItem(item, item);
        return IsStudentBookLikeAttachmentTarget(item);
    }

    /// <summary>
    /// Returns the first object found under four video-pack property names, or a default element
    /// when there is none.
    /// </summary>
    private static JsonElement FindPack(JsonElement item) { if (item.ValueKind == JsonValueKind.Object) { foreach (var name in new[] { "offlineVideoPack", "videoPack", "videosPack", "offlineVideosPack" }) if (item.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object) return p; } return default; }
    /// <summary>
    /// Stores per-book metadata, including the cover URL resolved against the base URL, in one JSON
    /// map in app data; the entry for this book is replaced, and any error is swallowed.
    /// </summary>
    private void TrySaveBookMeta(string bookId, JsonElement item, string baseUrl)
    {
        try
        {
            var file = Path.Combine(AppPaths.AppData, "online_book_meta.json");
            // Existing entries are read back as untyped objects and written out again with the new
            // entry.
            var map = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file), _json) ?? new() : new Dictionary<string, object>();
            var raw = FirstNonEmpty(Get(item, "coverUrl"), Get(item, "coverPath"), Get(item, "cover"), Get(item, "imageUrl"), Get(item, "imagePath"));
            var full = ResolveUrl(baseUrl, raw);
            map[bookId] = new { bookId, entitlementId=Get(item, "entitlementId"), subjectTitle=Get(item, "subjectTitle"), subjectId=Get(item, "subjectId"), bookType=Get(item, "bookType"), coverUrl=full, rawCoverUrl=raw };
            File.WriteAllText(file, JsonSerializer.Serialize(map, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
    /// <summary>
    /// Returns the first listed property holding a string or number, as text; a property of another
    /// kind is passed over for the next name, and a non-object element gives "".
    /// </summary>
    private static string JsonFirst(JsonElement e, params string[] names)
    {
        try
        {
            if (e.ValueKind != JsonValueKind.Object) return "";
            foreach (var name in names)
            {
                if (e.TryGetProperty(name, out var v))
                {
                    if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                    if (v.ValueKind == JsonValueKind.Number) return v.ToString();
                }
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or "" when all are blank or null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return "";
    }

    /// <summary>
    /// Replaces a fixed older host prefix, given over http or https, with a fixed https host; any
    /// other URL passes through trimmed.
    /// </summary>
    private static string NormalizeCymeZoR2Url(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        return url.Trim()
            .Replace("https://old-library.example", "https://library.example")
            .Replace("http://old-library.example", "https://library.example");
    }

    /// <summary>
    /// An absolute http or https URL is only host-normalized; a relative path is joined to the base
    /// and then normalized; without a base the trimmed relative path is returned unchanged.
    /// </summary>
    private static string ResolveUrl(string baseUrl, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        raw = raw.Trim();
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return NormalizeCymeZoR2Url(raw);
        if (string.IsNullOrWhiteSpace(baseUrl)) return raw;
        return NormalizeCymeZoR2Url(JoinUrl(baseUrl, raw));
    }
}
