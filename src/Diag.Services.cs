/*
 * Runs diagnostic passes against the external services the program uses. Each pass writes progress
 * lines through W, counts failed checks in a local fail counter and ends by handing that counter
 * to Total, whose result it returns. Checks go through Ck, which takes a label, a pass condition
 * and a detail text, and shares fail by reference. Network calls get their cancellation tokens
 * from Budget. An exception inside a pass is written as a FAIL line and counted as one failure
 * rather than escaping. Inputs taken from args start at args[1].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

/// <summary>
/// Прогоны против служб: ЧЗ (True API), СУЗ, НК, WB, сервер лицензий, лента обновлений.
/// Адреса — из настроек (ZENDETRO_API_URL / ZENDETRO_LICENSE_URL переводят их на стенд).
/// </summary>
internal static partial class Diag
{
    /// <summary>
    /// Each call makes a new source that cancels itself after the given minutes, three by default,
    /// and RunLogtest passes one. Callers ask for a fresh token per request, so in RunNk each card
    /// and each document lookup gets its own three minutes rather than sharing one.
    /// </summary>
    private static CancellationToken Budget(int minutes = 3) => new CancellationTokenSource(TimeSpan.FromMinutes(minutes)).Token;

    /// <summary>GTIN из аргументов, иначе первые товары каталога.</summary>
    private static List<string> GtinsFromArgs(AppSettings s, string[] args, int take) =>
        args.Length > 1
            ? args.Skip(1).Select(SetDocResolver.Normalize).Where(g => g.Length > 0).ToList()
            : s.Goods.Where(g => !g.Hidden && g.Gtin.Length > 0).Select(g => g.Gtin).Distinct().Take(take).ToList();

    // ===== Вход в ЧЗ: сертификат и токен True API =====
    public static async Task<int> RunAuth(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Вход в True API ЧЗ ---");
        W("  адрес: " + s.TrueApiBase);
        try
        {
            // Thumbprints are compared with OrdinalIgnoreCase, so upper- and lower-case hex
            // spellings of the same thumbprint match.
            var cert = CryptoServices.ListCertificates().FirstOrDefault(c => string.Equals(c.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase));
            Ck(W, "сертификат найден: " + (thumb ?? "(не выбран)"), cert != null, "нет в хранилище", ref fail);
            // Without a certificate, the later checks and the token request are skipped, and only
            // this one failure is totalled.
            if (cert == null) return Total(W, fail);
            W($"  {cert.Subject}  ИНН={cert.Inn}  до {cert.NotAfter:yyyy-MM-dd}");
            // Expiry is compared against local time, not UTC.
            Ck(W, "сертификат действует", cert.NotAfter > DateTime.Now, $"истёк {cert.NotAfter:yyyy-MM-dd}", ref fail);
            // The INN match is checked only when a participant INN is configured. An empty setting
            // skips it without counting a failure.
            if (s.ParticipantInn.Length > 0)
                Ck(W, "ИНН сертификата = ИНН участника", cert.Inn == s.ParticipantInn, $"{cert.Inn} против {s.ParticipantInn}", ref fail);

            using var api = new TrueApiClient();
            // The token request is given only the settings and a budget, not the thumbprint chosen
            // for this pass.
            string token = await api.GetTokenAsync(s, Budget());
            Ck(W, "токен получен", token.Length > 0, "", ref fail);
            // Tokens longer than 12 characters show only their first and last six characters. A
            // 40-character token prints as six characters, an ellipsis and six more, while a token
            // of 12 or fewer characters is printed whole.
            W($"  токен: {token.Length} знаков, {(token.Length > 12 ? token[..6] + "…" + token[^6..] : token)}");
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== СУЗ: связь и доступ =====
    public static async Task<int> RunSuz(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- СУЗ: связь и доступ ---");
        W($"  адрес: {s.SuzBase}, ID СУЗ: {(s.OmsId.Length > 0 ? s.OmsId : "(не задан)")}, сертификат: {thumb ?? "(не выбран)"}");
        try
        {
            // A missing OMS id or connection key counts as a failure but does not stop the ping,
            // so the service's reply to an incomplete setup is still shown.
            Ck(W, "ID СУЗ и ключ доступа заданы", s.OmsId.Length > 0 && s.OmsConnection.Length > 0, "вкладка «Настройки»", ref fail);
            // A SuzException is caught before the general handler, so a refusal by the service
            // gets its own wording in the report.
            string status = await new SuzClient().PingAsync(s, Budget());
            W("  ответ СУЗ: " + status);
            Ck(W, "СУЗ отвечает", status.Length > 0, "", ref fail);
        }
        catch (SuzException ex) { W("  FAIL СУЗ отказал: " + ex.Message); fail++; }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Статусы кодов в ЧЗ (cises/info) =====
    public static int RunCisinfo(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        // This pass is synchronous and blocks on the status read through GetAwaiter().GetResult().
        int fail = 0;
        W(""); W("--- Статусы кодов в ЧЗ ---");
        try
        {
            var codes = CodesFromArgs(args, 1);
            if (codes.Count == 0)
            {
                // With no codes given, the pass uses the archive record with the highest Id that
                // holds any codes, and checks only its first 20 codes.
                var last = OrderArchiveStore.ListAll().OrderByDescending(r => r.Id).FirstOrDefault(r => r.Codes.Count > 0);
                if (last != null) { codes = last.Codes.Take(20).ToList(); W($"  коды заказа архива {last.OrderId}: {codes.Count}"); }
            }
            // An empty code list is totalled as one failure.
            if (codes.Count == 0) { W("  кодов нет: укажите коды или файл с кодами"); return Total(W, 1); }

            using var api = new TrueApiClient();
            // Codes are reduced to their short form before the request, and the returned map is
            // keyed by that form.
            var shorts = codes.Select(CisCode.ShortCi).ToList();
            var map = CirculationService.ReadStatusesAsync(api, s, shorts, null, Budget()).GetAwaiter().GetResult();
            // Distinct keeps the same short code from being printed twice when several inputs
            // reduce to it.
            foreach (var c in shorts.Distinct())
            {
                var info = map.GetValueOrDefault(c);
                // A missing map entry and an entry with an empty Status are both reported as
                // unknown to the service.
                W(string.IsNullOrEmpty(info?.Status) ? $"    {c}: ЧЗ не знает код"
                    : $"    {c}: {info.Status}{(string.IsNullOrEmpty(info.StatusEx) ? "" : "/" + info.StatusEx)}, владелец {info.OwnerInn}, {info.ProductName}");
            }
            // known keeps only entries with a non-empty Status. The ratio compares against
            // map.Count, not against the number of inputs.
            var known = map.Where(kv => !string.IsNullOrEmpty(kv.Value?.Status)).ToDictionary(kv => kv.Key, kv => kv.Value!);
            Ck(W, $"ЧЗ знает все коды ({known.Count} из {map.Count})", known.Count == map.Count, $"неизвестных: {map.Count - known.Count}", ref fail);
            // Ownership is checked only for known codes and only when a participant INN is set.
            // The detail lists at most three codes with another owner.
            if (s.ParticipantInn.Length > 0)
                Ck(W, "коды принадлежат участнику", known.Values.All(v => v.OwnerInn == s.ParticipantInn),
                    string.Join(", ", known.Where(kv => kv.Value.OwnerInn != s.ParticipantInn).Select(kv => kv.Key).Take(3)), ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Сведения о товарах в ЧЗ (product/info) =====
    public static async Task<int> RunProduct(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Товары в ЧЗ (product/info) ---");
        try
        {
            // When no GTINs are given, up to 10 visible catalog GTINs are used.
            var gtins = GtinsFromArgs(s, args, 10);
            if (gtins.Count == 0) { W("  GTIN нет: укажите GTIN или заполните каталог"); return Total(W, 1); }
            using var api = new TrueApiClient();
            var res = await api.ProductInfoAsync(s, gtins, Budget());
            foreach (var p in res.Results)
                W($"    {p.Gtin}: {p.Name} | статус {p.GoodStatus} | ТН ВЭД {p.TnVedCode10 ?? p.TnVedCode} | ИНН {p.Inn}");
            // A GTIN counts as missing unless some result carries exactly the same string.
            var missing = gtins.Where(g => !res.Results.Any(p => p.Gtin == g)).ToList();
            Ck(W, $"ЧЗ знает все GTIN ({gtins.Count - missing.Count} из {gtins.Count})", missing.Count == 0, "нет сведений: " + string.Join(", ", missing), ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Национальный каталог: карточка и разрешительный документ =====
    public static async Task<int> RunNk(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Национальный каталог: карточки и документы ---");
        W("  адрес: " + s.NkApiBase);
        try
        {
            // Only five catalog GTINs are taken by default, because each GTIN below costs two
            // requests.
            var gtins = GtinsFromArgs(s, args, 5);
            if (gtins.Count == 0) { W("  GTIN нет: укажите GTIN или заполните каталог"); return Total(W, 1); }
            using var api = new TrueApiClient();
            using var nk = new NkClient(api);
            foreach (var g in gtins)
            {
                var card = await nk.GetCardAsync(s, g, Budget());
                // A missing card counts as a failure and skips the document lookup for that GTIN.
                // The loop then goes on with the next GTIN.
                Ck(W, $"{g}: карточка", card != null, "НК не отдал карточку", ref fail);
                if (card == null) continue;
                // Set cards show their composition. The kit note is shown only when the card is
                // not a set.
                W($"      {card.Name} | ТН ВЭД {card.Tnved} | {card.Status}{(card.IsSet ? " | набор: " + card.SetComposition : card.IsKit ? " | комплект" : "")}");
                var doc = await nk.GetDocByGtinAsync(s, g, Budget());
                // A missing document is printed but not counted as a failure.
                W(doc == null ? "      документ: нет" : $"      документ: {doc.DocType} {doc.Number} от {doc.Date}, до {doc.DateTo} ({doc.Status})");
            }
            // RequestFailures is read after the loop, so it covers every request made through this
            // NkClient.
            W($"  неуспешных ответов НК: {nk.RequestFailures}");
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== FBS против WB: задания, сверка с каталогом, партии, стикеры =====
    public static async Task<int> RunFbstest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- FBS: задания WB, сверка с каталогом, партии, стикеры ---");
        try
        {
            // ResolveWbToken returns the token and a note of where it came from. An empty note
            // leaves the label without parentheses.
            var (token, from) = FbsPipeline.ResolveWbToken(s);
            Ck(W, "токен WB задан" + (from.Length > 0 ? $" ({from})" : ""), token.Length > 0, "кабинет или настройки", ref fail);
            if (token.Length == 0) return Total(W, fail);

            // The three reads run one after another with the same token. Only the assembly list is
            // limited by FbsFeedDays.
            var supplies = await WbFbs.GetSuppliesAsync(token);
            var fresh = await WbFbs.GetNewOrdersAsync(token);
            var onAssembly = await WbFbs.GetAssemblyOrdersAsync(token, s.FbsFeedDays);
            W($"  сборок открыто {supplies.Count(x => !x.Done)}, новых заданий {fresh.Count}, на сборке {onAssembly.Count} (за {s.FbsFeedDays} сут.)");

            // Goods from the settings are preferred, and the catalog store is loaded only when
            // that list is empty.
            var goods = s.Goods.Count > 0 ? s.Goods : CatalogStore.LoadGoods();
            var checks = FbsReconciler.Reconcile(onAssembly, goods);
            W("  сверка: " + FbsReconciler.Summarize(checks));
            // Reconcile must return one check per assembly order. A shorter list shows as checks
            // out of orders in the detail.
            Ck(W, "каждое задание сверено", checks.Count == onAssembly.Count, $"{checks.Count} из {onAssembly.Count}", ref fail);
            // Only checks marked Ready must carry a GTIN that passes GtinOk. The detail lists up
            // to three failing order ids.
            Ck(W, "у готовых — GTIN из 14 цифр", checks.Where(c => c.Ready).All(c => BarcodeGtin.GtinOk(c.Gtin)),
                string.Join(", ", checks.Where(c => c.Ready && !BarcodeGtin.GtinOk(c.Gtin)).Select(c => c.OrderId).Take(3)), ref fail);
            // Every check must name a supply. Up to three order ids without one are listed.
            Ck(W, "у заданий на сборке есть сборка", checks.All(c => c.SupplyId.Length > 0),
                string.Join(", ", checks.Where(c => c.SupplyId.Length == 0).Select(c => c.OrderId).Take(3)), ref fail);
            // Build also returns, through noGtin, a count that is printed as "without GTIN" only
            // when it is above zero.
            var groups = FbsGroups.Build(checks, out int noGtin);
            W($"  партии: {FbsGroups.Summarize(groups)}{(noGtin > 0 ? $"; без GTIN {noGtin}" : "")}");

            // At most the first 100 assembly orders are sent for stickers, and the sticker and
            // numbering checks are skipped when there are none.
            var ids = onAssembly.Select(o => o.Id).Take(100).ToList();
            if (ids.Count > 0)
            {
                var size = s.ParseLabelSize();
                // Label width picks the sticker size. A width of 58 or more asks for 58 by 40, and
                // anything narrower, such as 43, asks for 40 by 30.
                var stickers = await WbFbs.GetStickersAsync(token, ids, size.w >= 58 ? 58 : 40, size.w >= 58 ? 40 : 30);
                // Every requested order must have a sticker with a non-empty file. The stickers
                // count in the label may differ from the number of orders.
                Ck(W, $"стикеры: {stickers.Count} на {ids.Count} заданий", ids.All(id => stickers.Any(x => x.OrderId == id && x.File.Length > 0)), "", ref fail);
                // Orders are keyed by Id with their ChrtId, and stickers by OrderId. NumberLines
                // must give one number per order id.
                var nums = FbsCycle.NumberLines(ids, onAssembly.ToDictionary(o => o.Id, o => o.ChrtId), stickers.ToDictionary(x => x.OrderId), null);
                Ck(W, "лист подбора: номер у каждого задания", nums.Count == ids.Count, $"{nums.Count} из {ids.Count}", ref fail);
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Ручной режим: задания WB без заказа КМ, готовые коды вручную =====
    public static async Task<int> RunManualtest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Ручной режим: задания WB, коды вводятся вручную, заказа КМ нет ---");
        // The manual-only setting is only reported here. The checks below run either way, and the
        // setting only chooses the closing message.
        W("  «Только ручной режим» в настройках: " + (s.ManualOnly ? "включён" : "выключен"));
        try
        {
            var (token, _) = FbsPipeline.ResolveWbToken(s);
            Ck(W, "токен WB задан", token.Length > 0, "кабинет или настройки", ref fail);
            if (token.Length == 0) return Total(W, fail);
            var orders = await WbFbs.GetAssemblyOrdersAsync(token, s.FbsFeedDays);
            var goods = s.Goods.Count > 0 ? s.Goods : CatalogStore.LoadGoods();
            W($"  заданий на сборке: {orders.Count}");

            // Ручные коды — во временном каталоге данных: прогон не трогает настоящий список.
            using var data = new TempData("manualtest");
            var checks = FbsReconciler.Reconcile(orders, goods);
            // The target is the first Ready check without a KIZ. When none exists, the pass ends
            // without counting a failure.
            var target = checks.FirstOrDefault(c => c.State == CheckState.Ready && !c.HasKiz);
            if (target == null) { W("  готовых заданий без КИЗ нет — вводить нечего"); return Total(W, fail); }

            // Код того же товара, как его дал бы сканер (с криптохвостом).
            string code = "01" + target.Gtin + "21MAN" + target.OrderId.ToString().PadLeft(10, '0') + "\u001d91EE10";
            // The code joins 01, the GTIN, 21MAN and the order id left-padded with zeros to ten
            // digits, then a group separator and a fixed tail. For example, order 12345 becomes
            // 0000012345. KizError serves as the detail if the check fails.
            target.KizInput = code;
            Ck(W, $"задание {target.OrderId}: КИЗ введён вручную", target.HasKiz && target.KizManual, target.KizError, ref fail);
            // A fresh Reconcile builds new check objects, so the code shows up again only if
            // entering it stored it beyond the first object. First throws if the order is gone,
            // and the catch reports that.
            var again = FbsReconciler.Reconcile(orders, goods).First(c => c.OrderId == target.OrderId);
            Ck(W, "ручной КИЗ подхвачен повторной сверкой", again.Kiz == code && again.KizManual, "", ref fail);

            // A third reconcile feeds the grouping. mine is null when no group holds the target,
            // and the detail then says so.
            var groups = FbsGroups.Build(FbsReconciler.Reconcile(orders, goods), out _);
            var mine = groups.FirstOrDefault(g => g.Checks.Any(c => c.OrderId == target.OrderId));
            Ck(W, "задание с ручным КИЗ — в партии «с КИЗ», заказывать нечего", mine is { Kind: FbsGroupKind.WithKiz, CountToOrder: 0 },
                mine == null ? "не в партии" : $"{mine.Kind}, к заказу {mine.CountToOrder}", ref fail);
            // toOrder sums CountToOrder over all groups and chooses one of three closing messages,
            // with the manual-only setting deciding between the last two.
            int toOrder = groups.Sum(g => g.CountToOrder);
            W($"  партии: {FbsGroups.Summarize(groups)}");
            W(toOrder == 0 ? "  коды есть у всех — можно привязывать"
                : s.ManualOnly ? $"  заказ КМ запрещён: ещё {toOrder} заданий ждут готовых марок"
                : $"  без кода ещё {toOrder} заданий — их КМ закажет прогон (в «Только ручной режим» — только готовыми марками)");
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }

    // ===== Журнал на сервер: очередь, диск, отправка =====
    public static int RunLogtest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Журнал на сервер: очередь, диск, отправка ---");
        W("  сервер: " + LicenseClient.ServerAddress);
        // The current queue path variable is saved so that finally can put it back. Restoring null
        // removes the variable.
        string? oldQueue = Environment.GetEnvironmentVariable("ZENDETRO_LOG_QUEUE");
        // A fixed file in the temp folder is used and deleted first, so leftovers from an earlier
        // run cannot inflate the line count.
        string queue = Path.Combine(Path.GetTempPath(), "zendetro-logtest-queue.jsonl");
        try
        {
            if (File.Exists(queue)) File.Delete(queue);
            Environment.SetEnvironmentVariable("ZENDETRO_LOG_QUEUE", queue);
            LogUploader.StartForTest(s);
            // q0 is taken after start, so entries already queued before the test do not count
            // against the expected three.
            int q0 = LogUploader.QueuedForTest;
            LogUploader.Capture("WARN", "проверка журнала: предупреждение");
            LogUploader.Capture("INFO", "проверка журнала: обычная строка");
            LogUploader.Capture("INFO", "СВОДКА: проверка журнала");
            LogUploader.Capture("ERR ", "проверка журнала: ошибка");
            // Of the four captured lines, exactly three must be queued: the warning, the line
            // starting with the summary word, and the error. The error level is spelled with a
            // trailing space. The plain INFO line must be dropped.
            Ck(W, "в очередь — предупреждение, сводка и ошибка, обычная строка — нет", LogUploader.QueuedForTest == q0 + 3, $"в очереди {LogUploader.QueuedForTest}", ref fail);
            LogUploader.FlushToDiskForTest();
            int onDisk = File.Exists(queue) ? File.ReadAllLines(queue).Length : 0;
            // After flushing, the queue file must have exactly one line per queued entry.
            Ck(W, "очередь на диске", onDisk == LogUploader.QueuedForTest, $"строк {onDisk}", ref fail);

            // Sending blocks with a one-minute budget. sent is the count the call reports.
            int sent = LogUploader.FlushAsync(Budget(1)).GetAwaiter().GetResult();
            W($"  отправлено записей: {sent}{(LogUploader.LastResult.Length > 0 ? ", сервер: " + LogUploader.LastResult : "")}");
            // At least the three test entries must be sent, nothing may stay queued, and the queue
            // file must then be gone.
            Ck(W, "сервер принял всю очередь", sent >= 3 && LogUploader.QueuedForTest == 0, $"осталось {LogUploader.QueuedForTest}", ref fail);
            Ck(W, "файл очереди убран", !File.Exists(queue), queue, ref fail);
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        finally { Environment.SetEnvironmentVariable("ZENDETRO_LOG_QUEUE", oldQueue); }
        return Total(W, fail);
    }

    // ===== Обновление: лента (адрес или файл), версия, контрольная сумма =====
    public static int RunUpdatetest(Action<string> W, AppSettings s, string[] args, string? thumb, string outFile, StringBuilder sb)
    {
        int fail = 0;
        W(""); W("--- Обновление: лента, версия, MD5 ---");
        string current = LogUploader.AppVersion;
        W("  версия программы: " + (current.Length > 0 ? current : "(нет)"));
        // Без аргумента — та же лента, что спрашивает окно (сервер лицензий).
        if (args.Length < 2) args = [args[0], LicenseClient.UpdateFeedUrl()];
        W("  лента: " + args[1]);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            // A feed starting with http, in any case, is fetched over HTTP. Anything else is read
            // as a local file path.
            bool web = args[1].StartsWith("http", StringComparison.OrdinalIgnoreCase);
            string json = web ? http.GetStringAsync(args[1]).GetAwaiter().GetResult() : File.ReadAllText(args[1]);
            // Deserialization uses the generated UpdateJsonContext metadata. A null result fails
            // the next check and ends the pass.
            var rel = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.ReleaseInfo);
            // The detail shows at most the first 200 characters of the text received.
            Ck(W, "лента разобрана", rel != null, json.Length > 200 ? json[..200] : json, ref fail);
            if (rel == null) return Total(W, fail);
            W($"  в ленте: версия {rel.version}, {rel.url}{(rel.notes.Length > 0 ? " — " + rel.notes : "")}");
            // v stays null when parsing fails, which skips the comparison below. An unparsable
            // current version also skips it.
            Ck(W, "номер версии читается", Version.TryParse(rel.version, out var v), rel.version, ref fail);
            if (v != null && Version.TryParse(current, out var cur))
                W(v > cur ? $"  есть обновление: {cur} → {v}" : "  обновление не нужно");
            // The md5 field must be exactly 32 hex digits, in either case.
            Ck(W, "MD5 задан (32 шестн. знака)", rel.md5.Length == 32 && rel.md5.All(Uri.IsHexDigit), rel.md5, ref fail);
            if (rel.url.Length > 0)
            {
                // Загрузка: относительный адрес — от адреса ленты.
                var url = web ? new Uri(new Uri(args[1]), rel.url).ToString() : rel.url;
                // For a web feed, the Uri constructor resolves a relative url against the feed
                // address and keeps an absolute one. A non-http url is read as a file beside the
                // feed file, joined with that file's folder.
                byte[] bytes = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? http.GetByteArrayAsync(url).GetAwaiter().GetResult()
                    : File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])) ?? "", url));
                // Convert.ToHexString gives upper-case hex, so the comparison with the feed value
                // ignores case.
                string md5 = Convert.ToHexString(MD5.HashData(bytes));
                W($"  загружено {bytes.Length} байт, MD5 {md5}");
                Ck(W, "MD5 загрузки совпадает с лентой", string.Equals(md5, rel.md5, StringComparison.OrdinalIgnoreCase), md5, ref fail);
            }
        }
        catch (Exception ex) { W("  FAIL: " + ex.Message); fail++; }
        return Total(W, fail);
    }
}
