using System.Text.Json.Serialization;

namespace GalviVik.Models;

/// <summary>Контекст сериализации сведений об обновлении</summary>
[JsonSerializable(typeof(ReleaseInfo))]
public partial class UpdateJsonContext : JsonSerializerContext
{
}
