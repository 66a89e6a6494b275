using System.Diagnostics;

namespace FenroRen.Tests;

public class ReaderStartTests
{
    [Fact]
    public async Task StartedReaderAnswersInitThroughThePageChannel()
    {
        // Standard input and output are redirected and act as the page channel for the request and
        // its reply.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(TestKit.ProgramFolder, "CymeZo Reader WebView2.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = TestKit.ProgramFolder,
        };
        using var reader = Process.Start(psi)!;
        // The reader is killed in the finally block; the error thrown when it has already exited
        // is swallowed.
        try
        {
            reader.StandardInput.WriteLine("{\"id\":1,\"method\":\"init\"}");
            reader.StandardInput.Flush();
            // Reading runs on a worker so the 60-second race below fails the test instead of
            // hanging it. Output lines that are not the reply to id 1 are skipped.
            var reply = Task.Run(() =>
            {
                string? line;
                while ((line = reader.StandardOutput.ReadLine()) != null)
                    if (line.StartsWith("{\"id\":1,", StringComparison.Ordinal)) return line;
                return null;
            });
            Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(TimeSpan.FromSeconds(60))));
            var line = await reply;
            Assert.Contains("\"ok\":true", line);
            Assert.Contains("\"device\":\"PP-", line);
            Assert.Contains("\"books\":[", line);
            Assert.Contains("\"version\":", line);
        }
        finally { try { reader.Kill(); } catch { } }
    }
}
