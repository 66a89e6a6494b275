/*
 * Maps a book's online audio and video to local offline copies, decrypts book and games packages
 * into runtime folders, lists and launches games, and removes a book or a whole subject with its
 * local data. The audio map is read from the per-book audio.json. The video map reads only
 * id-to-entry mappings from .ppvpack files whose names share a prefix with the book's candidate
 * ids. Book and games packages use the same container: an RSA-OAEP-SHA256 wrapped key opens an
 * AES-GCM payload, which is a zip extracted to a folder. Workbook detection limits the fallback
 * ids for both video and games lookup. Removal keeps packs and licence files that another
 * installed book still uses.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroRen;

public sealed partial class PackageService
{
    /// <summary>
    /// Keys compare case-insensitively. Each downloaded item whose stored file exists maps its
    /// original URL and its resolved URL, each in several normalised forms, to a synthetic local
    /// URL built from the escaped book id and file name. Any exception ends the loop and returns
    /// whatever was mapped up to that point, so a corrupt manifest yields a partial or empty map
    /// instead of an error.
    /// </summary>
    private Dictionary<string, string> BuildOfflineAudioMap(string bookId)
    {
        // Migration runs before audio.json is read, so the lookups below see the files as they are
        // after migration.
        MigratePlainOfflineAudioFiles(bookId);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var manifest = Path.Combine(AppPaths.OfflineAudio, bookId, "audio.json");
            if (!File.Exists(manifest)) return map;
            // A manifest that deserialises to null is treated as empty, and the map stays empty.
            var m = JsonSerializer.Deserialize<AudioManifest>(File.ReadAllText(manifest), _json) ?? new AudioManifest();
            foreach (var item in m.Items)
            {
                // Without a URL there is no key to map, and without a file name there is no local
                // URL to build, so such items are skipped.
                if (!item.Downloaded || string.IsNullOrWhiteSpace(item.OriginalUrl) || string.IsNullOrWhiteSpace(item.FileName)) continue;
                var path = ResolveStoredAudioPath(bookId, item);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;

                // Do not bind local mp3 to the live filename. Otherwise the old server audio URL may be replaced
                // whenever the book manifest loads, even before the user presses play.
                var local = "https://cymezo-offline-audio.local/" + Uri.EscapeDataString(bookId) + "/" + Uri.EscapeDataString(item.FileName);
                AddAudioMap(map, item.OriginalUrl, local);
                // A missing resolved URL becomes "", which AddAudioMap ignores, so only the
                // original URL is mapped.
                AddAudioMap(map, item.ResolvedUrl ?? "", local);
            }
        }
        catch { }
        return map;
    }

    private static void AddAudioMap(Dictionary<string, string> map, string original, string localUrl)
    {
        if (string.IsNullOrWhiteSpace(original)) return;
        foreach (var key in new[] { original, NormalizeForJsMap(original, false), NormalizeForJsMap(original, true) })
        {
            if (IsSafeAudioKey(key) && !map.ContainsKey(key)) map[key] = localUrl;
        }
    }

    private static string NormalizeForJsMap(string url, bool removeQuery)
    {
        try
        {
            var b = new UriBuilder(url) { Fragment = "" };
            if (removeQuery) b.Query = "";
            return b.Uri.AbsoluteUri.TrimEnd('/');
        }
        catch { return (removeQuery ? url.Split('?')[0] : url).Split('#')[0].TrimEnd('/'); }
    }

    /// <summary>
    /// Keys are video ids, compared case-insensitively. When two packs map the same id, the pack
    /// enumerated first keeps it. If the OfflineVideos folder is missing, GetFiles throws and the
    /// catch returns an empty map.
    /// </summary>
    private Dictionary<string, string> BuildOfflineVideoMap(string bookId)
    {
        ClearOfflineVideoRuntimeCache();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Blank and duplicate prefixes are removed here, so VideoPrefixesForBook may yield
            // repeats.
            var prefixes = VideoPrefixesForBook(bookId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Do not extract videos when the book opens.  A protected .ppvpack may contain many
            // untouched videos; only the mappings are read here.
            foreach (var file in Directory.GetFiles(AppPaths.OfflineVideos, "*.ppvpack"))
            {
                var packId = Path.GetFileNameWithoutExtension(file);
                // The match works in both directions: pack "a1-wb" matches prefix "a1", and pack
                // "a1" matches prefix "a1-wb".
                if (!prefixes.Any(p => packId.StartsWith(p, StringComparison.OrdinalIgnoreCase) || p.StartsWith(packId, StringComparison.OrdinalIgnoreCase))) continue;
                // Read only the vimeoId → entry mapping from the protected pack.
                // The video entries are not extracted or decrypted here.
                foreach (var kv in ReadVideoEntriesFromProtectedPack(file, packId)) if (!map.ContainsKey(kv.Key)) map[kv.Key] = kv.Value;
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Gathers the id and, when the package exists, its manifest id, title and type, the effective
    /// type, and the online meta type and role. The joined text is then tested against a workbook
    /// pattern. If reading the package or meta fails, only the id is tested.
    /// </summary>
    private bool IsWorkbookLikeBook(string bookId)
    {
        var parts = new List<string> { bookId ?? "" };
        try
        {
            var pkg = Path.Combine(AppPaths.Books, bookId + ".ppbook");
            if (File.Exists(pkg))
            {
                var m = ReadBookManifest(pkg);
                var meta = ReadOnlineBookMeta();
                parts.Add(m.BookId ?? "");
                parts.Add(m.BookTitle ?? "");
                parts.Add(m.BookType ?? "");
                parts.Add(EffectiveBookType(m, meta));
                parts.Add(MetaString(meta, m.BookId ?? bookId ?? "", "type"));
                parts.Add(MetaString(meta, m.BookId ?? bookId ?? "", "role"));
            }
        }
        catch { }
        // "wb" counts only as a whole token bounded by whitespace, '_', '-' or the string ends, so
        // "a1-wb" matches and "a1-wbx" does not. The other words match anywhere, so a title
        // containing "Practice" also counts.
        return System.Text.RegularExpressions.Regex.IsMatch(string.Join(" ", parts).ToLowerInvariant(), @"(^|[\s_\-])wb($|[\s_\-])|workbook|answer|teacher|practice|activity", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// A lazy iterator. The order matters because BuildOfflineVideoMap lets earlier packs win.
    /// </summary>
    private IEnumerable<string> VideoPrefixesForBook(string bookId)
    {
        // Important: a workbook (e.g. a1-wb / b1-wb) shares the same entitlement as its reader,
        // but its own .ppvpack contains workbook videos. The exact bookId prefix must
        // stay first.
        yield return bookId;

        // Only fallbacks when the selected ID is NOT a WB/workbook package.
        // Otherwise a1-wb or b1-wb would try to read a1/b1 packs,
        // which do not contain workbook videos.
        if (IsWorkbookLikeBook(bookId)) yield break;
        // For a non-workbook such as "b1-reader", the sequence is "b1-reader", then its licence
        // target id, then "b1".
        var target = LicenceTargetForBook(bookId);
        yield return target.Id;

        // The trailing segment is dropped only when there are at least two '-'-separated parts, so
        // a plain id adds nothing here.
        var parts = bookId.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2) yield return string.Join('-', parts.Take(parts.Length - 1));
    }

    /// <summary>
    /// Collects (video id, entry) pairs for one pack without extracting or decrypting video data.
    /// </summary>
    private IEnumerable<KeyValuePair<string, string>> ReadVideoEntriesFromProtectedPack(string packFile, string packId)
    {
        var result = new List<KeyValuePair<string, string>>();
        // AddVideoPackUrl does the work; this pack's file and id reach it through its state.
        void AddVideoEntryKey(string id, string rel, List<KeyValuePair<string, string>> result)
        {
            // A fresh state is built for every entry, carrying this pack's file, id and the shared
            // result list.
            var state = new VideoPackUrlState { owner = this, packFile = packFile, packId = packId, result = result };
            AddVideoPackUrl(id, rel, ref state);
        }
        // PPVPACK2 is tried first.
        if (ProtectedVideoPack2Reader.IsPpVideoPack2(packFile))
            return ProtectedVideoPack2Reader.EnumerateMappings(packFile, packId, ReadEmbeddedPrivateKeyPem);

        try
        {
            // The protected zip is opened through OpenProtectedVideoZipArchive, and
            // MapVideoPackEntries feeds each pair to AddVideoEntryKey.
            using var zip = OpenProtectedVideoZipArchive(packFile, packId);
            MapVideoPackEntries(zip, (id, rel) => AddVideoEntryKey(id, rel, result));
        }
        catch
        {
            // Return whatever mappings were read before a malformed/timeout edge case.
        }
        return result;
    }

    /// <summary>
    /// The mapping rules of a video pack ZIP, however the pack is wrapped: each manifest item and
    /// each digit-named .mp4 is handed to add as (video id, entry path).
    /// </summary>
    private static void MapVideoPackEntries(ZipArchive zip, Action<string, string> add)
    {
        var manifest = zip.GetEntry("manifest.json");
        if (manifest == null)
        {
            // Falls back to a search over normalised entry paths, compared case-insensitively,
            // when the exact name lookup misses.
            manifest = zip.Entries.FirstOrDefault(e => string.Equals(NormalizeZipEntryPath(e.FullName), "manifest.json", StringComparison.OrdinalIgnoreCase));
        }
        if (manifest != null)
        {
            using var ms = manifest.Open();
            using var doc = JsonDocument.Parse(ms);
            // Both "videos" and "items" arrays are read when present, so a manifest with both
            // contributes items from each.
            foreach (var arr in new[] { "videos", "items" })
            {
                if (doc.RootElement.TryGetProperty(arr, out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var it in items.EnumerateArray())
                    {
                        var vimeoId = FirstJsonString(it, "vimeoId", "videoId", "id", "vimeo", "sourceId");
                        var entry = FirstJsonString(it, "entry", "file", "path", "src", "mp4", "fileName", "localFile");
                        // When an item has no id property, the id is taken from a 6–12 digit run
                        // in the entry path, if one exists.
                        if (string.IsNullOrWhiteSpace(vimeoId)) vimeoId = ExtractDigits(entry);
                        add(vimeoId, entry);
                        if (!string.IsNullOrWhiteSpace(entry)) add(vimeoId, "videos/" + Path.GetFileName(entry));
                    }
                }
            }
        }

        // A second pass maps every .mp4 whose name contains a 6–12 digit run, so packs without a
        // manifest still map. Pairs already given by the manifest are passed to add again.
        foreach (var e in zip.Entries)
        {
            var full = NormalizeZipEntryPath(e.FullName);
            if (!full.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) continue;
            var vimeoId = ExtractDigits(Path.GetFileNameWithoutExtension(full));
            if (!string.IsNullOrWhiteSpace(vimeoId)) add(vimeoId, full);
        }
    }

    /// <summary>
    /// Returns the first listed property that is a string or a number; a number is returned as its
    /// JSON text. Properties of other kinds are skipped and the next name is tried. A non-object
    /// input returns "".
    /// </summary>
    private static string FirstJsonString(JsonElement e, params string[] names)
    {
        if (e.ValueKind != JsonValueKind.Object) return "";
        foreach (var n in names)
        {
            if (e.TryGetProperty(n, out var v))
            {
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                if (v.ValueKind == JsonValueKind.Number) return v.ToString();
            }
        }
        return "";
    }

    private static string ExtractDigits(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Takes the first run of 6 to 12 digits. For example, "v12345" gives "" (only five
        // digits), and "1234567890123" gives its first twelve digits.
        var m = System.Text.RegularExpressions.Regex.Match(s, @"\d{6,12}");
        return m.Success ? m.Value : "";
    }

    /// <summary>
    /// Returns the runtime folder for a book and decrypts it on first use. An existing index.html
    /// counts as a finished extraction and skips decryption. A missing package throws.
    /// </summary>
    public string ExtractBook(string bookId)
    {
        var package = Path.Combine(AppPaths.Books, bookId + ".ppbook");
        if (!File.Exists(package)) throw new FileNotFoundException("Book package was not found.");
        var outDir = Path.Combine(AppPaths.Runtime, bookId);
        if (File.Exists(Path.Combine(outDir, "index.html"))) return outDir;
        Directory.CreateDirectory(outDir);
        DecryptBookToFolder(package, outDir);
        return outDir;
    }

    /// <summary>
    /// Reads the four package entries, unwraps the AES key with the embedded RSA private key, and
    /// decrypts the payload with AES-GCM. A bad tag makes Decrypt throw before anything touches
    /// outDir. The plaintext zip is written to a uniquely named temp file and deleted in the
    /// finally block, even when extraction fails.
    /// </summary>
    private void DecryptBookToFolder(string file, string outDir)
    {
        using var z = ZipFile.OpenRead(file);
        byte[] Read(string n)
        {
            // A missing entry throws with the entry's name, which stops the whole decryption.
            using var s = (z.GetEntry(n) ?? throw new InvalidOperationException("Missing package item: " + n)).Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        var encrypted = Read("content/payload.enc");
        var wrapped = Read("content/wrapped-key.bin");
        var iv = Read("content/iv.bin");
        var tag = Read("content/auth-tag.bin");
        var pem = ReadEmbeddedPrivateKeyPem();
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        var key = rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
        var plain = new byte[encrypted.Length];
        // The 16-byte tag size must match the length of auth-tag.bin, or Decrypt throws.
        using (var aes = new AesGcm(key, 16))
            aes.Decrypt(iv, encrypted, tag, plain);
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        File.WriteAllBytes(zip, plain);
        try
        {
            // The folder is recreated empty so files from an earlier extraction do not mix with
            // this one.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
            Directory.CreateDirectory(outDir);
            ZipFile.ExtractToDirectory(zip, outDir, true);
        }
        finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>
    /// The caller gets ids trimmed and de-duplicated case-insensitively, in first-seen order, so
    /// bookId is always tried first. A blank bookId yields nothing.
    /// </summary>
    private IEnumerable<string> GamePackageCandidateIds(string bookId)
    {
        var candidates = new List<string> { bookId };

        // Workbooks are stricter: each WB has its own book package and its own game
        // package. Never fall back to the reader's package.
        if (IsWorkbookLikeBook(bookId))
        {
            foreach (var id in candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)) yield return id;
            yield break;
        }
        // For non-workbooks, the entitlement, subject, meta and inferred ids are added from the
        // book's manifest. If reading fails, only bookId remains.
        try
        {
            var pkg = Path.Combine(AppPaths.Books, bookId + ".ppbook");
            if (File.Exists(pkg))
            {
                var m = ReadBookManifest(pkg);
                var meta = ReadOnlineBookMeta();
                candidates.Add(EffectiveEntitlementId(m, meta));
                candidates.Add(EffectiveSubjectId(m, meta));
                candidates.Add(MetaString(meta, m.BookId, "entitlementId"));
                candidates.Add(MetaString(meta, m.BookId, "subjectId"));
                candidates.Add(InferEntitlementIdFromBookId(m.BookId));
            }
        }
        catch { }
        foreach (var id in candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)) yield return id;
    }

    /// <summary>
    /// Candidate ids are tried as exact file names in order first. After that, every package is
    /// scanned in path order and matched by its manifest BookId, then by its file name.
    /// </summary>
    private string? FindGamesPackageForBook(string bookId)
    {
        if (string.IsNullOrWhiteSpace(bookId)) return null;
        // The folder is created so that GetFiles below cannot throw on a fresh install.
        Directory.CreateDirectory(AppPaths.Games);
        var candidates = GamePackageCandidateIds(bookId).ToList();

        // Preferred exact filenames first.
        foreach (var id in candidates)
        {
            var exact = Path.Combine(AppPaths.Games, id + ".ppgames");
            if (File.Exists(exact)) return exact;
        }

        // Fallback: inspect manifest bookId and file name. This finds packages whose file was renamed
        // while still being based on the same subject id.
        foreach (var file in Directory.GetFiles(AppPaths.Games, "*.ppgames").OrderBy(x => x))
        {
            try
            {
                var gm = ReadGamesManifest(file);
                if (candidates.Any(id => string.Equals(id, gm.BookId, StringComparison.OrdinalIgnoreCase))) return file;
                var nameBase = Path.GetFileNameWithoutExtension(file);
                if (candidates.Any(id => string.Equals(id, nameBase, StringComparison.OrdinalIgnoreCase))) return file;
            }
            catch { }
        }
        return null;
    }

    public object ListGamesForBook(string bookId)
    {
        if (string.IsNullOrWhiteSpace(bookId)) return new { ok = false, message = "Book ID is missing." };
        // An inactive book returns its status instead of a list. Status is evaluated again to fill
        // that reply.
        if (!IsActiveObject(Status(bookId))) return new { ok = false, expired = true, status = Status(bookId) };
        var file = FindGamesPackageForBook(bookId);
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return new { ok = false, message = "No games package is imported for this book." };
        try
        {
            var manifest = ReadGamesManifest(file);
            // gameId uses the same FirstNonEmpty expression, with a 1-based "game_<n>" default, as
            // LaunchGame. So an id listed here is matched there.
            var games = manifest.Games.Select((g, i) => new
            {
                gameId = FirstNonEmpty(g.GameId, g.Id, g.Title, "game_" + (i + 1)),
                title = FirstNonEmpty(g.Title, g.GameId, g.Id, "Game " + (i + 1)),
                folder = g.Folder ?? "",
                entryExe = g.EntryExe ?? ""
            }).ToArray();
            return new { ok = true, bookId, games };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>
    /// Extracts the games package if needed and picks the first game whose derived id, Id or GameId
    /// equals gameId, ignoring case. It then starts the executable. Every failure is returned as
    /// ok=false with the exception message.
    /// </summary>
    public object LaunchGame(string bookId, string gameId)
    {
        if (string.IsNullOrWhiteSpace(bookId)) return new { ok = false, message = "Book ID is missing." };
        if (!IsActiveObject(Status(bookId))) return new { ok = false, expired = true, status = Status(bookId) };
        try
        {
            var (dir, manifest) = ExtractGamesIfNeeded(bookId);
            var game = manifest.Games.Where((g, i) => string.Equals(FirstNonEmpty(g.GameId, g.Id, g.Title, "game_" + (i + 1)), gameId, StringComparison.OrdinalIgnoreCase) ||
                                                          string.Equals(g.Id, gameId, StringComparison.OrdinalIgnoreCase) ||
                                                          string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (game == null) throw new InvalidOperationException("Game was not found inside the package.");
            var entry = game.EntryExe ?? "";
            if (string.IsNullOrWhiteSpace(entry)) throw new InvalidOperationException("Game entry EXE is missing.");
            var folder = game.Folder ?? "";
            var exePath = Path.Combine(dir, folder, entry);
            // If folder/entry is not where the manifest says, the whole extraction is searched for
            // a file named entry, and the first hit is used.
            if (!File.Exists(exePath))
            {
                var found = Directory.GetFiles(dir, entry, SearchOption.AllDirectories);
                if (found.Length > 0) exePath = found[0];
            }
            if (!File.Exists(exePath)) throw new FileNotFoundException("Game EXE was not found: " + entry);
            // The working directory is the executable's own folder, falling back to the extraction
            // root.
            Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) ?? dir, UseShellExecute = true });
            return new { ok = true };
        }
        catch (Exception ex) { return new { ok = false, message = ex.Message }; }
    }

    /// <summary>
    /// The marker holds a SHA-256 of the serialised manifest plus the package's last-write ticks. A
    /// matching marker reuses the folder; a changed manifest or a re-copied package forces a fresh
    /// extraction.
    /// </summary>
    private (string dir, GameManifest manifest) ExtractGamesIfNeeded(string bookId)
    {
        var file = FindGamesPackageForBook(bookId);
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) throw new FileNotFoundException("No games package is imported for this book.");
        var manifest = ReadGamesManifest(file);
        var outDir = Path.Combine(AppPaths.GameRuntime, bookId);
        var markerPath = Path.Combine(outDir, ".manifest-sha256");
        var manifestJson = JsonSerializer.Serialize(manifest, _json) + "|" + File.GetLastWriteTimeUtc(file).Ticks;
        var hash = AppPaths.Sha256(Encoding.UTF8.GetBytes(manifestJson));
        if (File.Exists(markerPath) && File.ReadAllText(markerPath) == hash) return (outDir, manifest);
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        DecryptContainerToFolder(file, outDir);
        // The marker is written only after extraction succeeds, so an interrupted run leaves no
        // marker and is redone next time.
        File.WriteAllText(markerPath, hash);
        return (outDir, manifest);
    }

    /// <summary>
    /// Uses the same container format as DecryptBookToFolder. It does not clear outDir itself;
    /// ExtractGamesIfNeeded does that first. Existing files are overwritten.
    /// </summary>
    private void DecryptContainerToFolder(string file, string outDir)
    {
        using var z = ZipFile.OpenRead(file);
        byte[] Read(string n)
        {
            using var s = (z.GetEntry(n) ?? throw new InvalidOperationException("Missing package item: " + n)).Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        var encrypted = Read("content/payload.enc");
        var wrapped = Read("content/wrapped-key.bin");
        var iv = Read("content/iv.bin");
        var tag = Read("content/auth-tag.bin");
        var pem = ReadEmbeddedPrivateKeyPem();
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        var key = rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
        var plain = new byte[encrypted.Length];
        using (var aes = new AesGcm(key, 16))
            aes.Decrypt(iv, encrypted, tag, plain);
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        File.WriteAllBytes(zip, plain);
        try { ZipFile.ExtractToDirectory(zip, outDir, true); }
        finally { try { File.Delete(zip); } catch { } }
    }

    private static void RemoveExtraMaterialsMetaForBook(string bookId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(bookId)) return;
            var metaPath = Path.Combine(AppPaths.AppData, "extra_materials_meta.json");
            if (!File.Exists(metaPath)) return;
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
            var meta = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(metaPath), opts) ?? new Dictionary<string, JsonElement>();
            // The file is rewritten only when the key was present. The key is matched by the
            // deserialised dictionary's comparer, not case-insensitively.
            if (meta.Remove(bookId))
                File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, opts));
        }
        catch { }
    }

    /// <summary>
    /// Returns true when any other installed book's licence target, id, subject or entitlement
    /// equals targetId. Unreadable packages are skipped, and any outer failure returns false.
    /// </summary>
    private bool HasOtherLocalBooksForTarget(string targetId, string excludingBookId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(targetId)) return false;
            Directory.CreateDirectory(AppPaths.Books);
            foreach (var file in Directory.GetFiles(AppPaths.Books, "*.ppbook"))
            {
                try
                {
                    var m = ReadBookManifest(file);
                    if (string.IsNullOrWhiteSpace(m.BookId)) continue;
                    if (string.Equals(m.BookId, excludingBookId, StringComparison.OrdinalIgnoreCase)) continue;
                    var target = LicenceTargetForBook(m.BookId).Id;
                    if (string.Equals(target, targetId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(m.BookId, targetId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(m.SubjectId, targetId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(m.EntitlementId, targetId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Each deletion sits in its own try, so one failure does not stop the rest. The call always
    /// returns ok=true once the id is non-blank.
    /// </summary>
    public object RemoveBook(string bookId, bool removeLicence)
    {
        if (string.IsNullOrWhiteSpace(bookId)) return new { ok = false, message = "Book ID is missing." };
        var licenceTarget = LicenceTargetForBook(bookId);
        LicenceDiagLine($"RemoveBook REQUEST bookId={bookId} targetId={licenceTarget.Id} removeLocalAccessCache={removeLicence}");
        try { WriteLicenceDiagnostic("before-remove-book"); } catch { }
        try { File.Delete(Path.Combine(AppPaths.Books, bookId + ".ppbook")); } catch { }
        try { File.Delete(Path.Combine(AppPaths.Games, bookId + ".ppgames")); } catch { }
        // Also removes a games package found through a manifest or subject match, unless another
        // installed book still finds the same package.
        try { var extra = FindGamesPackageForBook(bookId); if (!string.IsNullOrWhiteSpace(extra) && !Directory.GetFiles(AppPaths.Books, "*.ppbook").Any(f => string.Equals(FindGamesPackageForBook(Path.GetFileNameWithoutExtension(f)), extra, StringComparison.OrdinalIgnoreCase))) File.Delete(extra); } catch { }
        try { Directory.Delete(Path.Combine(AppPaths.Runtime, bookId), true); } catch { }
        try { Directory.Delete(Path.Combine(AppPaths.GameRuntime, bookId), true); } catch { }
        try { Directory.Delete(Path.Combine(AppPaths.OfflineAudio, bookId), true); } catch { }
        // This runs after the book package is deleted, so the removed book no longer counts as
        // installed in DeleteVideoPacksForPrefix.
        DeleteVideoPacksForPrefix(bookId);
        // The entitlement's video packs are deleted too, but DeleteVideoPacksForPrefix keeps them
        // while another installed book of the entitlement remains.
        if (!string.Equals(licenceTarget.Id, bookId, StringComparison.OrdinalIgnoreCase))
            DeleteVideoPacksForPrefix(licenceTarget.Id);
        RemoveOnlineMeta(bookId);
        RemoveExtraMaterialsMetaForBook(bookId);
        if (removeLicence)
        {
            // Shared target licence files are only cleared when
            // no other local book still belongs to the same entitlement/subject.
            var hasSiblings = HasOtherLocalBooksForTarget(licenceTarget.Id, bookId);

            // The book's own licence files are always cleared. The shared target files are cleared
            // only when no sibling book remains.
            DeleteLicenceFilesForTarget(bookId, true);
            if (!hasSiblings)
                DeleteLicenceFilesForTarget(licenceTarget.Id, true);

            // Write removed markers so stale cached state cannot keep the removed book visible.
            WriteRevokedMarker(bookId, "needsOnlineVerification");
            WriteOnlineVerificationMarker(bookId, licenceTarget.Id);
            WriteRemovedBookGate(bookId, licenceTarget.Id);
            LicenceDiagLine($"RemoveBook LOCAL_CACHE_REMOVED bookId={bookId} targetId={licenceTarget.Id} siblings={hasSiblings} removedBookGate=written");
            try { WriteLicenceDiagnostic("after-remove-book-local-cache-cleared"); } catch { }
        }
        else
        {
            LicenceDiagLine($"RemoveBook FILES_ONLY bookId={bookId} targetId={licenceTarget.Id} removeLocalAccessCache=false");
            try { WriteLicenceDiagnostic("after-remove-book-files-only"); } catch { }
        }
        return new { ok = true };
    }

    /// <summary>
    /// Removes every local book tied to the entitlement, then the entitlement's licence files if
    /// asked, then any packs under its prefix.
    /// </summary>
    public object RemoveSubject(string entitlementId, bool removeLicence)
    {
        var ent = (entitlementId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(ent)) return new { ok = false, message = "Subject licence ID was not found." };

        // Remove by entitlement/subject, not by one selected bookId,
        // so no offline content of the subject's other books is left behind.
        var ids = ListLocalBookIdsForSubject(ent).ToList();
        foreach (var bookId in ids)
            RemoveBook(bookId, removeLicence);

        if (removeLicence)
            DeleteLicenceFilesForTarget(ent, true);

        // Also remove any stray packs under the entitlement id itself.
        DeleteVideoPacksForPrefix(ent);
        return new { ok = true, removedBooks = ids.Count, entitlementId = ent };
    }

    /// <summary>
    /// Yields the manifest BookId, not the file name, of each package whose licence target, id,
    /// subject or entitlement equals ent. Unreadable packages are skipped.
    /// </summary>
    private IEnumerable<string> ListLocalBookIdsForSubject(string ent)
    {
        Directory.CreateDirectory(AppPaths.Books);
        foreach (var file in Directory.GetFiles(AppPaths.Books, "*.ppbook"))
        {
            BookManifest? m = null;
            try { m = ReadBookManifest(file); } catch { }
            if (m == null) continue;
            if (string.Equals(LicenceTargetForBook(m.BookId).Id, ent, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.BookId, ent, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.SubjectId, ent, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.EntitlementId, ent, StringComparison.OrdinalIgnoreCase))
                yield return m.BookId;
        }
    }

    /// <summary>
    /// A pack belongs to the prefix when its name and the prefix start with each other. It is kept
    /// when an installed book id or licence target matches it that way and is at least as close in
    /// length. Removing "a1" with "a1-wb" installed: pack "a1-wb" has distance 3 to the prefix but
    /// 0 to "a1-wb", so it is kept. Pack "a1" has distance 0 to the prefix but 3 to "a1-wb", so it
    /// is deleted. Ties keep the pack.
    /// </summary>
    private void DeleteVideoPacksForPrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix)) return;
        try
        {
            // The installed list is built from package file names, each paired with its licence
            // target id.
            var installed = Directory.GetFiles(AppPaths.Books, "*.ppbook").Select(Path.GetFileNameWithoutExtension).SelectMany(b => new[] { b, LicenceTargetForBook(b).Id }).ToList();
            foreach (var file in Directory.GetFiles(AppPaths.OfflineVideos, "*.ppvpack"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var belongsToPrefix =
                    name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    prefix.StartsWith(name, StringComparison.OrdinalIgnoreCase);
                // A pack whose name is as near to another installed book's id or licence target is
                // that book's ("a1-wb" stays when "a1" is removed, "a1" when "a1-wb" is, and the
                // entitlement's packs while a book of it remains).
                if (installed.Any(b => (name.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(name, StringComparison.OrdinalIgnoreCase)) && Math.Abs(b.Length - name.Length) <= Math.Abs(prefix.Length - name.Length))) belongsToPrefix = false;
                if (belongsToPrefix) File.Delete(file);
            }
        }
        catch { }
    }

    private void RemoveOnlineMeta(string bookId)
    {
        try
        {
            var metaFile = Path.Combine(AppPaths.AppData, "online_book_meta.json");
            if (!File.Exists(metaFile)) return;
            var all = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(metaFile), _json) ?? new Dictionary<string, JsonElement>();
            // The file is rewritten indented only when the key was removed. The dictionary keys
            // keep their deserialised comparer.
            if (all.Remove(bookId)) File.WriteAllText(metaFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// This only builds the path; nothing here creates the Logs folder or the file.
    /// </summary>
    public string InteractiveDebugLogPath => Path.Combine(AppPaths.Logs, "interactive_debug.log");
}
