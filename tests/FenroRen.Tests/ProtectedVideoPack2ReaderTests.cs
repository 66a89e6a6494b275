using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Reader = FenroRen.PackageService.ProtectedVideoPack2Reader;

namespace FenroRen.Tests;

public class ProtectedVideoPack2ReaderTests
{
    private static readonly byte[] Clip = Encoding.ASCII.GetBytes("not really an mp4, but bytes");

    /// <summary>A PPVPACK2 pack as the class documents it, sealed with the tests' own key.</summary>
    private static string MakePack(string packId)
    {
        // The manifest maps only clip.mp4; extra/987654321.mp4 is still expected to map, under its
        // numeric file name.
        var zip = TestKit.Zip(new Dictionary<string, byte[]>
        {
            ["manifest.json"] = Encoding.UTF8.GetBytes("{\"videos\":[{\"vimeoId\":\"123456789\",\"entry\":\"videos/clip.mp4\"}]}"),
            ["videos/clip.mp4"] = Clip,
            ["extra/987654321.mp4"] = Clip,
        });
        var s = TestKit.Seal(zip);
        var file = Path.Combine(TestKit.TempFolder(), packId + ".ppvpack");
        using var w = new BinaryWriter(File.Create(file));
        // An 8-byte ASCII magic, then Wrapped, Iv and Tag, each with a 4-byte little-endian Int32
        // length prefix. The cipher is unprefixed and runs to the end of the file.
        w.Write(Encoding.ASCII.GetBytes("PPVPACK2"));
        foreach (var part in new[] { s.Wrapped, s.Iv, s.Tag }) { w.Write(part.Length); w.Write(part); }
        w.Write(s.Cipher);
        return file;
    }

    private static async Task<(int Status, byte[] Body)> Serve(PackageService packages, string url)
    {
        var env = await CoreWebView2Environment.CreateAsync();
        // The range 0-3 asks for the first four bytes, so a 206 status is expected.
        var res = packages.CreateProtectedOfflineVideoWebResourceResponse(env, url, "bytes=0-3")!;
        using var ms = new MemoryStream();
        res.Content.CopyTo(ms);
        return (res.StatusCode, ms.ToArray());
    }

    [Fact]
    public async Task APackMadeByTheTestIsImportedAsItIsMappedAndServed()
    {
        TestKit.FreshAppData();
        // The space in the pack id must come out as %20 in the mapped URLs.
        var pack = MakePack("p 1");
        var packages = new PackageService(TestKit.ProgramFolder);
        // The JSON round trip reads the result by its serialized name, videosCount, whatever its
        // CLR type is.
        var imported = JsonDocument.Parse(JsonSerializer.Serialize(packages.ImportVideoPack(pack))).RootElement;
        Assert.Equal(1, imported.GetProperty("videosCount").GetInt32());
        var stored = Path.Combine(AppPaths.OfflineVideos, "p 1.ppvpack");
        // The stored pack must be a byte-for-byte copy of the imported file.
        Assert.Equal(File.ReadAllBytes(pack), File.ReadAllBytes(stored));

        // Keys "vimeo:123456789" and "123456789" both reach the same entry.
        var map = Reader.EnumerateMappings(stored, "p 1", ReaderKeyVault.GetPrivateKeyPem).ToLookup(kv => kv.Key, kv => kv.Value);
        Assert.Equal("https://cymezo-offline-video.local/p%201/videos/clip.mp4", map["vimeo:123456789"].First());
        Assert.Equal("https://cymezo-offline-video.local/p%201/extra/987654321.mp4", map["987654321"].First());

        var served = await Serve(packages, map["123456789"].First());
        Assert.Equal(206, served.Status);
        Assert.Equal(Clip.Take(4), served.Body);
    }

    [Fact]
    public async Task ADamagedPackIsRefusedEverywhere()
    {
        TestKit.FreshAppData();
        var pack = MakePack("p2");
        var bytes = File.ReadAllBytes(pack);
        // The last byte is cipher, so the pack no longer decrypts, while its header stays intact.
        bytes[bytes.Length - 1] ^= 1;
        File.WriteAllBytes(pack, bytes);
        var packages = new PackageService(TestKit.ProgramFolder);
        var imported = JsonDocument.Parse(JsonSerializer.Serialize(packages.ImportVideoPack(pack))).RootElement;
        // Import still stores the damaged file but counts zero videos.
        Assert.Equal(0, imported.GetProperty("videosCount").GetInt32());

        var stored = Path.Combine(AppPaths.OfflineVideos, "p2.ppvpack");
        // Detection succeeds on a pack that won't decrypt, so it can't depend on decryption.
        Assert.True(Reader.IsPpVideoPack2(stored));
        Assert.Empty(Reader.EnumerateMappings(stored, "p2", ReaderKeyVault.GetPrivateKeyPem));
        Assert.False(Reader.TryEntryExists(stored, "p2", "videos/clip.mp4", ReaderKeyVault.GetPrivateKeyPem));
        Assert.Equal(404, (await Serve(packages, "https://cymezo-offline-video.local/p2/videos/clip.mp4")).Status);
        // A missing file gives false instead of throwing.
        Assert.False(Reader.IsPpVideoPack2(pack + ".absent"));
    }
}
