/*
 * Finds, measures and serves offline video packs (.ppvpack files in AppPaths.OfflineVideos) for
 * online books. OfflineVideoStatusForOnlineBook reads the expected video count from the book's
 * JSON and locates a matching local pack, first by file name and then by each pack's manifest. A
 * ZIP pack is encrypted in place when it is found or read: magic bytes, a 16-byte IV, then AES-CBC
 * data under a key built from the pack id. CreateProtectedOfflineVideoWebResourceResponse answers
 * WebView2 requests on the offline-video host with 200 or 206 byte-range responses, reading
 * PPVPACK2 files through ProtectedVideoPack2Reader and other packs through decrypted ZIP bytes
 * cached in memory.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace FenroRen;

public sealed partial class PackageService
{
    /// <summary>
    /// Returns an anonymous status object for the UI. Every branch except the catch reports
    /// hasOfflinePacket true, and errors become an object with the exception message rather than a
    /// thrown exception.
    /// </summary>
    public object OfflineVideoStatusForOnlineBook(JsonElement item)
    {
        try
        {
            if (!OnlineItemAllowsOfflineVideos(item))
            {
                return new { hasOfflinePacket = true, hasVideos = false, videoCount = 0, importedCount = 0, status = "Offline videos: no videos" };
            }

            var total = OnlineVideoTotal(item);
            // The pack id comes from the book's video-pack sub-object when it has one; otherwise
            // the book id is used.
            var packId = FirstNonEmpty(PackString(item, "packId"), JsonString(item, "bookId"));
            var entitlementId = JsonFirst(item, "entitlementId", "licenceId", "licenseId", "subjectId");
            var local = FindLocalVideoPackForOnlineBook(packId, entitlementId, item);
            if (string.IsNullOrWhiteSpace(local))
            {
                return new { hasOfflinePacket = true, hasVideos = false, videoCount = total, importedCount = 0, status = total > 0 ? "Offline videos: available" : "Offline videos: no video pack" };
            }

            // A plain ZIP pack found here is encrypted before it is counted. The file name is used
            // as the pack id, so later reads must derive the key from the same name.
            EnsureVideoPackProtectedInPlace(local, Path.GetFileNameWithoutExtension(local));

            var imported = CountPackVideos(local);
            // A pack that cannot be counted (no manifest, unreadable, or a failed PPVPACK2 count)
            // falls back to the online total. With total 12, a count of 0 gives "12 / 12
            // imported", and a count of 10 gives "10 / 12 imported".
            if (imported <= 0)
            {
                imported = total;
            }

            return new
            {
                hasOfflinePacket = true,
                hasVideos = true,
                videoCount = Math.Max(total, imported),
                importedCount = imported,
                packId = Path.GetFileNameWithoutExtension(local),
                status = "Offline videos: " + imported + " / " + Math.Max(total, imported) + " imported"
            };
        }
        catch (Exception ex)
        {
            return new { hasOfflinePacket = false, hasVideos = false, videoCount = 0, importedCount = 0, error = ex.Message };
        }
    }

    /// <summary>
    /// Returns the full path of the matching pack, or "" when nothing matches or any step throws.
    /// Candidates are compared after AppPaths.SafeName, so they use the same form as the file names
    /// written under that folder.
    /// </summary>
    private string FindLocalVideoPackForOnlineBook(string packId, string entitlementId, JsonElement item)
    {
        try
        {
            // Creating the folder up front lets Directory.GetFiles below run on a first launch,
            // when the folder does not yet exist.
            Directory.CreateDirectory(AppPaths.OfflineVideos);
            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void add(string value) { if (!string.IsNullOrWhiteSpace(value)) candidates.Add(AppPaths.SafeName(value)); }
            add(packId);
            add(entitlementId);
            // Both the bare entitlement id and its "-VIDEOS" form become candidates, so a pack
            // named either way is found.
            if (!string.IsNullOrWhiteSpace(entitlementId)) add(entitlementId + "-VIDEOS");
            add(JsonString(item, "bookId"));
            // Exact file-name matches are cheap and are tried before any pack is opened.
            foreach (var cid in candidates)
            {
                var p = Path.Combine(AppPaths.OfflineVideos, cid + ".ppvpack");
                if (File.Exists(p)) return p;
            }
            // Manifest-backed fallback.
            try
            {
                // Packs whose names do not match are opened and their manifests read. A protected
                // pack is decrypted to a temporary ZIP first, so this scan can be slow when the
                // folder holds many packs.
                foreach (var pack in Directory.GetFiles(AppPaths.OfflineVideos, "*.ppvpack"))
                {
                    var packBase = Path.GetFileNameWithoutExtension(pack);
                    // A candidate may extend the pack's name: the candidate "ABC-VIDEOS" matches a
                    // pack named "ABC". A longer pack name is another book's pack ("ABC-WB" is not
                    // "ABC"'s). The first matching file in directory order wins.
                    if (candidates.Any(c => string.Equals(c, packBase, StringComparison.OrdinalIgnoreCase) || c.StartsWith(packBase, StringComparison.OrdinalIgnoreCase))) return pack;
                    try
                    {
                        bool deleteTemp;
                        // PPVPACK2 files throw here, and the inner catch skips them, so they are
                        // matched only by file name.
                        var work = PrepareVideoPackZipForRead(pack, Path.GetFileNameWithoutExtension(pack), out deleteTemp);
                        try
                        {
                        using var z = ZipFile.OpenRead(work);
                        var entry = z.GetEntry("manifest.json");
                        // The continue still passes through the finally below, so the temporary
                        // ZIP is deleted.
                        if (entry == null) continue;
                        using var s = entry.Open();
                        using var doc = JsonDocument.Parse(s);
                        var root = doc.RootElement;
                        var manifestPackId = JsonFirst(root, "packId", "id");
                        var manifestEntitlementId = JsonFirst(root, "entitlementId", "licenceId", "licenseId", "subjectId");
                        // A pack matches when its manifest's pack id, its entitlement id, or that
                        // entitlement id plus "-VIDEOS" is among the candidates after SafeName.
                        if ((!string.IsNullOrWhiteSpace(manifestPackId) && candidates.Contains(AppPaths.SafeName(manifestPackId))) || (!string.IsNullOrWhiteSpace(manifestEntitlementId) && candidates.Contains(AppPaths.SafeName(manifestEntitlementId))) || (!string.IsNullOrWhiteSpace(manifestEntitlementId) && candidates.Contains(AppPaths.SafeName(manifestEntitlementId + "-VIDEOS"))))
                        {
                            return pack;
                        }
                        }
                        finally { if (deleteTemp) TryDelete(work); }
                    }
                    catch { }
                }
            }
            catch { }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Reads the online count of videos for the book. A video-pack sub-object found under any of
    /// four alias names wins over top-level arrays.
    /// </summary>
    private static int OnlineVideoTotal(JsonElement item)
    {
        try
        {
            if (!OnlineItemAllowsOfflineVideos(item))
            {
                return 0;
            }

            foreach (var packName in new[] { "offlineVideoPack", "videoPack", "videosPack", "offlineVideosPack" })
            {
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(packName, out var pack) && pack.ValueKind == JsonValueKind.Object)
                {
                    // A positive videoCount is used first. A zero or missing count falls through
                    // to the videos array.
                    if (pack.TryGetProperty("videoCount", out var c) && c.TryGetInt32(out var count) && count > 0) return count;
                    // The first alias object that has a videos array ends the search, even when
                    // the array is empty.
                    if (pack.TryGetProperty("videos", out var arr) && arr.ValueKind == JsonValueKind.Array) return arr.GetArrayLength();
                }
            }

            // Without a pack sub-object, the first top-level array among these names gives the
            // count. For example, a videoAssets array of 5 items returns 5.
            foreach (var name in new[] { "videoAssets", "videos", "offlineVideos" })
            {
                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    return arr.GetArrayLength();
                }
            }
        }
        catch { }
        return 0;
    }

    private static string PackString(JsonElement item, string name)
    {
        try
        {
            if (item.ValueKind != JsonValueKind.Object) return "";
            foreach (var packName in new[] { "offlineVideoPack", "videoPack", "videosPack", "offlineVideosPack" })
            {
                // The first alias object that has the property decides the result. A non-string
                // value throws in GetString, and the catch turns that into "" without trying the
                // later aliases.
                if (item.TryGetProperty(packName, out var pack) && pack.ValueKind == JsonValueKind.Object && pack.TryGetProperty(name, out var value)) return value.GetString() ?? "";
            }
        }
        catch { }
        return "";
    }

    private static string JsonString(JsonElement item, string name)
    {
        // Missing properties, non-object input and non-string values all yield "", never null.
        try { return item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? (value.GetString() ?? "") : ""; } catch { return ""; }
    }

    /// <summary>
    /// Returns the first value among the given names that is not blank, trimmed. Callers pass
    /// several alias names because feeds may use any one of them.
    /// </summary>
    private static string JsonFirst(JsonElement item, params string[] names)
    {
        foreach (var name in names)
        {
            var value = JsonString(item, name);
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return "";
    }



    /// <summary>
    /// Rewrites the old media host, over http or https, to the https form of the current host. All
    /// other URLs are only trimmed.
    /// </summary>
    private static string NormalizeCymeZoR2Url(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        return url.Trim()
            .Replace("https://old-media.example", "https://media.example")
            .Replace("http://old-media.example", "https://media.example");
    }

    /// <summary>
    /// Turns a manifest reference into an absolute URL. file: URLs pass through unchanged, absolute
    /// http(s) URLs are only normalized, and a relative path with no base comes back trimmed as it
    /// is.
    /// </summary>
    private static string ResolveUrlForImportSync(string? baseUrl, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        raw = raw.Trim();
        if (raw.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return raw;
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return NormalizeCymeZoR2Url(raw);
        if (string.IsNullOrWhiteSpace(baseUrl)) return raw;
        // The join leaves exactly one slash between the parts. A base ending in "packs/" and a raw
        // value "/v/a.mp4" give "packs/v/a.mp4" under that base.
        return NormalizeCymeZoR2Url(baseUrl.TrimEnd('/') + "/" + raw.TrimStart('/'));
    }



    /// <summary>
    /// Returns the number of videos in a local pack, or 0 on any failure. The pack id is the file
    /// name, matching the id used when the pack was encrypted in place.
    /// </summary>
    private int CountPackVideos(string file)
    {
        try
        {
            var packId = Path.GetFileNameWithoutExtension(file);
            // PPVPACK2 files are counted by their own reader. If that count fails, the ZIP path
            // below throws for them and the result is 0.
            if (ProtectedVideoPack2Reader.IsPpVideoPack2(file) &&
                ProtectedVideoPack2Reader.TryCountVideos(file, packId, ReadEmbeddedPrivateKeyPem, out int ppCount))
            {
                return ppCount;
            }

            bool deleteTemp;
            var work = PrepareVideoPackZipForRead(file, packId, out deleteTemp);
            try
            {
            using var z = ZipFile.OpenRead(work);
            return CountManifestVideos(z);
            }
            finally { if (deleteTemp) TryDelete(work); }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// The video count a pack's manifest gives; 0 for a pack without a manifest.
    /// </summary>
    private static int CountManifestVideos(ZipArchive z)
    {
        var entry = z.GetEntry("manifest.json");
        if (entry == null) return 0;
        using var s = entry.Open();
        using var doc = JsonDocument.Parse(s);
        // When both are present, the videos array length wins over a declared videoCount.
        if (doc.RootElement.TryGetProperty("videos", out var videos) && videos.ValueKind == JsonValueKind.Array) return videos.GetArrayLength();
        if (doc.RootElement.TryGetProperty("videoCount", out var c) && c.TryGetInt32(out var count)) return count;
        return 0;
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, so the key is AES-256. Decryption must use the same pack id that
    /// encryption used, or the padding check fails.
    /// </summary>
    private static byte[] BuildProtectedVideoKey(string packId)
    {
        // Machine-bound AES key over the whole pack, derived from the pack id
        // and the device id, so the imported .ppvpack files are unreadable
        // outside this device.
        var raw = "CymeZoProtectedVideo:v1|" + packId + "|" + AppPaths.DeviceId();
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
    }

    private static bool HasProtectedVideoMagic(string file)
    {
        try
        {
            if (!File.Exists(file)) return false;
            var magic = Encoding.ASCII.GetBytes(ProtectedVideoMagic);
            using var raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file must hold the magic plus a full 16-byte IV before it counts as protected, so
            // shorter files are treated as plain.
            if (raw.Length < magic.Length + 16) return false;
            var buf = new byte[magic.Length];
            if (raw.Read(buf, 0, buf.Length) != buf.Length) return false;
            for (int i = 0; i < magic.Length; i++) if (buf[i] != magic[i]) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes destFile as the magic bytes, a fresh random IV, then the AES-CBC ciphertext of the
    /// whole source file. PrepareVideoPackZipForRead and GetVideoPackZipBytesForRead read this
    /// layout back.
    /// </summary>
    private static void EncryptVideoPackToProtectedStorage(string sourceFile, string destFile, string packId)
    {
        if (HasProtectedVideoMagic(sourceFile) || ProtectedVideoPack2Reader.IsPpVideoPack2(sourceFile))
        {
            // Already protected → copy through and stop. Re-encrypting would corrupt.
            if (!string.Equals(Path.GetFullPath(sourceFile), Path.GetFullPath(destFile), StringComparison.OrdinalIgnoreCase))
            {
                // Copying a protected file onto itself would fail, so the copy is skipped when
                // source and destination resolve to the same path.
                File.Copy(sourceFile, destFile, true);
            }
            return;
        }

        var key = BuildProtectedVideoKey(packId);
        // A new IV is made for each encryption and stored in the file header, because the key is
        // the same for every write of a given pack id.
        var iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);

        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV = iv;

        using var input = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var output = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None);
        var magicBytes = Encoding.ASCII.GetBytes(ProtectedVideoMagic);
        output.Write(magicBytes, 0, magicBytes.Length);
        output.Write(iv, 0, iv.Length);

        using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
        input.CopyTo(crypto);
        // FlushFinalBlock writes the last padded block. Without it the ciphertext would be cut
        // short and decryption would fail.
        crypto.FlushFinalBlock();
    }

    /// <summary>
    /// Replaces a plain pack with its encrypted form. Already-protected files and PPVPACK2 files
    /// are left alone, and every error is swallowed.
    /// </summary>
    private static void EnsureVideoPackProtectedInPlace(string file, string packId)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) || HasProtectedVideoMagic(file) || ProtectedVideoPack2Reader.IsPpVideoPack2(file)) return;
            // Encrypting to a side file first means an error during encryption leaves the original
            // pack unchanged.
            var tmp = file + ".protecting";
            EncryptVideoPackToProtectedStorage(file, tmp, string.IsNullOrWhiteSpace(packId) ? Path.GetFileNameWithoutExtension(file) : packId);
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
        catch { }
    }

    /// <summary>
    /// Returns a path that ZipFile.OpenRead can open. A plain pack comes back as it is with
    /// deleteTemp false; a protected pack is decrypted to a new temporary ZIP with deleteTemp true,
    /// and the caller must then delete that file.
    /// </summary>
    private static string PrepareVideoPackZipForRead(string packFile, string packId, out bool deleteTemp)
    {
        deleteTemp = false;
        if (ProtectedVideoPack2Reader.IsPpVideoPack2(packFile))
        {
            throw new InvalidDataException("PPVPACK2 is not a ZIP package.");
        }

        if (!HasProtectedVideoMagic(packFile)) return packFile;

        var all = File.ReadAllBytes(packFile);
        var magic = Encoding.ASCII.GetBytes(ProtectedVideoMagic);
        var iv = new byte[16];
        // The IV sits right after the magic bytes, and the ciphertext starts after the IV.
        Buffer.BlockCopy(all, magic.Length, iv, 0, iv.Length);
        int dataOffset = magic.Length + iv.Length;

        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = BuildProtectedVideoKey(packId);
        aes.IV = iv;

        using var src = new MemoryStream(all, dataOffset, all.Length - dataOffset, false);
        using var crypto = new CryptoStream(src, aes.CreateDecryptor(), CryptoStreamMode.Read);

        var tempZip = Path.Combine(Path.GetTempPath(), "ppvideo_" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var zipOut = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                crypto.CopyTo(zipOut);
            }
        }
        catch { TryDelete(tempZip); throw; }
        deleteTemp = true;
        return tempZip;
    }

    private static void TryDelete(string file)
    {
        try { if (!string.IsNullOrWhiteSpace(file) && File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>
    /// The path, length and last-write time together act as a version stamp. Encrypting in place or
    /// replacing the pack changes it, so older cache entries stop matching.
    /// </summary>
    private static string VideoPackSignature(string file)
    {
        try
        {
            var fi = new FileInfo(file);
            return fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }
        catch { return file ?? ""; }
    }

    /// <summary>
    /// Returns the decrypted ZIP bytes of a pack and caches them by pack id and file signature, so
    /// repeated range requests for one video do not decrypt the whole pack each time.
    /// </summary>
    private static byte[] GetVideoPackZipBytesForRead(string packFile, string packId)
    {
        if (ProtectedVideoPack2Reader.IsPpVideoPack2(packFile))
        {
            throw new InvalidDataException("PPVPACK2 is served directly and is not converted to ZIP.");
        }

        // Protection runs before the signature is taken, so the cache key describes the file as it
        // stands after any in-place encryption.
        EnsureVideoPackProtectedInPlace(packFile, packId);
        var sig = VideoPackSignature(packFile);
        var key = AppPaths.SafeName(packId) + "|" + sig;
        lock (VideoPackMemoryLock)
        {
            if (VideoPackMemoryCache.TryGetValue(key, out var cached) && string.Equals(cached.Signature, sig, StringComparison.Ordinal))
            {
                return cached.ZipBytes;
            }
        }

        byte[] zipBytes;
        // The plain branch is reached only when in-place protection did not succeed.
        if (!HasProtectedVideoMagic(packFile))
        {
            zipBytes = File.ReadAllBytes(packFile);
        }
        else
        {
            // ZIP bytes are decrypted into RAM and read directly by ZipArchive.
            var all = File.ReadAllBytes(packFile);
            var magic = Encoding.ASCII.GetBytes(ProtectedVideoMagic);
            var iv = new byte[16];
            Buffer.BlockCopy(all, magic.Length, iv, 0, iv.Length);
            int dataOffset = magic.Length + iv.Length;

            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = BuildProtectedVideoKey(packId);
            aes.IV = iv;

            using var src = new MemoryStream(all, dataOffset, all.Length - dataOffset, false);
            using var crypto = new CryptoStream(src, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var ms = new MemoryStream();
            crypto.CopyTo(ms);
            zipBytes = ms.ToArray();
        }

        lock (VideoPackMemoryLock)
        {
            // The cache is cleared once it holds three entries, so it never keeps more than three
            // packs in memory.
            if (VideoPackMemoryCache.Count > 2) VideoPackMemoryCache.Clear();
            VideoPackMemoryCache[key] = new VideoPackMemoryRecord { Signature = sig, ZipBytes = zipBytes };
        }
        return zipBytes;
    }

    private static ZipArchive OpenProtectedVideoZipArchive(string packFile, string packId)
    {
        var zipBytes = GetVideoPackZipBytesForRead(packFile, packId);
        // The stream is read-only over the shared cached array, so a reader cannot change bytes
        // that other requests will reuse.
        return new ZipArchive(new MemoryStream(zipBytes, false), ZipArchiveMode.Read, false);
    }

    /// <summary>
    /// Normalizes an archive path for comparison. It unescapes the path, turns backslashes into
    /// slashes, drops leading slashes and collapses doubled slashes; for example
    /// "\videos\\intro.mp4" becomes "videos/intro.mp4". Paths starting with "../", containing
    /// "/../", or containing ":/" give "", which counts as no entry.
    /// </summary>
    private static string NormalizeZipEntryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var rel = Uri.UnescapeDataString(path).Replace('\\', '/').TrimStart('/');
        while (rel.Contains("//")) rel = rel.Replace("//", "/");
        if (rel.StartsWith("../", StringComparison.Ordinal) || rel.Contains("/../") || rel.Contains(":/")) return "";
        return rel;
    }

    /// <summary>
    /// Returns false both for a missing entry and for any read or decryption failure.
    /// </summary>
    private bool VideoPackEntryExists(string packFile, string packId, string rel)
    {
        try
        {
            if (ProtectedVideoPack2Reader.IsPpVideoPack2(packFile))
            {
                return ProtectedVideoPack2Reader.TryEntryExists(packFile, packId, rel, ReadEmbeddedPrivateKeyPem);
            }

            using var z = OpenProtectedVideoZipArchive(packFile, packId);
            return FindZipEntry(z, rel) != null;
        }
        catch { return false; }
    }

    private static ZipArchiveEntry? FindZipEntry(ZipArchive z, string rel)
    {
        rel = NormalizeZipEntryPath(rel);
        if (string.IsNullOrWhiteSpace(rel)) return null;
        // Both sides are normalized and compared without case, and the first matching entry in
        // archive order wins.
        return z.Entries.FirstOrDefault(e => string.Equals(NormalizeZipEntryPath(e.FullName), rel, StringComparison.OrdinalIgnoreCase));
    }



    /// <summary>
    /// Accepts only URLs on the offline-video host. The first path segment is the pack id and the
    /// rest is the entry path; for example "/ABC/videos/intro.mp4" gives "ABC" and
    /// "videos/intro.mp4".
    /// </summary>
    private static bool TryParseOfflineVideoUrl(string requestUrl, out string packId, out string rel)
    {
        packId = "";
        rel = "";
        try
        {
            var uri = new Uri(requestUrl);
            if (!uri.Host.Equals("cymezo-offline-video.local", StringComparison.OrdinalIgnoreCase)) return false;
            // Segments are unescaped after splitting, so an encoded slash inside a segment becomes
            // part of the entry path.
            var parts = uri.AbsolutePath.Trim('/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString)
                .ToArray();
            if (parts.Length < 2) return false;
            packId = parts[0];
            rel = string.Join("/", parts.Skip(1).ToArray());
            return !string.IsNullOrWhiteSpace(packId) && !string.IsNullOrWhiteSpace(rel);
        }
        catch { return false; }
    }

    /// <summary>
    /// Parses only the first range of a bytes= header. It returns false for a missing header or an
    /// invalid range, in which case the caller serves the whole body from the default start and
    /// end.
    /// </summary>
    private static bool TryParseRangeHeader(string? rangeHeader, long total, out long start, out long end)
    {
        start = 0;
        end = Math.Max(0, total - 1);
        if (string.IsNullOrWhiteSpace(rangeHeader) || !rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var spec = rangeHeader.Substring(6).Split(',')[0].Trim();
            var dash = spec.IndexOf('-');
            if (dash < 0) return false;
            var startText = spec.Substring(0, dash).Trim();
            var endText = spec.Substring(dash + 1).Trim();
            if (startText.Length == 0)
            {
                // A suffix range counts from the end. With 1000 bytes, "-500" gives 500-999, and a
                // suffix longer than the file starts at 0.
                if (!long.TryParse(endText, out var suffix) || suffix <= 0) return false;
                start = Math.Max(0, total - suffix);
                end = total - 1;
            }
            else
            {
                if (!long.TryParse(startText, out start)) return false;
                // An open-ended range such as "100-" runs to the last byte, so with 1000 bytes it
                // gives 100-999.
                if (!string.IsNullOrWhiteSpace(endText) && long.TryParse(endText, out var parsedEnd)) end = parsedEnd;
                else end = total - 1;
            }
            if (start < 0) start = 0;
            // An end beyond the body is clamped to the last byte, while a start beyond it leaves
            // start greater than end and the range is rejected.
            if (end >= total) end = total - 1;
            if (start > end) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Wraps in-memory video bytes in a WebView2 response. A valid range returns 206 with a
    /// Content-Range header such as "bytes 100-999/1000"; otherwise the whole body returns as 200.
    /// </summary>
    private CoreWebView2WebResourceResponse CreateVideoBytesWebResourceResponse(CoreWebView2Environment env, byte[] bytes, string? rangeHeader, string contentType = "video/mp4")
    {
        long total = bytes.Length;
        var isRange = TryParseRangeHeader(rangeHeader, total, out var start, out var end);
        // The slice is copied into its own array, so Content-Length always equals the length of
        // the stream that is returned.
        var length = (int)(end - start + 1);
        var slice = new byte[length];
        Buffer.BlockCopy(bytes, (int)start, slice, 0, length);
        var ms = new MemoryStream(slice, false);
        int statusCode = isRange ? 206 : 200;
        string reason = isRange ? "Partial Content" : "OK";
        string headers =
            "Content-Type: " + contentType + "\r\n" +
            "Access-Control-Allow-Origin: *\r\n" +
            "Cache-Control: no-store\r\n" +
            "Accept-Ranges: bytes\r\n" +
            "Content-Length: " + length;
        if (isRange) headers += "\r\nContent-Range: bytes " + start + "-" + end + "/" + total;
        return env.CreateWebResourceResponse(ms, statusCode, reason, headers);
    }

    /// <summary>
    /// Returns null for URLs that are not offline-video URLs, and the caller handles those
    /// requests. It returns 404 for a missing pack or entry and 500 for any exception, each with
    /// no-store caching.
    /// </summary>
    public CoreWebView2WebResourceResponse? CreateProtectedOfflineVideoWebResourceResponse(CoreWebView2Environment env, string requestUrl, string? rangeHeader = null)
    {
        try
        {
            if (!TryParseOfflineVideoUrl(requestUrl, out var packId, out var rel)) return null;
            // The pack file is found by the SafeName form of the URL's pack id, the same form used
            // for stored pack names.
            var file = Path.Combine(AppPaths.OfflineVideos, AppPaths.SafeName(packId) + ".ppvpack");
            if (!File.Exists(file))
            {
                return env.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 404, "Not Found", "Cache-Control: no-store");
            }

            // PPVPACK2 packs are read straight to video bytes by their reader and never go through
            // ZIP decryption.
            if (ProtectedVideoPack2Reader.IsPpVideoPack2(file))
            {
                if (!ProtectedVideoPack2Reader.TryReadVideoBytes(file, packId, rel, ReadEmbeddedPrivateKeyPem, out var ppBytes))
                {
                    return env.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 404, "Not Found", "Cache-Control: no-store");
                }

                return CreateVideoBytesWebResourceResponse(env, ppBytes, rangeHeader);
            }

            byte[] bytes;
            using (var z = OpenProtectedVideoZipArchive(file, packId))
            {
                var entry = FindZipEntry(z, rel);
                if (entry == null)
                {
                    return env.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 404, "Not Found", "Cache-Control: no-store");
                }

                // The whole entry is copied into memory before slicing, so every range request
                // reads the full video from the cached archive bytes.
                using var entryStream = entry.Open();
                using var entryBytes = new MemoryStream();
                entryStream.CopyTo(entryBytes);
                bytes = entryBytes.ToArray();
            }

            long total = bytes.Length;
            // This uses the same range rules and headers as CreateVideoBytesWebResourceResponse,
            // always with the video/mp4 content type.
            var isRange = TryParseRangeHeader(rangeHeader, total, out var start, out var end);
            var length = (int)(end - start + 1);
            var slice = new byte[length];
            Buffer.BlockCopy(bytes, (int)start, slice, 0, length);
            var ms = new MemoryStream(slice, false);
            int statusCode = isRange ? 206 : 200;
            string reason = isRange ? "Partial Content" : "OK";
            string headers =
                "Content-Type: video/mp4\r\n" +
                "Access-Control-Allow-Origin: *\r\n" +
                "Cache-Control: no-store\r\n" +
                "Accept-Ranges: bytes\r\n" +
                "Content-Length: " + length;
            if (isRange) headers += "\r\nContent-Range: bytes " + start + "-" + end + "/" + total;
            return env.CreateWebResourceResponse(ms, statusCode, reason, headers);
        }
        catch
        {
            return env.CreateWebResourceResponse(new MemoryStream(Array.Empty<byte>()), 500, "Error", "Cache-Control: no-store");
        }
    }

}
