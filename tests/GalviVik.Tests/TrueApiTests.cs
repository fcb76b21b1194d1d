using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GalviVik.Api;
using GalviVik.Services;
using StandIn;

namespace GalviVik.Tests;

// The Честный знак jobs against the stand-in: sign-in, code statuses, introduction, balance,
// goods from ЧЗ and the national catalogue.
public class TrueApiTests
{
    const string Gtin = "04600000000017";
    static string Code(string serial) => "01" + Gtin + "21" + serial;

    [Fact]
    public async Task SignIn_GivesTokenForValidSignature_RefusesWrongOne()
    {
        var s = Stand.Participant("7700000011");
        using var api = new TrueApiClient();
        var token = await api.GetTokenAsync(s, default);
        Assert.Equal("7700000011", Stand.State.Tokens[token]);
        Assert.Contains(CryptoServices.ListCertificates(), c => c.Thumbprint == s.CertificateThumbprint && c.Inn == "7700000011");

        // A signature over other data than the challenge is refused.
        using var http = new HttpClient();
        var key = await http.GetFromJsonAsync<JsonElement>(s.TrueApiBase + "/auth/key");
        var wrong = CryptoServices.SignAttached(s.CertificateThumbprint, Encoding.UTF8.GetBytes("не тот вызов"), s.HashOid);
        var resp = await http.PostAsJsonAsync(s.TrueApiBase + "/auth/simpleSignIn", new { uuid = key.GetProperty("uuid").GetString(), data = wrong });
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
    }

    [Fact]
    public async Task Statuses_AreRead_GateWaitsForApplied_ArchiveGetsThem()
    {
        TestSetup.FreshDataDir();
        var s = Stand.Participant("7700000012");
        Stand.Codes("7700000012", "APPLIED", Code("st1"));
        Stand.Codes("7700000012", "INTRODUCED", Code("st2"));
        using var api = new TrueApiClient();

        var introduced = await IntroducedCheck.IntroducedAsync(api, s, [Code("st1") + "\u001d91ab", Code("st2"), Code("none")]);
        Assert.Equal([Code("st2")], introduced);

        var gate = await CirculationService.WaitAppliedAsync(api, s, [Code("st1") + "\u001d91ab", Code("st2")], _ => { }, default);
        Assert.Equal([Code("st1") + "\u001d91ab"], gate.Ready);
        Assert.Equal([Code("st2")], gate.Stuck);

        OrderArchiveStore.Save("ord-1", "b1", Gtin, "Товар", 2, "EMITTED", [Code("st1"), Code("st2")]);
        CirculationService.WriteArchiveStatusesFromZendetro(gate.StatusByCi,
            new() { [Code("st1")] = "ord-1", [Code("st2")] = "ord-1" });
        Assert.Equal("APPLIED", OrderArchiveStore.ListAll().Single().Status);
    }

    [Fact]
    public async Task IntroduceDocument_AcceptedOnlyForOwnAppliedCodes()
    {
        var s = Stand.Participant("7700000013");
        Stand.Codes("7700000013", "APPLIED", Code("in1"), Code("in2"));
        Stand.Codes("7700000099", "APPLIED", Code("in3"));
        using var api = new TrueApiClient();
        string Doc(params string[] codes) => JsonSerializer.Serialize(new IntroduceGoodsDocument
        {
            ParticipantInn = s.ParticipantInn, ProducerInn = s.ProducerInn, OwnerInn = s.OwnerInn, ProductionDate = "2026-01-10",
            Products = codes.Select(c => new IntroduceProduct { UitCode = c, TnvedCode = "6109100000" }).ToList()
        }, JsonContext.Default.IntroduceGoodsDocument);

        var id = await api.CreateDocumentAsync(s, "LP_INTRODUCE_GOODS", Doc(Code("in1"), Code("in2")), default);
        Assert.Equal("CHECKED_OK", (await api.DocumentStatusAsync(s, id, default)).Status);
        var st = await CirculationService.ReadStatusesAsync(api, s, [Code("in1"), Code("in2")], null, default);
        Assert.All(st.Values, v => Assert.Equal("INTRODUCED", v!.Status));

        // Someone else's code, and a code already introduced: refused with the reasons.
        var bad = await api.DocumentStatusAsync(s, await api.CreateDocumentAsync(s, "LP_INTRODUCE_GOODS", Doc(Code("in1"), Code("in3")), default), default);
        Assert.Equal("CHECKED_NOT_OK", bad.Status);
        Assert.Equal(2, bad.Errors.Count);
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
    static readonly int AppSettingsLp = GalviVik.Models.AppSettings.ProductGroupId("lp");

    [Fact]
    public async Task Goods_FromZendetroAndNationalCatalogue_CardAndPermitDocument()
    {
        var s = Stand.Participant("7700000015");
        lock (Stand.State.Gate)
            Stand.State.Goods["04600000000024"] = new State.Good
            {
                Gtin = "04600000000024", OwnerInn = "7700000015", Name = "Футболка набор", Tnved = "6109100000", IsSet = true,
                SetGtins = [(Gtin, 2)], DocAttrId = 23557, DocNumber = "ЕАЭС N RU Д-RU.001", DocDate = "2025-01-15", DocDateTo = "2030-01-14"
            };
        using var api = new TrueApiClient();
        Assert.Equal("Футболка набор", Assert.Single((await api.ProductInfoAsync(s, ["04600000000024", "04600000000999"], default)).Results).Name);
        Assert.Equal("04600000000024", Assert.Single((await api.GtinListAsync(s, 100, 0, default)).Results).Gtin);

        using var nk = new NkClient(api);
        var card = await nk.GetCardAsync(s, "04600000000024");
        Assert.Equal(("Футболка набор", "6109100000", "CONFORMITY_DECLARATION", "ЕАЭС N RU Д-RU.001", "2025-01-15", Gtin + "×2"),
            (card!.Name, card.Tnved, card.DocType, card.DocNumber, card.DocDate, card.SetComposition));
        var doc = await nk.GetDocByGtinAsync(s, "04600000000024");
        Assert.Equal(("ЕАЭС N RU Д-RU.001", "2030-01-14", "Действует"), (doc!.Number, doc.DateTo, doc.Status));
    }
}
