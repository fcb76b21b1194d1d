using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik.Tests;

// The offline rules the jobs rest on: order table import, sets, scanned codes, barcodes.
public class RuleTests
{
    static GoodsItem Goods(string gtin, params string[] barcodes) => new() { Gtin = gtin, Name = gtin, Barcodes = [.. barcodes] };

    [Fact]
    public void OrderTable_ParseAndResolveAgainstGoods()
    {
        List<List<string>> rows =
        [
            ["Артикул", "Штрихкод", "Количество"],
            ["a1", "'2049649984614'", "2 шт"],
            ["a2", "4659168193640", "1"],      // GTIN without its leading zero
            ["a3", "2049649984614", "5"],      // duplicate code: first row wins
            ["a4", "2048740647503", ""],       // no quantity: skipped
            ["a5", "9999999999994", "1"],      // unknown
        ];
        var parsed = OrderTemplate.Parse(rows);
        // The repeated code (a3) and the row without quantity (a4) are counted, not returned.
        Assert.Equal((1, 1), (parsed.Duplicates, parsed.SkippedNoQty));
        var tee = Goods("04659168193633", "2049649984614");
        var set = Goods("04659168193640");
        // a1 hits tee through its Barcodes; a2's 13-digit code hits set once the leading zero is
        // restored.
        var m = OrderTemplate.Resolve([tee, set], parsed.Items);
        Assert.Equal([(tee, 2), (set, 1)], m.Hit);
        Assert.Equal(["9999999999994"], m.NotFound);
        // Units sums matched quantities only: 2 + 1.
        Assert.Equal(3, m.Units);
    }

    [Fact]
    public void SetExpansion_AddsCompositionTimesSets()
    {
        var set = new GoodsItem { Gtin = "04659168193640", IsSet = true, SetComposition = "04659168193633×2, 2049649984614, 04659168193640, 4659168193633" };
        var lines = OrderExpander.Expand(set, 3);
        // Per set: 04659168193633×2 plus its 13-digit form 4659168193633 merge into 3, times 3
        // sets = 9. The set's own GTIN listed in its composition is dropped, and 2049649984614
        // gains a leading zero.
        Assert.Equal([("04659168193640", 3, "SET"), ("04659168193633", 9, "UNIT"), ("02049649984614", 3, "UNIT")],
            lines.Select(l => (l.Gtin, l.Quantity, l.CisType)));
        // Each set takes 3 of the first GTIN and 1 of the second; S2 gets only the leftovers d, e
        // once x runs out.
        var pairs = SetAggregator.Pair(set.SetComposition, ["S1", "S2"],
            new() { ["04659168193633"] = ["a", "b", "c", "d", "e"], ["02049649984614"] = ["x"] });
        Assert.Equal([["a", "b", "c", "x"], ["d", "e"]], pairs.Select(p => p.Nested));
        Assert.Single(OrderExpander.Expand(Goods("04659168193633"), 4));
    }

    [Fact]
    public void ScannedCode_SeparatorsInsertedAndEscaped()
    {
        const string raw = "0104659168193633215AAAAA91EE1192abcd";
        var cut = CisCode.NormalizeScanned(raw, true, "24;6");
        Assert.Equal("0104659168193633215AAAAA\\u001D91EE11\\u001D92abcd", cut);
        Assert.Equal("0104659168193633215AAAAA", CisCode.ShortCi(cut));
        Assert.Equal("04659168193633", CisCode.Gtin(cut));
        // CodeLen counts each separator as one char: raw length plus the two inserted.
        Assert.Equal(raw.Length + 2, CisCode.CodeLen(cut));
        Assert.Equal("24;6", CisCode.GsSegments(CisCode.FullKm(cut)));
        // A code that already has a separator is not cut twice; leading/trailing separators go.
        Assert.Equal("01A\\u001DB", CisCode.NormalizeScanned("\u001D01A\u001DB\u001D", true, "1"));
    }

    [Fact]
    public void BarcodeGtin_SkusAndCheckDigits()
    {
        // Duplicates collapse. A 12-digit code and a 13-digit one with a wrong check digit both
        // land in other.
        var (b, g, other) = BarcodeGtin.SplitSkus(["04659168193633", "2049649984614", "2049649984614", "12345", "204964998461", "2049649984615"]);
        Assert.Equal(["2049649984614"], b);
        Assert.Equal(["04659168193633"], g);
        Assert.Equal(["12345", "204964998461", "2049649984615"], other);
        Assert.True(BarcodeGtin.LabelCodeOk("04659168193602") && BarcodeGtin.LabelCodeOk("2048740647503"));
        Assert.False(BarcodeGtin.LabelCodeOk("204874064750") || BarcodeGtin.LabelCodeOk("2048740647504"));
        // The GTIN is the 14 digits after "01"; a plain barcode gives null.
        Assert.Equal("04659168193633", BarcodeGtin.GtinFromKiz("0104659168193633215AAA\u001D91x"));
        Assert.Null(BarcodeGtin.GtinFromKiz("2049649984614"));
    }
}
