/*
 * Decides whether the order, print and introduce buttons are unlocked, based on a license answer
 * for the active cabinet, and also handles paying for a subscription and checking for app updates.
 * AutoCheckLicense first loads a remembered answer for the cabinet's sid, then starts
 * CheckLicenseAsync and a timer that reruns it on the UI thread every 30 minutes.
 * CheckLicenseAsync and the payment poll both write the shared _license, _licenseCached and
 * _licenseSid fields and then call ApplyLicenseGate. ApplyLicenseGate reads those fields through
 * LicenseOpen to set the banner and the enabled state of GateButtons. The update check fetches a
 * release feed and compares its version with the running one.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// Лицензия (баннер внизу и замок на кнопках GateButtons), оплата подписки, проверка обновлений.
public partial class MainWindow : Window
{
    /// <summary>Ответ в _license — запомненный (LicenseCache), а не живой ответ сервера.</summary>
    private bool _licenseCached;
    /// <summary>Кабинет (sid), к которому относится ответ в _license.</summary>
    private string _licenseSid = "";
    /// <summary>
    /// Address of the newest invoice made by PayPeriodAsync; it stays empty until then, and
    /// PayOpen_Click refuses to open a browser while it is empty.
    /// </summary>
    private string _payUrl = "";

    /// <summary>
    /// Interval of the repeating timer started in AutoCheckLicense; each tick posts
    /// CheckLicenseAsync to the UI thread.
    /// </summary>
    private static readonly TimeSpan LicRecheck = TimeSpan.FromMinutes(30);
    // Ожидание оплаты: 60 опросов по 5 с — около пяти минут, дальше не ждём.
    private const int PayPolls = 60;
    /// <summary>
    /// Delay before each status query, so the first query comes about 5 s after the invoice is
    /// created.
    /// </summary>
    private const int PayPollMs = 5000;
    /// <summary>
    /// Static client with a 15-second timeout, used by CheckUpdateCoreAsync and reused across
    /// checks instead of being created per call.
    /// </summary>
    private static readonly HttpClient UpdateHttp = ZendetroHttp.Create(TimeSpan.FromSeconds(15));

    /// <summary>Замок открыт: живой ответ сервера с полным доступом или запомненный, пока не вышел его срок.</summary>
    private bool LicenseOpen() =>
        _license is { FullAccess: true } lic && (!_licenseCached || LicenseCache.Valid(lic, DateTimeOffset.UtcNow));

    // Имя кабинета для сервера лицензий — то же, что берёт удалённый журнал.
    private string LicenseName()
    {
        // A missing active cabinet or a whitespace-only name yields the fixed fallback name
        // instead of an empty string.
        var name = (Cabinets.Active(_settings)?.Name ?? "").Trim();
        return name.Length > 0 ? name : "кабинет";
    }

    /// <summary>
    /// Computed from both the cabinet name and the participant INN; CheckLicenseAsync compares it
    /// before and after the server call to detect a switch.
    /// </summary>
    private string LicenseSid() => LicenseClient.CabinetSid(LicenseName(), _settings.ParticipantInn);

    private void AutoCheckLicense()
    {
        // До ответа сервера действует только запомненный ответ этого кабинета.
        _license = LicenseCache.Load(_licenseSid = LicenseSid(), DateTimeOffset.UtcNow)!;
        // _licenseCached marks the answer as coming from the cache, so LicenseOpen also checks its
        // expiry.
        _licenseCached = _license != null;
        // With no remembered answer the banner shows a checking message; a null text lets
        // ApplyLicenseGate build the text from the cached answer.
        ApplyLicenseGate(_license == null ? "Лицензия: проверяю…" : null);
        LogUploader.Start(_settings);
        // Fire-and-forget: the window keeps working meanwhile, and exceptions are caught inside
        // CheckLicenseAsync.
        _ = CheckLicenseAsync();
        _licTimer = new System.Timers.Timer(LicRecheck.TotalMilliseconds) { AutoReset = true };
        // Elapsed fires on a thread-pool thread, so the check is posted to the UI thread, where it
        // touches controls and the license fields.
        _licTimer.Elapsed += delegate { Dispatcher.UIThread.Post(() => _ = CheckLicenseAsync()); };
        _licTimer.Start();
    }

    private async Task CheckLicenseAsync()
    {
        try
        {
            // When the INN is empty but a WB token exists, ParticipantInnService tries to fill it;
            // the short-circuit skips that call otherwise, and on success the INN box and cabinet
            // grid are refreshed.
            if ((_settings.ParticipantInn ?? "").Trim().Length == 0 && FbsPipeline.ResolveWbToken(_settings).Token.Length > 0
                && await ParticipantInnService.EnsureAsync(_settings))
            {
                Txt("TxtParticipantInn").Text = _settings.ParticipantInn;
                RefreshCabinetGrid();
            }
            var inn = (_settings.ParticipantInn ?? "").Trim();
            if (inn.Length == 0)
            {
                // Without an INN the answer and sid are cleared, and the gate closes with a
                // message pointing to the settings tab.
                _license = null!;
                _licenseSid = "";
                ApplyLicenseGate("Лицензия: укажите ИНН участника (вкладка «Настройки») — заказ, печать и ввод в оборот закрыты.");
                return;
            }
            var sid = LicenseSid();
            if (sid != _licenseSid)
            {
                // Другой кабинет или ИНН: до ответа сервера — только запомненный ответ нового кабинета.
                _licenseSid = sid;
                _license = LicenseCache.Load(sid, DateTimeOffset.UtcNow)!;
                _licenseCached = _license != null;
                ApplyLicenseGate(_license == null ? "Лицензия: проверяю…" : null);
            }
            // This await can let another check or a cabinet switch run on the UI thread, which is
            // why the sid is compared again right after.
            var info = await LicenseClient.RegisterAsync(inn, LicenseName(), _settings.ReceiptEmail);
            // Пока шёл запрос, сменились кабинет или ИНН — ответ не к нему.
            if (sid != LicenseSid()) return;
            // An "unreachable" status is treated as no answer rather than a denial: it is not
            // stored, and only the cached answer can open the gate.
            if (info.Status == "unreachable")
            {
                // Сервер недоступен: держимся только за запомненный ответ с полным доступом.
                var cached = LicenseCache.Load(sid, DateTimeOffset.UtcNow);
                _license = cached!;
                _licenseCached = cached != null;
                // The end date logged is the later of PaidUntil and TrialUntil, the same bound the
                // banner shows.
                Logger.Warn("Лицензия: сервер недоступен" + (cached != null
                    ? $" — действует сохранённый ответ до {UnixDate(Math.Max(cached.PaidUntil, cached.TrialUntil))}."
                    : " — сохранённого ответа нет, заказ, печать и ввод в оборот закрыты."));
                ApplyLicenseGate(cached == null ? "Лицензия: сервер недоступен — заказ, печать и ввод в оборот закрыты." : null);
            }
            else
            {
                // Any reachable answer becomes live and is passed to LicenseCache.Store, including
                // one without full access.
                _license = info;
                _licenseCached = false;
                LicenseCache.Store(sid, info);
                if (!info.FullAccess) Logger.Warn($"Лицензия: нет доступа (статус «{info.Status}»).");
                ApplyLicenseGate(null);
            }
            // The notice is fetched after each check that gets this far; a null result leaves the
            // current notice text as it was.
            var notice = await LicenseClient.FetchNoticeAsync();
            if (notice != null) Tb("TxtNotice").Text = notice.Text;
        }
        catch (Exception ex)
        {
            // Any failure, including in the INN lookup or the notice fetch, is only logged; the
            // gate keeps whatever state was set before the exception.
            Logger.Warn("Лицензия: проверка не удалась — " + ex.Message);
            CrashLog.Write("CheckLicenseAsync", ex);
        }
    }

    /// <summary>Баннер лицензии и замок на кнопках; text — своя надпись при закрытом замке.</summary>
    private void ApplyLicenseGate(string? text)
    {
        // open is computed once, and the same value drives both the banner and the buttons.
        bool open = LicenseOpen();
        var lic = _license;
        var banner = Tb("TxtLicense");
        if (open && lic != null)
        {
            // Unix seconds; the later of the paid and trial ends is the one shown for a saved
            // answer.
            var until = Math.Max(lic.PaidUntil, lic.TrialUntil);
            // A cached answer gets the offline text in normal colour; a live one is green with
            // text by status, where any status other than "owner" or "trial" is shown as paid,
            // lifetime or with days left.
            banner.Text = _licenseCached
                ? $"Лицензия: сервер недоступен, действует сохранённая до {UnixDate(until)}"
                : lic.Status switch
                {
                    "owner" => "Лицензия: владелец",
                    "trial" => $"Лицензия: пробный период, осталось {lic.DaysLeft} дн.",
                    _ => lic.Lifetime ? "Лицензия: оплачена бессрочно" : $"Лицензия: оплачена, осталось {lic.DaysLeft} дн.",
                };
            banner.Foreground = _licenseCached ? LicNormal : LicGreen;
        }
        else
        {
            // An explicit text wins; otherwise the denied answer's status is shown, or a no-answer
            // marker when _license is null.
            banner.Text = text ?? $"Лицензия: нет доступа (статус «{lic?.Status ?? "нет ответа"}») — заказ, печать и ввод в оборот закрыты. Оплата — вкладка «Кабинет».";
            banner.Foreground = LicRed;
        }
        // Buttons are enabled only while the gate is open and _busy is false.
        foreach (var n in GateButtons) Btn(n).IsEnabled = open && !_busy;
    }

    /// <summary>
    /// Converts Unix seconds, fraction dropped, to a local-time day.month.year string.
    /// </summary>
    private static string UnixDate(double unix) =>
        DateTimeOffset.FromUnixTimeSeconds((long)unix).LocalDateTime.ToString("dd.MM.yyyy");

    // ---- оплата ----
    private async Task PayPeriodAsync(string period)
    {
        // Settings are first taken from the UI, so an INN just typed is used for the invoice.
        StoreSettingsFromUi();
        var inn = (_settings.ParticipantInn ?? "").Trim();
        if (inn.Length == 0)
        {
            Logger.Warn("Оплата: укажите ИНН участника — счёт выставляется на кабинет.");
            SetStatus("Оплата: нет ИНН участника.");
            return;
        }
        var name = LicenseName();
        var pay = Btn("PayMonthBtn");
        // The pay button stays disabled through the whole polling wait and is re-enabled in
        // finally, whatever the outcome.
        pay.IsEnabled = false;
        try
        {
            var (orderId, url, amount) = await LicenseClient.CreatePaymentAsync(inn, name, period, _settings.ReceiptEmail);
            _payOrderId = orderId;
            _payUrl = url;
            // Each invoice increments _payGen; an older poll loop sees the mismatch after its
            // delay or its status call and returns quietly.
            int gen = ++_payGen;
            Btn("PayOpenBtn").IsEnabled = true;
            Tb("TxtPayStatus").Text = $"Счёт на {amount} ₽ выставлен — нажмите «Открыть оплату».";
            Logger.Info($"Оплата: счёт {orderId} на {amount} ₽ ({period}) для кабинета «{name}».");
            // With 60 polls 5 s apart the loop ends about five minutes after the invoice; for
            // example, the 12th query comes at about one minute.
            for (int i = 0; i < PayPolls; i++)
            {
                await Task.Delay(PayPollMs);
                // Выставлен новый счёт — опрос старого больше не нужен.
                if (gen != _payGen) return;
                var st = await LicenseClient.PaymentStatusAsync(inn, name, orderId);
                // Checked again because the status call may finish after a newer invoice was made.
                if (gen != _payGen) return;
                if (st.FullAccess)
                {
                    // A paid status is adopted at once as a live answer and cached, so the gate
                    // opens without waiting for the next license check.
                    _license = st;
                    _licenseCached = false;
                    LicenseCache.Store(LicenseSid(), st);
                    ApplyLicenseGate(null);
                    Tb("TxtPayStatus").Text = "Оплата получена — спасибо!";
                    Logger.Ok($"Оплата: счёт {orderId} оплачен, доступ открыт.");
                    return;
                }
                // The order status is shown when it is not empty; otherwise the license status is
                // shown.
                Tb("TxtPayStatus").Text = $"Жду оплату счёта на {amount} ₽ (статус «{(st.OrderStatus.Length > 0 ? st.OrderStatus : st.Status)}»)…";
            }
            Tb("TxtPayStatus").Text = "Оплата пока не пришла. После оплаты доступ откроется при следующей проверке лицензии.";
            Logger.Info($"Оплата: счёт {orderId} за время ожидания не оплачен.");
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException's message is also put into the pay status line; other
            // errors are logged and written to the crash log without touching it.
            Logger.Err("Оплата: " + ex.Message);
            Tb("TxtPayStatus").Text = ex.Message;
        }
        catch (Exception ex)
        {
            Logger.Err("Оплата: " + ex.Message);
            CrashLog.Write("PayPeriodAsync", ex);
        }
        finally { pay.IsEnabled = true; }
    }

    private void PayOpen_Click(object? sender, RoutedEventArgs e)
    {
        if (_payUrl.Length == 0) { Logger.Warn("Оплата: счёт ещё не выставлен."); return; }
        OpenUrl(_payUrl, "Оплата");
    }

    /// <summary>Открыть адрес в браузере; ошибка — в журнал.</summary>
    private static void OpenUrl(string url, string what)
    {
        try
        {
            // On Windows the shell opens the address with its default handler; elsewhere "open" on
            // macOS or "xdg-open" gets it as an argument.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", url);
            Logger.Info($"{what}: открываю {url}");
        }
        catch (Exception ex) { Logger.Err($"{what}: браузер не открылся ({ex.Message}). Адрес: {url}"); }
    }

    // ---- обновления ----
    private async Task AutoCheckUpdateAsync()
    {
        // Automatic check: a failure is logged only at info level, and interactive false keeps the
        // "up to date" and "no version" messages silent.
        try { await CheckUpdateCoreAsync(interactive: false); }
        catch (Exception ex) { Logger.Info("Проверка обновлений не удалась: " + ex.Message); }
    }

    private async Task CheckUpdateAsync()
    {
        // Manual check: a failure is a warning, and the core reports every outcome.
        try { await CheckUpdateCoreAsync(interactive: true); }
        catch (Exception ex) { Logger.Warn("Проверка обновлений: сервер не ответил — " + ex.Message); }
    }

    private async Task CheckUpdateCoreAsync(bool interactive)
    {
        var current = LogUploader.AppVersion;
        // An HTTP error or the 15 s timeout throws here and is handled by whichever wrapper
        // called.
        var json = await UpdateHttp.GetStringAsync(LicenseClient.UpdateFeedUrl());
        var rel = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.ReleaseInfo);
        // A missing body or an unparsable remote or local version ends the check; only the manual
        // check reports it.
        if (rel == null || !Version.TryParse(rel.version, out var remote) || !Version.TryParse(current, out var local))
        {
            if (interactive) Logger.Warn("Проверка обновлений: сервер не сообщил версию.");
            return;
        }
        // System.Version compares part by part, so 1.10.0 counts as newer than 1.9.5, where a
        // plain string compare would put it lower.
        if (remote <= local)
        {
            if (interactive) { Logger.Ok($"Установлена последняя версия {current}."); SetStatus("Обновлений нет."); }
            return;
        }
        var text = $"Доступна версия {rel.version} (у вас {current})." + (rel.notes.Trim().Length > 0 ? " " + rel.notes.Trim() : "");
        Logger.Warn(text);
        SetStatus($"Доступна новая версия {rel.version} — «Настройки» → «Проверить обновление».");
        // The automatic check stops after logging; only a manual check with a download address
        // asks the user and opens the page.
        if (!interactive || rel.url.Length == 0) return;
        if (await ConfirmDialog.Ask(this, "Обновление", text + "\n\nОткрыть страницу загрузки?", "Открыть", "Позже"))
            OpenUrl(rel.url, "Обновление");
    }
}
