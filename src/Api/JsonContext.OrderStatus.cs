/*
 * Describes to System.Text.Json how to read and write the properties of two API response models,
 * OrderResponse and OrderStatusItem, without reflection. Each initializer gets the serializer
 * context and casts it to JsonContext to reach its type-info members (String, Int64, Int32,
 * Boolean, NullableInt64). It then builds one JsonPropertyInfoValues per model property, each with
 * static getter and setter lambdas and a camelCase JSON name. Finally it turns each into a
 * JsonPropertyInfo using the context's options. The returned array lists properties in the same
 * order they are declared here.
 */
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
		// The cast assumes the context passed in is a JsonContext; any other JsonSerializerContext
		// would throw InvalidCastException. The cast is needed because String and Int64, used
		// below as PropertyTypeInfo, are members of JsonContext, not of the base class.
		JsonContext typedContext = (JsonContext)context;
		// Taking options from the context means every property info created below uses the same
		// serializer settings as this context instance.
		JsonSerializerOptions options = context.Options;

		// Maps JSON "orderId" to OrderId. The setter is typed string? and assigns with the
		// null-forgiving operator, so its own code passes a JSON null straight into the
		// non-nullable property instead of rejecting it.
		JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderResponse), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderResponse)obj).OrderId; },
			Setter = static (object obj, string? value) => { ((OrderResponse)obj).OrderId = value!; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OrderId", JsonPropertyName = "orderId"
		};

		// The timestamp is read through the Int64 type info with no custom converter.
		// NumberHandling is left at default here, so whether a quoted number is accepted depends
		// on the options rather than on this property.
		JsonPropertyInfoValues<long> info1 = new JsonPropertyInfoValues<long>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderResponse), PropertyTypeInfo = typedContext.Int64, Converter = null,
			Getter = static (object obj) => { return ((OrderResponse)obj).ExpectedCompleteTimestamp; },
			Setter = static (object obj, long value) => { ((OrderResponse)obj).ExpectedCompleteTimestamp = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "ExpectedCompleteTimestamp", JsonPropertyName = "expectedCompleteTimestamp"
		};

		// Same pattern as OrderId: JSON "omsId" maps to OmsId, and the setter passes null through
		// with the null-forgiving operator.
		JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderResponse), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderResponse)obj).OmsId; },
			Setter = static (object obj, string? value) => { ((OrderResponse)obj).OmsId = value!; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "OmsId", JsonPropertyName = "omsId"
		};

		// The array order is orderId, expectedCompleteTimestamp, omsId. Reordering the entries
		// changes the order in which the serializer sees these properties.
		return new JsonPropertyInfo[] {
			JsonMetadataServices.CreatePropertyInfo(options, info0),
			JsonMetadataServices.CreatePropertyInfo(options, info1),
			JsonMetadataServices.CreatePropertyInfo(options, info2)
		};
	}


	/// <summary>
	/// Acquires <see cref="JsonObjectInfoValues{T}.PropertyMetadataInitializer"/> for <see cref="OrderStatusItem"/>.
	/// </summary>
	private static JsonPropertyInfo[] OrderStatusItemPropInit(JsonSerializerContext context)
	{
		// Same cast and options lookup as in OrderResponsePropInit, with the same requirement that
		// the context be a JsonContext.
		JsonContext typedContext = (JsonContext)context;
		JsonSerializerOptions options = context.Options;

		// Unlike the OrderResponse initializer, the string setters for OrderStatusItem are typed
		// string rather than string? and use no null-forgiving operator. The lambda body still
		// simply assigns whatever value it receives.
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

		// Both orderStatus and bufferStatus are carried as plain strings with Converter null and
		// no enum mapping. Any text the service sends is stored unchanged and not checked against
		// a fixed set of values.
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

		// availableCodes, leftInBuffer and totalCodes are all read through the Int32 type info. A
		// JSON value outside the int range, such as 3000000000, cannot be read into these
		// properties and makes deserialization fail.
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

		JsonPropertyInfoValues<int> info6 = new JsonPropertyInfoValues<int>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.Int32, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).TotalCodes; },
			Setter = static (object obj, int value) => { ((OrderStatusItem)obj).TotalCodes = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "TotalCodes", JsonPropertyName = "totalCodes"
		};

		// The gtin value is kept as a string rather than a number. Its digits therefore pass
		// through exactly as received, including any leading zeros.
		JsonPropertyInfoValues<string> info7 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.String, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).Gtin; },
			Setter = static (object obj, string value) => { ((OrderStatusItem)obj).Gtin = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "Gtin", JsonPropertyName = "gtin"
		};

		// poolsExhausted uses the Boolean type info, so the JSON must contain the literals true or
		// false.
		JsonPropertyInfoValues<bool> info8 = new JsonPropertyInfoValues<bool>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.Boolean, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).PoolsExhausted; },
			Setter = static (object obj, bool value) => { ((OrderStatusItem)obj).PoolsExhausted = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "PoolsExhausted", JsonPropertyName = "poolsExhausted"
		};

		// ExpiredDate is a long? read through NullableInt64. A JSON null gives ExpiredDate null,
		// and a number such as 42 gives 42. ExpiredDate is the only nullable value type among
		// these properties.
		JsonPropertyInfoValues<long?> info9 = new JsonPropertyInfoValues<long?>
		{
			IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(OrderStatusItem), PropertyTypeInfo = typedContext.NullableInt64, Converter = null,
			Getter = static (object obj) => { return ((OrderStatusItem)obj).ExpiredDate; },
			Setter = static (object obj, long? value) => { ((OrderStatusItem)obj).ExpiredDate = value; },
			IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default,
			PropertyName = "ExpiredDate", JsonPropertyName = "expiredDate"
		};

		// Ten entries are returned, info0 through info9, in declaration order. Any property added
		// above must also be listed here, because only properties in this array are serialized and
		// deserialized.
		return new JsonPropertyInfo[] {
			JsonMetadataServices.CreatePropertyInfo(options, info0),
			JsonMetadataServices.CreatePropertyInfo(options, info1),
			JsonMetadataServices.CreatePropertyInfo(options, info2),
			JsonMetadataServices.CreatePropertyInfo(options, info3),
			JsonMetadataServices.CreatePropertyInfo(options, info4),
			JsonMetadataServices.CreatePropertyInfo(options, info5),
			JsonMetadataServices.CreatePropertyInfo(options, info6),
			JsonMetadataServices.CreatePropertyInfo(options, info7),
			JsonMetadataServices.CreatePropertyInfo(options, info8),
			JsonMetadataServices.CreatePropertyInfo(options, info9)
		};
	}

}
