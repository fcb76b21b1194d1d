/*
 * Moves settings between _settings and the «Настройки» controls, runs checks for the WB token, the
 * signing certificate, СУЗ and the printer driver dialog, and guards order starts. The checks
 * first call StoreSettingsFromUi, which copies every control into _settings, saves the file and
 * refreshes the cabinet grid. Before an order, EnsureSignatureBeforeOrder,
 * EnsureZendetroServicesBeforeOrderAsync and CheckZendetroBalanceBeforeOrderAsync each log the
 * reason and return false when the order must not start. The Честный знак balance is cached in
 * shared fields with a time stamp and a busy flag, so the on-screen balance and the pre-order
 * check can reuse one result.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls;
using Avalonia.Media;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// «Настройки»: поля в обе стороны, проверки токена WB, подписи и СУЗ, свойства принтера;
// проверки ЧЗ перед заказом и баланс лицевого счёта.
public partial class MainWindow : Window
{
    /// <summary>Стоимость одного кода маркировки, копейки (50 коп. + НДС 20%).</summary>
    private const long CodePriceKopecks = 60;

    /// <summary>
    /// Settings and the certificate list must be loaded before SettingsToUi, which reads both. The
    /// goods and order grids are filled afterwards.
    /// </summary>
    private void LoadSettingsIntoUi()
    {
        _settings = AppData.Load();
        _certs = CryptoServices.ListCertificates();
        SettingsToUi();
        SetupGoodsTab();
        RefreshGoodsGrid();
        RefreshOrderGrid();
    }

    /// <summary>Значения _settings — в контролы «Настроек» и переключатели «Заказа».</summary>
    private void SettingsToUi()
    {
        var s = _settings;
        var certs = Cmb("CmbCert");
        // Each certificate shows its subject, INN ("?" when empty), expiry, source and at most the
        // first 8 thumbprint characters. The list keeps the order of _certs, so a combo index maps
        // straight back to a certificate.
        certs.ItemsSource = _certs.Select(c =>
            $"{c.Subject} — ИНН {(c.Inn.Length > 0 ? c.Inn : "?")}, до {c.NotAfter:dd.MM.yyyy} ({c.Source}, {c.Thumbprint[..Math.Min(8, c.Thumbprint.Length)]}…)").ToList();
        // SelectedIndex becomes -1 when the saved thumbprint is not in the list, which leaves the
        // combo empty.
        certs.SelectedIndex = _certs.FindIndex(c => SameThumb(c.Thumbprint, s.CertificateThumbprint));
        Txt("TxtOmsId").Text = s.OmsId;
        Txt("TxtOmsConnection").Text = s.OmsConnection;
        Txt("TxtParticipantInn").Text = s.ParticipantInn;
        Txt("TxtWbToken").Text = s.WbToken;
        Txt("TxtReceiptEmail").Text = s.ReceiptEmail;
        Chk("ChkUseSandbox").IsChecked = s.UseSandbox;

        var printers = PrinterService.ListPrinters();
        // A saved printer that is not installed is put at the top of the list. It then still shows
        // as selected and is written back unchanged on the next save.
        if (s.PrinterName.Length > 0 && !printers.Contains(s.PrinterName)) printers.Insert(0, s.PrinterName);
        Cmb("CmbPrinter").ItemsSource = printers;
        Cmb("CmbPrinter").SelectedItem = s.PrinterName.Length > 0 ? s.PrinterName : null;
        Txt("TxtLabelSize").Text = s.LabelSize;
        Ctl<NumericUpDown>("NumLabelModule").Value = s.LabelModule;
        Ctl<NumericUpDown>("NumPrintDensity").Value = s.PrintDensity;
        Ctl<NumericUpDown>("NumPrintSpeed").Value = s.PrintSpeed;
        Chk("ChkSetPrintViaDriver").IsChecked = s.LabelPrintViaDriver;
        Chk("ChkSetPickSticker").IsChecked = s.LabelPickSticker;
        // Both radio buttons are set as opposites from one flag.
        Rad("RadSetPickName").IsChecked = !s.LabelPickUseArticle;
        Rad("RadSetPickArticle").IsChecked = s.LabelPickUseArticle;

        Chk("ChkSetOrderSavePdf").IsChecked = s.OrderSavePdf;
        Chk("ChkSetOrderSaveXlsx").IsChecked = s.OrderSaveXlsx;
        Chk("ChkSetOrderNoPrint").IsChecked = s.OrderNoPrint;
        Chk("ChkSetManualOnly").IsChecked = s.ManualOnly;
        Chk("ChkSetShowOnlyWb").IsChecked = s.ShowOnlyWbLinked;
        Chk("ChkSetFbsSavePdf").IsChecked = s.FbsSavePdf;
        Chk("ChkSetFbsSaveXlsx").IsChecked = s.FbsSaveXlsx;
        Chk("ChkSetFbsNoGtin").IsChecked = s.FbsNoGtinOwnKiz;

        Chk("ChkOrderPrintPdf").IsChecked = s.OrderPrintPdf;
        Chk("ChkOrderTwoLabels").IsChecked = s.OrderTwoLabels;
        Chk("ChkOrderNoBarcode").IsChecked = s.OrderNoBarcode;
        Chk("ChkOrderGtinBarcode").IsChecked = s.OrderGtinAsBarcode;
        Chk("ChkOrderPrintPause").IsChecked = s.OrderPrintPause;
    }

    /// <summary>
    /// Ignores spaces and letter case, e.g. "AB 12" matches "ab12". An empty or all-space first
    /// argument never matches, so an unset thumbprint cannot select a certificate.
    /// </summary>
    private static bool SameThumb(string a, string b) =>
        string.Equals((a ?? "").Replace(" ", ""), (b ?? "").Replace(" ", ""), StringComparison.OrdinalIgnoreCase) && (a ?? "").Trim().Length > 0;

    private void SaveSettingsFromUi()
    {
        if (StoreSettingsFromUi()) Logger.Info("Настройки сохранены.");
    }

    /// <summary>Поля «Настроек» — в _settings и в файл, без строки в журнале; false — не записалось.</summary>
    private bool StoreSettingsFromUi()
    {
        var s = _settings;
        // oldInn is kept so the license check runs only when the participant INN actually changed.
        var oldInn = s.ParticipantInn;
        int ci = Cmb("CmbCert").SelectedIndex;
        // Сертификат, которого нет в хранилище, остаётся выбранным, пока не выбран другой.
        if (ci >= 0 && ci < _certs.Count) s.CertificateThumbprint = _certs[ci].Thumbprint;
        s.OmsId = (Txt("TxtOmsId").Text ?? "").Trim();
        s.OmsConnection = (Txt("TxtOmsConnection").Text ?? "").Trim();
        s.ParticipantInn = (Txt("TxtParticipantInn").Text ?? "").Trim();
        s.WbToken = (Txt("TxtWbToken").Text ?? "").Trim();
        s.ReceiptEmail = (Txt("TxtReceiptEmail").Text ?? "").Trim();
        s.UseSandbox = Chk("ChkUseSandbox").IsChecked == true;

        // An empty printer selection is stored as an empty string, which PrintLabelsFromUi treats
        // as no printer chosen.
        s.PrinterName = Cmb("CmbPrinter").SelectedItem as string ?? "";
        s.LabelSize = (Txt("TxtLabelSize").Text ?? "").Trim();
        // The size text is parsed and written back as "{w}x{h}", so the stored value is always the
        // parsed form, whatever was typed.
        var (w, h) = s.ParseLabelSize();
        s.LabelSize = $"{w}x{h}";
        // A cleared NumericUpDown gives null, in which case the previous value is kept.
        s.LabelModule = (int)(Ctl<NumericUpDown>("NumLabelModule").Value ?? s.LabelModule);
        s.PrintDensity = (int)(Ctl<NumericUpDown>("NumPrintDensity").Value ?? s.PrintDensity);
        s.PrintSpeed = (int)(Ctl<NumericUpDown>("NumPrintSpeed").Value ?? s.PrintSpeed);
        s.LabelPrintViaDriver = Chk("ChkSetPrintViaDriver").IsChecked == true;
        s.LabelPickSticker = Chk("ChkSetPickSticker").IsChecked == true;
        s.LabelPickUseArticle = Rad("RadSetPickArticle").IsChecked == true;

        s.OrderSavePdf = Chk("ChkSetOrderSavePdf").IsChecked == true;
        s.OrderSaveXlsx = Chk("ChkSetOrderSaveXlsx").IsChecked == true;
        s.OrderNoPrint = Chk("ChkSetOrderNoPrint").IsChecked == true;
        s.ManualOnly = Chk("ChkSetManualOnly").IsChecked == true;
        s.ShowOnlyWbLinked = Chk("ChkSetShowOnlyWb").IsChecked == true;
        s.FbsSavePdf = Chk("ChkSetFbsSavePdf").IsChecked == true;
        s.FbsSaveXlsx = Chk("ChkSetFbsSaveXlsx").IsChecked == true;
        s.FbsNoGtinOwnKiz = Chk("ChkSetFbsNoGtin").IsChecked == true;
        // Toggles from the «Заказ» tab are copied too, so this save also persists them.
        ApplyOrderTogglesFromUi();
        try
        {
            // If the write throws, the error is logged with a crash entry and false is returned.
            // The cabinet grid is refreshed in finally on either outcome.
            AppData.Save(s);
            // Другой ИНН — другой кабинет для сервера лицензий: замок проверяется заново.
            if (s.ParticipantInn != oldInn) _ = CheckLicenseAsync();
            return true;
        }
        catch (Exception ex)
        {
            Logger.Err("Настройки не сохранены: " + ex.Message);
            CrashLog.Write("SaveSettingsFromUi", ex);
            return false;
        }
        finally { RefreshCabinetGrid(); }
    }

    private void ApplyOrderTogglesFromUi()
    {
        _settings.OrderPrintPdf = Chk("ChkOrderPrintPdf").IsChecked == true;
        _settings.OrderTwoLabels = Chk("ChkOrderTwoLabels").IsChecked == true;
        _settings.OrderNoBarcode = Chk("ChkOrderNoBarcode").IsChecked == true;
        _settings.OrderGtinAsBarcode = Chk("ChkOrderGtinBarcode").IsChecked == true;
        _settings.OrderPrintPause = Chk("ChkOrderPrintPause").IsChecked == true;
    }

    private void OnPickCaptionChanged(bool useArticle)
    {
        // Writes _settings directly without reading the other controls, so unsaved edits in those
        // controls are not picked up.
        _settings.LabelPickUseArticle = useArticle;
        AppData.Save(_settings);
        Logger.Info("Подпись стикера подбора: " + (useArticle ? "артикул." : "наименование."));
    }

    // ---- проверки ----
    private async Task CheckApiTokenAsync()
    {
        StoreSettingsFromUi();
        // source only names where the token came from, for the log text.
        var (token, source) = FbsPipeline.ResolveWbToken(_settings);
        if (token.Length == 0) { Logger.Warn("Токен WB не задан — проверять нечего."); SetStatus("Токен WB не задан."); return; }
        var btn = Btn("BtnCheckApiTok");
        // The button stays disabled during the request and is re-enabled in finally, also after an
        // exception.
        btn.IsEnabled = false;
        try
        {
            var (name, tin) = await WbClient.SellerInfoAsync(token);
            // Empty name and empty INN together mean WB returned no seller data, which is treated
            // as a rejected token.
            if (name.Length == 0 && tin.Length == 0)
            {
                Logger.Err($"Токен WB (из «{source}») не принят: WB не отдал сведения о продавце.");
                SetStatus("Токен WB не принят.");
                return;
            }
            Logger.Ok($"Токен WB действует: продавец «{name}», ИНН {tin} (токен из «{source}»).");
            SetStatus($"WB: {name}, ИНН {tin}.");
            // When SyncAsync reports a change, the INN box, the cabinet grid and the license check
            // follow the new INN.
            if (await ParticipantInnService.SyncAsync(_settings))
            {
                Txt("TxtParticipantInn").Text = _settings.ParticipantInn;
                RefreshCabinetGrid();
                _ = CheckLicenseAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Err("Проверка токена WB: " + ex.Message);
            SetStatus("WB не ответил.");
        }
        finally { btn.IsEnabled = true; }
    }

    /// <summary>Что мешает подписывать выбранным сертификатом; null — ничего.</summary>
    private string? CertProblem()
    {
        // Checks run in order: no thumbprint, no match in ListCertificates, then expiry against
        // local time. The first hit is returned as text for messages.
        var tp = (_settings.CertificateThumbprint ?? "").Trim();
        if (tp.Length == 0) return "сертификат не выбран (вкладка «Настройки»)";
        var c = CryptoServices.ListCertificates().FirstOrDefault(x => SameThumb(x.Thumbprint, tp));
        if (c == null) return $"сертификат {tp} с закрытым ключом не найден в хранилище «Личное»";
        if (c.NotAfter < DateTime.Now) return $"сертификат «{c.Subject}» истёк {c.NotAfter:dd.MM.yyyy}";
        return null;
    }

    private void CheckSignature()
    {
        StoreSettingsFromUi();
        // CertProblem has just found this certificate, so First below has a match.
        if (CertProblem() is { } problem) { Logger.Err("Подпись: " + problem + "."); SetStatus("Подпись: " + problem + "."); return; }
        var c = CryptoServices.ListCertificates().First(x => SameThumb(x.Thumbprint, _settings.CertificateThumbprint));
        try
        {
            // Signs a UTF-8 test string that contains the current time, so each test signs fresh
            // data. Only the signature length is logged.
            var sig = CryptoServices.SignAttached(c.Thumbprint, Encoding.UTF8.GetBytes("Проверка подписи " + DateTime.Now.ToString("O")), _settings.HashOid);
            Logger.Ok($"Подпись работает: «{c.Subject}», ИНН {c.Inn}, действует до {c.NotAfter:dd.MM.yyyy} (подпись {sig.Length} симв.).");
            SetStatus("Подпись работает.");
            var inn = (_settings.ParticipantInn ?? "").Trim();
            // An INN mismatch is only a warning, and it is checked only when both INNs are known.
            if (inn.Length > 0 && c.Inn.Length > 0 && c.Inn != inn)
                Logger.Warn($"Подпись: ИНН сертификата {c.Inn} не совпадает с ИНН участника {inn}.");
        }
        catch (Exception ex)
        {
            Logger.Err("Подпись не работает: " + ex.Message);
            SetStatus("Подпись не работает.");
        }
    }

    private async Task CheckSuzStatusAsync()
    {
        StoreSettingsFromUi();
        // Both OMS fields must be filled before any request is made.
        if (_settings.OmsId.Length == 0 || _settings.OmsConnection.Length == 0)
        {
            Logger.Warn("СУЗ: укажите OMS ID и OMS Connection.");
            SetStatus("СУЗ не настроен.");
            return;
        }
        var btn = Btn("BtnCheckSuz");
        btn.IsEnabled = false;
        try
        {
            // The client is created once and reused later, including by the pre-order check.
            _suz ??= new SuzClient();
            var status = await _suz.PingAsync(_settings, CancellationToken.None);
            Logger.Ok(status);
            SetStatus(status);
        }
        catch (Exception ex)
        {
            // SuzException messages are logged as they are; other exceptions get a «СУЗ:» prefix.
            Logger.Err(ex is SuzException ? ex.Message : "СУЗ: " + ex.Message);
            SetStatus("СУЗ не отвечает.");
        }
        finally { btn.IsEnabled = true; }
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why OpenPrinterW failed.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv")]
    private static extern bool PrinterProperties(IntPtr hwnd, IntPtr printer);
    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(IntPtr printer);

    private void OpenPrinterProperties()
    {
        // The combo selection wins over the saved name, so the dialog opens for the printer chosen
        // on screen.
        var name = Cmb("CmbPrinter").SelectedItem as string ?? _settings.PrinterName;
        if (string.IsNullOrWhiteSpace(name)) { Logger.Warn("Принтер не выбран."); return; }
        // The winspool calls exist only on Windows; elsewhere only a hint is logged.
        if (!OperatingSystem.IsWindows())
        {
            Logger.Info($"Свойства принтера «{name}» задаются в настройках принтеров системы (CUPS: http://localhost:631).");
            return;
        }
        try
        {
            if (!OpenPrinterW(name, out var h, IntPtr.Zero)) { Logger.Err($"Принтер «{name}» не открылся (ошибка {Marshal.GetLastWin32Error()})."); return; }
            // The window handle, or zero when none is available, is passed as the dialog owner.
            // ClosePrinter runs whenever the printer was opened.
            try { PrinterProperties(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, h); }
            finally { ClosePrinter(h); }
        }
        catch (Exception ex) { Logger.Err("Свойства принтера: " + ex.Message); }
    }

    // ---- перед заказом ----
    private bool EnsureSignatureBeforeOrder()
    {
        // Returns true when CertProblem finds nothing; otherwise the reason is logged and shown.
        if (CertProblem() is not { } problem) return true;
        Logger.Err("Заказ не начат: " + problem + ".");
        SetStatus("Подпись: " + problem + ".");
        return false;
    }

    private async Task<bool> EnsureZendetroServicesBeforeOrderAsync()
    {
        _trueApi ??= new TrueApiClient();
        _suz ??= new SuzClient();
        try
        {
            SetStatus("Проверяю Честный знак…");
            // Getting a token proves authorization, and the СУЗ ping runs only if it succeeds. An
            // exception from either step turns the banner to the error colour and blocks the
            // order.
            await _trueApi.GetTokenAsync(_settings, CancellationToken.None);
            var suz = await _suz.PingAsync(_settings, CancellationToken.None);
            ZendetroBanner("Честный знак и СУЗ: готово к работе", ZendetroOkColor);
            Logger.Ok("ЧЗ: авторизация есть, СУЗ: " + suz);
            return true;
        }
        catch (Exception ex)
        {
            ZendetroBanner("Честный знак не работает: " + ex.Message, ZendetroBadColor);
            Logger.Err("Заказ не начат: Честный знак/СУЗ — " + ex.Message);
            SetStatus("Честный знак не отвечает — заказ не начат.");
            return false;
        }
    }

    private void ZendetroBanner(string text, string color)
    {
        Tb("TxtZendetro").Text = text;
        Ctl<Border>("BrdZendetro").Background = Brush.Parse(color);
    }

    /// <summary>Остаток лицевого счёта ЧЗ (копейки) по товарной группе настроек; кэш 30 с.</summary>
    private async Task<long?> ZendetroBalanceAsync(bool force)
    {
        // A cached value is reused while younger than ZendetroBalanceFreshSec unless force is set.
        // A null cached value always triggers a request.
        if (!force && _zendetroBalanceKopecks != null && (DateTime.Now - _zendetroBalanceAt).TotalSeconds < ZendetroBalanceFreshSec)
            return _zendetroBalanceKopecks;
        _trueApi ??= new TrueApiClient();
        _zendetroBalanceBusy = true;
        try
        {
            var items = await _trueApi.BalanceAsync(_settings, CancellationToken.None);
            // Only the entry for the settings' product group counts. If that entry is missing or
            // its balance is null, the result is null.
            int pg = AppSettings.ProductGroupId(_settings.ProductGroup);
            var item = items.FirstOrDefault(x => x.ProductGroupId == pg);
            // The reported balance is rounded to whole kopecks.
            _zendetroBalanceKopecks = item?.Balance is { } b ? (long)Math.Round(b) : null;
            return _zendetroBalanceKopecks;
        }
        finally
        {
            // The time is stamped in finally, so a failed request also starts the freshness
            // window. The busy flag is cleared on every outcome.
            _zendetroBalanceAt = DateTime.Now;
            _zendetroBalanceBusy = false;
        }
    }

    /// <summary>
    /// Divides by 100 as a decimal, e.g. 15000 → "150.00 ₽"; separators follow the current culture.
    /// </summary>
    private static string Rub(long kopecks) => (kopecks / 100m).ToString("N2") + " ₽";

    private async Task<bool> CheckZendetroBalanceBeforeOrderAsync(int codes, string what)
    {
        // Example: 250 codes need 250 × 60 = 15000 kopecks. With 12000 on the account, the order
        // is refused and both sums appear in the message.
        long need = codes * CodePriceKopecks;
        long? have;
        // When the balance cannot be read, or is not reported, the check lets the order proceed
        // with a warning.
        try { have = await ZendetroBalanceAsync(force: false); }
        catch (Exception ex)
        {
            Logger.Warn($"Баланс ЧЗ не получен ({ex.Message}) — {what} без проверки остатка.");
            return true;
        }
        if (have == null) { Logger.Warn($"Баланс ЧЗ: ЧЗ не сообщил остаток — {what} без проверки."); return true; }
        // A known balance is also shown on screen before the comparison.
        ShowZendetroBalance();
        if (have >= need) return true;
        Logger.Err($"{what}: на лицевом счёте ЧЗ {Rub(have.Value)}, а {codes} код(ов) стоят {Rub(need)} — пополните счёт.");
        SetStatus($"Не хватает денег на счёте ЧЗ: нужно {Rub(need)}, есть {Rub(have.Value)}.");
        return false;
    }

    private void ShowZendetroBalance()
    {
        var box = Tb("TxtZendetroBalance");
        // fresh is measured from the last request time, including failed requests.
        bool fresh = (DateTime.Now - _zendetroBalanceAt).TotalSeconds < ZendetroBalanceFreshSec;
        if (_zendetroBalanceKopecks is { } k) box.Text = "Баланс ЧЗ: " + Rub(k);
        // Без сертификата ЧЗ не спросить; запрос — не чаще раза в 30 с и по одному.
        if (fresh || _zendetroBalanceBusy || (_settings.CertificateThumbprint ?? "").Trim().Length == 0) return;
        // The refresh is started without awaiting and updates the label when the request finishes.
        _ = RefreshAsync();

        async Task RefreshAsync()
        {
            try
            {
                var v = await ZendetroBalanceAsync(force: true);
                // A null result shows «нет данных» instead of a sum.
                box.Text = v is { } x ? "Баланс ЧЗ: " + Rub(x) : "Баланс ЧЗ: нет данных";
            }
            catch (Exception ex)
            {
                // Сообщаем один раз, пока ошибка повторяется.
                if (box.Text != "Баланс ЧЗ: не получен") Logger.Warn("Баланс ЧЗ не получен: " + ex.Message);
                box.Text = "Баланс ЧЗ: не получен";
            }
        }
    }
}
