using System.ComponentModel;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenroRen;

/// <summary>
/// The local licence store. A book is active only while a licence saved from a server grant is
/// stored, protected for this device, under one of the book's licence targets, is not past its
/// expiry by trusted time, and no revoked, online-verification or removed-book marker stands for
/// it. State is recomputed from disk on every call, so a deleted file or a new marker takes
/// effect at once.
/// </summary>
public sealed partial class PackageService
{
    private const string LicenceDiagLogName = "licence_debug.log";
    private const string SchoolFileMarker = "__school_";

    public object Status(string? bookId)
    {
        var id = (bookId ?? "").Trim();
        if (id.Length == 0) return new { ok = false, active = false, reason = "missingBook" };
        var st = EvaluateBookLicence(id, TryReadInstalledManifest(id), ReadOnlineBookMeta());
        return new { ok = true, active = st.Active, reason = st.Reason, bookId = st.BookId, targetId = st.TargetId, title = st.Title, expiresAt = st.ExpiresAt, hasLicence = st.HasLicence };
    }

    private static bool IsActiveObject(object? status)
    {
        try
        {
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(status));
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>
    /// One item per installed book. Books without a licence are listed too (HasLicence false), so
    /// the server round can check and heal them.
    /// </summary>
    public List<LicenceVerificationTarget> ActivationVerificationTargets()
    {
        var list = new List<LicenceVerificationTarget>();
        var meta = ReadOnlineBookMeta();
        foreach (var f in Directory.GetFiles(AppPaths.Books, "*.ppbook").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            BookManifest m;
            try { m = ReadBookManifest(f); } catch { continue; }
            if (string.IsNullOrWhiteSpace(m.BookId)) continue;
            list.Add(EvaluateBookLicence(m.BookId.Trim(), m, meta));
        }
        return list;
    }

    /// <summary>
    /// The target an online (pairing) licence is filed under: the book's effective entitlement.
    /// It must also work for a book that is no longer installed, so it falls back to the catalogue
    /// meta, then to the id with its role suffix removed, then to the id itself.
    /// </summary>
    public (string Id, string Title) LicenceTargetForBook(string bookId)
    {
        var id = (bookId ?? "").Trim();
        if (id.Length == 0) return ("", "");
        var meta = ReadOnlineBookMeta();
        var m = TryReadInstalledManifest(id);
        if (m != null)
        {
            var ent = FirstNonEmpty(EffectiveEntitlementId(m, meta), m.BookId, id);
            return (ent, FirstNonEmpty(EffectiveSubjectTitle(m, meta), m.BookTitle ?? "", ent));
        }
        var target = FirstNonEmpty(MetaString(meta, id, "entitlementId"), MetaString(meta, id, "licenceId"), MetaString(meta, id, "licenseId"),
            MetaString(meta, id, "licence"), MetaString(meta, id, "license"), MetaString(meta, id, "subjectId"), InferEntitlementIdFromBookId(id), id);
        return (target, FirstNonEmpty(MetaString(meta, id, "subjectTitle"), MetaString(meta, id, "title"), target));
    }

    /// <summary>
    /// The current school-code entitlement of a book, taken from the last catalogue (item first,
    /// then its subject). ("", "") when the catalogue does not list the book.
    /// </summary>
    public (string Id, string Title) SchoolCodeEntitlementTargetForBook(string bookId)
    {
        var id = (bookId ?? "").Trim();
        try
        {
            var path = Path.Combine(AppPaths.AppData, "online_catalog_cache.json");
            if (id.Length == 0 || !File.Exists(path)) return ("", "");
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return ("", "");
            if (root.TryGetProperty("subjects", out var subjects) && subjects.ValueKind == JsonValueKind.Array)
                foreach (var subject in subjects.EnumerateArray())
                    if (subject.ValueKind == JsonValueKind.Object && subject.TryGetProperty("books", out var books) && books.ValueKind == JsonValueKind.Array)
                        foreach (var item in books.EnumerateArray())
                            if (string.Equals(JsonString(item, "bookId"), id, StringComparison.OrdinalIgnoreCase))
                            {
                                var ent = FirstNonEmpty(JsonFirst(item, "entitlementId", "licenceId", "licenseId", "packageId"), JsonFirst(subject, "entitlementId", "licenceId", "licenseId", "packageId", "subjectId", "id"));
                                return ent.Length == 0 ? ("", "") : (ent, FirstNonEmpty(JsonFirst(subject, "title", "name"), JsonFirst(item, "subjectTitle", "courseTitle"), ent));
                            }
            if (root.TryGetProperty("books", out var top) && top.ValueKind == JsonValueKind.Array)
                foreach (var item in top.EnumerateArray())
                    if (string.Equals(JsonString(item, "bookId"), id, StringComparison.OrdinalIgnoreCase))
                    {
                        var ent = JsonFirst(item, "entitlementId", "licenceId", "licenseId", "packageId");
                        return ent.Length == 0 ? ("", "") : (ent, FirstNonEmpty(JsonFirst(item, "subjectTitle", "courseTitle"), ent));
                    }
        }
        catch { }
        return ("", "");
    }

    public object SaveOnlineLicenceForBook(string bookId, string licenceCode, DateTimeOffset? expiresAt)
    {
        var id = (bookId ?? "").Trim();
        var code = (licenceCode ?? "").Trim();
        // The sync can pass a row with no book id; without a book or a code there is nothing to file.
        if (id.Length == 0 || code.Length == 0) return new { ok = false, active = false, reason = "invalid", bookId = id, error = "The licence has no book or no licence code." };
        var target = LicenceTargetForBook(id);
        var file = Path.Combine(AppPaths.Licences, AppPaths.SafeName(target.Id) + ".json");
        var error = WriteLicenceFile(file, target.Id, id, target.Title, code, expiresAt, "online", "", null);
        if (error != null) return new { ok = false, active = false, reason = "invalid", bookId = id, targetId = target.Id, error };
        ClearLicenceMarkers(id, target.Id);
        LicenceDiagLine($"SAVE_ONLINE bookId={id} targetId={target.Id} expiresAt={IsoOrNull(expiresAt)}");
        return Status(id);
    }

    public object SaveSchoolCodeLicenceForEntitlement(string entitlementId, string title, string licenceCode, DateTimeOffset? expiresAt, string schoolCode)
    {
        var ent = (entitlementId ?? "").Trim();
        var code = (licenceCode ?? "").Trim();
        if (ent.Length == 0 || code.Length == 0) return new { ok = false, active = false, reason = "invalid", entitlementId = ent, error = "The school-code licence has no entitlement or no licence code." };
        var file = Path.Combine(AppPaths.Licences, AppPaths.SafeName(ent) + SchoolFileMarker + AppPaths.SafeName((schoolCode ?? "").Trim()) + ".json");
        var error = WriteLicenceFile(file, ent, ent, FirstNonEmpty(title ?? "", ent), code, expiresAt, "schoolCode", (schoolCode ?? "").Trim(), null);
        if (error != null) return new { ok = false, active = false, reason = "invalid", entitlementId = ent, error };
        ClearLicenceMarkers(ent);
        LicenceDiagLine($"SAVE_SCHOOL_CODE entitlementId={ent} file={Path.GetFileName(file)} expiresAt={IsoOrNull(expiresAt)}");
        var st = CheckLicenceFile(file);
        return new { ok = true, active = st.Active, reason = st.Reason, entitlementId = ent, targetId = ent, title = FirstNonEmpty(title ?? "", ent), expiresAt = st.ExpiresAt };
    }

    /// <summary>
    /// Brings the target's stored licence in line with a server answer that found the activation:
    /// new expiry, new code if one came, this device. A school-code file keeps its form; with no
    /// file and a code, an online licence is created. True only when a file was created or
    /// changed. A past expiry is stored too, and Status then reads expired.
    /// </summary>
    public bool SyncLicenceFromServer(LicenceVerificationTarget target, string licenceCode, DateTimeOffset? serverExpiresAt, DateTimeOffset serverUtc, out string? savedExpiresAt)
    {
        savedExpiresAt = null;
        if (target == null) return false;
        var targetId = FirstNonEmpty(target.TargetId ?? "", target.BookId ?? "");
        if (targetId.Length == 0) return false;
        var code = (licenceCode ?? "").Trim();
        var expiry = IsoOrNull(serverExpiresAt);
        var files = LicenceFilesForTarget(targetId).ToList();
        bool changed = false;
        if (files.Count == 0)
        {
            if (code.Length == 0) return false;
            var file = Path.Combine(AppPaths.Licences, AppPaths.SafeName(targetId) + ".json");
            if (WriteLicenceFile(file, targetId, FirstNonEmpty(target.BookId ?? "", targetId), target.Title ?? "", code, serverExpiresAt, "online", "", serverUtc) != null) return false;
            changed = true;
        }
        foreach (var f in files)
        {
            JsonObject? lic = null;
            try { lic = JsonNode.Parse(DeviceSecurity.ReadLicenceJson(f)) as JsonObject; } catch { }
            // A file this device cannot read is only rebuilt when the server sent the code.
            if (lic == null && code.Length == 0) continue;
            lic ??= new JsonObject { ["bookId"] = targetId, ["sourceBookId"] = FirstNonEmpty(target.BookId ?? "", targetId), ["title"] = target.Title ?? "", ["source"] = f.IndexOf(SchoolFileMarker, StringComparison.OrdinalIgnoreCase) >= 0 ? "schoolCode" : "online" };
            var before = lic.ToJsonString();
            lic["expiresAt"] = expiry;
            if (code.Length > 0) lic["licenceCode"] = code;
            lic["deviceId"] = AppPaths.DeviceId();
            if (lic.ToJsonString() == before) continue;
            lic["verifiedAt"] = serverUtc.ToUniversalTime().ToString("o");
            try { DeviceSecurity.WriteLicenceJson(f, lic.ToJsonString()); changed = true; }
            catch (Exception ex) { LicenceDiagLine($"SYNC_FAILED target={targetId} file={Path.GetFileName(f)} error={ex.Message}"); }
        }
        savedExpiresAt = expiry;
        ClearLicenceMarkers(targetId, target.BookId ?? "");
        if (changed) LicenceDiagLine($"SYNC target={targetId} book={target.BookId} expiresAt={expiry}");
        return changed;
    }

    /// <summary>
    /// The server lists the entitlement or book as expired or revoked: its licence files go, and a
    /// marker keeps the reason until a server save clears it. The book's own licence target is
    /// included, so the restriction reaches a licence filed under the entitlement.
    /// </summary>
    public bool ApplyServerRestrictionForTarget(string entitlementId, string bookId, string state)
    {
        var reason = string.Equals((state ?? "").Trim(), "expired", StringComparison.OrdinalIgnoreCase) ? "expired" : "revoked";
        var ids = new List<string> { entitlementId ?? "", bookId ?? "" };
        if (!string.IsNullOrWhiteSpace(bookId)) ids.Add(LicenceTargetForBook(bookId!).Id);
        return RestrictLicenceIds(ids, reason);
    }

    /// <summary>
    /// expired and revoked persist as markers. serverMissing (and any other reason) only deletes
    /// the files, so the book reads notActivated and the offline check still passes.
    /// </summary>
    public bool RemoveLicenceForTarget(LicenceVerificationTarget target, string reason)
    {
        if (target == null) return false;
        var r = (reason ?? "").Trim();
        var ids = new[] { target.TargetId ?? "", target.BookId ?? "" };
        if (string.Equals(r, "expired", StringComparison.OrdinalIgnoreCase) || string.Equals(r, "revoked", StringComparison.OrdinalIgnoreCase))
            return RestrictLicenceIds(ids, r.ToLowerInvariant());
        int removed = 0;
        foreach (var id in DistinctIds(ids)) removed += DeleteLicenceFilesForTarget(id, true);
        LicenceDiagLine($"REMOVE_LICENCE reason={r} target={target.TargetId} book={target.BookId} removed={removed}");
        return removed > 0;
    }

    private bool RestrictLicenceIds(IEnumerable<string> ids, string reason)
    {
        bool changed = false;
        foreach (var id in DistinctIds(ids))
        {
            if (DeleteLicenceFilesForTarget(id, true) > 0) changed = true;
            if (WriteRevokedMarker(id, reason)) changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Every licence file filed under the target: "&lt;target&gt;.json" and
    /// "&lt;target&gt;__school_&lt;code&gt;.json", matched on the file name.
    /// </summary>
    private IEnumerable<string> LicenceFilesForTarget(string targetId)
    {
        var t = (targetId ?? "").Trim();
        if (t.Length == 0) return new List<string>();
        var safe = AppPaths.SafeName(t);
        return Directory.GetFiles(AppPaths.Licences, "*.json").Where(f => string.Equals(LicenceFileTargetIdFromName(f), safe, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Deletes the target's licence files, the school-code ones too when includeSchoolCode is set.
    /// Failures are logged, never thrown. Returns how many files were deleted.
    /// </summary>
    private int DeleteLicenceFilesForTarget(string targetId, bool includeSchoolCode)
    {
        int removed = 0;
        try
        {
            foreach (var f in LicenceFilesForTarget(targetId))
            {
                if (!includeSchoolCode && Path.GetFileName(f).IndexOf(SchoolFileMarker, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                try { File.Delete(f); removed++; LicenceDiagLine($"DELETE_LICENCE target={targetId} file={Path.GetFileName(f)}"); }
                catch (Exception ex) { LicenceDiagLine($"DELETE_LICENCE_FAILED target={targetId} file={Path.GetFileName(f)} error={ex.Message}"); }
            }
        }
        catch (Exception ex) { LicenceDiagLine($"DELETE_LICENCE_SCAN_FAILED target={targetId} error={ex.Message}"); }
        return removed;
    }

    /// <summary>
    /// Returns true when the marker is new or its reason changed.
    /// </summary>
    private bool WriteRevokedMarker(string id, string reason)
    {
        var key = (id ?? "").Trim();
        if (key.Length == 0) return false;
        var r = string.IsNullOrWhiteSpace(reason) ? "revoked" : reason.Trim();
        var changed = !string.Equals(RevokedMarkerReason(key), r, StringComparison.Ordinal);
        WriteMarker(AppPaths.RevokedLicences, key, new { id = key, reason = r, at = TrustedTime.UtcNow.ToString("o"), deviceId = AppPaths.DeviceId() });
        return changed;
    }

    private void WriteOnlineVerificationMarker(string bookId, string targetId) =>
        WriteMarker(AppPaths.OnlineVerificationRequired, bookId, new { bookId, targetId, at = TrustedTime.UtcNow.ToString("o") });

    private void WriteRemovedBookGate(string bookId, string targetId) =>
        WriteMarker(AppPaths.RemovedBookVerificationGate, bookId, new { bookId, targetId, at = TrustedTime.UtcNow.ToString("o") });

    private static void WriteMarker(string folder, string id, object content)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        try { File.WriteAllText(MarkerPath(folder, id), JsonSerializer.Serialize(content), Encoding.UTF8); }
        catch (Exception ex) { LicenceDiagLine($"MARKER_WRITE_FAILED folder={Path.GetFileName(folder)} id={id} error={ex.Message}"); }
    }

    private static string MarkerPath(string folder, string id) => Path.Combine(folder, AppPaths.SafeName(id.Trim()) + ".json");

    /// <summary>
    /// The reason of the revoked marker for the id, or null when none stands. An unreadable or
    /// blank marker still counts, as revoked, so damaging it never lifts the restriction.
    /// </summary>
    private static string? RevokedMarkerReason(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var p = MarkerPath(AppPaths.RevokedLicences, id);
        if (!File.Exists(p)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            var r = JsonString(doc.RootElement, "reason");
            if (!string.IsNullOrWhiteSpace(r)) return r.Trim();
        }
        catch { }
        return "revoked";
    }

    private void ClearLicenceMarkers(params string[] savedIds)
    {
        // A save for a target also clears the markers of the installed books it covers, so a
        // removed and re-downloaded book is unlocked by the server save that follows.
        var ids = new HashSet<string>(DistinctIds(savedIds), StringComparer.OrdinalIgnoreCase);
        try
        {
            var meta = ReadOnlineBookMeta();
            foreach (var f in Directory.GetFiles(AppPaths.Books, "*.ppbook"))
            {
                try
                {
                    var m = ReadBookManifest(f);
                    if (!string.IsNullOrWhiteSpace(m.BookId) && LicenceIdsForBook(m.BookId.Trim(), m, meta).ids.Overlaps(ids)) ids.Add(m.BookId.Trim());
                }
                catch { }
            }
        }
        catch { }
        foreach (var id in ids)
            foreach (var folder in new[] { AppPaths.RevokedLicences, AppPaths.OnlineVerificationRequired, AppPaths.RemovedBookVerificationGate })
                try { File.Delete(MarkerPath(folder, id)); } catch { }
    }

    /// <summary>
    /// The licence state of one book. Book-level markers (RemoveBook's, or a restriction on the
    /// book id) win; then any valid licence makes it active; then the first unusable licence names
    /// the reason; with no licence, a restriction on one of its ids or notActivated.
    /// </summary>
    private LicenceVerificationTarget EvaluateBookLicence(string bookId, BookManifest? m, Dictionary<string, JsonElement> meta)
    {
        var ids = LicenceIdsForBook(bookId, m, meta);
        var target = LicenceTargetForBook(bookId);
        var st = new LicenceVerificationTarget { TargetId = FirstNonEmpty(target.Id, bookId), BookId = bookId, Title = FirstNonEmpty(m?.BookTitle ?? "", target.Title, bookId), Reason = "notActivated" };
        LicenceCheck? chosen = null;
        foreach (var f in Directory.GetFiles(AppPaths.Licences, "*.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            if (!ids.ContainsId(LicenceFileTargetIdFromName(f))) continue;
            st.HasLicence = true;
            var c = CheckLicenceFile(f);
            if (c.Active && RevokedMarkerReason(c.TargetId) is string marked) c = c with { Active = false, Reason = marked };
            if (c.Active) { chosen = c; break; }
            chosen ??= c;
        }
        if (chosen != null) { st.TargetId = chosen.TargetId; st.Active = chosen.Active; st.Reason = chosen.Reason; st.ExpiresAt = chosen.ExpiresAt; }
        else foreach (var id in ids.ids) if (RevokedMarkerReason(id) is string marked) { st.Reason = marked; break; }
        var gate = RevokedMarkerReason(bookId)
            ?? (File.Exists(MarkerPath(AppPaths.OnlineVerificationRequired, bookId)) || File.Exists(MarkerPath(AppPaths.RemovedBookVerificationGate, bookId)) ? "needsOnlineVerification" : null);
        if (gate != null) { st.Active = false; st.Reason = gate; }
        return st;
    }

    private sealed record LicenceCheck(bool Active, string Reason, string TargetId, string? ExpiresAt);

    /// <summary>
    /// Judges one licence file. Only the protected form written by a save counts: a plain file is
    /// localInvalid, a file this device cannot decrypt or made for another device is wrongDevice,
    /// a file renamed to another target is wrongBook.
    /// </summary>
    private static LicenceCheck CheckLicenceFile(string file)
    {
        var nameTarget = LicenceFileTargetIdFromName(file);
        if (!DeviceSecurity.IsProtectedLicenceFile(file)) return new(false, "localInvalid", nameTarget, null);
        string json;
        try { json = DeviceSecurity.ReadLicenceJson(file); }
        catch (Exception ex) when (ex is SecurityException || ex is CryptographicException || ex is Win32Exception) { return new(false, "wrongDevice", nameTarget, null); }
        catch { return new(false, "invalid", nameTarget, null); }
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var target = JsonString(root, "bookId").Trim();
            var expiresAt = JsonString(root, "expiresAt").Trim();
            var expiresOut = expiresAt.Length == 0 ? null : expiresAt;
            if (!string.Equals(JsonString(root, "deviceId").Trim(), AppPaths.DeviceId(), StringComparison.OrdinalIgnoreCase)) return new(false, "wrongDevice", nameTarget, expiresOut);
            if (target.Length == 0 || !string.Equals(AppPaths.SafeName(target), nameTarget, StringComparison.OrdinalIgnoreCase)) return new(false, "wrongBook", nameTarget, expiresOut);
            if (string.IsNullOrWhiteSpace(JsonString(root, "licenceCode"))) return new(false, "invalid", target, expiresOut);
            // A grant without an expiry stays valid until the server restricts it; the live and
            // mandatory server checks keep it current.
            if (expiresAt.Length > 0)
            {
                if (!DateTimeOffset.TryParse(expiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var exp)) return new(false, "invalid", target, expiresOut);
                if (exp <= TrustedTime.UtcNow) return new(false, "expired", target, expiresOut);
            }
            return new(true, "active", target, expiresOut);
        }
        catch { return new(false, "invalid", nameTarget, null); }
    }

    /// <summary>
    /// Every id a licence for the book can be filed under, the same set InstalledLicenceTargetIds
    /// collects, each also in its file-name form.
    /// </summary>
    private IdMatcher LicenceIdsForBook(string bookId, BookManifest? m, Dictionary<string, JsonElement> meta)
    {
        var match = new IdMatcher { ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };
        var all = new List<string> { bookId, InferEntitlementIdFromBookId(bookId), LicenceTargetForBook(bookId).Id, SchoolCodeEntitlementTargetForBook(bookId).Id };
        if (m != null) all.AddRange(new[] { m.BookId ?? "", m.SubjectId ?? "", m.EntitlementId ?? "", EffectiveEntitlementId(m, meta), EffectiveSubjectId(m, meta) });
        foreach (var id in DistinctIds(all)) { match.AddId(id); match.AddId(AppPaths.SafeName(id)); }
        return match;
    }

    private BookManifest? TryReadInstalledManifest(string bookId)
    {
        try
        {
            var pkg = PathInsideFolder(AppPaths.Books, bookId + ".ppbook");
            return File.Exists(pkg) ? ReadBookManifest(pkg) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the licence JSON protected for this device. After a server grant on a device whose
    /// binding reads as copied, the binding is renewed first, as the grant is for this device.
    /// Returns null on success, else the error text.
    /// </summary>
    private static string? WriteLicenceFile(string file, string targetId, string sourceBookId, string title, string code, DateTimeOffset? expiresAt, string source, string schoolCode, DateTimeOffset? verifiedAt)
    {
        try
        {
            if (DeviceSecurity.CloneDetected) DeviceSecurity.RebindAfterSuccessfulActivation();
            var json = JsonSerializer.Serialize(new
            {
                bookId = targetId,
                sourceBookId,
                title,
                licenceCode = code,
                expiresAt = IsoOrNull(expiresAt),
                source,
                schoolCode,
                deviceId = AppPaths.DeviceId(),
                savedAt = TrustedTime.UtcNow.ToString("o"),
                verifiedAt = verifiedAt?.ToUniversalTime().ToString("o")
            });
            DeviceSecurity.WriteLicenceJson(file, json);
            return null;
        }
        catch (Exception ex)
        {
            LicenceDiagLine($"SAVE_FAILED target={targetId} file={Path.GetFileName(file)} error={ex.Message}");
            return "The licence could not be saved on this device.";
        }
    }

    private static string? IsoOrNull(DateTimeOffset? value) => value?.ToUniversalTime().ToString("o");

    private static IEnumerable<string> DistinctIds(IEnumerable<string?> ids) =>
        ids.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private static string LicenceDiagLogPath => Path.Combine(AppPaths.Logs, LicenceDiagLogName);

    /// <summary>
    /// A snapshot of files, markers and targets. ListBooks calls it on every init, so each stage
    /// is written at most once every 10 seconds.
    /// </summary>
    private void WriteLicenceDiagnostic(string stage)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            lock (_licenceDiagLock)
            {
                if (_licenceDiagLast.TryGetValue(stage ?? "", out var last) && now - last < TimeSpan.FromSeconds(10)) return;
                _licenceDiagLast[stage ?? ""] = now;
            }
            var sb = new StringBuilder();
            sb.Append("SNAPSHOT stage=").Append(stage).Append(" device=").Append(AppPaths.DeviceId()).AppendLine();
            foreach (var f in Directory.GetFiles(AppPaths.Licences, "*.json"))
                sb.Append("  licence ").Append(Path.GetFileName(f)).Append(" protected=").Append(DeviceSecurity.IsProtectedLicenceFile(f)).Append(" bytes=").Append(new FileInfo(f).Length).AppendLine();
            foreach (var folder in new[] { AppPaths.RevokedLicences, AppPaths.OnlineVerificationRequired, AppPaths.RemovedBookVerificationGate })
                foreach (var f in Directory.GetFiles(folder, "*.json"))
                    sb.Append("  marker ").Append(Path.GetFileName(folder)).Append('/').Append(Path.GetFileName(f)).AppendLine();
            foreach (var t in ActivationVerificationTargets())
                sb.Append("  target ").Append(t.TargetId).Append(" book=").Append(t.BookId).Append(" active=").Append(t.Active).Append(" reason=").Append(t.Reason).Append(" expiresAt=").Append(t.ExpiresAt).Append(" hasLicence=").Append(t.HasLicence).AppendLine();
            LicenceDiagLine(sb.ToString().TrimEnd());
        }
        catch { }
    }

    /// <summary>
    /// Appends one timestamped entry to the licence log. Past LicenceDiagMaxBytes the log keeps
    /// only its newer half, so it stays one file under the cap. Never throws.
    /// </summary>
    private static void LicenceDiagLine(string message)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes($"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
            if (bytes.Length > LicenceDiagMaxBytes / 2) return;
            lock (_licenceDiagLock)
            {
                var path = LicenceDiagLogPath;
                var info = new FileInfo(path);
                if (info.Exists && info.Length + bytes.Length > LicenceDiagMaxBytes)
                {
                    var old = File.ReadAllBytes(path);
                    var start = old.Length - (int)(LicenceDiagMaxBytes / 2);
                    while (start < old.Length && old[start - 1] != (byte)'\n') start++;
                    using var s = new FileStream(path, FileMode.Create, FileAccess.Write);
                    s.Write(old, start, old.Length - start);
                    s.Write(bytes, 0, bytes.Length);
                    return;
                }
                using var a = new FileStream(path, FileMode.Append, FileAccess.Write);
                a.Write(bytes, 0, bytes.Length);
            }
        }
        catch { }
    }
}
