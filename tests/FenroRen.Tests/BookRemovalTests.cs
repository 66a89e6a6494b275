/*
 * Imports three books that share one entitlement and gives them video packs and a games package.
 * It then removes the books one at a time. A file must stay while any remaining book can still use
 * it, and must go once none can.
 */
using System.Text;
using System.Text.Json;

namespace FenroRen.Tests;

/// <summary>RemoveBook takes the removed book's video packs and games, and leaves what another installed book still uses.</summary>
public class BookRemovalTests
{
    [Fact]
    public void RemovedBookLeavesThePacksAndGamesItsSiblingsStillUse()
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        var folder = TestKit.TempFolder();
        // All three books carry entitlement T8-COURSE, so the pack named T8-COURSE-VIDEOS belongs
        // to the course rather than to one book.
        foreach (var id in new[] { "t8", "t8-wb", "t8-tb" }) packages.ImportBook(TestKit.MakeBook(folder, id, id, entitlementId: "T8-COURSE"));
        string Pack(string name) => Path.Combine(AppPaths.OfflineVideos, name + ".ppvpack");
        foreach (var name in new[] { "t8", "t8-wb", "T8-COURSE-VIDEOS" })
            File.WriteAllBytes(Pack(name), TestKit.Zip(new Dictionary<string, byte[]> { ["videos/123456789.mp4"] = new byte[] { 1 } }));
        // The reader's games package, filed under the teacher's book.
        var games = Path.Combine(folder, "t8.ppgames");
        File.WriteAllBytes(games, TestKit.Zip(new Dictionary<string, byte[]> { ["manifest.json"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { bookId = "t8", format = "CymeZoProtectedGames", games = Array.Empty<object>() })) }));
        // The manifest names t8, but the package is imported for t8-tb and is expected as
        // t8-tb.ppgames.
        packages.ImportGamesForBook(games, "t8-tb");
        var gamesFile = Path.Combine(AppPaths.Games, "t8-tb.ppgames");

        packages.RemoveBook("t8", false);
        Assert.False(File.Exists(Pack("t8")));
        Assert.True(File.Exists(Pack("t8-wb")));
        Assert.True(File.Exists(Pack("T8-COURSE-VIDEOS")));
        Assert.True(File.Exists(gamesFile));

        // Once the last of the three goes, no book is left to keep the course pack or the games
        // file.
        packages.RemoveBook("t8-wb", false);
        packages.RemoveBook("t8-tb", false);
        Assert.Empty(Directory.GetFiles(AppPaths.OfflineVideos));
        Assert.False(File.Exists(gamesFile));
    }
}
