using System.Text.Json.Serialization;
using System.Text.Json;
using System.Collections.Generic;

namespace GalviVik.Models;

// 配置JSON序列化选项和支持类型
/// <summary>
/// Source-generated serializer context for the settings types; writes
/// indented JSON.
/// </summary>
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
