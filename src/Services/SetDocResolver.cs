namespace GalviVik.Services;

public static class SetDocResolver
{
    /// <summary>GTIN в каноническом 14-значном виде; "" — не GTIN.</summary>
    public static string Normalize(string? gtin)
    {
        var s = (gtin ?? "").Trim();
        if (s.Length is < 8 or > 14 || !s.All(char.IsAsciiDigit)) return "";
        return s.PadLeft(14, '0');
    }
}
