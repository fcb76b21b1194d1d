using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalviVik.Models;

public sealed class AppSettings
{
    // ─── Среда, этикетка, печать ─────────────────────────────────────────────
    public bool UseSandbox { get; set; } = false;
    public bool LabelPrintViaDriver { get; set; } = false;   // «через драйвер принтера»
    public bool LabelPickUseArticle { get; set; } = false;
    public bool LabelPickSticker { get; set; } = false;
    public bool OrderPrintPdf { get; set; } = false;         // ЧЗ: печать в PDF-файл
    public bool OrderSaveXlsx { get; set; } = false;         // Заказы: автоматически сохранять общий .xlsx
    public bool OrderNoPrint { get; set; } = false;
    public bool OrderTwoLabels { get; set; } = false;            // ЧЗ: 2 этикетки
    public bool OrderNoBarcode { get; set; } = false;            // ЧЗ: без КиЗ (только надпись)
    public bool OrderGtinAsBarcode { get; set; } = false;
    public bool OrderPrintPause { get; set; } = false;           // ЧЗ: «печать с паузой»
    public bool FbsPrintPdf { get; set; } = false;           // ФБС: печать в PDF-файл
    public bool FbsResumeInterrupted { get; set; }           // ФБС: при прерванной партии продолжать с места остановки
    public bool FbsPrintAll { get; set; } = false;           // ФБС: галка «печать всех»
    public bool FbsPrintPause { get; set; } = false;         // ФБС: «печать с паузой»
    public bool FbsSaveXlsx { get; set; } = false;           // ФБС: автоматически сохранять общий .xlsx
    public bool FbsNoGtinOwnKiz { get; set; } = false;
    public bool ManualOnly { get; set; } = false;   // «подбор без WB»
    public bool ScannedGsCut { get; set; } = false;
    public bool ShowOnlyWbLinked { get; set; } = false;              // галочка «Показывать только привязанные к WB»
    public bool NoActiveCabinet { get; set; } = false;

    public bool QuantityZeroDone { get; set; } = false;


    // ─── Адреса API (вычисляемые) ───────────────────────────────────────────
    [JsonIgnore] public string TrueApiBase => ApiHost.Of(UseSandbox
        ? "https://markirovka.sandbox.crptech.ru/api/v3/true-api"
        : "https://markirovka.crpt.ru/api/v3/true-api");
    /// <summary>
    /// Same hosts as TrueApiBase and switched by the same UseSandbox flag; only the API version
    /// segment differs.
    /// </summary>
    [JsonIgnore] public string TrueApiBaseV4 => ApiHost.Of(UseSandbox
        ? "https://markirovka.sandbox.crptech.ru/api/v4/true-api"
        : "https://markirovka.crpt.ru/api/v4/true-api");
    /// <summary>
    /// Fixed host with no sandbox variant, so UseSandbox does not affect it.
    /// </summary>
    [JsonIgnore] public string NkApiBase => ApiHost.Of("https://xn--80aqu.xn----7sbabas4ajkhfocclk9d3cvfsa.xn--p1ai");

    // СУЗ и его авторизация (прод / песочница):
    [JsonIgnore] public string SuzBase => ApiHost.Of(UseSandbox
        ? "https://demo.lp.crpt.tech/api/v3" : "https://suzgrid.crpt.ru/api/v3");
    /// <summary>
    /// In sandbox, auth and orders share one host; in production, auth goes to a different host
    /// than SuzBase.
    /// </summary>
    [JsonIgnore] public string SuzAuthBase => ApiHost.Of(UseSandbox
        ? "https://demo.lp.crpt.tech/api/v3" : "https://ismp.crpt.ru/api/v3");

    /// <summary>
    /// Only "lp", trimmed and case-insensitive, maps to 1; every other group, null or empty maps to
    /// 0.
    /// </summary>
    public static int ProductGroupId(string pg) => (pg ?? "").Trim().ToLowerInvariant() == "lp" ? 1 : 0;

