namespace GalviVik.Services;

/// <summary>Стикер сборочного задания WB: номер из двух частей, штрихкод и картинка (PNG base64).</summary>
public sealed class FbsSticker
{
    public long OrderId { get; set; }
    public string PartA { get; set; } = "";
    /// <summary>Вторая часть номера — четыре цифры с ведущими нулями.</summary>
    public string PartB { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string File { get; set; } = "";

    public string Text => (PartA + " " + PartB).Trim();
}
