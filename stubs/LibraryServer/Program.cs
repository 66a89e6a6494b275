// The reader's servers on this machine, for trying the reader and for its tests: the online library
// host (a folder served as static files) and an activation/licence server that always refuses.
// Start: mono LibraryServer.exe <folder> [port]   (port 8765 by default, 127.0.0.1 only)
//
// The folder holds what r2_library_config.json and app_updates_config.json point at:
// catalog/catalog.json, the .ppbook/.ppgames/.ppvpack files and extra-materials zips its `path`
// entries name, and the update manifest and packages.
// Under /api/ it stands in for the activation server of online_activation_config.json. It never
// grants an activation or a licence, whatever it is sent: there is no code, request or date for
// which it answers otherwise.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LibraryServer;

internal static class Program
{
    private static string _root = "";

    private static int Main(string[] args)
    {
        if (args.Length < 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: LibraryServer.exe <folder> [port]");
            return 2;
        }
        _root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var port = args.Length > 1 ? int.Parse(args[1]) : 8765;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"LibraryServer: serving {_root} on http://127.0.0.1:{port}/ (activation always refused)");
        while (true)
        {
            var ctx = listener.GetContext();
            // Each request on its own task, so a long download does not hold up the others.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        string outcome;
        try
        {
            var (status, bytes) = path.StartsWith("/api/", StringComparison.Ordinal) ? Api(ctx, path.Substring(5)) : StaticFile(ctx, path);
            outcome = $"{status} {bytes}";
        }
        // A client that gives up mid-download (a cancelled download) ends up here.
        catch (Exception ex) { outcome = "aborted: " + ex.GetType().Name; }
        Console.WriteLine($"{DateTime.UtcNow:o} {req.HttpMethod} {req.Url.PathAndQuery} {outcome}");
        try { ctx.Response.Close(); } catch { }
    }

    private static (int, long) StaticFile(HttpListenerContext ctx, string path)
    {
        var file = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(path).TrimStart('/')));
        // Only files inside the served folder exist for the client.
        if (!file.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(file))
            return Json(ctx, 404, new { ok = false, error = "Not found." });
        using var src = File.OpenRead(file);
        var res = ctx.Response;
        res.StatusCode = 200;
        res.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json; charset=utf-8" : "application/octet-stream";
        res.ContentLength64 = src.Length;
        src.CopyTo(res.OutputStream);
        return (200, src.Length);
    }

    private static (int, long) Api(HttpListenerContext ctx, string name)
    {
        var now = DateTimeOffset.UtcNow;
        var serverUtc = now.UtcDateTime.ToString("o");
        var serverTimeMs = now.ToUnixTimeMilliseconds();
        const string refused = "Online activation is not available: this server grants no activation or licence.";
        // The request body is read and dropped: nothing in it changes the answer.
        using (var body = new StreamReader(ctx.Request.InputStream)) body.ReadToEnd();
        return name switch
        {
            "time" => Json(ctx, 200, new { ok = true, serverUtc, serverTimeMs }),
            // Refusals carry ok:false and an error, which the reader shows.
            "pair/start" => Json(ctx, 403, new { ok = false, error = refused, serverUtc, serverTimeMs }),
            "pair/status" => Json(ctx, 403, new { ok = false, status = "notFound", error = refused, serverUtc, serverTimeMs }),
            "school-code/activate" => Json(ctx, 403, new { ok = false, error = "School code was not accepted. " + refused, licenses = Array.Empty<object>(), serverUtc, serverTimeMs }),
            "pair/cancel" => Json(ctx, 200, new { ok = true, status = "canceled", serverUtc, serverTimeMs }),
            // Entitlement sync: the device holds no licences.
            "license/sync-device" => Json(ctx, 200, new { ok = true, licenses = Array.Empty<object>(), restrictedLicenses = Array.Empty<object>(), revokedLicenses = Array.Empty<object>(), serverUtc, serverTimeMs }),
            // Licence check: no activation on record for any device or book.
            "license/check" => Json(ctx, 200, new { ok = true, activationFound = false, currentState = "none", serverUtc, serverTimeMs }),
            _ => Json(ctx, 404, new { ok = false, error = "Not found.", serverUtc, serverTimeMs }),
        };
    }

    private static (int, long) Json(HttpListenerContext ctx, int status, object body)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        var res = ctx.Response;
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes, 0, bytes.Length);
        return (status, bytes.Length);
    }
}
