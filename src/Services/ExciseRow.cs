/*
 * Holds one row of the excise report and the cache file that stores such rows together with three
 * string fields: SavedAt, DateFrom and DateTo. ExciseJsonContext supplies source-generated
 * System.Text.Json metadata for that file.
 */
using System.Text.Json.Serialization;

namespace GalviVik.Services;

// Строка отчёта WB об акцизных/КИЗ (excise-report) и файл его кэша excise.json.
public sealed class ExciseRow
{
    public string Barcode { get; set; } = "";
    public string ExciseShort { get; set; } = "";
    public long NmId { get; set; }
    public string Srid { get; set; } = "";
}

public sealed class ExciseCacheFile
{
    public string SavedAt { get; set; } = "";
    public string DateFrom { get; set; } = "";
    public string DateTo { get; set; } = "";
    public List<ExciseRow> Rows { get; set; } = new();
}

[JsonSerializable(typeof(ExciseCacheFile))]
public partial class ExciseJsonContext : JsonSerializerContext;
