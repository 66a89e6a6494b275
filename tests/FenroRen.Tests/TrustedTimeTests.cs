using System.Runtime.CompilerServices;
using System.Text.Json;

namespace FenroRen.Tests;

/// <summary>
/// Each case runs in its own AppDomain: a fresh TrustedTime, as at a program start, which leaves
/// the clock of the other tests alone. A second domain over the same AppData is a restart.
/// </summary>
public class TrustedTimeTests
{
    private static object? Run(CrossAppDomainDelegate body, DateTimeOffset server)
    {
        // Under Mono the reader's module initializer (which registers the RSA that does
        // OAEP-SHA256) no longer runs in this domain once it has run in another: run it here first.
        RuntimeHelpers.RunModuleConstructor(typeof(TrustedTime).Module.ModuleHandle);
        var domain = AppDomain.CreateDomain("restart", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.SetData("server", server);
            domain.DoCallBack(body);
            return domain.GetData("result");
        }
        finally { AppDomain.Unload(domain); }
    }

    private static DateTimeOffset Server => (DateTimeOffset)AppDomain.CurrentDomain.GetData("server");
    private static void Result(object? value) => AppDomain.CurrentDomain.SetData("result", value);

    [Fact]
    public void RollbackFollowsTheServerAndClearsOnceTheClockAgrees()
    {
        var result = (string)Run(() =>
        {
            var accurate = TrustedTime.IsDeviceClockAccurate(Server, out var difference);
            TrustedTime.RecordServerUtc(Server, recordMandatoryCheck: false);
            var ahead = TrustedTime.UtcNow - Server;
            var rolledBack = TrustedTime.IsRollbackDetected();
            TrustedTime.RecordServerUtc(DateTimeOffset.UtcNow, recordMandatoryCheck: false);
            Result(string.Join("|", accurate, Math.Round(difference.TotalHours), ahead < TimeSpan.FromMinutes(1), rolledBack, TrustedTime.IsRollbackDetected()));
        }, DateTimeOffset.UtcNow.AddHours(2))!;
        // The device is two hours behind the server: inaccurate, trusted time follows the server,
        // a rollback is seen, and it is gone once the server time agrees with the device again.
        Assert.Equal("False|-2|True|True|False", result);
        Assert.True(TrustedTime.IsDeviceClockAccurate(DateTimeOffset.UtcNow.AddMinutes(1), out _));
    }

    [Fact]
    public void OnlyTheMandatoryMarkSurvivesARestartAndAnEditedFileIsRefused()
    {
        TestKit.FreshAppData();
        var server = new DateTimeOffset(DateTime.UtcNow.AddDays(1).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, TimeSpan.Zero);
        Run(() => TrustedTime.RecordServerUtc(Server, recordMandatoryCheck: false), server);
        CrossAppDomainDelegate restart = () => Result(TrustedTime.LastMandatoryServerCheckUtc + "|" + TrustedTime.HasTrustedServerTime() + "|" + TrustedTime.IsRollbackDetected());
        Assert.Equal("|False|False", Run(restart, server));

        Run(() => TrustedTime.RecordServerUtc(Server, recordMandatoryCheck: true), server);
        // After the restart the stored server time, a day ahead, is a floor the device is behind.
        Assert.Equal(server + "|True|True", Run(restart, server));

        var file = Path.Combine(AppPaths.AppData, ".trusted_time.dat");
        var ticks = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("serverUtcTicks").GetInt64();
        File.WriteAllText(file, File.ReadAllText(file).Replace(ticks.ToString(), (ticks - TimeSpan.TicksPerDay * 3).ToString()));
        Assert.Equal("|False|False", Run(restart, server));
    }

    [Fact]
    public async Task TimeSyncSaysWhenItCannotResync()
    {
        var result = JsonDocument.Parse(JsonSerializer.Serialize(await WindowsTimeSync.TryResyncAsync())).RootElement;
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("not available", result.GetProperty("error").GetString());
    }
}
