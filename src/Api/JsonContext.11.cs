#nullable enable

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Api;

public partial class JsonContext : JsonSerializerContext {
	/// <summary>
	/// Passing null options makes the base context fall back to its own default options.
	/// </summary>
	public JsonContext() : base(null) {
	}

	public JsonContext(JsonSerializerOptions options) : base(options) {
	}

	/// <summary>
	/// Every instance reports the same generated default options, whichever options it was
	/// constructed with.
	/// </summary>
	protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

	/// <summary>
	/// Lazily created once and cached; the options are copied from the defaults so the shared
	/// default options are not the instance that gets locked on first use. Two threads racing here
	/// can each build a context, and the last assignment wins.
	/// </summary>
	public static JsonContext Default => s_defaultContext ?? (s_defaultContext = new JsonContext(new JsonSerializerOptions(s_defaultOptions)));

	public JsonTypeInfo<List<BalanceItem>> ListBalanceItem {
		get {
			// The info is built on first access and cached per context instance, so options must
			// be final before this getter runs.
			if (_ListBalanceItem == null) {
				JsonConverter? customConverter;
				// The generated list metadata, including the fast-path SerializeHandler, is used
				// only when no converter in Options claims List<BalanceItem>; a matching converter
				// replaces the whole contract and is wrapped as a value type.
				if (!(Options.Converters.Count > 0) || (customConverter = GetRuntimeProvidedCustomConverter(typeof(List<BalanceItem>))) == null) {
					var info = new JsonCollectionInfoValues<List<BalanceItem>> {
						ObjectCreator = static () => new List<BalanceItem>(),
						KeyInfo = null,
						ElementInfo = (JsonTypeInfo<BalanceItem>)BalanceItem,
						NumberHandling = JsonNumberHandling.Strict,
						SerializeHandler = ListBalanceItemSerializeHandler
					};
					_ListBalanceItem = JsonMetadataServices.CreateListInfo<List<BalanceItem>, BalanceItem>(Options, info);
				}
				else {
					_ListBalanceItem = JsonMetadataServices.CreateValueInfo<List<BalanceItem>>(Options, customConverter);
				}
			}

			return _ListBalanceItem;
		}
	}

	private JsonConverter? GetRuntimeProvidedCustomConverter(Type type) {
		IList<JsonConverter> converters = Options.Converters;
		// Converters are checked in list order and the first one whose CanConvert accepts the type
		// wins.
		for (int i = 0; i < converters.Count; i++) {
			JsonConverter runtimeConverter = converters[i];
			if (runtimeConverter.CanConvert(type)) {
				if (runtimeConverter is JsonConverterFactory factory) {
					runtimeConverter = factory.CreateConverter(type, Options);
					// A factory must yield a concrete converter; returning null or another factory
					// would leave the metadata without anything able to read or write the type.
					if (runtimeConverter == null || runtimeConverter is JsonConverterFactory)
						throw new InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
				}

				return runtimeConverter;
			}
		}

		return null;
	}

	/// <summary>
	/// Maps a requested type to its cached metadata; any type not listed returns null, which the
	/// serializer treats as unsupported by this context.
	/// </summary>
	public override JsonTypeInfo? GetTypeInfo(Type type) {
		if (type == typeof(AuthKeyResponse))
			return AuthKeyResponse;
		if (type == typeof(SimpleSignInRequest))
			return SimpleSignInRequest;
		if (type == typeof(TokenResponse))
			return TokenResponse;
		if (type == typeof(OrderAttributes))
			return OrderAttributes;
		if (type == typeof(OrderProduct))
			return OrderProduct;
		if (type == typeof(OrderRequest))
			return OrderRequest;
		if (type == typeof(OrderResponse))
			return OrderResponse;
		if (type == typeof(List<OrderStatusItem>))
			return ListOrderStatusItem;
		if (type == typeof(OrderStatusItem))
			return OrderStatusItem;
		if (type == typeof(CodesResponse))
			return CodesResponse;
		if (type == typeof(ProductInfoRequest))
			return ProductInfoRequest;
		if (type == typeof(ProductInfoItem))
			return ProductInfoItem;
		if (type == typeof(ProductInfoResponse))
			return ProductInfoResponse;
		if (type == typeof(GtinListResponse))
			return GtinListResponse;
		if (type == typeof(GtinListItem))
			return GtinListItem;
		if (type == typeof(SetGtinRef))
			return SetGtinRef;
		if (type == typeof(UtilisationRequest))
			return UtilisationRequest;
		if (type == typeof(ReportResult))
			return ReportResult;
		if (type == typeof(ReportStatusDto))
			return ReportStatusDto;
		if (type == typeof(CertDocumentData))
			return CertDocumentData;
		if (type == typeof(IntroduceProduct))
			return IntroduceProduct;
		if (type == typeof(IntroduceGoodsDocument))
			return IntroduceGoodsDocument;
		if (type == typeof(UniformDocumentRequest))
			return UniformDocumentRequest;
		if (type == typeof(CiListItem))
			return CiListItem;
		if (type == typeof(CertDocItem))
			return CertDocItem;
		if (type == typeof(CisInfo))
			return CisInfo;
		if (type == typeof(CisesInfoItem))
			return CisesInfoItem;
		if (type == typeof(List<CisesInfoItem>))
			return ListCisesInfoItem;
		if (type == typeof(CisesListItem))
			return CisesListItem;
		if (type == typeof(List<CisesListItem>))
			return ListCisesListItem;
		if (type == typeof(List<string>))
			return ListString;
		if (type == typeof(BalanceItem))
			return BalanceItem;
		if (type == typeof(List<BalanceItem>))
			return ListBalanceItem;
		if (type == typeof(bool))
			return Boolean;
		if (type == typeof(long))
			return Int64;
		if (type == typeof(int))
			return Int32;
		if (type == typeof(double))
			return Double;

		return null;
	}

