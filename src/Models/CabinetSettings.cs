/*
 * Keeps one cabinet's label printing, order assembly, FBS and other settings as a copy of the
 * matching flat fields on AppSettings. CaptureFrom reads those fields into this object and sets
 * Captured, and ApplyTo writes them back. The two methods mirror each other field for field, so
 * capturing and then applying leaves AppSettings unchanged, except that null strings become empty
 * and a blank label size becomes the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalviVik.Models;

/// <summary>Настройки печати и заказов, привязанные к кабинету.</summary>
public sealed class CabinetSettings
{
    // ---- печать этикеток ----
    public string PrinterName { get; set; } = "";
    /// <summary>
    /// This default must stay the same as the blank-size fallback in CaptureFrom and ApplyTo, so
    /// that new, captured and applied settings all agree.
    /// </summary>
    public string LabelSize { get; set; } = "58x40";
    public int LabelModule { get; set; } = 4;
    public int PrintSpeed { get; set; } = 3;
    public int PrintDensity { get; set; } = 10;
    public bool LabelPrintViaDriver { get; set; }
    public bool LabelPickUseArticle { get; set; }
    public bool LabelPickSticker { get; set; }

    // ---- сборка заказа ----
    public bool OrderSavePdf { get; set; } = true;
    public bool OrderPrintPdf { get; set; }
    public bool OrderSaveXlsx { get; set; }
    public bool OrderNoPrint { get; set; }
    public bool OrderTwoLabels { get; set; }
    public bool OrderNoBarcode { get; set; }
    public bool OrderGtinAsBarcode { get; set; }
    public bool OrderPrintPause { get; set; }

    // ---- заказы FBS ----
    public int FbsFeedDays { get; set; } = 14;
    public int FbsKizCopies { get; set; } = 1;
    public int FbsStickerCopies { get; set; } = 1;
    public bool FbsPrintPdf { get; set; }
    public bool FbsSavePdf { get; set; } = true;
    public bool FbsResumeInterrupted { get; set; }
    public bool FbsPrintAll { get; set; }
    public bool FbsPrintPause { get; set; }
    public bool FbsSaveXlsx { get; set; }
    public bool FbsNoGtinOwnKiz { get; set; }

    // ---- прочее ----
    public bool ManualOnly { get; set; }
    public bool ShowOnlyWbLinked { get; set; }
    public string ReceiptEmail { get; set; } = "";

    // ---- состояния ----
    /// <summary>Настройки уже сняты (заполнены) для этого кабинета.</summary>
    public bool Captured { get; set; }
    /// <summary>
    /// Every field is a string, int or bool, so the shallow copy shares no mutable state with the
    /// original, and editing the clone leaves this object untouched.
    /// </summary>
    public CabinetSettings Clone() => (CabinetSettings)MemberwiseClone();

    /// <summary>Снимок текущих настроек приложения в этот кабинет.</summary>
    public void CaptureFrom(AppSettings s)
    {
        // A null printer name or e-mail becomes an empty string, so a captured snapshot holds no
        // null here.
        PrinterName = s.PrinterName ?? "";
        // A null or whitespace-only size falls back to "58x40". For example, "  " becomes "58x40".
        // Any other value is copied untrimmed.
        LabelSize = string.IsNullOrWhiteSpace(s.LabelSize) ? "58x40" : s.LabelSize;
        // Numeric values are copied without range checks. For example, a PrintSpeed of 0 stays 0.
        LabelModule = s.LabelModule;
        PrintSpeed = s.PrintSpeed;
        PrintDensity = s.PrintDensity;
        LabelPrintViaDriver = s.LabelPrintViaDriver;
        LabelPickUseArticle = s.LabelPickUseArticle;
        LabelPickSticker = s.LabelPickSticker;

        OrderSavePdf = s.OrderSavePdf;
        OrderPrintPdf = s.OrderPrintPdf;
        OrderSaveXlsx = s.OrderSaveXlsx;
        OrderNoPrint = s.OrderNoPrint;
        OrderTwoLabels = s.OrderTwoLabels;
        OrderNoBarcode = s.OrderNoBarcode;
        OrderGtinAsBarcode = s.OrderGtinAsBarcode;
        OrderPrintPause = s.OrderPrintPause;

        FbsFeedDays = s.FbsFeedDays;
        FbsKizCopies = s.FbsKizCopies;
        FbsStickerCopies = s.FbsStickerCopies;
        FbsPrintPdf = s.FbsPrintPdf;
        FbsSavePdf = s.FbsSavePdf;
        FbsResumeInterrupted = s.FbsResumeInterrupted;
        FbsPrintAll = s.FbsPrintAll;
        FbsPrintPause = s.FbsPrintPause;
        FbsSaveXlsx = s.FbsSaveXlsx;
        FbsNoGtinOwnKiz = s.FbsNoGtinOwnKiz;

        ManualOnly = s.ManualOnly;
        ShowOnlyWbLinked = s.ShowOnlyWbLinked;
        ReceiptEmail = s.ReceiptEmail ?? "";

        // This is set last to mark the snapshot as filled. ApplyTo neither reads nor copies this
        // flag.
        Captured = true;
    }

    /// <summary>Записать эти настройки обратно в общие поля приложения.</summary>
    public void ApplyTo(AppSettings s)
    {
        // This writes every field that CaptureFrom reads, in the same order. A new setting must be
        // added to both methods, or it will not pass between the cabinet and the application.
        s.PrinterName = PrinterName ?? "";
        // The same blank-size guard is repeated on the way back, because LabelSize can be set to a
        // blank value directly after capture.
        s.LabelSize = string.IsNullOrWhiteSpace(LabelSize) ? "58x40" : LabelSize;
        s.LabelModule = LabelModule;
        s.PrintSpeed = PrintSpeed;
        s.PrintDensity = PrintDensity;
        s.LabelPrintViaDriver = LabelPrintViaDriver;
        s.LabelPickUseArticle = LabelPickUseArticle;
        s.LabelPickSticker = LabelPickSticker;

        s.OrderSavePdf = OrderSavePdf;
        s.OrderPrintPdf = OrderPrintPdf;
        s.OrderSaveXlsx = OrderSaveXlsx;
        s.OrderNoPrint = OrderNoPrint;
        s.OrderTwoLabels = OrderTwoLabels;
        s.OrderNoBarcode = OrderNoBarcode;
        s.OrderGtinAsBarcode = OrderGtinAsBarcode;
        s.OrderPrintPause = OrderPrintPause;

        s.FbsFeedDays = FbsFeedDays;
        s.FbsKizCopies = FbsKizCopies;
        s.FbsStickerCopies = FbsStickerCopies;
        s.FbsPrintPdf = FbsPrintPdf;
        s.FbsSavePdf = FbsSavePdf;
        s.FbsResumeInterrupted = FbsResumeInterrupted;
        s.FbsPrintAll = FbsPrintAll;
        s.FbsPrintPause = FbsPrintPause;
        s.FbsSaveXlsx = FbsSaveXlsx;
        s.FbsNoGtinOwnKiz = FbsNoGtinOwnKiz;

        s.ManualOnly = ManualOnly;
        s.ShowOnlyWbLinked = ShowOnlyWbLinked;
        s.ReceiptEmail = ReceiptEmail ?? "";
    }
}
