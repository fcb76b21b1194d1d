namespace GalviVik.Services;

// Связь кода архива с набором: КМ набора и GTIN набора.
public static class ArchiveSetLink
{
    public sealed record Link(string SetCode, string SetGtin);
}
