/*
 * Plain mutable record pairing a barcode with a GTIN plus related product fields.
 */
namespace GalviVik.Services;

public sealed class GtinPair
{
	public string Barcode { get; set; } = "";

	public string Gtin { get; set; } = "";

	public int UniqueKiz { get; set; }

	public string MaxDate { get; set; } = "";

	public long NmId { get; set; }

	public string Article { get; set; } = "";

	public string Source { get; set; } = "";

	/// <summary>
	/// Shows barcode, GTIN and UniqueKiz.
	/// </summary>
	public override string ToString()
	{
		return $"{Barcode} → {Gtin} ({UniqueKiz})";
	}
}
