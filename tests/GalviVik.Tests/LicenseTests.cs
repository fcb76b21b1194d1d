using Xunit;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Tests;

// The licence server jobs against the stand-in: it never grants access, a payment stays unpaid,
// the log batches arrive.
public class LicenseTests
{
    [Fact]
    public async Task Register_IsRefused_PaymentStaysUnpaid()
    {
        _ = Stand.State;
        var reg = await LicenseClient.RegisterAsync("7700000021", "Кабинет");
        Assert.False(reg.FullAccess);
        Assert.NotEqual("unreachable", reg.Status);

        var (orderId, url, amount) = await LicenseClient.CreatePaymentAsync("7700000021", "Кабинет", "year");
        Assert.StartsWith(Stand.Url, url);
        Assert.True(amount > 0);
        var st = await LicenseClient.PaymentStatusAsync("7700000021", "Кабинет", orderId);
        Assert.Equal("pending", st.OrderStatus);
        Assert.False(st.FullAccess);
    }

    [Fact]
    public async Task LogBatch_IsDelivered()
    {
        _ = Stand.State;
        Environment.SetEnvironmentVariable("ZENDETRO_LOG_NOFLUSH", "1");
        Environment.SetEnvironmentVariable("ZENDETRO_LOG_QUEUE", Path.Combine(TestSetup.FreshDataDir(), "log-queue.jsonl"));
        LogUploader.Start(new AppSettings { ParticipantInn = "7700000022" });
        LogUploader.Capture("WARN", "проверка журнала");

        // The start summary goes only with the first start in a process (DiagTests' --logtest may start it first).
        Assert.True(await LogUploader.FlushAsync() >= 1);
        var sid = LicenseClient.CabinetSid("кабинет", "7700000022");
        lock (Stand.State.Gate)
            Assert.Contains(Stand.State.Logs[sid], e => e.GetProperty("text").GetString() == "проверка журнала");
    }

    // The gate may lean on a cached full-access answer only for the same cabinet and until its date;
    // a hand-edited file does not count, and a refusing answer wipes it.
    [Fact]
    public void LicenseCache_SameCabinetUntilItsDate()
    {
        TestSetup.FreshDataDir();
        var now = DateTimeOffset.UtcNow;
        LicenseCache.Store("sid-a", new LicenseInfo { Status = "paid", PaidUntil = now.AddDays(3).ToUnixTimeSeconds() });
        Assert.Equal("paid", LicenseCache.Load("sid-a", now)?.Status);
        Assert.Null(LicenseCache.Load("sid-b", now));
        Assert.Null(LicenseCache.Load("sid-a", now.AddDays(4)));
        var file = Path.Combine(AppPaths.DataDir, "license.json");
        File.WriteAllText(file, File.ReadAllText(file).Replace(now.AddDays(3).ToUnixTimeSeconds().ToString(), "9999999999"));
        Assert.Null(LicenseCache.Load("sid-a", now.AddDays(4)));

        LicenseCache.Store("sid-a", new LicenseInfo { Status = "expired" });
        Assert.Null(LicenseCache.Load("sid-a", now));
    }
}
