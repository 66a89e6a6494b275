using System.Diagnostics;
using System.Text;

namespace FenroRen.Tests;

public class ZenriRaTests
{
    private static (int Exit, string Log) RunUpdater(string appDir, string package, string backup, string? pid = null)
    {
        var log = Path.Combine(TestKit.TempFolder(), "zenrira.log");
        // --exe names a file absent from appDir; --pid is added only when a process to wait for is
        // given.
        var args = $"\"{Path.Combine(TestKit.ProgramFolder, "ZenriRa.exe")}\" --app-dir \"{appDir}\" --package \"{package}\" --exe \"{Path.Combine(appDir, "missing.exe")}\" --backup-dir \"{backup}\" --log \"{log}\"" + (pid == null ? "" : " --pid " + pid);
        using var p = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false })!;
        p.WaitForExit();
        return (p.ExitCode, File.ReadAllText(log));
    }

    [Fact]
    public void AppliesAnUpdateZipWithBackupAndSkipsUnsafeEntries()
    {
        var appDir = TestKit.TempFolder();
        var backup = TestKit.TempFolder();
        File.WriteAllText(Path.Combine(appDir, "main.txt"), "old");
        var package = Path.Combine(TestKit.TempFolder(), "update.zip");
        // ../evil.txt points outside appDir; README.md and ZenriRa.exe must be skipped too. Only
        // main.txt and sub/added.txt may land.
        File.WriteAllBytes(package, TestKit.Zip(new Dictionary<string, byte[]>
        {
            ["main.txt"] = Encoding.UTF8.GetBytes("new"),
            ["sub/added.txt"] = Encoding.UTF8.GetBytes("added"),
            ["../evil.txt"] = Encoding.UTF8.GetBytes("evil"),
            ["README.md"] = Encoding.UTF8.GetBytes("readme"),
            ["ZenriRa.exe"] = Encoding.UTF8.GetBytes("updater"),
        }));

        var (exit, log) = RunUpdater(appDir, package, backup);

        Assert.Equal(0, exit);
        Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "main.txt")));
        // The backup folder keeps the content from before the update.
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "main.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(appDir, "sub", "added.txt")));
        // The parent of appDir is checked, where ../evil.txt would have gone.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(appDir)!, "evil.txt")));
        Assert.False(File.Exists(Path.Combine(appDir, "README.md")));
        Assert.False(File.Exists(Path.Combine(appDir, "ZenriRa.exe")));
        Assert.Contains("Smart update completed.", log);
    }

    [Fact]
    public void AFailedUpdateRestoresTheFilesItHadReplaced()
    {
        var appDir = TestKit.TempFolder();
        File.WriteAllText(Path.Combine(appDir, "main.txt"), "old");
        // A file stands where the update's folder goes, so its file there can't be written.
        File.WriteAllText(Path.Combine(appDir, "sub"), "a file");
        var package = Path.Combine(TestKit.TempFolder(), "update.zip");
        File.WriteAllBytes(package, TestKit.Zip(new Dictionary<string, byte[]>
        {
            ["main.txt"] = Encoding.UTF8.GetBytes("new"),
            ["added.txt"] = Encoding.UTF8.GetBytes("added"),
            ["sub/x.txt"] = Encoding.UTF8.GetBytes("x"),
        }));

        // Exit code 1 is expected. main.txt was updated before the failure, yet it is back to
        // "old", and the newly added file is removed.
        var (exit, log) = RunUpdater(appDir, package, TestKit.TempFolder());

        Assert.Equal(1, exit);
        Assert.Contains("Updated: main.txt", log);
        Assert.Equal("old", File.ReadAllText(Path.Combine(appDir, "main.txt")));
        Assert.False(File.Exists(Path.Combine(appDir, "added.txt")));
    }

    [Fact]
    public void WaitsForTheReaderToExitInsteadOfKillingIt()
    {
        var appDir = TestKit.TempFolder();
        var package = Path.Combine(TestKit.TempFolder(), "update.zip");
        File.WriteAllBytes(package, TestKit.Zip(new Dictionary<string, byte[]> { ["a.txt"] = new byte[] { 1 } }));
        // The sleep process acts as the reader; its pid is passed as --pid.
        using var reader = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false })!;
        var watch = Stopwatch.StartNew();

        var (exit, log) = RunUpdater(appDir, package, TestKit.TempFolder(), reader.Id.ToString());

        Assert.Equal(0, exit);
        // "killing it" is the log text expected only if the updater kills the process.
        Assert.DoesNotContain("killing it", log);
        // The bound is 1.5 s rather than 2 s because the sleep was already running before the
        // stopwatch started.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.5), "the updater went on before the reader had exited");
    }
}