    public (int w, int h) ParseLabelSize()
    {
        // Accepts "58x40", "58х40" with a Cyrillic х, "58*40" or "58 x 40"; case and spaces are
        // ignored before splitting on x.
        var parts = (LabelSize ?? "58x40").ToLowerInvariant().Replace("х", "x").Replace("*", "x").Replace(" ", "").Split('x');
        // Anything that is not exactly two integers, such as "58", "58x" or "58x40x2", falls back
        // to 58x40, and so does a null LabelSize.
        return parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)
            ? (w, h) : (58, 40);
    }

    // ─── Учётные данные ───
    public string OmsId { get; set; } = "";                 // ID СУЗ
    public string OmsConnection { get; set; } = "";          // Ключ доступа СУЗ
    public string ParticipantInn { get; set; } = "";          // ИНН участника оборота
    public string ProducerInn { get; set; } = "";             // ИНН производителя
    public string OwnerInn { get; set; } = "";               // ИНН владельца товара
    public string ProductGroup { get; set; } = "lp";          // группа товаров
    public string ContactPerson { get; set; } = "Петров Иван Сергеевич"; // Контактное лицо
    public string ReceiptEmail { get; set; } = "";            // E-mail получателя чека
    public string SuzExtension { get; set; } = "lp";          // Тип расширения СУЗ
    // Подпись:
    public string CertificateThumbprint { get; set; } = "";   // Отпечаток (SHA-1) сертификата
    /// <summary>
    /// Default is the OID string assigned to the GOST R 34.11-2012 256-bit hash.
    /// </summary>
    public string HashOid { get; set; } = "1.2.643.7.1.1.2.2";  // OID хэш-функции подписи
    // Печать этикеток:
    public string PrinterName { get; set; } = "";             // Выбранный принтер
    /// <summary>
    /// Parsed by ParseLabelSize into width and height; a malformed value there silently falls back
    /// to 58x40.
    /// </summary>
    public string LabelSize { get; set; } = "58x40";          // Размер этикетки: ШxВ (по умолчанию 58x40)
    public int LabelModule { get; set; } = 4;                  // Размер модуля DataMatrix-кода в точках
    public int PrintSpeed { get; set; } = 3;                  // Скорость печати
    public int PrintDensity { get; set; } = 10;               // Плотность печати
    // Заказы:
    public bool OrderSavePdf { get; set; } = true;            // Заказы: автоматически печатать как PDF
    // Web-сборка:
    public string WbToken { get; set; } = "";                 // Токен Wildberries API (для сборки заказов)
    public string CollectorDbPath { get; set; } = "";         // Путь к collector.db
    // ФБС:
    public int FbsFeedDays { get; set; } = 14;                // Глубина подгрузки ФБС-заказов, суток
    public int FbsKizCopies { get; set; } = 1;               // Сколько экземпляров КиЗ печатать
    public int FbsStickerCopies { get; set; } = 1;           // Сколько экземпляров стикера печатать
    public bool FbsSavePdf { get; set; } = true;             // ФБС: авто-печать как PDF (а не на принтер)

    /// <summary>
    /// Comma-separated list; an empty string is the default.
    /// </summary>
    public string ScannedGsSegments { get; set; } = "";       // напр. "21,91,92,93"

    /// <summary>
    /// JsonIgnore keeps the goods list out of the settings file, so after loading it is an empty
    /// list until filled elsewhere.
    /// </summary>
    [JsonIgnore] public List<GoodsItem> Goods { get; set; } = new();   // не сохраняется в настройках

    // ─── Кабинеты ──
    public List<Cabinet> Cabinets { get; set; } = new();
    /// <summary>
    /// ActiveCabinet holds a name (Cabinet.FromSettings uses it as Name), while ActiveCabinetId
    /// holds an Id; the two are stored separately.
    /// </summary>
    public string ActiveCabinet { get; set; } = "";
    public string ActiveCabinetId { get; set; } = "";
}
