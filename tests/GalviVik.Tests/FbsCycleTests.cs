/*
 * Runs the whole FBS cycle once on two WB orders of one catalogue good. It then checks the result
 * on every side: Stand state, the link store, the printer job folder and the PDF folder. Setup
 * runs in a fixed order: catalogue, printer folder, orders on assembly, settings, SUZ connection,
 * then reconciliation. Reconciliation produces the checks that FbsCycle.RunAsync consumes.
 */
using System.Net.Http.Json;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;
using Xunit;

namespace GalviVik.Tests;

// The full FBS cycle against the stand-ins: СУЗ, True API, WB and the printer.
public class FbsCycleTests
{
    const string Gtin = "04650001112224", Barcode = "4650001112224", Inn = "7707083893";

    [Fact]
    public async Task Full_cycle_orders_introduces_binds_and_prints_two_orders()
    {
        TestSetup.FreshDataDir();
        var goods = new List<GoodsItem> { new() { Gtin = Gtin, Name = "Снуд", Barcodes = [Barcode], Tnved = "6117100000", DocNumber = "ЕАЭС N RU Д-RU.01" } };
        CatalogStore.SaveGoods(goods);
        var jobs = LabelTests.PrinterStandIn();
        // Both orders carry the same barcode, so both reconcile to the single good.
        var (_, ids) = await FbsTests.OrdersOnAssembly(Barcode, Barcode);
        var s = Stand.Participant(Inn);
        s.WbToken = "test-token";
        s.PrinterName = "Label-Printer";
        s.OmsId = "oms-" + Inn;
        s.OmsConnection = "conn-" + Inn;
        // With pick stickers on, each order yields a label job and a sticker job, which the count
        // of four below relies on.
        s.LabelPickSticker = true;
        using (var http = Stand.Client())
            (await http.PostAsJsonAsync("/standin/suz/connections", new { inn = Inn, omsId = s.OmsId, omsConnection = s.OmsConnection }))
                .EnsureSuccessStatusCode();
        // Only this test's ids are kept, since Stand state also holds orders seeded by other
        // tests.
        var checks = FbsReconciler.Reconcile((await WbFbs.GetAssemblyOrdersAsync(s.WbToken, 14)).Where(o => ids.Contains(o.Id)), goods);
        var stages = new List<string>();

        // The progress callback records each stage name. The second callback does nothing.
        var res = await FbsCycle.RunAsync(s, checks, p => stages.Add(p.Stage), _ => Task.CompletedTask, CancellationToken.None);

        Assert.Equal((FbsCycle.FbsMsgDone, 2), (res.Stage, res.Done));
        // Distinct keeps first occurrences in order, so stages may repeat but must first appear in
        // exactly this sequence.
        Assert.Equal([FbsCycle.FbsMsgOrdering, FbsCycle.FbsMsgApplied, FbsCycle.FbsMsgIntroducing, FbsCycle.FbsMsgBinding,
            FbsCycle.FbsMsgPrinting, FbsCycle.FbsMsgDone], stages.Distinct());
        var codes = new List<string>();
        lock (Stand.State.Gate)
            foreach (var id in ids)
            {
                // Each order must have exactly one code bound in WB, and that code, looked up by
                // its short form, must be INTRODUCED.
                var code = Assert.Single(Stand.State.WbOrders[id].Sgtins);
                Assert.Equal("INTRODUCED", Stand.State.Codes[CisCode.ShortCi(code)].Status);
                codes.Add(code);
            }
        Assert.Equal(2, codes.Distinct().Count());
        Assert.All(ids, id => Assert.Equal("printed", FbsLinkStore.ByOrderId()[id.ToString()].Status));
        // Per order a RAW label carrying its KIZ, then the sticker as a PNG.
        var sent = Directory.GetFiles(jobs, "*.job").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Split('-')[^1]))
            .Select(File.ReadAllBytes).ToList();
        // Two jobs per order. The files are sorted by the number after the last '-', so
        // Label-Printer-10 would follow Label-Printer-9.
        Assert.Equal(4, sent.Count);
        // Each pair is checked in two parts. The first is the RAW label, read as Latin1, which
        // must contain one order's code in short form. The second starts with 0x89, the first byte
        // of the PNG signature.
        foreach (var pair in sent.Chunk(2))
        {
            var label = System.Text.Encoding.Latin1.GetString(pair[0]);
            Assert.Contains(codes, c => label.Contains(CisCode.ShortCi(c)));
            Assert.Equal(0x89, pair[1][0]);
        }
        // One FBS PDF is written for the run.
        Assert.Single(Directory.GetFiles(Path.Combine(AppPaths.DataDir, "pdf"), "fbs-*.pdf"));
    }
}
