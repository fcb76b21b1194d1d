/*
 * Tests the FBS order pipeline piece by piece: reconciling WB assembly orders against the
 * catalogue, grouping checks into batches, and auditing a supply against WB. Catalogue resets the
 * data folder and saves two goods plus one barcode-to-GTIN pair. OrdersOnAssembly seeds orders
 * with Stand, confirms WB lists them as new, and moves them into a fresh supply. The checks from
 * FbsReconciler.Reconcile then drive each assertion.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;
using Xunit;

namespace GalviVik.Tests;

public class FbsTests
{
    const string Token = "test-token";
    const string G1 = "04659168193640", G2 = "04601234567909";
    /// <summary>
    /// Three barcodes for three match cases. B1 is on G1's barcode list, B2 reaches G2 only through
    /// the stored pair, and B3 matches nothing.
    /// </summary>
    const string B1 = "4601234567893", B2 = "4601234567916", B3 = "4601234567923";

    static List<GoodsItem> Catalogue()
    {
        TestSetup.FreshDataDir();
        var goods = new List<GoodsItem> { new() { Gtin = G1, Name = "Снуд", Barcodes = [B1] }, new() { Gtin = G2, Name = "Шарф" } };
        CatalogStore.SaveGoods(goods);
        // A match known only from this pair, not from the catalogue, is expected to reconcile as
        // LowConfidence.
        GtinPairStore.MergePairs([new GtinPair { Barcode = B2, Gtin = G2, UniqueKiz = 1, Source = "поставки" }], "тест");
        return goods;
    }

    /// <summary>New orders seeded in WB and put into a fresh supply; returns their ids.</summary>
    internal static async Task<(string Supply, List<long> Ids)> OrdersOnAssembly(params string[] barcodes)
    {
        using var http = Stand.Client();
        // Article and nmId are numbered by position. Callers index the returned ids in seed order,
        // so ids[0] is the order with the first barcode.
        var seeded = await (await http.PostAsJsonAsync("/standin/wb/orders", new { orders = barcodes.Select((b, i) => new { article = "SN" + i, nmId = 100 + i, chrtId = 7, skus = new[] { b } }) }))
            .Content.ReadFromJsonAsync<JsonObject>();
        var ids = seeded!["orders"]!.AsArray().Select(x => (long)x!).ToList();
        var fresh = await WbFbs.GetNewOrdersAsync(Token);
        // Each seeded id must be visible as a new order before it is moved to a supply.
        Assert.True(ids.All(id => fresh.Any(o => o.Id == id)));
        // The first id goes into the supply name, so names differ between calls.
        var supply = await WbFbs.CreateSupplyAsync(Token, "Сборка " + ids[0]);
        await Stand.OnSupply(supply, ids);
        return (supply, ids);
    }

    [Fact]
    public async Task Tasks_from_WB_are_reconciled_into_their_check_state()
    {
        var goods = Catalogue();
        var (supply, ids) = await OrdersOnAssembly(B1, B2, B3);
        // Only this test's orders are reconciled, since Stand keeps orders from other tests.
        var orders = (await WbFbs.GetAssemblyOrdersAsync(Token, 14)).Where(o => ids.Contains(o.Id)).ToList();
        var checks = FbsReconciler.Reconcile(orders, goods).ToDictionary(c => c.OrderId);

        Assert.Equal((CheckState.Ready, G1, "Снуд"), (checks[ids[0]].State, checks[ids[0]].Gtin, checks[ids[0]].Name));
        Assert.Equal((CheckState.LowConfidence, G2), (checks[ids[1]].State, checks[ids[1]].Gtin));
        Assert.Equal(CheckState.NoBarcodeMatch, checks[ids[2]].State);
        Assert.All(checks.Values, c => Assert.Equal(supply, c.SupplyId));
        Assert.Contains("готово 1", FbsReconciler.Summarize(checks.Values.ToList()));
    }

    [Fact]
    public void Batches_are_built_by_gtin_and_kiz_in_hand()
    {
        var goods = Catalogue();
        // Four orders with ids 10 to 13. Ids 10 to 12 carry B1 (G1) and id 13 carries B3, which
        // has no GTIN.
        var orders = new[] { B1, B1, B1, B3 }.Select((b, i) => new FbsOrder { Id = 10 + i, Article = "SN" + i, Skus = [b] }).ToList();
        var checks = FbsReconciler.Reconcile(orders, goods);
        // The third order (id 12) gets a scanned KIZ for G1, which moves it out of the to-order
        // batch.
        checks[2].KizInput = "01" + G1 + "21ABCDEF123456";

        var groups = FbsGroups.Build(checks, out int noGtin);

        Assert.Equal(1, noGtin);
        // Expected groups: ToOrder with orders 10 and 11, both needing codes, then WithKiz with
        // order 12, needing none. Order 13 is only counted in noGtin.
        Assert.Equal([(FbsGroupKind.ToOrder, 2, 2), (FbsGroupKind.WithKiz, 1, 0)], groups.Select(g => (g.Kind, g.Count, g.CountToOrder)));
        Assert.Equal("10, 11", groups[0].OrderIds);
        // Only checks marked Selected are picked for preparation.
        checks[1].Selected = true;
        Assert.Equal([checks[1]], FbsGroups.SelectForPrep(checks));
    }

    [Fact]
    public async Task Supply_audit_finds_an_order_gone_from_the_WB_supply()
    {
        Catalogue();
        var (supply, ids) = await OrdersOnAssembly(B1, B1);
        // An empty goods list, since the audit needs only order ids and their supply.
        var ours = FbsReconciler.Reconcile((await WbFbs.GetAssemblyOrdersAsync(Token, 14)).Where(o => ids.Contains(o.Id)), []);
        using var http = Stand.Client();
        (await http.PatchAsync($"/api/v3/orders/{ids[1]}/cancel", null)).EnsureSuccessStatusCode();

        // After ids[1] is cancelled in WB, our list still holds both ids. The comparison must
        // report that one as missing in WB and count exactly one difference.
        var ourIds = FbsSupplyAudit.OurIdsOf(ours, [supply]);
        var res = FbsSupplyAudit.Compare(supply, "Сборка", ourIds, await WbFbs.GetSupplyOrderIdsAsync(Token, supply),
            await WbFbs.GetStatusesAsync(Token, ourIds));

        Assert.Equal([ids[1]], res.MissingInWb);
        Assert.Equal((0, 0, 1), (res.ExtraInWb.Count, res.NotOnAssembly.Count, res.DiffCount));
    }
}
