using System.Net.Http.Json;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Tests;

// The СУЗ jobs against the stand-in: ordering codes into the archive as RunBatchAsync does, the
// settings check «СУЗ», and the utilisation report that opens the «Нанесён» gate.
public class SuzTests
{
    // Each participant orders its own GTIN: the stand-in, as СУЗ, refuses another owner's GTIN.
    static string Gtin(AppSettings s) => "0460" + s.ParticipantInn;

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

    /// <summary>The order stage of RunBatchAsync for one line.</summary>
    static async Task<CodesResponse> Order(SuzClient suz, AppSettings s, int qty, string runId)
    {
        var req = new OrderRequest
        {
            ProductGroup = s.ProductGroup,
            Attributes = new OrderAttributes { ContactPerson = s.ContactPerson },
            Products = [new OrderProduct { Gtin = Gtin(s), Quantity = qty, CisType = "UNIT" }]
        };
        var created = await suz.CreateOrderAsync(s, req, default);
        var polls = 0;
        await suz.WaitForBufferAsync(s, created.OrderId, qty, _ => polls++, 150, default);
        Assert.True(polls > 0);
        var codes = await suz.GetCodesAsync(s, created.OrderId, Gtin(s), qty, default);
        OrderArchiveStore.Save(created.OrderId, codes.BlockId!, Gtin(s), "Футболка", codes.Codes.Count, "EMITTED",
            codes.Codes.ToList(), runId, "ORDER");
        return codes;
    }

    [Fact]
    public async Task Order_GivesDistinctCodesOfTheGtin_SavedInArchive()
    {
        TestSetup.FreshDataDir();
        var s = await WithSuz("7700000041");
        var codes = await Order(new SuzClient(), s, 7, "run-1");

        Assert.Equal(7, codes.Codes.Select(CisCode.ShortCi).Distinct().Count());
        Assert.All(codes.Codes, c => { Assert.Equal(Gtin(s), CisCode.Gtin(c)); Assert.True(CisCode.HasCrypto(c)); });
        var rec = Assert.Single(OrderArchiveStore.ListAll());
        Assert.Equal((Gtin(s), 7, "EMITTED", "run-1"), (rec.Gtin, rec.Qty, rec.Status, rec.RunId));
        Assert.Equal(codes.Codes, rec.Codes);
        lock (Stand.State.Gate)
            Assert.All(codes.Codes, c => Assert.Equal(("EMITTED", "7700000041"),
                (Stand.State.Codes[CisCode.ShortCi(c)].Status, Stand.State.Codes[CisCode.ShortCi(c)].OwnerInn)));
    }

    [Fact]
    public async Task WrongOmsConnection_IsRefusedWithReadableMessage()
    {
        var s = await WithSuz("7700000042");
        var suz = new SuzClient();
        Assert.StartsWith("СУЗ доступен", await suz.PingAsync(s, default));

        s.OmsConnection = "чужое-подключение";
        suz.InvalidateToken();
        var ex = await Assert.ThrowsAsync<SuzException>(() => suz.PingAsync(s, default));
        Assert.Contains("OmsConnection", ex.Message);
        Assert.Contains("не найдено", ex.Message);
    }

    [Fact]
    public async Task UtilisationReport_MovesCodesToApplied_GateLetsThemThrough()
    {
        TestSetup.FreshDataDir();
        var s = await WithSuz("7700000044");
        var suz = new SuzClient();
        var codes = (await Order(suz, s, 3, "run-2")).Codes;

        await suz.SendUtilisationAsync(s, new UtilisationRequest { ProductGroup = s.ProductGroup, Sntins = codes }, default);
        using var api = new TrueApiClient();
        var gate = await CirculationService.WaitAppliedAsync(api, s, codes, _ => { }, default);
        Assert.Equal(codes, gate.Ready);
        Assert.Empty(gate.Stuck);
    }
}
