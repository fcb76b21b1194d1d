/*
 * Finds the first converter registered in the context's options that can handle a given type,
 * turning a factory into the concrete converter it builds for that type.
 */
#nullable enable

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Models
{
    public partial class SettingsJsonContext : JsonSerializerContext
    {

        private JsonConverter? GetRuntimeProvidedCustomConverter(Type type)
        {
            System.Collections.Generic.IList<JsonConverter> converters = Options.Converters;
            // Registration order decides: the first converter whose CanConvert accepts the type
            // wins, and later matches are never checked.
            for (int i = 0; i < converters.Count; i++)
            {
                JsonConverter converter = converters[i];
                if (converter.CanConvert(type))
                {
                    JsonConverterFactory? factory = converter as JsonConverterFactory;
                    if (factory != null)
                    {
                        converter = factory.CreateConverter(type, Options);
                        // A factory must yield a concrete converter, so a null or nested factory
                        // result is an error rather than a skipped entry.
                        if (converter == null || converter is JsonConverterFactory)
                        {
                            throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                        }
                    }
                    return converter;
                }
            }
            // Null means no registered converter claims the type.
            return null;
        }

    }
}
