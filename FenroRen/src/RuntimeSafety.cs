using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace FenroRen;

/// <summary>
/// The reader's last line of defence: global exception handlers, one log of events and
/// exceptions, and the only text of an exception the page is ever shown.
/// </summary>
public static class RuntimeSafety
{
    private static readonly object LogLock = new();
    private static bool _installed;

    private static string LogPath => Path.Combine(AppPaths.Logs, "runtime.log");

    /// <summary>
    /// Must run before any Control exists: SetUnhandledExceptionMode throws once one has been
    /// created on the thread. A second call does nothing.
    /// </summary>
    public static void InstallGlobalHandlers()
    {
        if (_installed) return;
        _installed = true;
        // Exceptions of the UI thread (timer ticks, async void handlers without a catch, the
        // WebView2 control's own paint failures) are logged and the message loop keeps running,
        // instead of Application.Run ending the program.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => LogException("Application.ThreadException", e.Exception);
        // Other threads cannot be rescued; the log is all that is left of them.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogException("AppDomain.UnhandledException" + (e.IsTerminating ? " (terminating)" : ""), e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        // A faulted task nobody awaited is logged, and marked observed so it can never end the
        // process.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogException("TaskScheduler.UnobservedTaskException", e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>
    /// Also takes exceptions that were never thrown (event markers), which have no stack.
    /// </summary>
    public static void LogException(string source, Exception ex)
    {
        Write(source, ex?.ToString());
    }

    public static void LogEvent(string name, string details)
    {
        Write(name, details);
    }

    /// <summary>
    /// One line per call, whatever the thread: callers sit in catch blocks and timer ticks, so a
    /// failure to log is swallowed rather than raised there. The log is rotated to .1 past
    /// 512,000 bytes, as update_debug.log is.
    /// </summary>
    private static void Write(string source, string? details)
    {
        try
        {
            var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " | " + source + " | " +
                (details ?? "").Replace("\r", " ").Replace("\n", " ");
            lock (LogLock)
            {
                var path = LogPath;
                if (File.Exists(path) && new FileInfo(path).Length > 512_000)
                {
                    var old = path + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// What the page may show for an exception: a network failure becomes a connection message
    /// (its words "connect" and "internet" are what MainForm.IsOfflineServerFailure looks for),
    /// a message the reader or its server wrote for the user passes as it is, and anything else
    /// gives the fallback. Stacks, paths and runtime texts never pass.
    /// </summary>
    public static string SafeUserMessage(Exception ex, string fallback = "Something went wrong. Please try again.")
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // HttpClient reports a timeout as TaskCanceledException.
            if (e is HttpRequestException || e is WebException || e is SocketException || e is OperationCanceledException)
                return "Could not connect to the server. Check the internet connection and try again.";
        }
        // These are the types the reader throws with its own text (and the server's error text).
        // A FileNotFoundException of the runtime carries the file's path in FileName and its
        // message; the reader's own never set FileName.
        var own = ex is InvalidOperationException || ex is System.Security.SecurityException ||
            (ex is FileNotFoundException f && f.FileName == null);
        var message = ex.Message.Trim();
        // A multi-line text is a stack or a raw server page, not a message for the user.
        if (own && message.Length > 0 && message.Length <= 300 && message.IndexOfAny(new[] { '\r', '\n' }) < 0) return message;
        return fallback;
    }

    /// <summary>
    /// What WebView2 throws when its window closes while it starts or posts: the call is
    /// cancelled (OperationCanceledException, or COMException E_ABORT / ERROR_CANCELLED) or the
    /// control is already disposed. Wrapped exceptions are looked through.
    /// </summary>
    public static bool IsExpectedWebViewCancellation(Exception ex)
    {
        if (ex is AggregateException agg) return agg.InnerExceptions.Any(IsExpectedWebViewCancellation);
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is OperationCanceledException || e is ObjectDisposedException) return true;
            if (e is COMException && (e.HResult == unchecked((int)0x80004004) || e.HResult == unchecked((int)0x800704C7))) return true;
        }
        return false;
    }
}
