namespace GalviVik.Services;

/// <summary>Итог сверки нашей сборки с составом поставки в WB.</summary>
public sealed class SupplyAuditResult
{
    public string SupplyId { get; set; } = "";
    public string SupplyName { get; set; } = "";
    public int OurCount { get; set; }
    public int WbCount { get; set; }
    /// <summary>У нас в работе, в поставке WB нет.</summary>
    public List<long> MissingInWb { get; set; } = new();
    /// <summary>В поставке WB, у нас нет.</summary>
    public List<long> ExtraInWb { get; set; } = new();
    /// <summary>Есть с обеих сторон, но уже не «на сборке».</summary>
    public List<long> NotOnAssembly { get; set; } = new();
    public int DiffCount => MissingInWb.Count + ExtraInWb.Count + NotOnAssembly.Count;
    public bool Ok => DiffCount == 0;
}
