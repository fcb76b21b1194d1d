using System.Text.Json;

namespace GalviVik.Api;

/// <summary>FBS order.</summary>
public sealed class FbsOrder
{
    public long Id { get; set; }
    public string Rid { get; set; } = "";
    public string Article { get; set; } = "";
    public long NmId { get; set; }
    public long ChrtId { get; set; }
    /// <summary>Product additional identifiers (GTIN).</summary>
    public List<string> Skus { get; set; } = [];
    /// <summary>What markings are required for this product.</summary>
    public List<string> RequiredMeta { get; set; } = [];
    /// <summary>Optional markings.</summary>
    public List<string> OptionalMeta { get; set; } = [];
    /// <summary>Codes already entered in WB for this order.</summary>
    public List<string> Sgtins { get; set; } = [];
    /// <summary>Seller status.</summary>
    public string SupplierStatus { get; set; } = "";
    /// <summary>WB status.</summary>
    public string WbStatus { get; set; } = "";
    public string SupplyId { get; set; } = "";
    public string Sticker { get; set; } = "";

    /// <summary>
    /// Empty when no identifiers are present; only the first GTIN is used.
    /// </summary>
    public string FirstSku => Skus.FirstOrDefault() ?? "";
    /// <summary>
    /// Id, article and seller status in brackets, e.g. "42 ABC [new]".
    /// </summary>
    public override string ToString() => $"{Id} {Article} [{SupplierStatus}]";
}
