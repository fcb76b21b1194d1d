using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace GalviVik;

/// <summary>
/// Диалог «Новая поставка»: название сборки и кнопка создания. Поставка — это и есть
/// сборка: туда складывают заказы и её везут на склад. Заказы этим действием не трогаются.
/// </summary>
public partial class CreateSupplyDialog : Window
{
    private readonly string _token;

    public CreateSupplyDialog() : this("") { }

    /// <summary>Что создано. Пусто — не создано, окно закрыли.</summary>
    public string CreatedId { get; private set; } = "";
    public string CreatedName { get; private set; } = "";

    public CreateSupplyDialog(string token)
    {
        _token = token;
        InitializeComponent();

        Btn("BtnCrtOk").Click += async (_, _) => await CreateAsync();
        Btn("BtnCrtCancel").Click += (_, _) => Close(false);

        if (_token.Length == 0)
        {
            // Создавать нечем: кнопку гасим и говорим почему, иначе окно выглядит нерабочим.
            Btn("BtnCrtOk").IsEnabled = false;
            Tb("TxtCrtError").Text = "Токен WB не задан — поставку создать нечем. Проверьте токен на вкладке «Настройки» или «Кабинет».";
        }
    }

    private async Task CreateAsync()
    {
        // Кнопку «Создать» при пустом токене мы уже погасили в конструкторе, но это бесплатная страховка:
        // отдавать поставку без токена в WB не с чем.
        if (_token.Length == 0)
        {
            return;
        }

        // Пустое название — текущие дата и время с точностью до секунды:
        // две сборки одного дня не совпадут по имени.
        string name = (Txt("TxtCrtName").Text ?? "").Trim();
        if (name.Length == 0)
        {
            name = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        Button ok = Btn("BtnCrtOk");
        try
        {
            ok.IsEnabled = false;
            Tb("TxtCrtError").Text = "";
            // Пользователь мог уйти за фокусом с пустого имени — показываем то, что уйдёт в WB.
            Txt("TxtCrtName").Text = name;
            CreatedId = await Api.WbFbs.CreateSupplyAsync(_token, name);
            CreatedName = name;
            Close(true);
        }
        catch (Exception ex)
        {
            Tb("TxtCrtError").Text = "Поставка не создана: " + ex.Message;
        }
        finally
        {
            ok.IsEnabled = _token.Length > 0;
        }
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private TextBox Txt(string name) => this.FindControl<TextBox>(name)!;
    private TextBlock Tb(string name) => this.FindControl<TextBlock>(name)!;
    private Button Btn(string name) => this.FindControl<Button>(name)!;
}
