using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalviVik.Models
{
    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(AppSettings))]
    [JsonSerializable(typeof(GoodsItem))]
    [JsonSerializable(typeof(List<GoodsItem>))]
    [JsonSerializable(typeof(Cabinet))]
    [JsonSerializable(typeof(List<Cabinet>))]
    [JsonSerializable(typeof(CabinetSettings))]
    public partial class SettingsJsonContext : JsonSerializerContext
    {
    }
}
