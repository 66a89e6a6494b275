/*
 * Reads the manifest.json inside zip-based book and games packages, builds the book list shown to
 * the user from those manifests merged with a locally cached catalog file, and imports packages
 * into app folders. Book metadata is resolved by taking the first non-blank value from a chain of
 * sources: manifest fields, then entries in online_book_meta.json keyed by book id, then ids
 * inferred from the book id. ReconcileAllImportsWithCatalog writes that meta file, while
 * ListBooks, InstalledLicenceTargetIds and the Effective* helpers read it. The set of installed
 * targets built from book packages decides which cached licence files are pruned, and a second
 * routine deletes licence files for inactive targets whose reason marks them unsafe. The last
 * helpers decide whether an online catalog item may carry a video pack or another student-only
 * attachment.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroRen
{
    public sealed partial class PackageService
    {
        private readonly string _root;
        /// <summary>
        /// Case-insensitive property matching lets manifest and meta JSON use any casing of the
        /// model's property names; the same options object is reused for every read.
        /// </summary>
        private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
        private const string ProtectedVideoMagic = "PPVID1";
        /// <summary>
        /// 512 * 1024 = 524,288 bytes; the long suffixes keep the product in 64-bit arithmetic.
        /// </summary>
        private const long LicenceDiagMaxBytes = 512L * 1024L;
        private const string ProtectedAudioMagic = "PPAUD1";
        public PackageService(string root) { _root = root; }
        /// <summary>
        /// Opens the package as a zip archive and rejects it unless it holds a manifest.json that
        /// deserializes and whose Format equals the book format name, ignoring case. File is set to
        /// the package path after reading, so callers get back where the manifest came from; the
        /// archive is closed on return.
        /// </summary>
        public BookManifest ReadBookManifest(string file)
        {
            using var z = ZipFile.OpenRead(file);
            var e = z.GetEntry("manifest.json") ?? throw new InvalidOperationException("Missing manifest.json");
            using var s = e.Open();
            var m = JsonSerializer.Deserialize<BookManifest>(s, _json) ?? throw new InvalidOperationException("Invalid manifest.json");
            if (!string.Equals(m.Format, "CymeZoProtectedBook", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsupported book package format.");
            m.File = file;
            return m;
        }
        /// <summary>
        /// Same checks as ReadBookManifest but against the games format name; unlike the book
        /// reader it does not record the source path on the result.
        /// </summary>
        public GameManifest ReadGamesManifest(string file)
        {
            using var z = ZipFile.OpenRead(file);
            var e = z.GetEntry("manifest.json") ?? throw new InvalidOperationException("Missing manifest.json");
            using var s = e.Open();
            var m = JsonSerializer.Deserialize<GameManifest>(s, _json) ?? throw new InvalidOperationException("Invalid manifest.json");
            if (!string.Equals(m.Format, "CymeZoProtectedGames", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsupported games package format.");
            return m;
        }

        /// <summary>
        /// Loads the cached catalog metadata as a map from book id to a JSON object. A missing
        /// file, an unreadable file or malformed JSON each yield an empty map, so callers see no
        /// exception and fall through to their other sources.
        /// </summary>
        private Dictionary<string, JsonElement> ReadOnlineBookMeta()
        {
            try
            {
                var metaPath = Path.Combine(AppPaths.AppData, "online_book_meta.json");
                if (!File.Exists(metaPath)) return new Dictionary<string, JsonElement>();
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(metaPath), _json) ?? new Dictionary<string, JsonElement>();
            }
            catch { return new Dictionary<string, JsonElement>(); }
        }
        /// <summary>
        /// Returns "" unless the book id has an entry that is a JSON object with the named
        /// property. Property lookup is case-sensitive, and GetString throws for numbers, booleans
        /// or objects, which the catch also turns into ""; a JSON null gives null and so "".
        /// </summary>
        private static string MetaString(Dictionary<string, JsonElement> meta, string bookId, string name)
        {
            try
            {
                if (meta.TryGetValue(bookId, out var e) && e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)) return v.GetString() ?? "";
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Returns the first argument with any non-whitespace character, trimmed; for example (" ",
        /// null, " A7 ") gives "A7". With no usable value the result is "".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return "";
        }

        /// <summary>
        /// Strips a trailing book-role suffix from the id. Example: "MATH7-SB" gives "MATH7";
        /// "AB-C-WB" gives "AB-C" because the lazy group grows until the rest is exactly "-WB" at
        /// the end. A prefix shorter than three characters, such as "XY-SB", or an id without a
        /// listed suffix gives "".
        /// </summary>
        private static string InferEntitlementIdFromBookId(string bookId)
        {
            var id = (bookId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id)) return "";
            var m = System.Text.RegularExpressions.Regex.Match(id, @"^(.+?)-(SB|WB|TB|AB|PB|STUDENT|WORKBOOK|TEACHER|ANSWER|ANSWERS)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success || m.Groups[1].Value.Length < 3) return "";
            return m.Groups[1].Value.Trim();
        }
        /// <summary>
        /// Reads the meta file anew on every call; the Effective* helpers instead accept a
        /// preloaded map so several lookups share one disk read.
        /// </summary>
        private string OnlineMetaString(string bookId, string name) => MetaString(ReadOnlineBookMeta(), bookId, name);
        /// <summary>
        /// Priority order: the manifest's own entitlement id, five meta aliases, the manifest
        /// subject id, the meta subject id, and last the id inferred from the book id. When meta is
        /// null the file is read here.
        /// </summary>
        private string EffectiveEntitlementId(BookManifest m, Dictionary<string, JsonElement>? meta = null)
        {
            meta ??= ReadOnlineBookMeta();
            return FirstNonEmpty(
                m.EntitlementId,
                MetaString(meta, m.BookId, "entitlementId"),
                MetaString(meta, m.BookId, "licenceId"),
                MetaString(meta, m.BookId, "licenseId"),
                MetaString(meta, m.BookId, "licence"),
                MetaString(meta, m.BookId, "license"),
                m.SubjectId,
                MetaString(meta, m.BookId, "subjectId"),
                InferEntitlementIdFromBookId(m.BookId)
            );
        }
        /// <summary>
        /// The same map is passed into EffectiveEntitlementId, so the whole chain stays on one file
        /// read; the entitlement fallback gives a book with no subject id a value whenever any
        /// entitlement source exists.
        /// </summary>
        private string EffectiveSubjectId(BookManifest m, Dictionary<string, JsonElement>? meta = null)
        {
            meta ??= ReadOnlineBookMeta();
            return FirstNonEmpty(m.SubjectId, MetaString(meta, m.BookId, "subjectId"), EffectiveEntitlementId(m, meta));
        }
        /// <summary>
        /// Falls back to the entitlement id last, so a book with no title data still gets a
        /// non-empty subject title whenever any entitlement source exists.
        /// </summary>
        private string EffectiveSubjectTitle(BookManifest m, Dictionary<string, JsonElement>? meta = null)
        {
            meta ??= ReadOnlineBookMeta();
            return FirstNonEmpty(m.SubjectTitle, MetaString(meta, m.BookId, "subjectTitle"), MetaString(meta, m.BookId, "title"), EffectiveEntitlementId(m, meta));
        }
        /// <summary>
        /// Unlike the subject helpers there is no id-based fallback, so this can return "".
        /// </summary>
        private string EffectiveBookType(BookManifest m, Dictionary<string, JsonElement>? meta = null)
        {
            meta ??= ReadOnlineBookMeta();
            return FirstNonEmpty(m.BookType, MetaString(meta, m.BookId, "bookType"), MetaString(meta, m.BookId, "type"));
        }

        /// <summary>
        /// Builds one anonymous object per readable .ppbook in the books folder, creating the
        /// folder first so GetFiles does not fail on a fresh install. The meta file is read once
        /// and shared by every lookup. A package whose manifest cannot be read, or any other
        /// failure for one file, is skipped silently rather than aborting the list.
        /// </summary>
        public List<object> ListBooks()
        {
            LicenceDiagLine("ListBooks called");
            var list = new List<object>();
            var online = ReadOnlineBookMeta();
            Directory.CreateDirectory(AppPaths.Books);
            foreach (var f in Directory.GetFiles(AppPaths.Books, "*.ppbook"))
            {
                try
                {
                    var m = ReadBookManifest(f);
                    var games = FindGamesPackageForBook(m.BookId);
                    // The cover URL prefers an image unpacked under the runtime folder, then
                    // manifest URLs, then the URL stored from the catalog.
                    var cover = FirstNonEmpty(LocalRuntimeCoverUrl(m.BookId), m.CoverUrl, m.ImageUrl, MetaString(online, m.BookId, "coverUrl"));
                    var coverPath = FirstNonEmpty(m.CoverPath, m.Cover, m.ImagePath, MetaString(online, m.BookId, "coverPath"));
                    var effectiveEntitlementId = EffectiveEntitlementId(m, online);
                    var effectiveSubjectId = EffectiveSubjectId(m, online);
                    var effectiveSubjectTitle = EffectiveSubjectTitle(m, online);
                    var effectiveBookType = EffectiveBookType(m, online);
                    // Series and level come only from the meta file, trying the alias keys in the
                    // order given.
                    var effectiveSeries = FirstNonEmpty(MetaString(online,m.BookId,"series"), MetaString(online,m.BookId,"seriesTitle"), MetaString(online,m.BookId,"mainSubject"), MetaString(online,m.BookId,"course"));
                    var effectiveLevel = FirstNonEmpty(MetaString(online,m.BookId,"levelTitle"), MetaString(online,m.BookId,"levelName"), MetaString(online,m.BookId,"level"), MetaString(online,m.BookId,"levelId"));
                    list.Add(new {
                        bookId = m.BookId,
                        bookTitle = string.IsNullOrWhiteSpace(m.BookTitle)?m.BookId:m.BookTitle,
                        entitlementId = effectiveEntitlementId,
                        subjectTitle = effectiveSubjectTitle,
                        subjectId = effectiveSubjectId,
                        bookType = effectiveBookType,
                        series = effectiveSeries,
                        level = effectiveLevel,
                        coverUrl = cover,
                        coverPath = coverPath,
                        filename = f,
                        hasGames = !string.IsNullOrWhiteSpace(games),
                        gamesFilename = string.IsNullOrWhiteSpace(games)?"":Path.GetFileNameWithoutExtension(games)
                    });
                }
                catch { }
            }
            // The list holds anonymous objects, so the sort key is read back through reflection on
            // the bookTitle property; string keys are ordered by the default culture-sensitive
            // comparer.
            var result = list.OrderBy(x => x.GetType().GetProperty("bookTitle")?.GetValue(x)?.ToString()).ToList();
            // The diagnostic is best-effort; its failure never changes the returned list.
            try { WriteLicenceDiagnostic("ListBooks"); } catch {}
            return result;
        }

        /// <summary>
        /// Collects every id under which a licence could be filed for an installed book: raw
        /// manifest ids, the effective entitlement and subject ids, the inferred id and the first
        /// items of the two licence-target lookups. The set ignores case and entries are trimmed,
        /// so "Eng7" and " ENG7 " count once. The package folder is rescanned on each call and
        /// unreadable packages add nothing.
        /// </summary>
        public HashSet<string> InstalledLicenceTargetIds()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Directory.CreateDirectory(AppPaths.Books);
                var online = ReadOnlineBookMeta();
                foreach (var f in Directory.GetFiles(AppPaths.Books, "*.ppbook"))
                {
                    try
                    {
                        var m = ReadBookManifest(f);
                        Add(m.BookId); Add(m.SubjectId); Add(m.EntitlementId);
                        Add(EffectiveEntitlementId(m, online)); Add(EffectiveSubjectId(m, online));
                        Add(InferEntitlementIdFromBookId(m.BookId));
                        Add(LicenceTargetForBook(m.BookId).Item1);
                        Add(SchoolCodeEntitlementTargetForBook(m.BookId).Item1);
                        // C# allows a local function to be declared after its use; it drops blank
                        // values so they never become targets.
                        void Add(string? s)
                        {
                            if (!string.IsNullOrWhiteSpace(s)) set.Add(s.Trim());
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// The query is trimmed to match the trimmed set entries; each call rebuilds the full set
        /// by rescanning every package.
        /// </summary>
        public bool IsLicenceTargetInstalled(string targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId)) return false;
            return InstalledLicenceTargetIds().Contains(targetId.Trim());
        }

        /// <summary>
        /// Takes the file name without extension and cuts everything from the first "__school_"
        /// marker, ignoring case: "ENG7__school_X12.json" gives "ENG7", and "ENG7.json" also gives
        /// "ENG7".
        /// </summary>
        private static string LicenceFileTargetIdFromName(string file)
        {
            try
            {
                var n = Path.GetFileNameWithoutExtension(file) ?? string.Empty;
                var schoolMarker = n.IndexOf("__school_", StringComparison.OrdinalIgnoreCase);
                if (schoolMarker >= 0) n = n.Substring(0, schoolMarker);
                return n.Trim();
            }
            catch { return string.Empty; }
        }

        // Only prune local files for books that are no longer installed.
        public int PruneLicenceCacheForUninstalledTargets()
        {
            // A file survives when its name maps to an installed target or, failing that, when its
            // JSON bookId or sourceBookId is installed. If the file cannot be read or parsed, keep
            // stays false and the file is deleted. Per-file errors are logged and the loop
            // continues with the next file.
            int removed = 0;
            try
            {
                var installed = InstalledLicenceTargetIds();
                Directory.CreateDirectory(AppPaths.Licences);
                foreach (var f in Directory.GetFiles(AppPaths.Licences, "*.json"))
                {
                    try
                    {
                        var nameTarget = LicenceFileTargetIdFromName(f);
                        bool keep = !string.IsNullOrWhiteSpace(nameTarget) && installed.Contains(nameTarget);
                        if (!keep)
                        {
                            try
                            {
                                using var doc = JsonDocument.Parse(DeviceSecurity.ReadLicenceJson(f));
                                var bookId = doc.RootElement.TryGetProperty("bookId", out var b) ? b.GetString() ?? "" : "";
                                var sourceBookId = doc.RootElement.TryGetProperty("sourceBookId", out var s) ? s.GetString() ?? "" : "";
                                keep = (!string.IsNullOrWhiteSpace(bookId) && installed.Contains(bookId))
                                    || (!string.IsNullOrWhiteSpace(sourceBookId) && installed.Contains(sourceBookId));
                            }
                            catch { }
                        }
                        if (keep) continue;
                        File.Delete(f);
                        removed++;
                        LicenceDiagLine("PRUNE_UNINSTALLED_LOCAL_LICENCE deleted=" + Path.GetFileName(f));
                    }
                    catch (Exception ex)
                    {
                        LicenceDiagLine("PRUNE_UNINSTALLED_LOCAL_LICENCE_FAILED file=" + Path.GetFileName(f) + " error=" + ex.Message);
                    }
                }
            }
            catch { }
            // The summary line and diagnostic snapshot are written only when something was
            // actually deleted.
            if (removed > 0)
            {
                LicenceDiagLine($"PRUNE_UNINSTALLED_LOCAL_LICENCE_DONE removed={removed}");
                try { WriteLicenceDiagnostic("after-prune-uninstalled-local-licences"); } catch { }
            }
            return removed;
        }

        // Only deletes cache for explicit unsafe licence states.
        public int DeleteUnsafeLocalLicenceCache(string source)
        {
            // Only inactive targets whose reason, trimmed and lower-cased, is one of four fixed
            // values have their files removed; an active target or any other reason, including an
            // empty one, leaves files untouched. Both the target id and the book id are tried,
            // deduplicated ignoring case, so a target whose two ids are equal is processed once.
            // Each deletion and failure is logged with the caller's source label.
            int removed = 0;
            try
            {
                foreach (var st in ActivationVerificationTargets().ToList())
                {
                    var reason = (st.Reason ?? "").Trim().ToLowerInvariant();
                    bool unsafeState = reason == "wrongdevice" || reason == "wrongbook" || reason == "invalid" || reason == "localinvalid";
                    if (st.Active) continue;
                    if (!unsafeState) continue;
                    foreach (var targetId in new[] { st.TargetId, st.BookId }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        // The file list is copied with ToList before deleting, so the loop walks a
                        // fixed snapshot while files are removed.
                        foreach (var f in LicenceFilesForTarget(targetId).ToList())
                        {
                            try { File.Delete(f); removed++; LicenceDiagLine($"DELETE_UNSAFE_LOCAL_LICENCE source={source} reason={reason} target={targetId} file={Path.GetFileName(f)}"); }
                            catch (Exception ex) { LicenceDiagLine($"DELETE_UNSAFE_LOCAL_LICENCE_FAILED source={source} reason={reason} target={targetId} file={Path.GetFileName(f)} error={ex.Message}"); }
                        }
                    }
                }
            }
            catch (Exception ex) { LicenceDiagLine("DELETE_UNSAFE_LOCAL_LICENCE_SCAN_FAILED source=" + source + " error=" + ex.Message); }
            if (removed > 0)
            {
                LicenceDiagLine($"DELETE_UNSAFE_LOCAL_LICENCE_DONE source={source} removed={removed}");
                try { WriteLicenceDiagnostic("after-delete-unsafe-local-licences"); } catch { }
            }
            return removed;
        }

        /// <summary>
        /// Appends one line per call, prefixed with the local time in round-trip "O" format; the
        /// logs folder is created on demand and any I/O error is swallowed so logging never breaks
        /// a caller.
        /// </summary>
        public void CoverDiag(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(AppPaths.AppData, "logs"));
                var p = Path.Combine(AppPaths.AppData, "logs", "cover_debug.log");
                var line = DateTime.Now.ToString("O") + " | " + message + Environment.NewLine;
                File.AppendAllText(p, line);
            }
            catch { }
        }

        /// <summary>
        /// Looks in the runtime folder for the book id. Fixed candidates are checked in priority
        /// order, shot before cover, png before jpg, top level before files/ and mobile/; if none
        /// exists, a recursive search takes the first shot.* file, then the first cover.*. A hit is
        /// returned as an absolute file URI, and a miss or any failure gives "".
        /// </summary>
        private string LocalRuntimeCoverUrl(string bookId)
        {
            try
            {
                string d = Path.Combine(AppPaths.Runtime, bookId);
                if (!Directory.Exists(d)) return "";
                foreach (var rel in new[] { "shot.png", "shot.jpg", "cover.png", "cover.jpg", "files/shot.png", "files/shot.jpg", "mobile/shot.png", "mobile/shot.jpg" })
                {
                    // Candidates are written with '/' so one list serves every platform; it is
                    // swapped for the local separator before combining.
                    string p = Path.Combine(d, rel.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(p)) return new Uri(p).AbsoluteUri;
                }
                string found = Directory.GetFiles(d, "shot.*", SearchOption.AllDirectories).FirstOrDefault()
                            ?? Directory.GetFiles(d, "cover.*", SearchOption.AllDirectories).FirstOrDefault();
                return found == null ? "" : new Uri(found).AbsoluteUri;
            }
            catch { return ""; }
        }

        /// <summary>
        /// The package is validated by reading its manifest before copying, then stored as
        /// &lt;BookId&gt;.ppbook, overwriting an earlier copy of the same book. PathInsideFolder
        /// rejects a book id that would resolve outside the books folder.
        /// </summary>
        public object ImportBook(string file)
        {
            var m = ReadBookManifest(file);
            var target = PathInsideFolder(AppPaths.Books, m.BookId + ".ppbook");
            File.Copy(file, target, true);
            return new { ok = true, result = new { bookId = m.BookId, bookTitle = m.BookTitle, entitlementId = m.EntitlementId ?? "", subjectTitle = m.SubjectTitle ?? "" } };
        }
        /// <summary>
        /// Games packages are stored under the book id from their own manifest; the returned title
        /// falls back to that id when absent.
        /// </summary>
        public object ImportGames(string file)
        {
            var m = ReadGamesManifest(file);
            var target = PathInsideFolder(AppPaths.Games, m.BookId + ".ppgames");
            File.Copy(file, target, true);
            return new { ok = true, result = new { bookId = m.BookId, bookTitle = m.BookTitle ?? m.BookId } };
        }
        /// <summary>
        /// The stored name comes from the linked book id first, then the manifest book id, then the
        /// source file name, so a games package can be attached to a book whose id differs from the
        /// one in its manifest; sourceBookId in the result keeps the manifest's id.
        /// </summary>
        public object ImportGamesForBook(string file, string linkedBookId)
        {
            var m = ReadGamesManifest(file);
            var safeBook = FirstNonEmpty(linkedBookId, m.BookId, Path.GetFileNameWithoutExtension(file));
            if (string.IsNullOrWhiteSpace(safeBook)) safeBook = m.BookId;
            var target = PathInsideFolder(AppPaths.Games, safeBook + ".ppgames");
            File.Copy(file, target, true);
            return new { ok = true, result = new { bookId = safeBook, sourceBookId = m.BookId, bookTitle = m.BookTitle ?? safeBook, activitiesCount = m.Games.Count } };
        }
        /// <summary>
        /// Resolves the combined path and requires it to start with the folder path plus a trailing
        /// separator, ignoring case. The separator matters: without it a root "C:\Books" would
        /// accept "C:\Books2\x". An id such as "../x" resolves outside the folder and throws.
        /// </summary>
        private static string PathInsideFolder(string baseDir, string fileName)
        {
            var root = Path.GetFullPath(baseDir);
            var full = Path.GetFullPath(Path.Combine(root, fileName));
            var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid package id.");
            return full;
        }
        /// <summary>
        /// The pack id is the source file name, passed through SafeName for the stored name. Videos
        /// are counted from the original file before it is encrypted into the offline videos
        /// folder.
        /// </summary>
        public object ImportVideoPack(string file)
        {
            var packId = Path.GetFileNameWithoutExtension(file);
            var target = Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(packId) + ".ppvpack");
            Directory.CreateDirectory(AppPaths.OfflineVideos);
            // .ppvpack packages are encrypted when stored locally.
            int videosCount = CountPackVideos(file);
            EncryptVideoPackToProtectedStorage(file, target, packId);
            return new { ok = true, packId, videosCount };
        }

        /// <summary>
        /// When the download already sits at the final storage path, the pack is protected in place
        /// instead of being copied onto itself; otherwise it is encrypted from the source into the
        /// target. The video count is then read from the stored target.
        /// </summary>
        public object RegisterDownloadedVideoPack(string file, string packId)
        {
            var safePackId = FirstNonEmpty(packId, Path.GetFileNameWithoutExtension(file));
            if (string.IsNullOrWhiteSpace(safePackId)) safePackId = Path.GetFileNameWithoutExtension(file);
            var target = Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(safePackId) + ".ppvpack");
            Directory.CreateDirectory(AppPaths.OfflineVideos);
            // Comparing full paths ignoring case catches relative paths or differing letter case
            // that name the same file.
            if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                EnsureVideoPackProtectedInPlace(target, safePackId);
            }
            else
            {
                EncryptVideoPackToProtectedStorage(file, target, safePackId);
            }
            int videosCount = CountPackVideos(target);
            return new { ok = true, packId = safePackId, videosCount };
        }


        /// <summary>
        /// Walks the top-level "books" array and each subject's "books" array; subject entries pass
        /// their subject so missing book fields can come from it, while top-level books pass a
        /// default element. Any failure ends the pass silently, keeping whatever was saved before
        /// it.
        /// </summary>
        public void ReconcileAllImportsWithCatalog(JsonElement catalog, string baseUrl)
        {
            try
            {
                if (catalog.ValueKind != JsonValueKind.Object) return;
                if (catalog.TryGetProperty("books", out var books) && books.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in books.EnumerateArray()) ReconcileOneCatalogBook(item, default, baseUrl);
                }
                if (catalog.TryGetProperty("subjects", out var subjects) && subjects.ValueKind == JsonValueKind.Array)
                {
                    foreach (var subject in subjects.EnumerateArray())
                    {
                        if (subject.ValueKind == JsonValueKind.Object && subject.TryGetProperty("books", out var subBooks) && subBooks.ValueKind == JsonValueKind.Array)
                            foreach (var item in subBooks.EnumerateArray()) ReconcileOneCatalogBook(item, subject, baseUrl);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only installed books get metadata. If no package named after the catalog id exists, the
        /// folder is scanned for a manifest whose id matches ignoring case, or whose title equals
        /// the catalog title; that manifest's BookId then becomes the meta key so later lookups by
        /// the installed id find it. The first match in GetFiles order wins.
        /// </summary>
        private void ReconcileOneCatalogBook(JsonElement item, JsonElement subject, string baseUrl)
        {
            try
            {
                if (item.ValueKind != JsonValueKind.Object) return;
                var bookId = JsonString(item, "bookId");
                if (string.IsNullOrWhiteSpace(bookId)) return;
                var target = Path.Combine(AppPaths.Books, bookId + ".ppbook");
                if (!File.Exists(target))
                {
                    try
                    {
                        var title = JsonFirst(item, "title", "bookTitle");
                        foreach (var f in Directory.GetFiles(AppPaths.Books, "*.ppbook"))
                        {
                            BookManifest m;
                            try { m = ReadBookManifest(f); } catch { continue; }
                            if (string.Equals(m.BookId, bookId, StringComparison.OrdinalIgnoreCase) || (!string.IsNullOrWhiteSpace(title) && string.Equals(m.BookTitle, title, StringComparison.OrdinalIgnoreCase)))
                            {
                                bookId = m.BookId;
                                target = f;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                if (!File.Exists(target)) return;
                SaveBookMetaFromCatalog(bookId, item, subject, baseUrl);
            }
            catch { }
        }

        /// <summary>
        /// Read-modify-write of the whole meta file: existing entries are loaded, this book's entry
        /// is replaced wholesale, and the file is rewritten indented. Existing values come back as
        /// JsonElement and are reserialized unchanged. If the existing file does not parse, the
        /// catch skips the write and nothing is saved.
        /// </summary>
        private void SaveBookMetaFromCatalog(string bookId, JsonElement item, JsonElement subject, string baseUrl)
        {
            try
            {
                var metaPath = Path.Combine(AppPaths.AppData, "online_book_meta.json");
                Directory.CreateDirectory(AppPaths.AppData);
                Dictionary<string, object?> meta = new();
                if (File.Exists(metaPath))
                    meta = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(metaPath), _json) ?? new();

                // Each field prefers the book item and falls back to the subject, trying the
                // listed alias keys in order.
                string levelId = FirstNonEmpty(JsonFirst(item,"level","levelTitle","levelName","levelId"), JsonFirst(subject,"level","levelTitle","levelName","levelId"));
                string bookType = JsonFirst(item,"bookType","role","type");
                string series = FirstNonEmpty(JsonFirst(item,"series"), JsonFirst(subject,"series"));
                string subjectTitle = FirstNonEmpty(JsonFirst(item,"subjectTitle","courseTitle"), JsonFirst(subject,"title","name"));

                var relUrl = JsonFirst(item,"coverUrl","coverImageUrl","imageUrl","coverPath","cover","imagePath");
                var subUrl = JsonFirst(subject,"coverUrl","coverImageUrl","imageUrl","coverPath","cover","imagePath");
                var chosenUrl = FirstNonEmpty(relUrl, subUrl);
                // The stored coverUrl is the form resolved against baseUrl, while coverPath keeps
                // the raw catalog value.
                var resolved = ResolveUrlForImportSync(baseUrl, chosenUrl);
                // The anonymous property names become the JSON keys, and they match the names
                // MetaString looks up, which is case-sensitive.
                meta[bookId] = new {
                    bookId = bookId,
                    entitlementId = FirstNonEmpty(JsonFirst(item,"entitlementId","licenceId","licenseId","packageId"), JsonFirst(subject,"entitlementId","licenceId","licenseId","packageId","subjectId")),
                    subjectTitle = subjectTitle,
                    subjectId = FirstNonEmpty(JsonFirst(item,"subjectId","courseId","packageId"), JsonFirst(subject,"subjectId","courseId","packageId","id")),
                    bookType = bookType,
                    series = series,
                    level = levelId,
                    coverUrl = resolved,
                    coverPath = chosenUrl,
                    packId = FirstNonEmpty(PackString(item,"packId"), PackString(subject,"packId"))
                };
                File.WriteAllText(metaPath, JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
        
        /// <summary>
        /// Joins the non-blank id, title, type and target fields with spaces and lower-cases them,
        /// for example "eng7-wb english 7 workbook"; any failure gives "".
        /// </summary>
        private static string OnlineBookLabel(JsonElement item)
        {
            try
            {
                return string.Join(" ", new[] { JsonFirst(item, "bookId", "id"), JsonFirst(item, "title", "bookTitle", "name"), JsonFirst(item, "bookType", "type", "role"), JsonFirst(item, "targetBookType"), JsonFirst(item, "targetBookTitle") }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
            }
            catch { return ""; }
        }
        /// <summary>
        /// "wb" matches only as a whole token bounded by whitespace, '_', '-' or the string ends,
        /// so "eng7-wb" matches and "web" does not; the other words match anywhere, so "activity"
        /// inside a title also counts as workbook-like.
        /// </summary>
        private static bool IsWorkbookLikeOnlineItem(JsonElement item)
        {
            var s = OnlineBookLabel(item);
            if (string.IsNullOrWhiteSpace(s)) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(s, @"(^|[\s_\-])wb($|[\s_\-])|workbook|answer|teacher|practice|activity", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Workbook-like items return false first; every other item reaches the final expression,
        /// whose second operand is then true, so the result is true for any item that is not
        /// workbook-like.
        /// </summary>
        private static bool IsStudentBookLikeOnlineItem(JsonElement item)
        {
            if (IsWorkbookLikeOnlineItem(item)) return false;
            var s = OnlineBookLabel(item);
            return System.Text.RegularExpressions.Regex.IsMatch(s, @"(^|[\s_\-])sb($|[\s_\-])|student\s*book", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || !IsWorkbookLikeOnlineItem(item);
        }
        /// <summary>
        /// Collects target ids from three string properties and three string-array properties;
        /// non-string values are skipped, and the list can hold empty strings or duplicates.
        /// </summary>
        private static List<string> PackTargetValues(JsonElement pack)
        {
            var vals = new List<string>();
            try
            {
                if (pack.ValueKind != JsonValueKind.Object) return vals;
                foreach (var propName in new[] { "bookId", "linkedBookId", "targetBookId" })
                    if (pack.TryGetProperty(propName, out var p) && p.ValueKind == JsonValueKind.String) vals.Add(p.GetString() ?? "");
                foreach (var propName in new[] { "bookIds", "linkedBookIds", "targetBookIds" })
                    if (pack.TryGetProperty(propName, out var p) && p.ValueKind == JsonValueKind.Array)
                        foreach (var x in p.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) vals.Add(x.GetString() ?? "");
            }
            catch { }
            return vals;
        }
        /// <summary>
        /// Empty strings and ids made only of punctuation normalize to "" and do not count as a
        /// target.
        /// </summary>
        private static bool PackHasExplicitBookTarget(JsonElement pack)
        {
            return PackTargetValues(pack).Select(NormalizeIdForCompare).Any(x => !string.IsNullOrWhiteSpace(x));
        }
        /// <summary>
        /// Compares the normalized item id, title and target fields with the pack's normalized
        /// targets; for example item title "English 7 SB" and pack bookId "english-7-sb" both
        /// become "english7sb" and match. An item with no usable keys never matches.
        /// </summary>
        private static bool PackTargetsOnlineBook(JsonElement pack, JsonElement item)
        {
            try
            {
                if (pack.ValueKind != JsonValueKind.Object) return false;
                var keys = new HashSet<string>(new[] { JsonFirst(item, "bookId", "id"), JsonFirst(item, "title", "bookTitle", "name"), JsonFirst(item, "targetBookId"), JsonFirst(item, "targetBookTitle") }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(NormalizeIdForCompare), StringComparer.OrdinalIgnoreCase);
                if (keys.Count == 0) return false;
                return PackTargetValues(pack).Select(NormalizeIdForCompare).Where(x => !string.IsNullOrWhiteSpace(x)).Any(keys.Contains);
            }
            catch { return false; }
        }
        /// <summary>
        /// Keeps only letters and digits after lower-casing: " Math_7-WB " gives "math7wb".
        /// </summary>
        private static string NormalizeIdForCompare(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            return new string(s.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
        /// <summary>
        /// Decision order: a pack that names this item allows it; a pack that names any other book
        /// denies it; otherwise, including when no pack object is given, the student-book-like
        /// check decides. Any error denies.
        /// </summary>
        private static bool OnlineItemAllowsStudentOnlyAttachment(JsonElement item, JsonElement pack)
        {
            try
            {
                if (pack.ValueKind == JsonValueKind.Object)
                {
                    if (PackTargetsOnlineBook(pack, item)) return true;
                    if (PackHasExplicitBookTarget(pack)) return false;
                }

                // Older publishing rows may not contain targetBookId. Keep the old student-only fallback,
                // but only when the package itself is not explicitly targeted at another book.
                return IsStudentBookLikeOnlineItem(item);
            }
            catch { return false; }
        }

        /// <summary>
        /// The first of the four video-pack property names that holds a JSON object is handed to
        /// the attachment rule; if none does, the student-book-like check decides alone.
        /// </summary>
        private static bool OnlineItemAllowsOfflineVideos(JsonElement item)
        {
            try
            {
                JsonElement pack = default;
                foreach (var prop in new[] { "offlineVideoPack", "videoPack", "videosPack", "offlineVideosPack" })
                {
                    if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(prop, out pack) && pack.ValueKind == JsonValueKind.Object)
                        return OnlineItemAllowsStudentOnlyAttachment(item, pack);
                }
                return IsStudentBookLikeOnlineItem(item);
            }
            catch { return false; }
        }
    }
}
