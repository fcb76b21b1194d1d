using System.Net.Http.Json;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Tests;

// СУЗ against the stand-in: its refusal of a wrong connection (the check itself: DiagTests, --suz). Ordering,
// the utilisation report and the «Нанесён» gate run in WindowTests.OrderLineRun (RunBatchAsync).
public class SuzTests
{
    /// <summary>A participant with a СУЗ connection registered at the stand-in, as the active cabinet sets it.</summary>
    internal static async Task<AppSettings> WithSuz(string inn)
    {
        var s = Stand.Participant(inn);
        var cab = Cabinet.FromSettings(s);
        (cab.OmsId, cab.OmsConnection) = ("oms-" + inn, "conn-" + inn);
        cab.ApplyTo(s);
        using var http = Stand.Client();
        (await http.PostAsJsonAsync("/standin/suz/connections", new { inn, omsId = s.OmsId, omsConnection = s.OmsConnection }))
            .EnsureSuccessStatusCode();
        return s;
    }

    [Fact]
    public async Task WrongOmsConnection_IsRefusedWithReadableMessage()
    {
        var s = await WithSuz("7700000042");
        s.OmsConnection = "чужое-подключение";
        var ex = await Assert.ThrowsAsync<SuzException>(() => new SuzClient().PingAsync(s, default));
        Assert.StartsWith("СУЗ: авторизация не прошла — проверьте OmsConnection кабинета", ex.Message);
    }
}
