#pragma warning disable CS8618

using GalviVik.Api;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Api
{
    public partial class JsonContext : JsonSerializerContext
    {
    }
}
