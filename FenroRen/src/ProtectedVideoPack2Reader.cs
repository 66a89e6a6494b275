using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroRen;

public sealed partial class PackageService
{
    /// <summary>
    /// Reads PPVPACK2 video packs: published already sealed with the publisher's package key, as
    /// .ppbook content is, so they are stored and served as they arrive and never re-wrapped for
    /// the device. Layout (integers are 4-byte little-endian):
    /// <code>
    /// "PPVPACK2"                  8 ASCII bytes
    /// int32 n, n bytes            the AES-256 key, wrapped with RSA-OAEP-SHA256
    /// int32 n, n bytes            the AES-GCM IV (12 bytes)
    /// int32 n, n bytes            the AES-GCM tag (16 bytes)
    /// the rest                    the AES-256-GCM ciphertext of the pack ZIP
    /// </code>
    /// The ZIP is a video pack like the others: manifest.json with "videos"/"items" and/or
    /// "videoCount", and the .mp4 entries, read with the same rules and served at the same local
    /// URLs. The pack id only names the pack in those URLs; the pack is not bound to it. Nested
    /// in PackageService so it shares the pack helpers and the decrypted-pack memory cache. Every
    /// member answers false or nothing on any failure, a missing key included.
    /// </summary>
    internal static class ProtectedVideoPack2Reader
    {
        private const string Magic = "PPVPACK2";

        public static bool IsPpVideoPack2(string file)
        {
            try
            {
                var magic = Encoding.ASCII.GetBytes(Magic);
                using var raw = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var buf = new byte[magic.Length];
                return raw.Read(buf, 0, buf.Length) == buf.Length && buf.SequenceEqual(magic);
            }
            catch { return false; }
        }

        /// <summary>
        /// The count of CountPackVideos, taken from the pack's manifest.
        /// </summary>
        public static bool TryCountVideos(string file, string packId, Func<string> privateKeyPem, out int count)
        {
            count = 0;
            try
            {
                using var zip = OpenZip(file, privateKeyPem);
                count = CountManifestVideos(zip);
                return true;
            }
            catch { count = 0; return false; }
        }

        public static bool TryEntryExists(string file, string packId, string rel, Func<string> privateKeyPem)
        {
            try
            {
                using var zip = OpenZip(file, privateKeyPem);
                return FindZipEntry(zip, rel) != null;
            }
            catch { return false; }
        }

        public static bool TryReadVideoBytes(string file, string packId, string rel, Func<string> privateKeyPem, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            try
            {
                using var zip = OpenZip(file, privateKeyPem);
                var entry = FindZipEntry(zip, rel);
                if (entry == null) return false;
                using var s = entry.Open();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                bytes = ms.ToArray();
                return true;
            }
            catch { bytes = Array.Empty<byte>(); return false; }
        }

        /// <summary>
        /// The pack mapping rules and local URLs of the other packs, with the entries looked up in
        /// the pack already open. Built in full before it is returned, so enumerating it cannot
        /// throw.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> EnumerateMappings(string file, string packId, Func<string> privateKeyPem)
        {
            var result = new List<KeyValuePair<string, string>>();
            try
            {
                using var zip = OpenZip(file, privateKeyPem);
                MapVideoPackEntries(zip, (id, rel) =>
                {
                    rel = NormalizeZipEntryPath(rel);
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(rel) || FindZipEntry(zip, rel) == null) return;
                    var url = OfflineVideoUrl(packId, rel);
                    result.Add(new KeyValuePair<string, string>(id.Trim(), url));
                    result.Add(new KeyValuePair<string, string>("vimeo:" + id.Trim(), url));
                });
            }
            catch { result.Clear(); }
            return result;
        }

        private static ZipArchive OpenZip(string file, Func<string> privateKeyPem) =>
            new(new MemoryStream(ReadZipBytes(file, privateKeyPem), false), ZipArchiveMode.Read, false);

        /// <summary>
        /// Decrypted packs go into the same memory cache as the PPVID1 packs, keyed by the file's
        /// path, length and write time: a playing video asks for many byte ranges, and each would
        /// otherwise unwrap and decrypt the whole pack again. The GCM tag makes a damaged or
        /// foreign pack throw here.
        /// </summary>
        private static byte[] ReadZipBytes(string file, Func<string> privateKeyPem)
        {
            var sig = Magic + "|" + VideoPackSignature(file);
            lock (VideoPackMemoryLock)
            {
                if (VideoPackMemoryCache.TryGetValue(sig, out var cached)) return cached.ZipBytes;
            }

            byte[] wrapped, iv, tag, body;
            using (var r = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Callers have tested the magic with IsPpVideoPack2.
                r.BaseStream.Position = Magic.Length;
                wrapped = r.ReadBytes(r.ReadInt32());
                iv = r.ReadBytes(r.ReadInt32());
                tag = r.ReadBytes(r.ReadInt32());
                body = r.ReadBytes(checked((int)(r.BaseStream.Length - r.BaseStream.Position)));
            }
            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem());
            var key = rsa.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            var plain = new byte[body.Length];
            using (var aes = new AesGcm(key, 16))
                aes.Decrypt(iv, body, tag, plain);

            lock (VideoPackMemoryLock)
            {
                // Same bound as the PPVID1 packs: never more than three decrypted packs held.
                if (VideoPackMemoryCache.Count > 2) VideoPackMemoryCache.Clear();
                VideoPackMemoryCache[sig] = new VideoPackMemoryRecord { Signature = sig, ZipBytes = plain };
            }
            return plain;
        }
    }
}
