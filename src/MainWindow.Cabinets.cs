/*
 * Keeps the list of cabinets in the settings and handles adding, activating, deleting and editing
 * them. Every change is made to `_settings`, saved through `AppData.Save`, and then shown again. A
 * change that touches the active cabinet goes through `AfterCabinetChange`; any other change only
 * refills the cabinet grid. Before the active cabinet's fields are overwritten,
 * `StoreSettingsFromUi` is called so that values typed on screen reach `_settings` first. The edit
 * dialog is built in code, and its text boxes are read back by fixed index.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalviVik.Api;
using GalviVik.Models;
using GalviVik.Services;

namespace GalviVik;

// «Кабинет»: список кабинетов, активный кабинет, редактор ✎ (реквизиты, токен WB, подпись).
public partial class MainWindow : Window
{
    private void SetupCabinets()
    {
        // The grid lookup is shared by the activate button and the double-tap handler below, so
        // both act on the same selection.
        var grid = Dg("CabGrid");
        // Only a template column in first position gets the pencil cell; each cell holds an edit
        // button built per cabinet row.
        if (grid.Columns.FirstOrDefault() is DataGridTemplateColumn pencil)
            pencil.CellTemplate = new FuncDataTemplate<Cabinet>((_, _) => BuildCabPencilButton());
        // Failures are caught here because an exception from an async event handler would
        // otherwise escape the UI. Add reports failures both in the log and in the crash log.
        Btn("BtnCabAdd").Click += async delegate
        {
            try { await AddCabinetAsync(); }
            catch (Exception ex) { Logger.Err("Кабинет: " + ex.Message); CrashLog.Write("AddCabinetAsync", ex); }
        };
        Btn("BtnCabActivate").Click += delegate
        {
            if (grid.SelectedItem is Cabinet c) ActivateCabinet(c);
            else Logger.Warn("Выберите кабинет в списке.");
        };
        // Delete failures go only to the crash log and show no message in the log panel.
        Btn("BtnCabDelete").Click += async delegate
        {
            try { await DeleteCabinetAsync(); }
            catch (Exception ex) { CrashLog.Write("DeleteCabinetAsync", ex); }
        };
        // A double-tap on the grid activates the selected cabinet, the same as the activate
        // button.
        grid.DoubleTapped += delegate { if (grid.SelectedItem is Cabinet c) ActivateCabinet(c); };
        RefreshCabinetGrid();
    }

    private void RefreshCabinetGrid()
    {
        // Re-entry guard: a refresh started while a refill is running returns at once, and the
        // finally clears the flag even if the refill throws.
        if (_cabGridBusy) return;
        _cabGridBusy = true;
        try
        {
            var grid = Dg("CabGrid");
            var active = Cabinets.Active(_settings);
            _cabinetRows.Clear();
            int i = 0;
            foreach (var c in _settings.Cabinets)
            {
                // The active mark compares object identity with what `Cabinets.Active` returns, so
                // only that exact instance is marked.
                c.Active = ReferenceEquals(c, active);
                c.ActiveMark = c.Active ? "●" : "";
                // Row numbers are 1-based in list order, so the third cabinet shows "3".
                c.Num = (++i).ToString();
                _cabinetRows.Add(c);
            }
            // The selection is remembered before `ItemsSource` is reset. A new list copy is
            // assigned after null so the grid rebuilds its rows, and the selection is restored
            // only if the same object is still listed.
            var picked = grid.SelectedItem;
            grid.ItemsSource = null;
            grid.ItemsSource = _cabinetRows.ToList();
            if (picked != null && _cabinetRows.Contains(picked)) grid.SelectedItem = picked;
        }
        finally { _cabGridBusy = false; }
    }

    private async Task AddCabinetAsync()
    {
        // Screen values are stored into `_settings` first, so the new cabinet's print and order
        // settings copy what is currently on screen.
        StoreSettingsFromUi();
        var c = new Cabinet { Id = Cabinets.NewId(), Name = Cabinets.UniqueName(_settings, "Новый кабинет") };
        // Печать и заказ нового кабинета — как сейчас; первый кабинет забирает и текущие реквизиты.
        c.Settings.CaptureFrom(_settings);
        // `first` must be computed before `Add`. When the list was empty, the new cabinet takes
        // the current requisites and becomes the active one.
        bool first = _settings.Cabinets.Count == 0;
        if (first) c.CaptureFrom(_settings);
        _settings.Cabinets.Add(c);
        if (first)
        {
            _settings.ActiveCabinetId = c.Id;
            _settings.ActiveCabinet = c.Name;
            _settings.NoActiveCabinet = false;
        }
        // The cabinet is saved before the editor opens, so it is kept even if the editor is
        // cancelled.
        AppData.Save(_settings);
        RefreshCabinetGrid();
        Logger.Info($"Кабинет «{c.Name}» добавлен — заполните его реквизиты (✎).");
        await EditCabinetAsync(c);
    }

    private void ActivateCabinet(Cabinet c)
    {
        // Activating the cabinet that is already active only logs a message and saves nothing.
        if (ReferenceEquals(c, Cabinets.Active(_settings))) { Logger.Info($"Кабинет «{c.Name}» уже активный."); return; }
        try
        {
            // Текущие поля уходят в прежний активный кабинет, затем приходят поля нового.
            StoreSettingsFromUi();
            // The cabinet's requisites are applied first and its own settings second, so where
            // both set a field, the settings value wins.
            c.ApplyTo(_settings);
            c.Settings.ApplyTo(_settings);
            _settings.ActiveCabinetId = c.Id;
            _settings.ActiveCabinet = c.Name;
            _settings.NoActiveCabinet = false;
            AppData.Save(_settings);
            AfterCabinetChange();
            Logger.Ok($"Активный кабинет: «{c.Name}» (ИНН {c.ParticipantInn}).");
        }
        catch (Exception ex) { Logger.Err("Кабинет: " + ex.Message); CrashLog.Write("ActivateCabinet", ex); }
    }

    /// <summary>После смены активного кабинета: поля, токены, баланс, журнал, лицензия.</summary>
    private void AfterCabinetChange()
    {
        // Screen fields are reloaded from `_settings` first, then the grids. The API clients that
        // exist are told to invalidate their tokens.
        SettingsToUi();
        RefreshCabinetGrid();
        RefreshOrderGrid();
        _trueApi?.InvalidateToken();
        _suz?.InvalidateToken();
        // A null balance with a `MinValue` timestamp marks the balance as never fetched for the
        // new cabinet. The license check runs without being awaited.
        _zendetroBalanceKopecks = null;
        _zendetroBalanceAt = DateTime.MinValue;
        LogUploader.BindCabinet(_settings);
        _ = CheckLicenseAsync();
    }

    private async Task DeleteCabinetAsync()
    {
        // Delete needs a cabinet selected in the grid. It asks for confirmation and stops if the
        // user declines.
        if (Dg("CabGrid").SelectedItem is not Cabinet c) { Logger.Warn("Выберите кабинет в списке."); return; }
        if (!await ConfirmDialog.Ask(this, "Удалить кабинет",
                $"Удалить кабинет «{c.Name}» со всеми его реквизитами и настройками?", "Удалить", "Отмена")) return;
        // Whether the cabinet was active is decided before removal, because after `Remove` it can
        // no longer match `Cabinets.Active`.
        bool wasActive = ReferenceEquals(c, Cabinets.Active(_settings));
        _settings.Cabinets.Remove(c);
        if (wasActive)
        {
            // The active ids are cleared, then the first remaining cabinet is activated. If none
            // remain, `NoActiveCabinet` is set, the settings are saved and the screen is reloaded.
            _settings.ActiveCabinetId = "";
            _settings.ActiveCabinet = "";
            var next = _settings.Cabinets.FirstOrDefault();
            if (next != null) ActivateCabinet(next);
            else { _settings.NoActiveCabinet = true; AppData.Save(_settings); AfterCabinetChange(); }
        }
        else
        {
            AppData.Save(_settings);
            RefreshCabinetGrid();
        }
        // The deletion is logged in every branch, including after an activation that reported its
        // own error.
        Logger.Info($"Кабинет «{c.Name}» удалён.");
    }

    private async void CabPencil_Click(object? sender, RoutedEventArgs e)
    {
        // The pencil button carries its cabinet in `Tag`; a click from any other sender is
        // ignored.
        if ((sender as Control)?.Tag is not Cabinet c) return;
        try { await EditCabinetAsync(c); }
        catch (Exception ex)
        {
            Logger.Err("Кабинет: " + ex.Message);
            CrashLog.Write("CabPencil_Click", ex);
        }
    }

    /// <summary>Редактор кабинета: реквизиты, токен WB (ИНН можно взять из WB), сертификат подписи.</summary>
    private async Task EditCabinetAsync(Cabinet c)
    {
        // The order of this array matters: the box index later selects the field, with 5 the
        // participant INN and 8 the WB token.
        var fields = new (string Label, string Value)[]
        {
            ("Название", c.Name), ("OMS ID", c.OmsId), ("OMS Connection", c.OmsConnection), ("Товарная группа", c.ProductGroup),
            ("Контактное лицо", c.ContactPerson), ("ИНН участника", c.ParticipantInn), ("ИНН производителя", c.ProducerInn),
            ("ИНН владельца", c.OwnerInn), ("Токен WB", c.WbToken),
        };
        var form = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*"), Margin = new Thickness(12) };
        var boxes = new List<TextBox>();
        // Using `<=` adds one row beyond the fields, for the certificate combo: 9 fields make 10
        // rows.
        for (int i = 0; i <= fields.Length; i++) form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int i = 0; i < fields.Length; i++)
        {
            var label = new TextBlock { Text = fields[i].Label, VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Text = fields[i].Value, Margin = new Thickness(0, 2) };
            // Only the token box at index 8 hides its text.
            if (i == 8) box.PasswordChar = '•';
            Grid.SetRow(label, i); Grid.SetRow(box, i); Grid.SetColumn(box, 1);
            form.Children.Add(label); form.Children.Add(box);
            boxes.Add(box);
        }
        var certs = CryptoServices.ListCertificates();
        var cert = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2),
            ItemsSource = certs.Select(x => $"{x.Subject} — ИНН {x.Inn}, до {x.NotAfter:dd.MM.yyyy}").ToList(),
            SelectedIndex = certs.FindIndex(x => SameThumb(x.Thumbprint, c.CertificateThumbprint)),
        };
        var certLabel = new TextBlock { Text = "Сертификат подписи", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(certLabel, fields.Length); Grid.SetRow(cert, fields.Length); Grid.SetColumn(cert, 1);
        form.Children.Add(certLabel); form.Children.Add(cert);

        var info = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(12, 0) };
        var innFromWb = new Button { Content = "ИНН из WB", Margin = new Thickness(0, 0, 6, 0) };
        var ok = new Button { Content = "Сохранить", Margin = new Thickness(0, 0, 6, 0) };
        var cancel = new Button { Content = "Отмена" };
        // Set only when the INN was filled from WB during this dialog, so saving keeps it even if
        // it equals the old value.
        bool innFetched = false;
        var dlg = new Window
        {
            Title = "Кабинет: " + c.Name, Width = 620, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
            Content = new StackPanel
            {
                Children =
                {
                    form, info,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(12), Children = { innFromWb, ok, cancel } },
                }
            }
        };
        innFromWb.Click += async delegate
        {
            // The token is read from the box, not from the cabinet, so a freshly pasted token
            // works before saving.
            var token = (boxes[8].Text ?? "").Trim();
            if (token.Length == 0) { info.Text = "Сначала вставьте токен WB."; return; }
            // The button is disabled while the WB request runs and re-enabled in finally, whether
            // the request succeeds or fails.
            innFromWb.IsEnabled = false;
            try
            {
                var (seller, tin) = await WbClient.SellerInfoAsync(token);
                // The INN box is overwritten only when WB returns a non-empty INN.
                if (tin.Length > 0) { boxes[5].Text = tin; innFetched = true; info.Text = $"WB: продавец «{seller}», ИНН {tin}."; }
                else info.Text = "WB не отдал ИНН — проверьте токен.";
            }
            catch (Exception ex) { info.Text = "WB не ответил: " + ex.Message; }
            finally { innFromWb.IsEnabled = true; }
        };
        ok.Click += delegate { dlg.Close(true); };
        cancel.Click += delegate { dlg.Close(false); };
        // Only Save returns true. Cancel, or closing the window without a result, returns false
        // and leaves the cabinet unchanged.
        if (!await dlg.ShowDialog<bool>(this)) return;

        // Helper that reads box `i` trimmed, with null read as an empty string.
        string V(int i) => (boxes[i].Text ?? "").Trim();
        bool active = ReferenceEquals(c, Cabinets.Active(_settings));
        // Поля «Настроек» активного кабинета сначала уходят в него, потом правка поверх.
        if (active) StoreSettingsFromUi();
        // An empty name keeps the current name.
        var name = V(0).Length > 0 ? V(0) : c.Name;
        // A rename that matches another cabinet's name, ignoring case, is made unique. For
        // example, "склад" when "Склад" exists goes through `Cabinets.UniqueName`; renaming only
        // the case of the cabinet's own name is allowed.
        if (!string.Equals(name, c.Name, StringComparison.OrdinalIgnoreCase) && _settings.Cabinets.Any(x => !ReferenceEquals(x, c)
                && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = Cabinets.UniqueName(_settings, name);
        c.Name = name;
        // An empty product group is saved as "lp".
        c.OmsId = V(1); c.OmsConnection = V(2); c.ProductGroup = V(3).Length > 0 ? V(3) : "lp"; c.ContactPerson = V(4);
        c.ProducerInn = V(6); c.OwnerInn = V(7);
        var oldToken = c.WbToken;
        var oldInn = c.ParticipantInn;
        c.WbToken = V(8);
        // Сменился токен — ИНН и отпечаток токена сбрасываются; ИНН, введённый или взятый из WB сейчас, остаётся.
        c.InvalidateTokenDerived(oldToken);
        // The INN box value is taken if it was edited, fetched from WB, or the cabinet still has
        // an INN. If the token changed, the box was left untouched, and the invalidation left the
        // INN empty, it stays empty.
        if (V(5) != oldInn || innFetched || c.ParticipantInn.Length > 0) c.ParticipantInn = V(5);
        // The stored certificate is replaced only by a valid selection; with nothing selected, the
        // old thumbprint and INN are kept.
        if (cert.SelectedIndex >= 0 && cert.SelectedIndex < certs.Count)
        {
            c.CertificateThumbprint = certs[cert.SelectedIndex].Thumbprint;
            c.CertificateInn = certs[cert.SelectedIndex].Inn;
        }
        // For the active cabinet, its requisites are pushed into `_settings` and the screen is
        // reloaded. For any other cabinet, only the save and grid refresh are needed.
        if (active)
        {
            c.ApplyTo(_settings);
            _settings.ActiveCabinet = c.Name;
            AppData.Save(_settings);
            AfterCabinetChange();
        }
        else
        {
            AppData.Save(_settings);
            RefreshCabinetGrid();
        }
        Logger.Ok($"Кабинет «{c.Name}» сохранён.");
    }
}
