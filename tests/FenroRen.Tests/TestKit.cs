using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenroRen.Tests;

/// <summary>
/// The tests' own publisher key and packages: a key pair made here is written as reader_key.pem
/// beside the program, and books are sealed with it the way the reader opens them.
/// </summary>
internal static class TestKit
{
    private static readonly object Sync = new();
    private static RSAParameters? _publicKey;

    public static string ProgramFolder => AppContext.BaseDirectory;

    public static void EnsureReaderKey()
    {
        lock (Sync)
        {
            if (_publicKey != null) return;
            using var rsa = RSA.Create(2048);
            var der = rsa.ExportPkcs8PrivateKey();
            var b64 = Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks);
            File.WriteAllText(Path.Combine(ProgramFolder, "reader_key.pem"), "-----BEGIN PRIVATE KEY-----\n" + b64 + "\n-----END PRIVATE KEY-----\n");
            _publicKey = rsa.ExportParameters(false);
        }
    }

    /// <summary>AES-256-GCM under a fresh key, the key wrapped with RSA-OAEP-SHA256.</summary>
    public static (byte[] Wrapped, byte[] Iv, byte[] Tag, byte[] Cipher) Seal(byte[] plain)
    {
        EnsureReaderKey();
        var key = new byte[32]; var iv = new byte[12];
        using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(key); rng.GetBytes(iv); }
        var cipher = new byte[plain.Length]; var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, plain, cipher, tag);
        using var rsa = RSA.Create();
        rsa.ImportParameters(_publicKey!.Value);
        return (rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256), iv, tag, cipher);
    }

    public static byte[] Zip(IDictionary<string, byte[]> files)
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in files)
            {
                using var s = z.CreateEntry(f.Key).Open();
                s.Write(f.Value, 0, f.Value.Length);
            }
        return ms.ToArray();
    }

    /// <summary>Writes a .ppbook holding the given pages, sealed with the test key.</summary>
    public static string MakeBook(string folder, string bookId, string title, IDictionary<string, string>? pages = null, string? entitlementId = null)
    {
        pages ??= new Dictionary<string, string> { ["index.html"] = "<html><body>" + title + "</body></html>" };
        var sealedBook = Seal(Zip(pages.ToDictionary(p => p.Key, p => Encoding.UTF8.GetBytes(p.Value))));
        var manifest = JsonSerializer.Serialize(new { bookId, bookTitle = title, format = "CymeZoProtectedBook", entitlementId });
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, bookId + ".ppbook");
        File.WriteAllBytes(file, Zip(new Dictionary<string, byte[]>
        {
            ["manifest.json"] = Encoding.UTF8.GetBytes(manifest),
            ["content/payload.enc"] = sealedBook.Cipher,
            ["content/wrapped-key.bin"] = sealedBook.Wrapped,
            ["content/iv.bin"] = sealedBook.Iv,
            ["content/auth-tag.bin"] = sealedBook.Tag,
        }));
        return file;
    }

    /// <summary>Empties the reader's data folder so each test starts as a fresh install.</summary>
    public static void FreshAppData()
    {
        EnsureReaderKey();
        if (Directory.Exists(AppPaths.AppData)) Directory.Delete(AppPaths.AppData, true);
        Directory.CreateDirectory(AppPaths.AppData);
    }

    public static string TempFolder()
    {
        var d = Path.Combine(Path.GetTempPath(), "fenroren-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
