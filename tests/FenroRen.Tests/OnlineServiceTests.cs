/*
 * Runs OnlineService against the local library server, first writing the catalog, book and update
 * files it should serve under FENRO_LIBRARY_ROOT. xUnit constructs the class anew for every test,
 * so each test starts with fresh app data and a new PackageService and OnlineService. The assembly
 * turns off parallel runs, so the tests take turns with the shared library folder.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FenroRen.Tests;

/// <summary>
/// OnlineService called as Bridge calls it, against stubs/LibraryServer, which tests/run.sh starts on
/// 127.0.0.1:8765 (the address the reader's config files name) serving FENRO_LIBRARY_ROOT.
/// </summary>
public class OnlineServiceTests
{
    private const string Host = "http://127.0.0.1:8765";

    /// <summary>
    /// Fails at once with a clear message when the library root is not set, before any file is
    /// written.
    /// </summary>
    private static string Library => Environment.GetEnvironmentVariable("FENRO_LIBRARY_ROOT")
        ?? throw new InvalidOperationException("Run the tests with tests/run.sh, which starts LibraryServer.");

    private readonly PackageService _packages;
    private readonly OnlineService _online;

    public OnlineServiceTests()
    {
        TestKit.FreshAppData();
        // Both services use the test's base directory as the program folder.
        _packages = new PackageService(AppContext.BaseDirectory);
        _online = new OnlineService(AppContext.BaseDirectory, _packages);
    }

    private static JsonElement J(object o) => JsonSerializer.SerializeToElement(o);

    /// <summary>Publishes two books and the catalog naming them; returns the catalog's book items.</summary>
    private static JsonElement[] PublishTwoBooks()
    {
        TestKit.MakeBook(Path.Combine(Library, "books"), "lib-a", "Library Book A");
        TestKit.MakeBook(Path.Combine(Library, "books"), "lib-b", "Library Book B");
        // Each item's path is relative to the library root, where MakeBook wrote the .ppbook:
        // lib-a becomes books/lib-a.ppbook with title Library Book A.
        var catalog = new { books = new[] { "a", "b" }.Select(x => new { bookId = "lib-" + x, title = "Library Book " + x.ToUpperInvariant(), path = $"books/lib-{x}.ppbook" }) };
        Directory.CreateDirectory(Path.Combine(Library, "catalog"));
        File.WriteAllText(Path.Combine(Library, "catalog", "catalog.json"), JsonSerializer.Serialize(catalog));
        return J(catalog).GetProperty("books").EnumerateArray().ToArray();
    }

    [Fact]
    public async Task OnlineCatalogListsThePublishedBooks()
    {
        PublishTwoBooks();
        var r = J(await _online.CatalogAsync());
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        // The reported baseUrl shows which server the catalog came from.
        Assert.Equal(Host, r.GetProperty("baseUrl").GetString());
        Assert.Equal(new[] { "lib-a", "lib-b" }, r.GetProperty("catalog").GetProperty("books").EnumerateArray().Select(b => b.GetProperty("bookId").GetString()));
    }

    [Fact]
    public async Task DownloadedBookIsImportedWithProgress()
    {
        var item = PublishTwoBooks()[0];
        var events = new List<Dictionary<string, object?>>();
        // Each progress event arrives as a dictionary, so the callback casts it to read its keys.
        var r = J(await _online.DownloadBookAsync(item, e => events.Add((Dictionary<string, object?>)e)));

        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.Equal("lib-a", r.GetProperty("result").GetProperty("bookId").GetString());
        Assert.Contains(_packages.ListBooks(), b => J(b).GetProperty("bookId").GetString() == "lib-a");
        var size = new FileInfo(Path.Combine(Library, "books", "lib-a.ppbook")).Length;
        Assert.Equal("Starting download...", events[0]["status"]);
        // The first event already carries the total, equal to the .ppbook's size on disk.
        Assert.Equal(size, events[0]["totalBytes"]);
        Assert.All(events, e => Assert.Equal(new object[] { "book", "lib-a" }, new[] { e["kind"], e["id"] }));
        var last = events[^1];
        // The last event reports the full size at 100 percent, with the status naming the verify
        // step.
        Assert.Equal(new object[] { "Download complete. Verifying...", 100, size }, new[] { last["status"], last["percent"], last["downloadedBytes"] });
    }

    [Fact]
    public async Task CancelledDownloadImportsNothing()
    {
        var item = PublishTwoBooks()[1];
        // Cancelling from the first progress callback must stop the download before anything is
        // imported.
        var r = J(await _online.DownloadBookAsync(item, _ => _online.CancelDownload("lib-b")));

        Assert.True(r.GetProperty("canceled").GetBoolean(), r.ToString());
        Assert.Equal("Download canceled.", r.GetProperty("error").GetString());
        Assert.Empty(_packages.ListBooks());
        // No partial download may remain in the downloads folder.
        Assert.Empty(Directory.GetFiles(AppPaths.OnlineDownloads));
    }

    [Fact]
    public async Task ActivationServerRefusesPairingAndSchoolCode()
    {
        _packages.ImportBook(TestKit.MakeBook(TestKit.TempFolder(), "lib-a", "Library Book A"));

        var start = J(await _online.StartPairingAsync("lib-a"));
        var school = J(await _online.ActivateSchoolCodeAsync("SCHOOL-1234", "lib-a"));

        // The refusal text is the server's own, so the requests reached it and it said no.
        foreach (var r in new[] { start, school })
        {
            Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Contains("grants no activation", r.GetProperty("error").GetString());
        }
        // A refused pairing returns no token.
        Assert.False(start.TryGetProperty("token", out _));
    }

    [Fact]
    public async Task UpdateCheckFindsNewerManifestAndFetchesItsPackage()
    {
        var package = TestKit.Zip(new Dictionary<string, byte[]> { ["readme.txt"] = new byte[] { 1, 2, 3 } });
        Directory.CreateDirectory(Path.Combine(Library, "updates"));
        File.WriteAllBytes(Path.Combine(Library, "updates", "patch-29121.zip"), package);
        // Lower-case hex of the package's SHA-256 with the dashes removed, written into the
        // manifest as packageSha256.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(Path.Combine(Library, "updates", "latest.json"), JsonSerializer.Serialize(new
        {
            versionCode = 29121, latestVersion = "v2.9.121w", updateType = "smart", channel = "win10-webview",
            packageUrl = Host + "/updates/patch-29121.zip", packageSha256 = sha,
        }));

        // The check reads latest.json and must report this version as available.
        var check = J(await _online.CheckUpdateAsync());
        Assert.True(check.GetProperty("available").GetBoolean(), check.ToString());
        Assert.Equal("v2.9.121w", check.GetProperty("latestVersion").GetString());

        // The check result itself is handed to the download, which returns the path of a saved
        // file holding the same bytes.
        var download = J(await _online.DownloadUpdateAsync(check));
        Assert.True(download.GetProperty("ok").GetBoolean(), download.ToString());
        Assert.Equal(package, File.ReadAllBytes(download.GetProperty("file").GetString()!));
    }
}