	/// <summary>
	/// Builds the four property descriptors used for reading BalanceItem; array order sets the
	/// order in which properties are listed in the contract.
	/// </summary>
	private static JsonPropertyInfo[] BalanceItemPropInit(JsonSerializerContext context) {
		JsonContext typedContext = (JsonContext)context;
		JsonSerializerOptions options = context.Options;
		JsonPropertyInfo[] jsonPropertyInfoArray = new JsonPropertyInfo[4];
		JsonTypeInfo<double?> jsonTypeInfo1 = typedContext.NullableDouble!;
		JsonTypeInfo<double?> jsonTypeInfo2 = jsonTypeInfo1;
		
		var balancePropInfo = new JsonPropertyInfoValues<double?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = jsonTypeInfo2,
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
			
		JsonTypeInfo<long?> jsonTypeInfo3 = typedContext.NullableInt64!;
		JsonTypeInfo<long?> jsonTypeInfo4 = jsonTypeInfo3;
		
		var contractIdPropInfo = new JsonPropertyInfoValues<long?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = jsonTypeInfo4,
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
			
		JsonTypeInfo<long?> jsonTypeInfo5 = typedContext.NullableInt64!;
		JsonTypeInfo<long?> jsonTypeInfo6 = jsonTypeInfo5;
		
		var organisationIdPropInfo = new JsonPropertyInfoValues<long?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = jsonTypeInfo6,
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
			
		JsonTypeInfo<int?> jsonTypeInfo7 = typedContext.NullableInt32!;
		JsonTypeInfo<int?> jsonTypeInfo8 = jsonTypeInfo7;
		
		var productGroupIdPropInfo = new JsonPropertyInfoValues<int?> {
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(BalanceItem),
			PropertyTypeInfo = jsonTypeInfo8,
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

	/// <summary>
	/// Writes the fixed shape {"balance":…,"contractId":…,"organisationId":…,"productGroupId":…};
	/// null properties are still written as JSON null rather than omitted, e.g. a missing contract
	/// id gives "contractId":null.
	/// </summary>
	private static void BalanceItemSerializeHandler(Utf8JsonWriter writer, BalanceItem? value) {
		if (value == null) {
			writer.WriteNullValue();
			return;
		}

		// The property order here is fixed and independent of the descriptor array built for
		// reading.
		writer.WriteStartObject();
		writer.WritePropertyName(PropName_balance);
		// Property values go through Default's type info, not the instance's Options, so
		// converters added to a custom-options context do not affect these nested values.
		JsonSerializer.Serialize(writer, value.Balance, Default.NullableDouble);
		writer.WritePropertyName(PropName_contractId);
		JsonSerializer.Serialize(writer, value.ContractId, Default.NullableInt64);
		writer.WritePropertyName(PropName_organisationId);
		JsonSerializer.Serialize(writer, value.OrganisationId, Default.NullableInt64);
		writer.WritePropertyName(PropName_productGroupId);
		JsonSerializer.Serialize(writer, value.ProductGroupId, Default.NullableInt32);
		writer.WriteEndObject();
	}

	/// <summary>
	/// A null list writes null, and an empty list writes []; null elements inside the list are
	/// written as null entries.
	/// </summary>
	private static void ListBalanceItemSerializeHandler(Utf8JsonWriter writer, List<BalanceItem>? value) {
		if (value == null) {
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartArray();
		for (int index = 0; index < value.Count; ++index)
			BalanceItemSerializeHandler(writer, value[index]);
		writer.WriteEndArray();
	}
}
