using System.Net;

namespace FenroRen.Tests;

public class RuntimeSafetyTests
{
    [Fact]
    public void SafeUserMessagePassesUserTextNamesNetworkFailuresAndHidesTheRest()
    {
        Assert.Equal("Book path is missing.", RuntimeSafety.SafeUserMessage(new InvalidOperationException("Book path is missing.")));

        // HttpClient's failure wraps the socket error; its timeout is a TaskCanceledException.
        var offline = RuntimeSafety.SafeUserMessage(new HttpRequestException("An error occurred while sending the request.", new WebException("Name resolution failure")));
        Assert.Contains("connect", offline);
        // A timeout gets the same wording as a failed connection.
        Assert.Equal(offline, RuntimeSafety.SafeUserMessage(new TaskCanceledException()));

        // Runtime texts carry paths; a raw server page is not a message either.
        var path = Path.Combine(TestKit.TempFolder(), "missing.json");
        Exception fileMissing;
        // The file never exists, so a real runtime FileNotFoundException carrying the path is
        // captured. The plain throw is reached only if the file is there, and it fails the test.
        try { File.ReadAllText(path); throw new Exception(); } catch (FileNotFoundException ex) { fileMissing = ex; }
        // The second argument is the text returned in place of a hidden message.
        Assert.Equal("Try later.", RuntimeSafety.SafeUserMessage(fileMissing, "Try later."));
        Assert.Equal("Try later.", RuntimeSafety.SafeUserMessage(new InvalidOperationException("<html>\n<body>502</body>\n</html>"), "Try later."));
    }

    [Fact]
    public void LogsOneLinePerCallFromAnyThreadWithoutThrowing()
    {
        TestKit.FreshAppData();
        Exception thrown;
        try { throw new InvalidOperationException("first\nsecond"); } catch (Exception ex) { thrown = ex; }
        // Twenty concurrent calls must each yield exactly one line, with the newline in the
        // message replaced by a space. That makes 20 lines plus the event line, 21 in all.
        Parallel.For(0, 20, i => RuntimeSafety.LogException("Worker" + i, thrown));
        RuntimeSafety.LogEvent("Done", "active=1; restricted=0; total=1");

        var lines = File.ReadAllLines(Path.Combine(AppPaths.Logs, "runtime.log"));
        Assert.Equal(21, lines.Length);
        Assert.All(lines.Take(20), l => Assert.Contains("InvalidOperationException: first second", l));
        Assert.EndsWith("| Done | active=1; restricted=0; total=1", lines[20]);
    }

    [Fact]
    public void WebViewClosedWhileStartingIsExpected()
    {
        // The cancellation counts as expected when wrapped in an AggregateException, and so does
        // an inner ObjectDisposedException.
        Assert.True(RuntimeSafety.IsExpectedWebViewCancellation(new AggregateException(new TaskCanceledException())));
        Assert.True(RuntimeSafety.IsExpectedWebViewCancellation(new InvalidOperationException("x", new ObjectDisposedException("WebView2"))));
        Assert.False(RuntimeSafety.IsExpectedWebViewCancellation(new InvalidOperationException("x")));
    }
}
