/*
 * Drives the program's command-line diagnostic modes from tests. Each mode is called with a line
 * writer, the settings, an argument list starting with "--mode", the settings' certificate
 * thumbprint and one output path. A mode passes only on a zero return plus the «ИТОГ» summary
 * line. Offline and file checks run on settings built in place. Service checks first seed the
 * Stand state (codes, a good, WB orders, a supply, a СУЗ connection) and then run the modes that
 * read it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;
using StandIn;
using Xunit;

namespace GalviVik.Tests;

// The command-line modes (Diag.Run*), one test a family, each through the program's own classes;
// a mode fails the test by its return value (number of problems) or its «ИТОГ» line. The window
// family (uitest, uishot, fbshot, winstest) needs a display and is run under xvfb-run, not here.
public class DiagTests
{
    /// <summary>
    /// Shared signature of the synchronous Diag.Run* methods, so one helper can call any of them.
    /// In Run the writer appends to the same StringBuilder passed as sb, so all output ends up in
    /// one buffer.
    /// </summary>
    delegate int Mode(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb);
    delegate Task<int> ModeAsync(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb);

    const string G1 = "04659168193640", G2 = "04601234567909", B1 = "4601234567893";
    /// <summary>
    /// Builds a code from its 01 and 21 groups: Code(G1, "diag1") gives "01" + G1 + "21diag1".
    /// </summary>
    static string Code(string gtin, string serial) => "01" + gtin + "21" + serial;
    /// <summary>
    /// Every mode is handed this same output path under TestSetup.Root.
    /// </summary>
    static string Out => Path.Combine(TestSetup.Root, "zendetro-diag.txt");

    /// <summary>
    /// Puts "--mode" before the mode's own arguments, then lets Passed judge the return code and
    /// text. The text is returned so callers can assert lines specific to the mode.
    /// </summary>
    static string Run(Mode m, AppSettings s, params string[] args)
    {
        var sb = new StringBuilder();
        int rc = m(l => sb.AppendLine(l), s, ["--mode", .. args], s.CertificateThumbprint, Out, sb);
        return Passed(rc, sb);
    }

    /// <summary>
    /// Same as Run for the modes that return a Task.
    /// </summary>
    static async Task<string> RunAsync(ModeAsync m, AppSettings s, params string[] args)
    {
        var sb = new StringBuilder();
        int rc = await m(l => sb.AppendLine(l), s, ["--mode", .. args], s.CertificateThumbprint, Out, sb);
        return Passed(rc, sb);
    }

    /// <summary>
    /// The whole log is the assertion message, so a failing mode shows everything it printed.
    /// </summary>
    static string Passed(int rc, StringBuilder sb)
    {
        var text = sb.ToString();
        Assert.True(rc == 0, text);
        Assert.Contains("ИТОГ: всё сошлось", text);
        return text;
    }

    /// <summary>
    /// A new instance on each read, so one test changing it cannot affect another. Its barcode B1
    /// and article SN430DEV are the values the WB orders below are seeded with.
    /// </summary>
    static GoodsItem Snood => new()
    {
        Gtin = G1, Name = "Снуд детский", Barcodes = [B1], Tnved = "6117108000",
        DocNumber = "ЕАЭС N RU Д-RU.001", DocDate = "2025-01-15", WbArticle = "SN430DEV"
    };

    [Fact]
    public void OfflineChecks_AllPass()
    {
        TestSetup.FreshDataDir();
        var s = new AppSettings { ParticipantInn = "7700000081", ProducerInn = "7700000081", OwnerInn = "7700000081", Goods = [Snood] };
        // All eight of these modes run without any Stand endpoint, each asserted by Run.
        foreach (var m in new Mode[] { Diag.RunPastetest, Diag.RunKizscantest, Diag.RunOrdertest, Diag.RunSettest,
                     Diag.RunStatustest, Diag.RunCycletest, Diag.RunDatatest, Diag.RunCabtest })
            Run(m, s);
        // For this one-good catalogue, the dry order run must report 12 codes in total.
        Assert.Contains("всего КМ к заказу: 12", Run(Diag.RunOrderdry, s));
        Assert.Contains("\"uit_code\":\"" + Code(G1, "5TEST000000001") + "\"", Run(Diag.RunM7dry, s, Code(G1, "5TEST000000001") + "\u001d91EE10"));
        // The data checks work in their own folder: the one in use is left as it was.
        Assert.Empty(CatalogStore.LoadGoods());
    }

    [Fact]
    public void Files_LabelPdfAndPrint()
    {
        TestSetup.FreshDataDir();
        var s = new AppSettings { Goods = [Snood], LabelSize = "58x40" };
        // A new folder per run, so files left by earlier runs cannot satisfy the checks.
        var dir = Path.Combine(TestSetup.Root, "diag-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        string code = Code(G1, "5Abc-DEfgh12") + "\u001d91EE07";

        Assert.Contains("DataMatrix читается", Run(Diag.RunLabel, s, code, Path.Combine(dir, "label.png")));
        // Two codes with different GTINs must give a two-page PDF.
        Assert.Contains("страниц 2", Run(Diag.RunPdf, s, code, Code(G2, "5Xyz00000001"), Path.Combine(dir, "two.pdf")));
        Run(Diag.RunPdftest, s, dir);

        // Printer stand-in first on PATH; the job lands in its folder.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root!.FullName, "stubs", "printer"))) root = root.Parent;
        // The loop above walked up from the test binaries to the nearest folder holding
        // stubs/printer.
        var stub = Path.Combine(root.FullName, "stubs", "printer");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepended only once, so repeated tests do not keep growing PATH.
        if (!path.StartsWith(stub)) Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("GALVIVIK_PRINT_DIR", Path.Combine(dir, "print"));
        Run(Diag.RunTestprint, s);
        // The job is decoded as Windows-1251 to find the Cyrillic test text. The printer program
        // wrote it under the folder named by GALVIVIK_PRINT_DIR.
        Assert.Contains("ПРОБНАЯ ЭТИКЕТКА", Encoding.GetEncoding(1251).GetString(File.ReadAllBytes(Path.Combine(dir, "print", "Label-Printer-1.job"))));
    }

    [Fact]
    public async Task Services_AgainstStandIn()
    {
        TestSetup.FreshDataDir();
        var s = Stand.Participant("7700000081");
        s.WbToken = "test-token";
        s.Goods = [Snood];
        CatalogStore.SaveGoods(s.Goods);
        // Two APPLIED codes for this INN, which RunCisinfo looks up below.
        Stand.Codes("7700000081", "APPLIED", Code(G1, "diag1"), Code(G1, "diag2"));
        // Stand.State is shared with the server handling requests, so writes go under its Gate
        // lock.
        lock (Stand.State.Gate)
            Stand.State.Goods[G1] = new State.Good
            {
                Gtin = G1, OwnerInn = "7700000081", Name = "Снуд детский", Tnved = "6117108000",
                DocAttrId = 23557, DocNumber = "ЕАЭС N RU Д-RU.001", DocDate = "2025-01-15", DocDateTo = "2030-01-14"
            };

        Assert.Contains("токен получен", await RunAsync(Diag.RunAuth, s));
        // The second code is passed with a 91 tail, yet its result is expected under the bare
        // code.
        Assert.Contains(Code(G1, "diag2") + ": APPLIED", Run(Diag.RunCisinfo, s, Code(G1, "diag1"), Code(G1, "diag2") + "\u001d91EE10"));
        Assert.Contains("Снуд детский", await RunAsync(Diag.RunProduct, s, G1));
        Assert.Contains("ЕАЭС N RU Д-RU.001", await RunAsync(Diag.RunNk, s, G1));

        // Two tasks of the catalogue's goods, put on assembly in a fresh supply.
        using var http = Stand.Client();
        // Seeds two WB orders with the catalogue good's article and barcode B1. The reply's orders
        // array holds their new ids.
        var seeded = await (await http.PostAsJsonAsync("/standin/wb/orders", new { orders = new[] { 1, 2 }.Select(i => new { article = "SN430DEV", nmId = 101, chrtId = 7, skus = new[] { B1 } }) }))
            .Content.ReadFromJsonAsync<JsonObject>();
        var supply = await WbFbs.CreateSupplyAsync(s.WbToken, "Сборка диагностики");
        // Attaches the seeded ids to the new supply, so the FBS mode finds them on assembly.
        await Stand.OnSupply(supply, seeded!["orders"]!.AsArray().Select(x => (long)x!));
        Assert.Contains("лист подбора: номер у каждого задания", await RunAsync(Diag.RunFbstest, s));
        Assert.Contains("в партии «с КИЗ»", await RunAsync(Diag.RunManualtest, s));
        // The manual-KIZ mode must leave no entries behind in ManualKizStore.
        Assert.Empty(ManualKizStore.All());

        Assert.Contains("сервер принял всю очередь", Run(Diag.RunLogtest, s));

        // A local update feed: a zip and an update.json naming it by relative url, with its MD5 as
        // uppercase hex from Convert.ToHexString. The update mode must then report version 9.9.9
        // as available.
        var feed = Path.Combine(TestSetup.Root, "feed-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(feed);
        File.WriteAllText(Path.Combine(feed, "GalviVik-9.9.9.zip"), "сборка");
        var md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(Path.Combine(feed, "GalviVik-9.9.9.zip"))));
        File.WriteAllText(Path.Combine(feed, "update.json"), $"{{\"version\":\"9.9.9\",\"url\":\"GalviVik-9.9.9.zip\",\"md5\":\"{md5}\",\"notes\":\"\"}}");
        Assert.Contains("есть обновление", Run(Diag.RunUpdatetest, s, Path.Combine(feed, "update.json")));
    }

    [Fact]
    public async Task Suz_AnswersTheParticipant()
    {
        var s = Stand.Participant("7700000082");
        (s.OmsId, s.OmsConnection) = ("oms-diag", "conn-diag");
        // Registers the same oms id and connection for the INN as the settings carry, so RunSuz
        // gets an answer. This test does not reset the data folder.
        using (var http = Stand.Client())
            (await http.PostAsync("/standin/suz/connections", new StringContent(
                """{"inn":"7700000082","omsId":"oms-diag","omsConnection":"conn-diag"}""", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        Assert.Contains("СУЗ отвечает", await RunAsync(Diag.RunSuz, s));
    }
}
