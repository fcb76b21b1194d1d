/*
 * Holds one row of the code archive, with a selection flag.
 */
namespace GalviVik.Models;

public sealed class ArchiveRow
{
    public bool Selected { get; set; }
    public int Id { get; set; }
    public string BlockId { get; set; } = "";
    public string Ts { get; set; } = "";
    public string OrderId { get; set; } = "";
    public int Qty { get; set; }
    public int CodesCount { get; set; }
    public string Gtin { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string WbArticle { get; set; } = "";
    public string WbNmId { get; set; } = "";
    public string WbName { get; set; } = "";
    public string SetOf { get; set; } = "";
    public bool IsSet { get; set; }
    /// <summary>
    /// IsSet takes priority and gives "набор". Otherwise a non-empty SetOf gives "состав → " plus
    /// its value, and anything else gives "". SetOf must not be null, because its Length is read.
    /// </summary>
    public string SetNote => IsSet ? "набор" : SetOf.Length > 0 ? "состав → " + SetOf : "";
}
