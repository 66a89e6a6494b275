/*
 * Updates an installed application from a zip package and then relaunches it. Main reads named
 * arguments and waits for the running app to exit, killing it after 90 seconds. It extracts the
 * package into a fresh temp folder and copies each extracted file over the app folder, backing up
 * any file it replaces. Each copy is recorded in the shared Applied list. If any exception reaches
 * Main, RestoreBackups walks that list to undo the copies before the app is launched again. Every
 * step is logged through Log.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace ZenriRa;

internal static class Program
{
    /// <summary>
    /// Set in Main before the first Log call; while it is empty, Log writes only the copy beside
    /// the updater.
    /// </summary>
    private static string? LogFile;
    // Each file this run has replaced or added, with its backup (null for an added file), so a
    // failed update can be rolled back.
    private static readonly List<(string Dest, string? Backup)> Applied = new();

    private static int Main(string[] args)
    {
        // Read before the try so the catch block still has the exe path to relaunch.
        var targetExeArg = Arg(args, "--exe");
        try
        {
            var pid = Arg(args, "--pid");
            // A missing --app-dir becomes an empty string, which fails the Directory.Exists check
            // below.
            var appDir = (Arg(args, "--app-dir") ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var packageZip = Arg(args, "--package") ?? "";
            var targetExe = targetExeArg ?? "";
            var backupRoot = Arg(args, "--backup-dir") ?? Path.Combine(Path.GetTempPath(), "CymeZoSmartUpdateBackup");
            LogFile = Arg(args, "--log") ?? Path.Combine(Path.GetTempPath(), "ZenriRa.log");

            Log("Smart updater started.");
            Log("Args count: " + args.Length);
            Log("AppDir: " + appDir);
            Log("Package: " + packageZip);
            Log("Exe: " + targetExe);

            if (!Directory.Exists(appDir)) throw new DirectoryNotFoundException("Application folder was not found: " + appDir);
            if (!File.Exists(packageZip)) throw new FileNotFoundException("Update package was not found.", packageZip);

            // Done before extraction and copying, so the app's files are not overwritten while it
            // may still hold them open.
            WaitForApplicationToExit(pid);

            // A GUID-named folder keeps each run's extraction separate. The default backupRoot is
            // a fixed path, so an earlier run's backups with the same relative path are
            // overwritten.
            var tempRoot = Path.Combine(Path.GetTempPath(), "CymeZoSmartPatch_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            Directory.CreateDirectory(backupRoot);

            Log("Extracting package.");
            using (var zip = ZipFile.OpenRead(packageZip))
            {
                foreach (var entry in zip.Entries)
                {
                    // Normalises separators and strips leading slashes, e.g. "\bin\a.dll" becomes
                    // "bin/a.dll". Names ending in "/" are directory entries and are skipped.
                    var rel = (entry.FullName ?? "").Replace('\\', '/').TrimStart('/');
                    if (string.IsNullOrWhiteSpace(rel) || rel.EndsWith("/", StringComparison.Ordinal)) continue;
                    if (!SafeRelativePath(rel)) continue;
                    var dest = Path.GetFullPath(Path.Combine(tempRoot, rel));
                    // Checked again after full resolution. The trailing separator means a sibling
                    // folder such as tempRoot + "X" does not pass as inside tempRoot.
                    if (!dest.StartsWith(Path.GetFullPath(tempRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, true);
                }
            }

            Log("Applying patch.");
            // Enumerates what was actually extracted, so only entries that passed the filters
            // above get applied.
            foreach (var file in Directory.EnumerateFiles(tempRoot, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(tempRoot, file).Replace('\\', '/');
                if (!SafeRelativePath(rel)) continue;
                if (string.Equals(rel, "ZenriRa.exe", StringComparison.OrdinalIgnoreCase)) { Log("Skipped running updater file: " + rel); continue; }
                // Only root-level paths start with "ZenriRa.", so a file like "sub/ZenriRa.dll" is
                // still copied.
                if (rel.StartsWith("ZenriRa.", StringComparison.OrdinalIgnoreCase)) { Log("Skipped running updater file: " + rel); continue; }
                CopyFileWithBackupRetry(file, appDir, rel, backupRoot);
            }

            // A cleanup failure is ignored and the update still counts as successful.
            try { Directory.Delete(tempRoot, true); } catch { }
            Log("Smart update completed.");
            Thread.Sleep(300);
            TryLaunch(targetExe);
            return 0;
        }
        catch (Exception ex)
        {
            Log("Smart update failed: " + ex);
            // Rollback happens first, so the relaunched app runs against the restored files.
            RestoreBackups();
            Thread.Sleep(300);
            TryLaunch(targetExeArg);
            return 1;
        }
    }

    /// <summary>
    /// Walks Applied newest first. An entry with a backup gets the old file copied back; an entry
    /// without one was newly added and is deleted. A failure is logged and the remaining entries
    /// are still processed.
    /// </summary>
    private static void RestoreBackups()
    {
        for (var i = Applied.Count - 1; i >= 0; i--)
        {
            var (dest, backup) = Applied[i];
            try
            {
                if (backup != null) File.Copy(backup, dest, true);
                else File.Delete(dest);
                Log("Restored: " + dest);
            }
            catch (Exception ex) { Log("Restore failed for " + dest + ": " + ex.Message); }
        }
    }

    private static void WaitForApplicationToExit(string? pidText)
    {
        // No pid or a non-numeric one skips waiting. A pid with no running process throws from
        // GetProcessById and is only logged by the outer catch.
        if (!int.TryParse(pidText, out var pid)) return;
        try
        {
            var process = Process.GetProcessById(pid);
            Log("Waiting for app process " + pid + " to exit.");
            // Polls HasExited: under Mono, WaitForExit(ms) on a process that is not this one's child
            // returns false at once.
            var waitUntil = DateTime.UtcNow.AddMilliseconds(90000);
            while (!process.HasExited && DateTime.UtcNow < waitUntil) Thread.Sleep(200);
            if (!process.HasExited)
            {
                Log("App process did not exit within timeout; killing it to safely apply update.");
                try
                {
                    // Passing true also kills the process's descendants.
                    process.Kill(true);
                    process.WaitForExit(15000);
                }
                catch (Exception killEx) { Log("Kill app process failed: " + killEx.Message); }
            }
        }
        catch (Exception ex) { Log("Wait process skipped: " + ex.Message); }
    }

    /// <summary>
    /// Matches names case-insensitively and returns the value after the first match. The loop stops
    /// one early, so a name in the last slot has no value: ["--pid","42"] gives "42", ["--pid"]
    /// gives null.
    /// </summary>
    private static string? Arg(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    private static void Log(string message)
    {
        // Round-trip ISO 8601 UTC timestamp.
        var line = DateTimeOffset.UtcNow.ToString("o") + "  " + message + Environment.NewLine;
        try
        {
            if (!string.IsNullOrWhiteSpace(LogFile))
            {
                var dir = Path.GetDirectoryName(LogFile);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(LogFile, line);
            }
        }
        catch { }
        // Also written on every call, next to the updater binary, independent of --log.
        try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "ZenriRa.last.log"), line); } catch { }
    }

    /// <summary>
    /// Rejects rooted paths, any path containing "../", and files named README*, CHANGELOG* or
    /// *.pdb in any folder. For example, "docs/README.txt" and "a/../b.dll" both return false.
    /// </summary>
    private static bool SafeRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = value.Replace('\\', '/');
        if (value.StartsWith("/", StringComparison.Ordinal)) return false;
        if (value.Contains("../", StringComparison.Ordinal) || value.Contains("..\\", StringComparison.Ordinal)) return false;
        if (Path.IsPathRooted(value)) return false;
        var fileName = Path.GetFileName(value);
        if (fileName.StartsWith("README", StringComparison.OrdinalIgnoreCase)) return false;
        if (fileName.StartsWith("CHANGELOG", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(Path.GetExtension(fileName), ".pdb", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    private static void CopyFileWithBackupRetry(string source, string appRoot, string relative, string backupRoot)
    {
        Exception? last = null;
        // Up to 20 attempts 500 ms apart, about 10 seconds in all. Only IO and access errors are
        // retried; the InvalidOperationException from the path check propagates on the first
        // attempt.
        for (var i = 1; i <= 20; i++)
        {
            try { CopyFileWithBackup(source, appRoot, relative, backupRoot); return; }
            catch (IOException ex) { last = ex; Log($"Copy retry {i} for {relative}: {ex.Message}"); Thread.Sleep(500); }
            catch (UnauthorizedAccessException ex) { last = ex; Log($"Copy retry {i} for {relative}: {ex.Message}"); Thread.Sleep(500); }
        }
        throw last ?? new IOException("Could not copy update file: " + relative);
    }

    private static void CopyFileWithBackup(string source, string appRoot, string relative, string backupRoot)
    {
        var dest = Path.GetFullPath(Path.Combine(appRoot, relative));
        // Same prefix test as extraction: dest must resolve inside appRoot.
        var root = Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsafe update file path.");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        string? backup = null;
        if (File.Exists(dest))
        {
            // The backup mirrors the relative path under backupRoot, so RestoreBackups can copy it
            // straight back.
            backup = Path.Combine(backupRoot, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(dest, backup, true);
        }
        // Recorded before the overwrite, so a failed copy below still leaves an entry for
        // rollback. Each retry adds another entry for the same dest.
        Applied.Add((dest, backup));
        File.Copy(source, dest, true);
        Log("Updated: " + relative);
    }

    private static void TryLaunch(string? exe)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe))
            {
                Log("Launching app: " + exe);
                // Starts through the shell with the exe's own folder as the working directory.
                Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory });
            }
            else Log("Launch skipped; exe not found: " + exe);
        }
        catch (Exception ex) { Log("Launch failed: " + ex); }
    }
}
