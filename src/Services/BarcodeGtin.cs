/*
 * Cleans barcode strings, validates 13- and 14-digit codes by their check digit, and sorts WB card
 * SKUs into barcodes, GTINs and other values.
 */
namespace GalviVik.Services;

// Штрихкоды EAN-13 и GTIN-14: очистка, контрольная цифра, GTIN из КИЗа.
public static class BarcodeGtin
{
    public static string NormalizeBarcode(string? s) =>
        new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '"' && c != '\'').ToArray());

    static bool CheckDigitOk(string s)
    {
        int sum = 0;
        // Weights alternate 3 and 1, starting at the digit left of the check digit, so one loop
        // serves both lengths. Example: "1000000000009" gives a sum of 1, and (10 − 1) % 10 = 9
        // matches the last digit.
        for (int i = s.Length - 2, w = 3; i >= 0; i--, w = 4 - w) sum += (s[i] - '0') * w;
        return (10 - sum % 10) % 10 == s[^1] - '0';
    }

    static bool Digits(string s) => s.All(c => c is >= '0' and <= '9');

    /// <summary>Настоящий 13- или 14-значный код с верной контрольной цифрой.</summary>
    public static bool LabelCodeOk(string? s) =>
        s is { Length: 13 or 14 } && Digits(s) && CheckDigitOk(s);

    public static bool GtinOk(string? s) => s is { Length: 14 } && LabelCodeOk(s);

    /// <summary>
    /// Returns null when the GTIN part fails the 14-digit check.
    /// </summary>
    public static string? GtinFromKiz(string? kiz)
    {
        var gtin = CisCode.Gtin((kiz ?? "").Trim());
        return GtinOk(gtin) ? gtin : null;
    }

    /// <summary>skus карточки WB: баркоды (13), GTIN (14) и прочее, без повторов.</summary>
    public static (List<string> Barcodes, List<string> Gtins, List<string> Other) SplitSkus(IEnumerable<string> skus)
    {
        var barcodes = new List<string>(); var gtins = new List<string>(); var other = new List<string>();
        foreach (var raw in skus)
        {
            var s = NormalizeBarcode(raw);
            if (s.Length == 0) continue;
            // Values that fail validation go to Other. Valid values split by length: 14 digits to
            // Gtins, 13 to Barcodes.
            var list = !LabelCodeOk(s) ? other : s.Length == 14 ? gtins : barcodes;
            if (!list.Contains(s)) list.Add(s);
        }
        return (barcodes, gtins, other);
    }
}
