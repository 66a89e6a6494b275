/*
 * Exercises PackageService's offline media path. This covers finding a book's audio links,
 * downloading and protecting them, and mapping online audio and video URLs to local hosts. It also
 * covers building the WebView2 responses for those hosts and for files of an extracted book. Audio
 * comes from a loopback HttpListener, while video comes from .ppvpack zips written straight into
 * AppPaths.OfflineVideos. BuildOfflineMediaMaps runs before any URL is matched, and its maps are
 * passed to both the matcher and the response builder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace FenroRen.Tests;

/// <summary>Offline audio and video of a book, and the responses the book view gets from PackageService.</summary>
public class OfflineMediaTests
{
    /// <summary>
    /// One environment shared by every test and passed to the response builders.
    /// </summary>
    private static readonly CoreWebView2Environment Env = new();

    private static JsonElement J(object o) => JsonDocument.Parse(JsonSerializer.Serialize(o)).RootElement;

    /// <summary>
    /// Copies a response's whole content stream into an array so its bytes can be compared.
    /// </summary>
    private static byte[] Body(CoreWebView2WebResourceResponse r)
    {
        using var ms = new MemoryStream();
        r.Content.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Imports a book made of the given pages and returns the folder ExtractBook writes it to.
    /// </summary>
    private static (PackageService Packages, string Folder) ExtractedBook(string bookId, Dictionary<string, string> pages)
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        packages.ImportBook(TestKit.MakeBook(TestKit.TempFolder(), bookId, "Book", pages));
        return (packages, packages.ExtractBook(bookId));
    }

    /// <summary>
    /// Protected audio files begin with the six ASCII bytes PPAUD1; a file shorter than six bytes
    /// makes GetString throw.
    /// </summary>
    private static bool IsProtected(string file) => Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 6) == "PPAUD1";

    [Fact]
    public async Task BookAudioIsScannedDownloadedProtectedAndServed()
    {
        // Byte i holds i mod 256, so any slice shows which offsets were served: bytes 10 to 19
        // hold the values 10 to 19.
        var one = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        var two = Encoding.ASCII.GetBytes("second audio file");
        // Port 0 lets the system pick a free loopback port, which the listener below then uses.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The library host on this machine, serving the book's two audio files.
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            // Ends when the listener is closed and GetContextAsync throws.
            while (true)
            {
                var c = await server.GetContextAsync();
                // Any path that does not end in one.mp3 gets the second file.
                var b = c.Request.Url!.AbsolutePath.EndsWith("one.mp3") ? one : two;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        });
        var host = $"http://127.0.0.1:{port}/audio/";
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        // One link sits in plain HTML and the other in a script whose slashes are escaped, and the
        // scan must find both.
        packages.ImportBook(TestKit.MakeBook(TestKit.TempFolder(), "t6audio", "Book", new Dictionary<string, string>
        {
            ["index.html"] = $"<html><body><a href=\"{host}one.mp3\">Listen</a><script src=\"player.js\"></script></body></html>",
            // A JS string with escaped slashes, as bundlers write them.
            ["player.js"] = "var track = \"" + host.Replace("/", "\\/") + "two.mp3\";",
        }));

        // With no licence the book is neither scanned nor decrypted to disk.
        Assert.True(J(packages.AudioScan("t6audio")).GetProperty("expired").GetBoolean());
        Assert.False(Directory.Exists(Path.Combine(AppPaths.Runtime, "t6audio")));
        packages.SaveOnlineLicenceForBook("t6audio", "CODE-1", TrustedTime.UtcNow.AddDays(30));
        Assert.Equal(2, J(packages.AudioScan("t6audio")).GetProperty("found").GetInt32());
        var progress = new List<object>();
        // Progress events are collected as the download reports them, and the last one must read
        // 100 percent.
        Assert.Equal(2, J(await packages.AudioDownloadAsync("t6audio", progress.Add)).GetProperty("downloaded").GetInt32());
        Assert.Equal(100, J(progress.Last()).GetProperty("percent").GetInt32());
        // Downloaded files are stored protected, under the book id and the file name taken from
        // the link.
        Assert.True(IsProtected(Path.Combine(AppPaths.OfflineAudio, "t6audio", "one.mp3")));
        Assert.True(IsProtected(Path.Combine(AppPaths.OfflineAudio, "t6audio", "two.mp3")));
        var status = J(packages.AudioStatus("t6audio"));
        Assert.Equal(2, status.GetProperty("total").GetInt32());
        Assert.Equal(2, status.GetProperty("downloaded").GetInt32());

        var maps = packages.BuildOfflineMediaMaps("t6audio");
        // The query and fragment are dropped before matching, and the local URL keeps only the
        // book id and the file name.
        var local = packages.MatchOfflineAudioUrl(maps, host + "one.mp3?v=2#t");
        Assert.Equal("https://cymezo-offline-audio.local/t6audio/one.mp3", local);
        // A byte range is inclusive, so bytes=10-19 asks for ten bytes: the answer is 206 with
        // offsets 10 through 19.
        var r = packages.CreateOfflineMediaWebResourceResponse(Env, maps, local, CoreWebView2WebResourceContext.Media, "bytes=10-19")!;
        Assert.Equal(206, r.StatusCode);
        Assert.Equal(one.Skip(10).Take(10), Body(r));
    }

    [Fact]
    public void PlainAudioLeftOnDiskIsProtectedInPlaceAndStillServed()
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        var dir = Path.Combine(AppPaths.OfflineAudio, "t6old");
        Directory.CreateDirectory(dir);
        // An audio.json with one item marked downloaded, and its file left unprotected beside it.
        File.WriteAllText(Path.Combine(dir, "audio.json"), "{\"items\":[{\"fileName\":\"old.mp3\",\"downloaded\":true,\"originalUrl\":\"https://library.example/audio/old.mp3\"}]}");
        var plain = Encoding.ASCII.GetBytes("an older plain download");
        File.WriteAllBytes(Path.Combine(dir, "old.mp3"), plain);

        var maps = packages.BuildOfflineMediaMaps("t6old");
        // Building the maps protects the plain file where it lies.
        Assert.True(IsProtected(Path.Combine(dir, "old.mp3")));
        var local = packages.MatchOfflineAudioUrl(maps, "https://library.example/audio/old.mp3");
        // With no range the whole file comes back, as the original plain bytes.
        Assert.Equal(plain, Body(packages.CreateOfflineMediaWebResourceResponse(Env, maps, local, CoreWebView2WebResourceContext.Media, null)!));
    }

    [Fact]
    public void VideoPackEntryIsServedAndOtherHostsAreLeftAlone()
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        var mp4 = Encoding.ASCII.GetBytes("not really an mp4");
        // The pack is named after the book id and holds the video as videos/ followed by its
        // numeric id and .mp4.
        File.WriteAllBytes(Path.Combine(AppPaths.OfflineVideos, "t6-wb.ppvpack"), TestKit.Zip(new Dictionary<string, byte[]> { ["videos/123456789.mp4"] = mp4 }));

        // A workbook id reads only its own pack, whatever its licence target is.
        var maps = packages.BuildOfflineMediaMaps("t6-wb");
        // The Vimeo player URL is matched by its numeric id; the h query plays no part in the
        // local URL.
        var url = packages.MatchOfflineVideoUrl(maps, "https://player.vimeo.com/video/123456789?h=abc");
        Assert.Equal("https://cymezo-offline-video.local/t6-wb/videos/123456789.mp4", url);
        // The book's own page must not be taken for that video, though its path holds the id.
        Assert.Equal("", packages.MatchOfflineVideoUrl(maps, new Uri(Path.Combine(AppPaths.Runtime, "123456789", "index.html")).AbsoluteUri));
        var r = packages.CreateOfflineMediaWebResourceResponse(Env, maps, url, CoreWebView2WebResourceContext.Media, null)!;
        Assert.Equal(200, r.StatusCode);
        Assert.Equal(mp4, Body(r));
        // A URL on any other host yields no response.
        Assert.Null(packages.CreateOfflineMediaWebResourceResponse(Env, maps, "https://example.com/videos/123456789.mp4", CoreWebView2WebResourceContext.Media, null));
    }

    [Fact]
    public void VideoStatusTakesNoPackOfAnotherBook()
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        var pack = TestKit.Zip(new Dictionary<string, byte[]> { ["videos/123456789.mp4"] = new byte[] { 1 } });
        // The online item names pack t7 for book t7 of course T7-COURSE.
        var item = J(new { bookId = "t7", entitlementId = "T7-COURSE", offlineVideoPack = new { packId = "t7", videoCount = 3 } });

        // The workbook's pack only begins with this book's id.
        File.WriteAllBytes(Path.Combine(AppPaths.OfflineVideos, "t7-wb.ppvpack"), pack);
        // A pack named t7-wb is not taken for t7, though its name starts with t7.
        Assert.False(J(packages.OfflineVideoStatusForOnlineBook(item)).GetProperty("hasVideos").GetBoolean());
        File.WriteAllBytes(Path.Combine(AppPaths.OfflineVideos, "t7.ppvpack"), pack);
        Assert.Equal("t7", J(packages.OfflineVideoStatusForOnlineBook(item)).GetProperty("packId").GetString());
    }

    [Fact]
    public void InteractiveResponseServesOnlyFilesInsideTheBook()
    {
        var (packages, folder) = ExtractedBook("t6quiz", new() { ["index.html"] = "<html></html>", ["data/quiz.json"] = "{\"q\":1}" });
        // A file inside the extracted folder is served with its content and a wildcard CORS
        // header.
        var inside = packages.CreateInteractiveWebResourceResponse(Env, folder, new Uri(Path.Combine(folder, "data", "quiz.json")).AbsoluteUri, CoreWebView2WebResourceContext.XmlHttpRequest)!;
        Assert.Equal("{\"q\":1}", Encoding.UTF8.GetString(Body(inside)));
        Assert.Contains("Access-Control-Allow-Origin: *", inside.Headers);

        var outside = Path.Combine(AppPaths.AppData, "outside.json");
        File.WriteAllText(outside, "{}");
        // A file outside the book's folder gets no response at all.
        Assert.Null(packages.CreateInteractiveWebResourceResponse(Env, folder, new Uri(outside).AbsoluteUri, CoreWebView2WebResourceContext.XmlHttpRequest));
    }
}
