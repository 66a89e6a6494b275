using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FenroRen.Tests;

/// <summary>
/// A manual "Check Activation Now" through MainForm, with one imported, unactivated book unless a
/// test says otherwise: how the form reads the activation server's answer.
/// </summary>
public class ActivationCheckTests
{
    private static readonly string ConfigFile = Path.Combine(TestKit.ProgramFolder, "online_activation_config.json");

    private static async Task<(JsonElement Result, MainForm Form, PackageService Packages)> CheckNow(string? serverUrl = null, bool withBook = true)
    {
        TestKit.FreshAppData();
        var packages = new PackageService(TestKit.ProgramFolder);
        if (withBook) packages.ImportBook(TestKit.MakeBook(TestKit.TempFolder(), "MATH5-SB", "Maths 5"));
        var shipped = File.ReadAllText(ConfigFile);
        if (serverUrl != null) File.WriteAllText(ConfigFile, JsonSerializer.Serialize(new { pairingServerUrl = serverUrl, pollIntervalSeconds = 5 }));
        try
        {
            // New controls install the WinForms context, which no message loop runs here.
            var context = SynchronizationContext.Current;
            var form = new MainForm();
            SynchronizationContext.SetSynchronizationContext(context);
            var result = await form.VerifyActivationNowAsync(true);
            return (JsonDocument.Parse(JsonSerializer.Serialize(result)).RootElement, form, packages);
        }
        finally { File.WriteAllText(ConfigFile, shipped); }
    }

    /// <summary>A loopback server of the test's own that gives every request the same answer.</summary>
    private static HttpListener Serve(int status, Func<string> body, out string url)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var bytes = Encoding.UTF8.GetBytes(body());
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task RefusingServerRestrictsTheBookAndLeavesTheReaderUnlocked()
    {
        var (result, form, packages) = await CheckNow();

        Assert.Equal("noCurrentServerActivation", result.GetProperty("reason").GetString());
        Assert.True(form.ProtectedAccessAllowed);
        Assert.False(form.ActivationLocked);
        Assert.Contains("\"active\":false", JsonSerializer.Serialize(packages.Status("MATH5-SB")));
    }

    [Fact]
    public async Task WithNoBookTheReachedServerLeavesTheReaderUnlocked()
    {
        var (_, form, _) = await CheckNow(withBook: false);

        // A device with no licences stays usable, e.g. for a manual install.
        Assert.True(form.ProtectedAccessAllowed);
        Assert.False(form.ActivationLocked);
    }

    [Fact]
    public async Task ServerTimeFarFromTheDeviceClockReachesTheClockGate()
    {
        // Every answer carries a server time two hours ahead of this device.
        using var server = Serve(200, () => JsonSerializer.Serialize(new { ok = true, serverUtc = DateTimeOffset.UtcNow.AddHours(2).ToString("O"), licenses = Array.Empty<object>(), activationFound = true, currentState = "active" }), out var url);

        var (result, form, _) = await CheckNow(url);

        Assert.True(File.Exists(Path.Combine(AppPaths.AppData, ".clock_tamper_lock")));
        Assert.Equal("clockIncorrect", result.GetProperty("reason").GetString());
        Assert.False(form.ProtectedAccessAllowed);
    }

    [Fact]
    public async Task ServerDownIsTakenForOffline()
    {
        // What the host in front of a stopped server answers: no JSON, no words about connecting.
        using var server = Serve(503, () => "Service Unavailable", out var url);

        var (result, form, _) = await CheckNow(url);

        // Offline with no active licence: the reader stays open for activation.
        Assert.Equal("noActiveLocalLicence", result.GetProperty("reason").GetString());
        Assert.False(form.ActivationLocked);
    }
}
