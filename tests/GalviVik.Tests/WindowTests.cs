using System.Net.Http.Json;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalviVik.Models;
using GalviVik.Services;

[assembly: AvaloniaTestApplication(typeof(GalviVik.Tests.WindowTests))]
// One App for the whole run: recreating it per test raced the previous window's background work.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace GalviVik.Tests;

// The window in Avalonia headless (the program's own App) against the stand-ins; jobs behind the
// licence gate are called directly (private methods), as the gate stays closed.
public class WindowTests
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Saves the settings (if any) into the test's fresh data folder, then opens the window.</summary>
    static MainWindow Open(AppSettings? s = null)
    {
        // Stand.Url is read only for its side effect; the value is discarded.
        _ = Stand.Url;
        if (s != null) AppData.Save(s);
        var w = new MainWindow();
        w.Show();
        return w;
    }

    static T C<T>(MainWindow w, string name) where T : Control => w.FindControl<T>(name)!;

    static List<T> Rows<T>(MainWindow w, string grid) => C<DataGrid>(w, grid).ItemsSource!.Cast<T>().ToList();

    static void Click(Control c) => c.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Invokes a private instance method by name. Exceptions thrown before its first await arrive
    /// wrapped in TargetInvocationException, and a renamed method fails here on the null.
    /// </summary>
    static Task Call(MainWindow w, string method, params object[] args) =>
        (Task)typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(w, args)!;

    /// <summary>Runs the dispatcher until the condition holds (at most ~10 s).</summary>
    static async Task Until(Func<bool> done)
    {
        // 200 rounds of 50 ms, about 10 s. Dispatcher jobs run before each wait so UI-thread
        // continuations make progress.
        for (int i = 0; i < 200 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        // The final check turns a timeout into a test failure.
        Assert.True(done());
    }

    /// <summary>
    /// The code table is read under Stand.State.Gate.
    /// </summary>
    static string Status(string code) { lock (Stand.State.Gate) return Stand.State.Codes[CisCode.ShortCi(code)].Status; }

    [AvaloniaFact]
    public async Task OrderLineRun_GivesArchiveRow_IntroducedCodes_AndLabels()
    {
        TestSetup.FreshDataDir();
        var jobs = LabelTests.PrinterStandIn();
        var s = await SuzTests.WithSuz("7700000071");
        s.PrinterName = "Label-Printer";
        // "0460" plus the 10-digit INN makes a 14-digit GTIN.
        var gtin = "0460" + s.ParticipantInn;
        CatalogStore.SaveGoods([new GoodsItem { Gtin = gtin, Name = "Футболка" }]);
        var w = Open(s);
        var line = Assert.Single(Rows<GoodsItem>(w, "OrderGrid"));
        (line.Selected, line.Quantity) = (true, 2);

        await Call(w, "RunBatchAsync");

        var rec = Assert.Single(OrderArchiveStore.ListAll());
        Assert.Equal((gtin, 2, "INTRODUCED"), (rec.Gtin, rec.Codes.Count, rec.Status));
        Assert.All(rec.Codes, c => Assert.Equal("INTRODUCED", Status(c)));
        Assert.Equal("ВСЁ ХОРОШО", C<TextBlock>(w, "TxtVerdict").Text);
        // One job file per printed label: two codes, two jobs.
        Assert.Equal(2, Directory.GetFiles(jobs, "*.job").Length);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ArchiveIntroduce_MakesAppliedCodesIntroduced()
    {
        TestSetup.FreshDataDir();
        var s = Stand.Participant("7700000072");
        var codes = new[] { 1, 2 }.Select(_ => "010460770000007221ar" + Guid.NewGuid().ToString("N")[..10]).ToArray();
        Stand.Codes(s.ParticipantInn, "APPLIED", codes);
        OrderArchiveStore.Save("ord-72", "blk-72", "04607700000072", "Шарф", 2, "APPLIED", codes.ToList(), "run-72", "ORDER");
        // A ticked order with no saved codes is skipped, so it is not marked introduced.
        OrderArchiveStore.Save("ord-72e", "blk-72e", "04607700000072", "Шарф", 1, "APPLIED", [], "run-72", "ORDER");
        var w = Open(s);
        foreach (var r in Rows<ArchiveRow>(w, "ArchGrid")) r.Selected = true;

        await Call(w, "IntroduceFromArchiveAsync");

        // Ordered by OrderId, ord-72 comes before ord-72e; only the order with saved codes changes
        // status.
        Assert.Equal(["INTRODUCED", "APPLIED"], Rows<ArchiveRow>(w, "ArchGrid").OrderBy(r => r.OrderId).Select(r => r.Status));
        Assert.Equal("INTRODUCED", OrderArchiveStore.ListAll().Single(r => r.OrderId == "ord-72").Status);
        Assert.All(codes, c => Assert.Equal("INTRODUCED", Status(c)));
        w.Close();
    }

    [AvaloniaFact]
    public async Task SetWithComposition_IsAssembledByAggregationDocument()
    {
        TestSetup.FreshDataDir();
        var s = Stand.Participant("7700000073");
        string setGtin = "04607700000073", partGtin = "04607700000080";
        string set = "01" + setGtin + "21st" + Guid.NewGuid().ToString("N")[..10], part = "01" + partGtin + "21pt" + Guid.NewGuid().ToString("N")[..10];
        Stand.Codes(s.ParticipantInn, "APPLIED", set, part);
        var w = Open(s);
        // The part group names the set GTIN as its parent.
        var groups = new List<IntroduceGroup>
        {
            new(new GoodsItem { Gtin = setGtin, IsSet = true, SetComposition = partGtin }, "Набор", [set], "", ""),
            new(new GoodsItem { Gtin = partGtin }, "Шапка", [part], setGtin, ""),
        };

        // Call returns the method's task as Task; it is cast back to Task<string> to read the
        // report.
        var rep = await (Task<string>)Call(w, "IntroduceWithSetsAsync", groups, DateTime.Today, (Action<string>)(_ => { }), CancellationToken.None);

        Assert.Equal("SETS_SENT", rep);
        Assert.Equal(("INTRODUCED", "INTRODUCED"), (Status(set), Status(part)));
        w.Close();
    }

    // «Загрузить из ЧЗ/НК»: the participant's goods, with ЧЗ's name and ТН ВЭД, НК's document and set composition.
    [AvaloniaFact]
    public async Task GoodsFromZendetro_FillsCatalogueWithOwnGoods()
    {
        TestSetup.FreshDataDir();
        var s = Stand.Participant("7700000078");
        string hat = "04607700000783", set = "04607700000790", other = "04607700000806";
        // Goods of another INN are posted too and must not reach the catalogue.
        using (var http = Stand.Client())
            (await http.PostAsJsonAsync("/standin/goods", new { goods = new object[]
            {
                new { gtin = hat, ownerInn = s.ParticipantInn, name = "Шапка", tnved = "6505009000", docNumber = "ЕАЭС N RU Д-RU.078", docDate = "2025-02-01" },
                new { gtin = set, ownerInn = s.ParticipantInn, name = "Набор шапок", tnved = "6505009000", isSet = true, setGtins = new[] { new { gtin = hat, quantity = 2 } } },
                new { gtin = other, ownerInn = "7700000079", name = "Чужой товар", tnved = "6505009000" },
            } })).EnsureSuccessStatusCode();
        var w = Open(s);
        var btn = C<Button>(w, "BtnGoodsFromZendetro");

        Click(btn);
        // The button is disabled while loading; re-enabled marks the end of the load.
        await Until(() => btn.IsEnabled);

        var goods = CatalogStore.LoadGoods().ToDictionary(g => g.Gtin);
        // Order() makes the comparison independent of dictionary order.
        Assert.Equal(new[] { hat, set }, goods.Keys.Order());
        Assert.Equal(("Шапка", "6505009000", "ЕАЭС N RU Д-RU.078", "2025-02-01"), (goods[hat].Name, goods[hat].Tnved, goods[hat].DocNumber, goods[hat].DocDate));
        // Set composition is stored as GTIN×count.
        Assert.Equal(("Набор шапок", true, hat + "×2"), (goods[set].Name, goods[set].IsSet, goods[set].SetComposition));
        w.Close();
    }

    // «⛔ Остановить» pressed while a reprint is under way: the run ends after its current label.
    [AvaloniaFact]
    public async Task ArchiveReprint_Stopped_PrintsFewerLabels_FreesButtons()
    {
        TestSetup.FreshDataDir();
        var jobs = LabelTests.PrinterStandIn();
        Directory.CreateDirectory(jobs);
        // Twenty codes; the range check below accepts any count from 0 to 19, anything short of
        // all.
        var codes = Enumerable.Range(0, 20).Select(i => "0104607700000745" + "21rp" + i.ToString("D9")).ToList();
        OrderArchiveStore.Save("ord-74", "blk-74", "04607700000745", "Шарф", codes.Count, "APPLIED", codes, "run-74", "ORDER");
        var w = Open(new AppSettings { PrinterName = "Label-Printer" });
        C<DataGrid>(w, "ArchGrid").SelectedItem = Assert.Single(Rows<ArchiveRow>(w, "ArchGrid"));
        var print = C<Button>(w, "BtnArchivePrint");

        Click(print); // returns at the handler's first await: the labels are being printed
        // Printing is under way, so the button is disabled.
        Assert.False(print.IsEnabled);
        Click(C<Button>(w, "BtnArchStop"));
        await Until(() => C<TextBox>(w, "TxtLog").Text?.Contains("Архив: печать остановлена") == true);

        Assert.InRange(Directory.GetFiles(jobs, "*.job").Length, 0, codes.Count - 1);
        // After the stop both archive buttons are usable again.
        Assert.True(print.IsEnabled && C<Button>(w, "BtnArchiveTidy").IsEnabled);
        w.Close();
    }

    [AvaloniaFact]
    public void ArchiveTextFilter_NarrowsAndResetBringsBack()
    {
        TestSetup.FreshDataDir();
        OrderArchiveStore.Save("ord-a", "blk-a", "04600000000011", "Шарф вязаный", 1, "EMITTED", ["0104600000000011" + "21aaaaaaa"], "r", "ORDER");
        OrderArchiveStore.Save("ord-b", "blk-b", "04600000000028", "Снуд", 1, "EMITTED", ["0104600000000028" + "21bbbbbbb"], "r", "ORDER");
        var w = Open();
        Assert.Equal(2, Rows<ArchiveRow>(w, "ArchGrid").Count);

        C<TextBox>(w, "TxtArchiveFind").Text = "вязан";
        Click(C<Button>(w, "BtnArchiveFind"));
        Assert.Equal("ord-a", Assert.Single(Rows<ArchiveRow>(w, "ArchGrid")).OrderId);

        Click(C<Button>(w, "BtnArchiveReset"));
        Assert.Equal(2, Rows<ArchiveRow>(w, "ArchGrid").Count);
        Assert.Equal("", C<TextBox>(w, "TxtArchiveFind").Text);
        w.Close();
    }

    [AvaloniaFact]
    public void SettingToggle_IsSavedAtOnce()
    {
        TestSetup.FreshDataDir();
        var w = Open();
        var chk = C<CheckBox>(w, "ChkSetOrderNoPrint");
        Assert.False(AppData.Load().OrderNoPrint);

        chk.IsChecked = true; // a click toggles, then raises Click
        Click(chk);

        Assert.True(AppData.Load().OrderNoPrint);
        w.Close();
    }

    [AvaloniaFact]
    public async Task RefusingLicence_ClosesGateWithReason()
    {
        TestSetup.FreshDataDir();
        var w = Open(Stand.Participant("7700000075"));
        var banner = C<TextBlock>(w, "TxtLicense");

        // The licence verdict arrives after opening; wait for it to reach the banner.
        await Until(() => banner.Text?.StartsWith("Лицензия: нет доступа") == true);

        Assert.Contains("закрыты", banner.Text);
        Assert.All(new[] { "BtnOrderRun", "BtnPrintLabels", "BtnArchiveIntroduce", "BtnFbsRunCycle" },
            b => Assert.False(C<Button>(w, b).IsEnabled));
        w.Close();
    }

    [AvaloniaFact]
    public async Task FbsSync_FillsGridWithAssemblyOrders()
    {
        TestSetup.FreshDataDir();
        var (_, ids) = await FbsTests.OrdersOnAssembly("4601234567893", "4601234567893");
        var s = Stand.Participant("7700000076");
        s.WbToken = "test-token";
        var w = Open(s);

        await Call(w, "FbsSyncAsync", true);

        var shown = Rows<FbsCheck>(w, "FbsGrid").Select(c => c.OrderId).ToList();
        Assert.All(ids, id => Assert.Contains(id, shown));
        w.Close();
    }

    // «КИЗ вручную»: a code typed into a task's «КИЗ» cell key by key (as a scanner types it) reaches
    // the task when the edit is committed.
    [AvaloniaFact]
    public async Task FbsKizCell_CodeTypedAndCommitted_IsKept_TaskJoinsWithKizBatch()
    {
        TestSetup.FreshDataDir();
        // The store is invalidated before each read, so All() reflects what was stored.
        ManualKizStore.Invalidate();
        const string gtin = "04659168193640", barcode = "4601234567893";
        CatalogStore.SaveGoods([new GoodsItem { Gtin = gtin, Name = "Снуд", Barcodes = [barcode] }]);
        var id = (await FbsTests.OrdersOnAssembly(barcode)).Ids[0];
        var s = Stand.Participant("7700000077");
        s.WbToken = "test-token";
        var w = Open(s);
        // The FBS tab is selected before waiting for the order to appear in its grid.
        C<TabControl>(w, "NavTabs").SelectedItem = C<TabItem>(w, "TabFbs");
        await Until(() => Rows<FbsCheck>(w, "FbsGrid").Any(c => c.OrderId == id));
        var grid = C<DataGrid>(w, "FbsKizGrid");
        var row = Rows<FbsCheck>(w, "FbsGrid").Single(c => c.OrderId == id);
        void Enter(string text)
        {
            Click(C<Button>(w, "BtnFbsViewKiz"));
            Dispatcher.UIThread.RunJobs();
            (grid.SelectedItem, grid.CurrentColumn) = (row, grid.Columns.Single(c => (string?)c.Header == "КИЗ"));
            // BeginEdit needs both a selected row and a current column.
            Assert.True(grid.BeginEdit());
            Dispatcher.UIThread.RunJobs();
            // Ctrl+A then Backspace clears the cell, so each entry replaces the previous value.
            w.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
            w.KeyPress(Key.Back, RawInputModifiers.None, PhysicalKey.Backspace, null);
            // One text input per character, as a scanner sends them.
            foreach (var ch in text) w.KeyTextInput(ch.ToString());
            w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
            ManualKizStore.Invalidate();
        }

        // The GTIN in this code differs from the goods' GTIN: the code is rejected and nothing is
        // stored.
        Enter("0104601234567909" + "21ABCDEF1234567");
        Assert.Contains("другой товар", row.KizError);
        Assert.Empty(ManualKizStore.All());

        var code = "01" + gtin + "21ABCDEF1234567";
        Enter(code);
        Assert.Equal((code, true, ""), (row.Kiz, row.KizManual, row.KizError));
        Assert.Equal(code, ManualKizStore.All()[id.ToString()]);
        Click(C<Button>(w, "BtnFbsPrepare"));
        await Until(() => Rows<FbsGroup>(w, "FbsGroupsGrid").Any(g => g.Kind == FbsGroupKind.WithKiz && g.Checks.Contains(row)));

        // An empty entry removes the manual code and its stored entry.
        Enter("");
        Assert.Equal((false, ""), (row.HasKiz, row.KizError));
        Assert.Empty(ManualKizStore.All());
        w.Close();
    }

    // Diag's window modes (--uitest, --winstest) against the real window, in the test's own Avalonia session.
    [AvaloniaFact]
    public void DiagWindowModes_CheckTheWindow()
    {
        TestSetup.FreshDataDir();
        _ = Stand.Url;
        // Diag's private _uiReady flag is set by reflection before its window modes run.
        typeof(Diag).GetField("_uiReady", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, true);
        var sb = new System.Text.StringBuilder();
        // Both return codes are summed; any non-zero fails the test and shows the log.
        int rc = Diag.RunUitest(l => sb.AppendLine(l), AppData.Load(), ["--uitest"], null, "", sb)
            + Diag.RunWinstest(l => sb.AppendLine(l), AppData.Load(), ["--winstest"], null, "", sb);
        Assert.True(rc == 0, sb.ToString());
    }
}
