/*
 * Supplies System.Text.Json metadata for BalanceItem inside the JsonContext serializer context.
 * BalanceItemPropInit describes each of BalanceItem's four nullable numeric properties: its
 * camelCase JSON name, getter, setter and the context's matching nullable type info.
 * GetRuntimeProvidedCustomConverter looks up a converter for a type among those registered on the
 * context's options.
 */
#nullable enable
#pragma warning disable CS8618

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Api;

public partial class JsonContext : JsonSerializerContext {

	/// <summary>
	/// Walks Options.Converters in registration order and returns the first one whose CanConvert
	/// accepts the type, so earlier registrations take precedence; returns null when none match.
	/// </summary>
	private JsonConverter? GetRuntimeProvidedCustomConverter(Type type) {
		IList<JsonConverter> converters = Options.Converters;
		for (int i = 0; i < converters.Count; i++) {
			JsonConverter runtimeConverter = converters[i];
			if (runtimeConverter.CanConvert(type)) {
				// A matching factory is not returned itself but asked for a concrete converter for
				// this type and these options.
				if (runtimeConverter is JsonConverterFactory factory) {
					runtimeConverter = factory.CreateConverter(type, Options);
					// A factory that yields null or another factory is treated as misconfigured
					// and raises InvalidOperationException instead of being returned.
					if (runtimeConverter == null || runtimeConverter is JsonConverterFactory)
						throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
				}

				return runtimeConverter;
			}
		}

		return null;
	}


	/// <summary>
	/// The context passed in must be a JsonContext, since the cast throws InvalidCastException
	/// otherwise; it supplies the shared nullable type infos.
	/// </summary>
	private static JsonPropertyInfo[] BalanceItemPropInit(JsonSerializerContext context) {
		JsonContext typedContext = (JsonContext)context;
		JsonSerializerOptions options = context.Options;
		// The size of four matches the four slots filled below; adding a property means changing
		// both this size and the index it is stored at.
		JsonPropertyInfo[] jsonPropertyInfoArray = new JsonPropertyInfo[4];
		
		// With Converter left null, values are handled through the context's double? metadata, and
		// the CLR name Balance is written as "balance".
		var balancePropInfo = new JsonPropertyInfoValues<double?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = typedContext.NullableDouble,
			Converter = null,
			Getter = static (object obj) => ((BalanceItem)obj).Balance,
			Setter = static (object obj, double? value) => ((BalanceItem)obj).Balance = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "Balance",
			JsonPropertyName = "balance"
		};
		
		jsonPropertyInfoArray[0] = JsonMetadataServices.CreatePropertyInfo<double?>(
			options, balancePropInfo);
			
		
		// ContractId and OrganisationId both use the shared Int64 metadata, so each accepts values
		// across the full long range.
		var contractIdPropInfo = new JsonPropertyInfoValues<long?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = typedContext.NullableInt64,
			Converter = null,
			Getter = static (object obj) => ((BalanceItem)obj).ContractId,
			Setter = static (object obj, long? value) => ((BalanceItem)obj).ContractId = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ContractId",
			JsonPropertyName = "contractId"
		};
		
		jsonPropertyInfoArray[1] = JsonMetadataServices.CreatePropertyInfo<long?>(
			options, contractIdPropInfo);
			
		
		var organisationIdPropInfo = new JsonPropertyInfoValues<long?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = typedContext.NullableInt64,
			Converter = null,
			Getter = static (object obj) => ((BalanceItem)obj).OrganisationId,
			Setter = static (object obj, long? value) => ((BalanceItem)obj).OrganisationId = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "OrganisationId",
			JsonPropertyName = "organisationId"
		};
		
		jsonPropertyInfoArray[2] = JsonMetadataServices.CreatePropertyInfo<long?>(
			options, organisationIdPropInfo);
			
		
		// ProductGroupId uses Int32 metadata, so a JSON number outside the int range fails to
		// deserialize rather than being truncated.
		var productGroupIdPropInfo = new JsonPropertyInfoValues<int?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = typedContext.NullableInt32,
			Converter = null,
			Getter = static (object obj) => ((BalanceItem)obj).ProductGroupId,
			Setter = static (object obj, int? value) => ((BalanceItem)obj).ProductGroupId = value!,
			IgnoreCondition = null,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = null,
			PropertyName = "ProductGroupId",
			JsonPropertyName = "productGroupId"
		};
		
		jsonPropertyInfoArray[3] = JsonMetadataServices.CreatePropertyInfo<int?>(
			options, productGroupIdPropInfo);
			
		return jsonPropertyInfoArray;
	}

}
