using GalviVik.Models;
using GalviVik.Services;
using Microsoft.Data.Sqlite;

namespace GalviVik.Tests;

// The local stores: order archive, barcode↔GTIN pairs, settings with cabinets.
public class StoreTests
{
    [Fact]
    public void OrderArchive_SaveListStatusSetLinksDelete()
    {
        TestSetup.FreshDataDir();
        OrderArchiveStore.Save("ord-1", "blk-1", "04659168193633", "Футболка", 2, "EMITTED", ["c1", "c2"]);
        OrderArchiveStore.Save("ord-2", "blk-2", "04659168193640", "Набор", 1, "EMITTED", ["s1"]);
        var all = OrderArchiveStore.ListAll();
        // Newest first: ord-2 was saved after ord-1.
        Assert.Equal(["ord-2", "ord-1"], all.Select(r => r.OrderId));
        var first = all.Single(r => r.OrderId == "ord-1");
        Assert.Equal(["c1", "c2"], first.Codes);

        OrderArchiveStore.UpdateStatusByOrderId("ord-1", "INTRODUCED");
        OrderArchiveStore.SetSetOf(first.Id, "04659168193640");
        var again = OrderArchiveStore.GetById(first.Id)!;
        Assert.Equal(("INTRODUCED", "04659168193640"), (again.Status, again.SetOf));
        OrderArchiveStore.ClearSetOf([first.Id]);
        // After ClearSetOf the link reads as an empty string, not null.
        Assert.Equal("", OrderArchiveStore.GetById(first.Id)!.SetOf);

        OrderArchiveStore.Delete(first.Id);
        Assert.Null(OrderArchiveStore.GetById(first.Id));
        Assert.Single(OrderArchiveStore.ListAll());
    }

    [Fact]
    public void GtinPairs_LoadFromSourceMergeAndFind()
    {
        var dir = TestSetup.FreshDataDir();
        // SQLite does not create missing folders, so the folder must exist before the source
        // database is opened.
        Directory.CreateDirectory(dir);
        var src = Path.Combine(dir, "collector.db");
        using (var cn = new SqliteConnection("Data Source=" + src))
        {
            cn.Open();
            using var c = cn.CreateCommand();
            // One barcode with two distinct KIZ over three rows gives UniqueKiz 2, MaxDate the
            // latest created_at, and NmId and Article from the row that has them.
            c.CommandText = "CREATE TABLE feed (sku TEXT, kiz TEXT, article TEXT, nm_id INTEGER, created_at TEXT);" +
                "INSERT INTO feed VALUES ('2049649984614','0104659168193633215AAA1','art-1',101,'2025-01-01');" +
                "INSERT INTO feed VALUES ('2049649984614','0104659168193633215AAA2','',0,'2025-02-01');" +
                "INSERT INTO feed VALUES ('2049649984614','0104659168193633215AAA2','',0,'2025-01-15');" +
                "INSERT INTO feed VALUES ('2049649984615','0104659168193633215AAA3','',0,'2025-03-01');" + // bad check digit
                "INSERT INTO feed VALUES ('2048740647503','garbage','',0,'2025-03-01');";                 // no GTIN in KIZ
            c.ExecuteNonQuery();
        }
        Assert.True(GtinPairStore.LoadFromSource(src) > 0);

        // Spaces around the query are trimmed.
        var hit = Assert.Single(GtinPairStore.FindGtins(" 2049649984614 "));
        Assert.Equal(("04659168193633", 2, "2025-02-01", 101L, "art-1"), (hit.Gtin, hit.UniqueKiz, hit.MaxDate, hit.NmId, hit.Article));
        // The GTIN finds itself, and a second source merges into the same pair.
        Assert.Equal("04659168193633", Assert.Single(GtinPairStore.FindGtins("04659168193633")).Gtin);
        // Merging the same pair from another source sets UniqueKiz to 5 and adds the source name
        // to Source.
        GtinPairStore.MergePairs([new GtinPair { Barcode = "2049649984614", Gtin = "04659168193633", UniqueKiz = 5, Source = "поставки" }], "теста");
        var merged = Assert.Single(GtinPairStore.FindGtins("2049649984614"));
        Assert.Equal(5, merged.UniqueKiz);
        Assert.Contains("поставки", merged.Source);
        // The row with a wrong check digit is not loaded, so its barcode finds nothing.
        Assert.Empty(GtinPairStore.FindGtins("2049649984615"));
    }

    [Fact]
    public void Settings_OldFormatMigratesToCabinetAndRoundTrips()
    {
        var dir = TestSetup.FreshDataDir();
        Directory.CreateDirectory(dir);
        // Old flat format: connection fields at the top level and no Cabinets.
        File.WriteAllText(SettingsStore.ConfigFilePath, """{"OmsId":"oms-1","OmsConnection":"conn-1","WbToken":"tok-1","LabelSize":"58x30"}""");
        var s = AppData.Load();
        var cab = Assert.Single(s.Cabinets);
        Assert.Equal(("Основной", "oms-1", "tok-1"), (cab.Name, cab.OmsId, cab.WbToken));
        // The single migrated cabinet becomes the active one.
        Assert.Equal(cab.Id, s.ActiveCabinetId);
        Assert.Equal("58x30", cab.Settings.LabelSize);

        // OmsId set on the settings reaches the active cabinet, as the reload shows.
        s.OmsId = "oms-2";
        s.Goods.Add(new GoodsItem { Gtin = "04659168193633", Name = "Футболка", Quantity = 3 });
        CatalogStore.SaveGoods(s.Goods);
        AppData.Save(s);
        var back = AppData.Load();
        Assert.Equal("oms-2", Assert.Single(back.Cabinets).OmsId);
        Assert.Equal(3, Assert.Single(back.Goods).Quantity);
        // ClearQuantities writes the zeroes through; a fresh Load sees them.
        CatalogStore.ClearQuantities(back.Goods);
        Assert.Equal(0, Assert.Single(AppData.Load().Goods).Quantity);
    }
}
