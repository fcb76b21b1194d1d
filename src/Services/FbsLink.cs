/*
 * Record of one code tied to a WB assembly task, stored by FbsLinkStore as an indented JSON
 * dictionary keyed by task id.
 */
using System.Text.Json.Serialization;

namespace GalviVik.Services;

/// <summary>Привязка КИЗ к сборочному заданию WB: код, статус привязки, стикер.</summary>
public sealed class FbsLink
{
    public string OrderId { get; set; } = "";
    public string Kiz { get; set; } = "";
    public string Status { get; set; } = "";
    public string Sticker { get; set; } = "";
    /// <summary>
    /// Sortable local timestamp, filled on save when empty.
    /// </summary>
    public string At { get; set; } = "";
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, FbsLink>))]
public partial class FbsJsonContext : JsonSerializerContext;
