/*
 * Drives PackageService's licence store directly, and once through the Bridge, and checks the
 * reason Status reports after each change. Each test starts from fresh app data with its own
 * books. It writes or removes licences through the service's save, restriction, sync and removal
 * calls. It then reads the results back through Status, ActivationVerificationTargets and the
 * files under AppPaths.Licences. Books such as MATH5-SB and MATH5-WB, or two books of one
 * entitlement, share one licence target, so several tests also check the sibling book.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FenroRen.Tests;

/// <summary>
/// PackageService's licence store: what Status and the verification targets report after the
/// saves a granted activation makes, the server's restrictions, RemoveBook and hand-made files.
/// </summary>
public class LicenceStoreTests
{
    /// <summary>
    /// Read once, when the class is first used; thirty days ahead keeps every save made with it
    /// active for the length of the run.
    /// </summary>
    private static readonly DateTimeOffset Future = TrustedTime.UtcNow.AddDays(30);

    /// <summary>
    /// Every book is built in one new temp folder and imported under its own id, with no
    /// entitlement when Ent is null.
    /// </summary>
    private static PackageService Fresh(params (string Id, string? Ent)[] books)
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        var folder = TestKit.TempFolder();
        foreach (var b in books) packages.ImportBook(TestKit.MakeBook(folder, b.Id, b.Id + " title", entitlementId: b.Ent));
        return packages;
    }

    /// <summary>
    /// A JSON round trip lets the tests read anonymous result objects by property name.
    /// </summary>
    private static JsonElement J(object o) => JsonDocument.Parse(JsonSerializer.Serialize(o)).RootElement;

    /// <summary>The reason Status gives, "active" for an active book.</summary>
    private static string Reason(PackageService p, string bookId)
    {
        // An inactive book yields its reason string, such as notActivated; an active one has no
        // reason property, so the helper returns the word active instead.
        var s = J(p.Status(bookId));
        return s.GetProperty("active").GetBoolean() ? "active" : s.GetProperty("reason").GetString()!;
    }

    private static string Lic(string name) => Path.Combine(AppPaths.Licences, name);

    /// <summary>Sends one page message through the Bridge and returns the reply it posts.</summary>
    private static async Task<JsonElement> Call(Bridge bridge, WebView2 web, string method, object args)
    {
        // The reply is read as the last line HandleAsync writes to standard output, so the console
        // is captured for the call and restored in finally even when the call throws.
        var console = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { await bridge.HandleAsync(web, JsonSerializer.Serialize(new { id = 1, method, args })); }
        finally { Console.SetOut(console); }
        return JsonDocument.Parse(sw.ToString().Trim().Split('\n').Last()).RootElement;
    }

    [Fact]
    public async Task UnlicensedBookIsNotActivatedLockedOnOpenAndRemovableThroughTheBridge()
    {
        var packages = Fresh(("MATH5-SB", null));
        // New controls install the WinForms context, which no message loop runs here.
        var context = SynchronizationContext.Current;
        var bridge = new Bridge(new MainForm(), packages, new OnlineService(TestKit.ProgramFolder, packages));
        var web = new WebView2();
        SynchronizationContext.SetSynchronizationContext(context);
        await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync());

        var status = await Call(bridge, web, "status", new[] { "MATH5-SB" });
        Assert.False(status.GetProperty("result").GetProperty("active").GetBoolean());
        Assert.Equal("notActivated", status.GetProperty("result").GetProperty("reason").GetString());
        var target = Assert.Single(packages.ActivationVerificationTargets());
        // The target id drops the -SB suffix: MATH5-SB is checked under MATH5, with no licence and
        // not active.
        Assert.Equal(("MATH5", "MATH5-SB", false, false), (target.TargetId, target.BookId, target.Active, target.HasLicence));

        var open = (await Call(bridge, web, "open", new[] { "MATH5-SB" })).GetProperty("result");
        Assert.True(open.GetProperty("locked").GetBoolean());
        Assert.False(open.GetProperty("ok").GetBoolean());
        // A locked open must leave nothing of the book in the runtime folder.
        Assert.False(Directory.Exists(Path.Combine(AppPaths.Runtime, "MATH5-SB")));

        // Removing the book together with its licence also drops its verification target, and
        // Status then asks for online verification rather than reading notActivated.
        Assert.True((await Call(bridge, web, "remove", new { bookId = "MATH5-SB", removeLicence = true })).GetProperty("result").GetProperty("ok").GetBoolean());
        Assert.Empty(packages.ActivationVerificationTargets());
        Assert.Equal("needsOnlineVerification", Reason(packages, "MATH5-SB"));
    }

    [Fact]
    public void OnlineGrantActivatesTheBookAndItsSiblingUntilItExpires()
    {
        var packages = Fresh(("MATH5-SB", null), ("MATH5-WB", null));
        var saved = JsonSerializer.Serialize(packages.SaveOnlineLicenceForBook("MATH5-SB", "CODE-1", Future));
        Assert.Contains("\"active\":true", saved);
        // The expiry comes back as UTC in round-trip format, so Future's offset does not affect
        // the comparison.
        Assert.Equal(Future.ToUniversalTime().ToString("o"), J(packages.Status("MATH5-SB")).GetProperty("expiresAt").GetString());
        // Both MATH5 books read from the one protected file MATH5.json.
        Assert.True(DeviceSecurity.IsProtectedLicenceFile(Lic("MATH5.json")));
        Assert.Equal("active", Reason(packages, "MATH5-WB"));
        Assert.All(packages.ActivationVerificationTargets(), t => Assert.True(t.Active && t.HasLicence && t.TargetId == "MATH5"));

        // Saving again with an expiry one minute past turns the same book expired.
        packages.SaveOnlineLicenceForBook("MATH5-SB", "CODE-1", TrustedTime.UtcNow.AddMinutes(-1));
        Assert.Equal("expired", Reason(packages, "MATH5-SB"));
        // A save with an empty book id must not produce an active result.
        Assert.DoesNotContain("\"active\":true", JsonSerializer.Serialize(packages.SaveOnlineLicenceForBook("", "CODE-1", Future)));
    }

    [Fact]
    public void SchoolCodeLicenceActivatesEveryBookOfItsEntitlementOnly()
    {
        var packages = Fresh(("ENG-SB", "ENG-COURSE"), ("ENG-WB", "ENG-COURSE"), ("SCI-SB", "SCI-COURSE"));
        Assert.Contains("\"active\":true", JsonSerializer.Serialize(packages.SaveSchoolCodeLicenceForEntitlement("ENG-COURSE", "English", "CODE-2", Future, "SC-7")));
        // A school-code licence is filed as the entitlement, then __school_, then the school id,
        // giving ENG-COURSE__school_SC-7.json.
        Assert.True(File.Exists(Lic("ENG-COURSE__school_SC-7.json")));
        Assert.Equal("active", Reason(packages, "ENG-SB"));
        Assert.Equal("active", Reason(packages, "ENG-WB"));
        Assert.Equal("notActivated", Reason(packages, "SCI-SB"));
    }

    [Fact]
    public void ServerRestrictionsAndRemoveBookLeaveTheStatesTheCallersExpect()
    {
        // When an entitlement is given, the target and the licence file take its name, so both
        // books share PHY.json.
        var packages = Fresh(("PHY-SB", "PHY"), ("PHY-WB", "PHY"));
        LicenceVerificationTarget Target() => packages.ActivationVerificationTargets().Single(t => t.BookId == "PHY-SB");

        packages.SaveOnlineLicenceForBook("PHY-SB", "CODE-3", Future);
        // Revoking deletes the file and leaves a revoked reason, which the sibling reports too.
        Assert.True(packages.RemoveLicenceForTarget(Target(), "revoked"));
        Assert.False(File.Exists(Lic("PHY.json")));
        Assert.Equal("revoked", Reason(packages, "PHY-WB"));
        Assert.False(Target().HasLicence);

        // A new server save lifts the marker; serverMissing only deletes, so the book reads notActivated.
        packages.SaveOnlineLicenceForBook("PHY-SB", "CODE-3", Future);
        Assert.Equal("active", Reason(packages, "PHY-SB"));
        Assert.True(packages.RemoveLicenceForTarget(Target(), "serverMissing"));
        Assert.Equal("notActivated", Reason(packages, "PHY-SB"));

        packages.SaveOnlineLicenceForBook("PHY-SB", "CODE-3", Future);
        // A restriction sent for the sibling, with an empty first argument, still reaches PHY-SB
        // through their shared target.
        Assert.True(packages.ApplyServerRestrictionForTarget("", "PHY-WB", "expired"));
        Assert.Equal("expired", Reason(packages, "PHY-SB"));

        // The server confirms an activation with a new expiry: the licence is rebuilt and the markers go.
        Assert.True(packages.SyncLicenceFromServer(Target(), "CODE-4", Future.AddDays(1), TrustedTime.UtcNow, out var savedExpiry));
        Assert.Equal(Future.AddDays(1).ToUniversalTime().ToString("o"), savedExpiry);
        Assert.Equal("active", Reason(packages, "PHY-SB"));
        // Syncing the same code and expiry a second time changes nothing, so the call reports
        // false.
        Assert.False(packages.SyncLicenceFromServer(Target(), "CODE-4", Future.AddDays(1), TrustedTime.UtcNow, out _));

        // RemoveBook keeps the licence its sibling still uses, and gates the removed book.
        packages.RemoveBook("PHY-SB", true);
        // PHY-WB still needs PHY.json, so the file stays; the removed book gets a marker in each
        // of the three folders.
        Assert.True(File.Exists(Lic("PHY.json")));
        Assert.Equal("active", Reason(packages, "PHY-WB"));
        foreach (var folder in new[] { AppPaths.RevokedLicences, AppPaths.OnlineVerificationRequired, AppPaths.RemovedBookVerificationGate })
            Assert.True(File.Exists(Path.Combine(folder, "PHY-SB.json")));
        packages.ImportBook(TestKit.MakeBook(TestKit.TempFolder(), "PHY-SB", "again", entitlementId: "PHY"));
        // The removal gate outlasts a reimport: the shared licence alone does not reopen PHY-SB,
        // but a new server save for either book does.
        Assert.Equal("needsOnlineVerification", Reason(packages, "PHY-SB"));
        packages.SaveOnlineLicenceForBook("PHY-WB", "CODE-4", Future);
        Assert.Equal("active", Reason(packages, "PHY-SB"));
    }

    [Fact]
    public void LicenceFromAnotherDeviceOrWrittenByHandIsNotActiveAndIsCleanedUp()
    {
        // Each case writes GEO.json by a different route and expects its reason.
        // DeleteUnsafeLocalLicenceCache must then remove exactly that one file, and the book falls
        // back to notActivated.
        var packages = Fresh(("GEO-SB", null), ("BIO-SB", null));
        string Json(string bookId, string deviceId) => JsonSerializer.Serialize(new { bookId, licenceCode = "X", expiresAt = Future.ToString("o"), deviceId });
        // The cases, in order: the protected writer with another device's id; this device's id,
        // encoded by hand after a PPLIC2 prefix, which still reads wrongDevice; plain JSON, which
        // reads localInvalid; and a licence naming BIO saved as GEO.json, which reads wrongBook.
        foreach (var (write, reason) in new (Action, string)[]
        {
            (() => DeviceSecurity.WriteLicenceJson(Lic("GEO.json"), Json("GEO", "PP-0000-0000-0000-0000")), "wrongDevice"),
            (() => File.WriteAllText(Lic("GEO.json"), "PPLIC2:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json("GEO", AppPaths.DeviceId())))), "wrongDevice"),
            (() => File.WriteAllText(Lic("GEO.json"), Json("GEO", AppPaths.DeviceId())), "localInvalid"),
            (() => DeviceSecurity.WriteLicenceJson(Lic("GEO.json"), Json("BIO", AppPaths.DeviceId())), "wrongBook"),
        })
        {
            write();
            Assert.Equal(reason, Reason(packages, "GEO-SB"));
            Assert.Equal(1, packages.DeleteUnsafeLocalLicenceCache("test"));
            Assert.Equal("notActivated", Reason(packages, "GEO-SB"));
        }
    }

    [Fact]
    public void LicenceLogStaysUnderItsCap()
    {
        var packages = Fresh();
        var log = Path.Combine(AppPaths.Logs, "licence_debug.log");
        // 5242 lines of 100 bytes make 524,200 bytes, 88 under the 512 KiB cap, so any ListBooks
        // entry longer than 88 bytes would push the log past it. The log must still end within the
        // cap, not empty, and holding the new entry.
        File.WriteAllText(log, string.Concat(Enumerable.Repeat(new string('x', 99) + "\n", 5242)));
        packages.ListBooks();
        Assert.InRange(new FileInfo(log).Length, 1, 512 * 1024);
        Assert.Contains("ListBooks called", File.ReadAllText(log));
    }
}
