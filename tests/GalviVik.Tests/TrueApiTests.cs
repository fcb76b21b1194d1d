using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Tests;

// Честный знак against the stand-in: the «Нанесён» gate, a refused introduction, the balance. Sign-in,
// code statuses and goods from ЧЗ and НК run through their modes in DiagTests.
public class TrueApiTests
{
    const string Gtin = "04600000000017";
    static string Code(string serial) => "01" + Gtin + "21" + serial;

    [Fact]
    public async Task Gate_LetsAppliedThrough_HoldsTheRest_ArchiveGetsStatuses()
    {
        TestSetup.FreshDataDir();
        var s = Stand.Participant("7700000012");
        Stand.Codes("7700000012", "APPLIED", Code("st1"));
        Stand.Codes("7700000012", "INTRODUCED", Code("st2"));
        using var api = new TrueApiClient();

        var gate = await CirculationService.WaitAppliedAsync(api, s, [Code("st1") + "\u001d91ab", Code("st2")], _ => { }, default);
        Assert.Equal([Code("st1") + "\u001d91ab"], gate.Ready);
        Assert.Equal([Code("st2")], gate.Stuck);

        OrderArchiveStore.Save("ord-1", "b1", Gtin, "Товар", 2, "EMITTED", [Code("st1"), Code("st2")]);
        CirculationService.WriteArchiveStatusesFromZendetro(gate.StatusByCi,
            new() { [Code("st1")] = "ord-1", [Code("st2")] = "ord-1" });
        Assert.Equal("APPLIED", OrderArchiveStore.ListAll().Single().Status);
    }

    // Acceptance runs in WindowTests.ArchiveIntroduce; here the refusal, through the one sender of the
    // window, the FBS cycle and the diagnostics.
    [Fact]
    public async Task IntroduceDocument_Refused_IsReportedWithReasons_CodesStay()
    {
        var s = Stand.Participant("7700000013");
        Stand.Codes("7700000099", "APPLIED", Code("in3"));
        using var api = new TrueApiClient();
        var doc = IntroduceDocument.Build(s, [(new GoodsItem { Gtin = Gtin, Tnved = "6109100000" }, [Code("in3")])], DateTime.Today);

        var (outcome, id, detail) = await IntroduceDocument.SendAsync(api, s, doc, _ => { }, default);

        Assert.Equal("ERROR", outcome);
        Assert.StartsWith($"документ {id}: CHECKED_NOT_OK — ", detail);
        Assert.Equal("APPLIED", Stand.State.Codes[Code("in3")].Status);
    }

    [Fact]
    public async Task Balance_IsRead()
    {
        var s = Stand.Participant("7700000014");
        using var api = new TrueApiClient();
        await api.GetTokenAsync(s, default);
        lock (Stand.State.Gate) Stand.State.Balances["7700000014"] = 123456;
        Stand.Codes("7700000014", "EMITTED", "0104650000000014" + "21bal");   // a code in «lp»
        var b = Assert.Single(await api.BalanceAsync(s, default));
        Assert.Equal(123456, b.Balance);
        Assert.Equal(AppSettingsLp, b.ProductGroupId);
    }
    static readonly int AppSettingsLp = AppSettings.ProductGroupId("lp");
}
