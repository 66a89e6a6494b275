/*
 * Dispatches JSON requests from the WebView2 page to the package, online and form services, and
 * posts each result back as a reply tagged with the request's id. A request is an object with a
 * numeric id, a string method and optional args. Long operations stream progress to the page as
 * separate event messages through PostEvent while the request is still awaited. Handler exceptions
 * are logged and turned into an ok=false reply with a user-safe message. Several handlers refuse
 * work unless the form reports protected access as allowed.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRen;

public sealed class Bridge
{
    private readonly MainForm _form;
    private readonly PackageService _packages;
    private readonly OnlineService _online;
    private const string Version = "v2.9.120w";
    /// <summary>
    /// Case-insensitive matching affects only deserialisation; here the options serialise replies
    /// and events, so anonymous-object property names go out exactly as written.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    public Bridge(MainForm form, PackageService packages, OnlineService online) { _form = form; _packages = packages; _online = online; }

    /// <summary>
    /// JSON that cannot be parsed throws from Parse before the try block, so it reaches the caller
    /// instead of producing a reply.
    /// </summary>
    public async Task HandleAsync(WebView2 web, string messageJson)
    {
        using var doc = JsonDocument.Parse(messageJson);
        // A message without an object root, a numeric id or a string method is dropped with no
        // reply, because there would be no id to correlate a reply with.
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number || !doc.RootElement.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String) return;
        // GetInt32 throws for a non-integer or out-of-range number such as 1.5, and that exception
        // also escapes before the try.
        int id = idEl.GetInt32();
        string method = m.GetString() ?? "";
        // When args is absent it stays default (Undefined kind). GetStringArg and GetProp then
        // return empty strings, but arms that index args[0] directly throw, and the catch turns
        // that into an error reply.
        JsonElement args = doc.RootElement.TryGetProperty("args", out var a) ? a : default;
        try
        {
            // Awaited arms keep the reply pending until their work finishes, while progress
            // callbacks post events in the meantime. An unknown method still gets an envelope with
            // ok=true, carrying ok=false inside result.
            object result = method switch
            {
                "init" => new { device = AppPaths.DeviceId(), books = _packages.ListBooks(), version = Version, locked = _form.ActivationLocked, monitor = _form.CurrentLicenseMonitor() },
                "copyDevice" => CopyDevice(),
                "importPackage" => ImportPackage(),
                "importBook" => ImportBook(),
                "importGames" => ImportGames(),
                "importVideos" => ImportVideos(),
                "status" => _packages.Status(GetStringArg(args, 0)),
                "audioStatus" => _packages.AudioStatus(GetStringArg(args, 0)),
                "audioScan" => _packages.AudioScan(GetStringArg(args, 0)),
                "audioDownload" => await _packages.AudioDownloadAsync(GetStringArg(args, 0), data => PostEvent(web, "audio-progress", data)),
                "open" => await OpenBookAsync(GetStringArg(args, 0)),
                "onlineCatalog" => await _online.CatalogAsync(),
                "downloadOnlineBook" => await _online.DownloadBookAsync(args[0], data => PostEvent(web, "r2-progress", data)),
                "downloadOnlineGames" => await _online.DownloadGamesAsync(args[0], data => PostEvent(web, "r2-progress", data)),
                "downloadOnlineVideos" => await _online.DownloadVideosAsync(args[0], data => PostEvent(web, "r2-progress", data)),
                "extraMaterialsStatus" => _online.ExtraMaterialsStatus(args[0]),
                "downloadExtraMaterials" => await DownloadExtraMaterials(web, args[0]),
                "openFolder" => OpenFolder(GetStringArg(args, 0)),
                "offlineVideoStatus" => _packages.OfflineVideoStatusForOnlineBook(args[0]),
                "cancelDownload" => _online.CancelDownload(GetStringArg(args, 0)),
                "onlineStart" => await _online.StartPairingAsync(GetStringArg(args, 0)),
                "onlineStatus" => await _online.PairingStatusAsync(GetProp(args, "bookId"), GetProp(args, "token")),
                "onlineCancel" => await _online.CancelPairingAsync(GetStringArg(args, 0)),
                "schoolCodeActivate" => await _online.ActivateSchoolCodeAsync(GetProp(args, "code"), GetProp(args, "bookId"), GetProp(args, "targetId"), GetProp(args, "entitlementId"), GetProp(args, "subjectId"), GetProp(args, "title")),
                "listGames" => _packages.ListGamesForBook(GetStringArg(args, 0)),
                "launchGame" => LaunchGame(args),
                "remove" => RemoveBook(args),
                "removeSubject" => _packages.RemoveSubject(GetProp(args, "entitlementId"), GetBoolProp(args, "removeLicence") || GetBoolProp(args, "removeLicense")),
                "checkUpdate" => await _online.CheckUpdateAsync(),
                "downloadUpdate" => await _online.DownloadUpdateAsync(args[0], data => PostEvent(web, "r2-progress", data)),
                "installUpdate" => _online.InstallDownloadedUpdate(args[0]),
                "verifyActivation" => await _form.VerifyActivationNowAsync(true),
                "openDateTimeSettings" => OpenDateTimeSettings(),
                "syncWindowsTime" => await WindowsTimeSync.TryResyncAsync(),
                "coverDiag" => CoverDiag(args),
                _ => new { ok = false, error = "Unsupported bridge method: " + method }
            };
            // The envelope's ok only means no exception occurred; handler-level failure is
            // reported inside result.
            Post(web, new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            // The method name goes into the log tag so a failure can be traced to its bridge call,
            // while the page receives only the sanitised message.
            RuntimeSafety.LogException("Bridge.HandleAsync:" + method, ex);
            Post(web, new { id, ok = false, error = RuntimeSafety.SafeUserMessage(ex, "The requested operation could not be completed.") });
        }
    }
    /// <summary>
    /// Passes the raw JSON text of the first argument, or of args itself when it is not a non-empty
    /// array, so a string argument arrives with its quotes and escapes intact. Any error is
    /// swallowed and ok=true is always returned.
    /// </summary>
    private object CoverDiag(JsonElement args)
    {
        try
        {
            string rawPath = args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 ? args[0].GetRawText() : args.GetRawText();
            _packages.CoverDiag(rawPath);
        }
        catch { }
        return new { ok = true };
    }
    /// <summary>
    /// Access is checked before the dialog opens, so a locked user is never prompted. Cancelling
    /// the folder picker returns cancelled=true without calling the online service.
    /// </summary>
    private async Task<object> DownloadExtraMaterials(WebView2 web, JsonElement item)
    {
        if (!_form.ProtectedAccessAllowed) return new { ok = false, locked = true, error = "Online activation verification is required." };
        using var dialog = new FolderBrowserDialog { Description = "Choose where to save Extra Materials", ShowNewFolderButton = true };
        if (dialog.ShowDialog(_form) != DialogResult.OK) return new { ok = false, cancelled = true };
        return await _online.DownloadExtraMaterialsAsync(item, dialog.SelectedPath, data => PostEvent(web, "r2-progress", data));
    }
    /// <summary>
    /// The folder path comes from the page and must exist as a directory before the shell is asked
    /// to open it. A start failure becomes an error result rather than an exception.
    /// </summary>
    private object OpenFolder(string folder)
    {
        if (!_form.ProtectedAccessAllowed) return new { ok = false, locked = true, error = "Online activation verification is required." };
        try
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new { ok = false, error = "Folder was not found." };
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            return new { ok = true };
        }
        catch { return new { ok = false, error = "Folder could not be opened." }; }
    }
    private object OpenDateTimeSettings()
    {
        try
        {
            // UseShellExecute is needed for the ms-settings URI to go through the shell's protocol
            // handler instead of being run as an executable.
            Process.Start(new ProcessStartInfo { FileName = "ms-settings:dateandtime", UseShellExecute = true });
            return new { ok = true };
        }
        catch { return new { ok = false, error = "Windows Date & Time settings could not be opened." }; }
    }
    /// <summary>
    /// Returns a bare true, not an ok object like the other handlers.
    /// </summary>
    private object CopyDevice() { System.Windows.Forms.Clipboard.SetText(AppPaths.DeviceId()); return true; }
    private object ImportPackage()
    {
        using var dlg = new OpenFileDialog { Filter = "CymeZo Packages (*.ppbook;*.ppgames;*.ppvpack)|*.ppbook;*.ppgames;*.ppvpack|CymeZo Books (*.ppbook)|*.ppbook|CymeZo Games (*.ppgames)|*.ppgames|CymeZo Video Packs (*.ppvpack)|*.ppvpack", Title = "Manual Install", CheckFileExists = true, Multiselect = false, RestoreDirectory = true };
        if (dlg.ShowDialog(_form) != DialogResult.OK) return new { cancelled = true };
        // The chosen file's extension, lower-cased so ".PPBOOK" also matches, picks the importer
        // for one of the three package kinds.
        return Path.GetExtension(dlg.FileName).ToLowerInvariant() switch
        {
            ".ppbook" => _packages.ImportBook(dlg.FileName),
            ".ppgames" => _packages.ImportGames(dlg.FileName),
            ".ppvpack" => _packages.ImportVideoPack(dlg.FileName),
            _ => new { ok = false, error = "Unsupported CymeZo package type." }
        };
    }
    /// <summary>
    /// Single-type variant of ImportPackage; a cancelled dialog returns cancelled=true with no ok
    /// flag, as do the two variants below.
    /// </summary>
    private object ImportBook()
    {
        using var dlg = new OpenFileDialog { Filter = "CymeZo Books (*.ppbook)|*.ppbook", Title = "Import .ppbook" };
        if (dlg.ShowDialog(_form) != DialogResult.OK) return new { cancelled = true };
        return _packages.ImportBook(dlg.FileName);
    }
    private object ImportGames()
    {
        using var dlg = new OpenFileDialog { Filter = "CymeZo Games (*.ppgames)|*.ppgames", Title = "Import .ppgames" };
        if (dlg.ShowDialog(_form) != DialogResult.OK) return new { cancelled = true };
        return _packages.ImportGames(dlg.FileName);
    }
    private object ImportVideos()
    {
        using var dlg = new OpenFileDialog { Filter = "CymeZo Video Packs (*.ppvpack)|*.ppvpack", Title = "Import .ppvpack" };
        if (dlg.ShowDialog(_form) != DialogResult.OK) return new { cancelled = true };
        return _packages.ImportVideoPack(dlg.FileName);
    }
    /// <summary>
    /// Opens the book only when its status reports active and either protected access or local
    /// access for this book is allowed.
    /// </summary>
    private async Task<object> OpenBookAsync(string bookId)
    {
        if (string.IsNullOrWhiteSpace(bookId)) return new { ok = false, locked = true, error = "Book ID is missing." };
        // Verification failures are ignored; the status and access checks below decide the outcome
        // using whatever state verification left behind.
        try { await _online.VerifyActivationAsync(false); } catch { }
        object statusBefore = _packages.Status(bookId);
        // Status is untyped here, so activity is found by serialising it and searching for
        // "active":true. {"Active":true} matches because case is ignored, but a space after the
        // colon would not.
        string statusJson = JsonSerializer.Serialize(statusBefore);
        if (!statusJson.Contains("\"active\":true", StringComparison.OrdinalIgnoreCase)) return new { ok = false, locked = true, status = statusBefore };
        if (!_form.ProtectedAccessAllowed && !_form.HasActiveLocalBookAccess(bookId)) return new { ok = false, locked = true, error = "Online activation verification is required." };
        // Extraction finishes on the calling thread before the window is requested.
        string folder = _packages.ExtractBook(bookId);
        // BeginInvoke queues window creation on the form's UI thread and returns at once, so the
        // reply does not wait for the window to appear.
        _form.BeginInvoke(new Action(() => _form.OpenBookWindow(bookId, folder)));
        return new { ok = true };
    }
    /// <summary>
    /// bookId and gameId are read from an object argument, either args itself or its first element.
    /// </summary>
    private object LaunchGame(JsonElement args) { if (!_form.ProtectedAccessAllowed) return new { ok = false, locked = true, error = "Online activation verification is required." }; return _packages.LaunchGame(GetProp(args, "bookId"), GetProp(args, "gameId")); }
    private object RemoveBook(JsonElement args)
    {
        string bookId = GetProp(args, "bookId");
        if (string.IsNullOrWhiteSpace(bookId)) return new { ok = false, error = "Book ID is missing." };
        // Both spellings of the flag are accepted, and either one being true requests licence
        // removal.
        bool removeLicence = GetBoolProp(args, "removeLicence") || GetBoolProp(args, "removeLicense");
        return _packages.RemoveBook(bookId, removeLicence);
    }

    /// <summary>
    /// Returns the string at the index, or an empty string when args is not an array or is too
    /// short. JSON null also gives an empty string, while a number or other non-string element
    /// makes GetString throw.
    /// </summary>
    private static string GetStringArg(JsonElement args, int index) => args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > index ? args[index].GetString() ?? "" : "";

    /// <summary>
    /// Looks in an object at args[0] first, then in args as an object. A missing property yields an
    /// empty string, and a present non-string value throws from GetString.
    /// </summary>
    private static string GetProp(JsonElement args, string name)
    {
        if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 && args[0].ValueKind == JsonValueKind.Object && args[0].TryGetProperty(name, out var p)) return p.GetString() ?? "";
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var p2)) return p2.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Accepts JSON true or a string that bool.TryParse reads as true, such as "True" or "true".
    /// Anything else, including 1, gives false, and errors are swallowed into false.
    /// </summary>
    private static bool GetBoolProp(JsonElement args, string name)
    {
        try
        {
            JsonElement p;
            if (args.ValueKind == JsonValueKind.Array && args.GetArrayLength() > 0 && args[0].ValueKind == JsonValueKind.Object && args[0].TryGetProperty(name, out p)) return p.ValueKind == JsonValueKind.True || (p.ValueKind == JsonValueKind.String && bool.TryParse(p.GetString(), out var b) && b);
            if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out p)) return p.ValueKind == JsonValueKind.True || (p.ValueKind == JsonValueKind.String && bool.TryParse(p.GetString(), out var b2) && b2);
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Events carry type "event" and no id, which sets them apart from replies. Posting errors,
    /// including a null CoreWebView2, are ignored.
    /// </summary>
    private void PostEvent(WebView2 web, string eventName, object data)
    {
        var json = JsonSerializer.Serialize(new { type = "event", @event = eventName, data }, _json);
        try { web.CoreWebView2.PostWebMessageAsJson(json); } catch { }
    }
    /// <summary>
    /// Exceptions that RuntimeSafety classifies as expected WebView cancellation are dropped
    /// silently. Other exceptions are logged and never rethrown, so a failed reply does not
    /// propagate into HandleAsync's catch.
    /// </summary>
    private void Post(WebView2 web, object obj)
    {
        try
        {
            var json = JsonSerializer.Serialize(obj, _json);
            if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json);
        }
        catch (Exception ex) when (RuntimeSafety.IsExpectedWebViewCancellation(ex)) { }
        catch (Exception ex) { RuntimeSafety.LogException("Bridge.Post", ex); }
    }
}
