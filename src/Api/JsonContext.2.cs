#pragma warning disable CS0162

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Api;

/// <summary>
/// Источник генераторной десериализации и сериализации Json моделей для системы ГИС МТ.
/// </summary>
public partial class JsonContext : JsonSerializerContext
{
	/// <summary>
	/// Acquires <see cref="JsonObjectInfoValues{T}.PropertyMetadataInitializer"/> for <see cref="OrderResponse"/>.
	/// </summary>
	private static JsonPropertyInfo[] OrderResponsePropInit(JsonSerializerContext context)
	{
		// The cast assumes the metadata is requested through a JsonContext instance. Any other
		// context type throws InvalidCastException.
		JsonContext typedContext = ((JsonContext)(object)context);
		JsonSerializerOptions _ = context.Options;

		JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderResponse), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderResponse)obj).OrderId; },
			Setter = static (object obj, string? value) => { ((OrderResponse)obj).OrderId = value!; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OrderId", JsonPropertyName = "orderId"
		};

		// The timestamp is stored as the raw long from the reply, and no date conversion happens
		// here. It is non-nullable, so a JSON null in this field fails to read.
		JsonPropertyInfoValues<long> info1 = new JsonPropertyInfoValues<long>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderResponse), PropertyTypeInfo = typedContext.Int64, Converter = null,
			Getter = static (object obj) => { return ((OrderResponse)obj).ExpectedCompleteTimestamp; },
			Setter = static (object obj, long value) => { ((OrderResponse)obj).ExpectedCompleteTimestamp = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "ExpectedCompleteTimestamp", JsonPropertyName = "expectedCompleteTimestamp"
		};

		JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderResponse), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderResponse)obj).OmsId; },
			Setter = static (object obj, string? value) => { ((OrderResponse)obj).OmsId = value!; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OmsId", JsonPropertyName = "omsId"
		};

		// Each info block becomes one JsonPropertyInfo. A property added to OrderResponse is not
		// read unless a matching block is added here and in the serialize handler.
		return new JsonPropertyInfo[] {
			JsonMetadataServices.CreatePropertyInfo(_, info0),
			JsonMetadataServices.CreatePropertyInfo(_, info1),
			JsonMetadataServices.CreatePropertyInfo(_, info2)
		};
	}

	/// <summary>
	/// Serialize handler for <see cref="OrderResponse"/>.
	/// </summary>
	private static void OrderResponseSerializeHandler(Utf8JsonWriter writer, OrderResponse value)
	{
		// A null reply object is written as a JSON null literal rather than an empty object.
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartObject();
		// The write order orderId, expectedCompleteTimestamp, omsId sets the key order in the
		// output JSON. The PropName_ fields must carry the same names as JsonPropertyName above,
		// or a reply written here will not read back.
		writer.WriteString(PropName_orderId, value.OrderId);
		writer.WriteNumber(PropName_expectedCompleteTimestamp, value.ExpectedCompleteTimestamp);
		writer.WriteString(PropName_omsId, value.OmsId);
		writer.WriteEndObject();
	}

	/// <summary>
	/// A converter for long? registered in Options takes precedence. Otherwise the nullable
	/// converter wraps the Int64 converter, so any change to Int64 handling also changes how
	/// ExpiredDate is read and written.
	/// </summary>
	public JsonTypeInfo<long?> NullableInt64 => _NullableInt64 ??= (Options.Converters.Count > 0 && GetRuntimeProvidedCustomConverter(typeof(long?)) is JsonConverter __customConverter) ? JsonMetadataServices.CreateValueInfo<long?>(Options, __customConverter) : JsonMetadataServices.CreateValueInfo<long?>(Options, JsonMetadataServices.GetNullableConverter<long>(Int64));

	public JsonTypeInfo<OrderStatusItem> OrderStatusItem
	{
		get
		{
			// The type info is built on the first read of this property and then reused for the
			// life of this context instance.
			if (_OrderStatusItem == null)
			{
				JsonConverter? converter;
				// The generated metadata is used only when no runtime converter claims the type. A
				// converter added to Options for OrderStatusItem replaces the whole property-based
				// read and write path below.
				if (Options.Converters.Count > 0 && (converter = GetRuntimeProvidedCustomConverter(typeof(OrderStatusItem))) != null)
				{
					_OrderStatusItem = JsonMetadataServices.CreateValueInfo<OrderStatusItem>(Options, converter);
				}
				else
				{
					JsonObjectInfoValues<OrderStatusItem> objectInfo = new JsonObjectInfoValues<OrderStatusItem>
					{
						ObjectCreator = static () => new OrderStatusItem(),
						ObjectWithParameterizedConstructorCreator = null,
						PropertyMetadataInitializer = OrderStatusItemPropInit,
						ConstructorParameterMetadataInitializer = null,
						NumberHandling = JsonNumberHandling.Strict,
						SerializeHandler = OrderStatusItemSerializeHandler,
					};

					_OrderStatusItem = JsonMetadataServices.CreateObjectInfo<OrderStatusItem>(Options, objectInfo);
				}
			}

			return _OrderStatusItem;
		}
	}

	/// <summary>
	/// Acquires <see cref="JsonObjectInfoValues{T}.PropertyMetadataInitializer"/> for <see cref="OrderStatusItem"/>.
	/// </summary>
	private static JsonPropertyInfo[] OrderStatusItemPropInit(JsonSerializerContext context)
	{
		JsonContext typedContext = ((JsonContext)(object)context);
		JsonSerializerOptions _ = context.Options;

		JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).OmsId; },
			Setter = static (object obj, string value) => { ((OrderStatusItem)obj).OmsId = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OmsId", JsonPropertyName = "omsId"
		};

		JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).OrderId; },
			Setter = static (object obj, string value) => { ((OrderStatusItem)obj).OrderId = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OrderId", JsonPropertyName = "orderId"
		};

		JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).OrderStatus; },
			Setter = static (object obj, string value) => { ((OrderStatusItem)obj).OrderStatus = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OrderStatus", JsonPropertyName = "orderStatus"
		};

		JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).BufferStatus; },
			Setter = static (object obj, string value) => { ((OrderStatusItem)obj).BufferStatus = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "BufferStatus", JsonPropertyName = "bufferStatus"
		};

		JsonPropertyInfoValues<int> info4 = new JsonPropertyInfoValues<int>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.Int32, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).AvailableCodes; },
			Setter = static (object obj, int value) => { ((OrderStatusItem)obj).AvailableCodes = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "AvailableCodes", JsonPropertyName = "availableCodes"
		};

		JsonPropertyInfoValues<int> info5 = new JsonPropertyInfoValues<int>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.Int32, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).LeftInBuffer; },
			Setter = static (object obj, int value) => { ((OrderStatusItem)obj).LeftInBuffer = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "LeftInBuffer", JsonPropertyName = "leftInBuffer"
		};

		// TotalCodes, AvailableCodes and LeftInBuffer are Int32. A value above 2147483647 in the
		// reply fails deserialization rather than wrapping.
		JsonPropertyInfoValues<int> info6 = new JsonPropertyInfoValues<int>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.Int32, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).TotalCodes; },
			Setter = static (object obj, int value) => { ((OrderStatusItem)obj).TotalCodes = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "TotalCodes", JsonPropertyName = "totalCodes"
		};

		JsonPropertyInfoValues<string> info7 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).Gtin; },
			Setter = static (object obj, string value) => { ((OrderStatusItem)obj).Gtin = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "Gtin", JsonPropertyName = "gtin"
		};

		// PoolsExhausted is a non-nullable bool, so JSON null or a missing key leaves it at its
		// default false.
		JsonPropertyInfoValues<bool> info8 = new JsonPropertyInfoValues<bool>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.Boolean, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).PoolsExhausted; },
			Setter = static (object obj, bool value) => { ((OrderStatusItem)obj).PoolsExhausted = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "PoolsExhausted", JsonPropertyName = "poolsExhausted"
		};

		JsonPropertyInfoValues<long?> info9 = new JsonPropertyInfoValues<long?>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.NullableInt64, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).ExpiredDate; },
			Setter = static (object obj, long? value) => { ((OrderStatusItem)obj).ExpiredDate = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "ExpiredDate", JsonPropertyName = "expiredDate"
		};

		// The ten entries must stay in step with the ten writes in
		// OrderStatusItemSerializeHandler. A field present in one list and not the other is read
		// but not written, or the other way round.
		return new JsonPropertyInfo[] {
			JsonMetadataServices.CreatePropertyInfo(_, info0),
			JsonMetadataServices.CreatePropertyInfo(_, info1),
			JsonMetadataServices.CreatePropertyInfo(_, info2),
			JsonMetadataServices.CreatePropertyInfo(_, info3),
			JsonMetadataServices.CreatePropertyInfo(_, info4),
			JsonMetadataServices.CreatePropertyInfo(_, info5),
			JsonMetadataServices.CreatePropertyInfo(_, info6),
			JsonMetadataServices.CreatePropertyInfo(_, info7),
			JsonMetadataServices.CreatePropertyInfo(_, info8),
			JsonMetadataServices.CreatePropertyInfo(_, info9)
		};
	}

	/// <summary>
	/// Serialize handler for <see cref="OrderStatusItem"/>.
	/// </summary>
	private static void OrderStatusItemSerializeHandler(Utf8JsonWriter writer, OrderStatusItem value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartObject();
		// WriteString emits JSON null for a null string, so missing identifiers round-trip as null
		// rather than as empty strings.
		writer.WriteString(PropName_omsId, value.OmsId);
		writer.WriteString(PropName_orderId, value.OrderId);
		writer.WriteString(PropName_orderStatus, value.OrderStatus);
		writer.WriteString(PropName_bufferStatus, value.BufferStatus);
		writer.WriteNumber(PropName_availableCodes, value.AvailableCodes);
		writer.WriteNumber(PropName_leftInBuffer, value.LeftInBuffer);
		writer.WriteNumber(PropName_totalCodes, value.TotalCodes);
		writer.WriteString(PropName_gtin, value.Gtin);
		writer.WriteBoolean(PropName_poolsExhausted, value.PoolsExhausted);
		writer.WritePropertyName(PropName_expiredDate);
		// ExpiredDate goes through the NullableInt64 metadata, so a null value is written as JSON
		// null rather than left out. That metadata comes from Default, not from this instance's
		// Options, so a converter registered only on a custom-options context does not apply here.
		JsonSerializer.Serialize(writer, value.ExpiredDate, Default.NullableInt64);
		writer.WriteEndObject();
	}

	public JsonTypeInfo<List<OrderStatusItem>> ListOrderStatusItem
	{
		get
		{
			if (_ListOrderStatusItem == null)
			{
				JsonConverter? converter;
				if (Options.Converters.Count > 0 && (converter = GetRuntimeProvidedCustomConverter(typeof(List<OrderStatusItem>))) != null)
				{
					_ListOrderStatusItem = JsonMetadataServices.CreateValueInfo<List<OrderStatusItem>>(Options, converter);
				}
				else
				{
					// The list reuses the OrderStatusItem metadata as its element info, so
					// converter and number settings for the element apply inside arrays as well.
					JsonCollectionInfoValues<List<OrderStatusItem>> collectionInfo = new JsonCollectionInfoValues<List<OrderStatusItem>>
					{
						ObjectCreator = static () => new List<OrderStatusItem>(),
						KeyInfo = null,
						ElementInfo = OrderStatusItem,
						NumberHandling = JsonNumberHandling.Strict,
						SerializeHandler = ListOrderStatusItemSerializeHandler
					};

					// On read, a JSON null for the list gives null, not an empty list. An empty
					// array gives an empty list.
					_ListOrderStatusItem = JsonMetadataServices.CreateListInfo<List<OrderStatusItem>, OrderStatusItem>(Options, collectionInfo);
				}
			}

			return _ListOrderStatusItem;
		}
	}

	private static void ListOrderStatusItemSerializeHandler(Utf8JsonWriter writer, List<OrderStatusItem> value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartArray();
		for (int i = 0; i < value.Count; i++)
		{
			// Each element is written by calling the handler directly, so a custom OrderStatusItem
			// converter in Options is not used for list elements on this path. A null element is
			// written as null.
			OrderStatusItemSerializeHandler(writer, value[i]);
		}

		writer.WriteEndArray();
	}

	public JsonTypeInfo<List<string>> ListString
	{
		get
		{
			if (_ListString == null)
			{
				JsonConverter? converter;
				if (Options.Converters.Count > 0 && (converter = GetRuntimeProvidedCustomConverter(typeof(List<string>))) != null)
				{
					_ListString = JsonMetadataServices.CreateValueInfo<List<string>>(Options, converter);
				}
				else
				{
					// Elements are read with the shared String metadata, so a non-string element
					// such as a number fails deserialization.
					JsonCollectionInfoValues<List<string>> collectionInfo = new JsonCollectionInfoValues<List<string>>
					{
						ObjectCreator = static () => new List<string>(),
						KeyInfo = null,
						ElementInfo = String,
						NumberHandling = JsonNumberHandling.Strict,
						SerializeHandler = ListStringSerializeHandler
					};

					_ListString = JsonMetadataServices.CreateListInfo<List<string>, string>(Options, collectionInfo);
				}
			}

			return _ListString;
		}
	}

	private static void ListStringSerializeHandler(Utf8JsonWriter writer, List<string> value)
	{
		if (value == null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartArray();
		for (int i = 0; i < value.Count; i++)
		{
			// A null entry in the list is written as JSON null, and the list length is kept.
			writer.WriteStringValue(value[i]);
		}

		writer.WriteEndArray();
	}

	public JsonTypeInfo<CodesResponse> CodesResponse
	{
		get
		{
			if (_CodesResponse == null)
			{
				JsonConverter? converter;
				if (Options.Converters.Count > 0 && (converter = GetRuntimeProvidedCustomConverter(typeof(CodesResponse))) != null)
				{
					_CodesResponse = JsonMetadataServices.CreateValueInfo<CodesResponse>(Options, converter);
				}
				else
				{
					// CodesResponse is created through its parameterless constructor, and its
					// members are filled from CodesResponsePropInit after creation.
					JsonObjectInfoValues<CodesResponse> objectInfo = new JsonObjectInfoValues<CodesResponse>
					{
						ObjectCreator = static () => new CodesResponse(),
						ObjectWithParameterizedConstructorCreator = null,
						PropertyMetadataInitializer = CodesResponsePropInit,
						ConstructorParameterMetadataInitializer = null,
						NumberHandling = JsonNumberHandling.Strict,
						SerializeHandler = CodesResponseSerializeHandler,
					};

					_CodesResponse = JsonMetadataServices.CreateObjectInfo<CodesResponse>(Options, objectInfo);
				}
			}

			return _CodesResponse;
		}
	}
}
