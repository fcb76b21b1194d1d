using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// Source-generated serialization context: only the types listed here get generated metadata, so a
// new message type (or a new List<T> shape) must be added before it can go through this context.
// List<T> needs its own entry even when T is listed. Output is compact JSON because WriteIndented
// is false.
//
// Source-generated System.Text.Json context, so serialization needs no runtime reflection. Only
// the types listed here can be passed through it; a new request or response type must get its own
// attribute. Lists need a separate entry too, as List<OrderStatusItem> and List<BalanceItem> show.
// Indenting is off to keep request bodies compact.
//
// Source-generated metadata covers only the types listed; serializing a type or collection shape
// missing here, such as List<OrderProduct> on its own or an array, makes the generated path unable
// to find metadata.
//
// ========================================================================
//  JSON設定
//
// Serialization metadata for every request and response type is generated at compile time. A type
// missing from this list has no entry in the context, so serializing or deserializing it through
// JsonContext fails at run time. Lists need their own entries (for example List<BalanceItem> next
// to BalanceItem) whenever a list is the top-level payload.
//
// Source-generated serializer metadata: every type passed to System.Text.Json through this context
// must be listed here, including list wrappers such as List of CisesInfoItem, or serialization of
// it fails at run time. Output is compact with no indentation, which keeps request bodies small
// and the exact bytes of a signed document stable.
//
// Source-generated serializer metadata for every DTO the API layer sends or reads. A type passed
// to JsonSerializer through this context must be listed here, or the call has no type info for it.
// Both the bare item types and their List forms are registered because responses arrive either as
// single objects or as top-level arrays.
//
// Source-generated serializer metadata for every API model. A type used at the top level of a
// request or response through this context must be listed here, and a list payload needs its own
// List<T> entry beside the element type. The class must stay partial so the generator can fill it
// in. WriteIndented = false keeps request bodies compact, without added whitespace.
//
// Source-generated serialization context: every type read or written must be listed here, or
// serializing it through this context fails at run time since no reflection fallback is used.
// Top-level lists such as List<OrderStatusItem> need their own entry even when the item type is
// listed. Nested types are picked up from their containing type. WriteIndented is false so request
// bodies go out compact.
[JsonSourceGenerationOptions(WriteIndented = false)]
// Auth
[JsonSerializable(typeof(AuthKeyResponse))]
[JsonSerializable(typeof(SimpleSignInRequest))]
[JsonSerializable(typeof(TokenResponse))]
/* Orders */
// Orders
[JsonSerializable(typeof(OrderAttributes))]
[JsonSerializable(typeof(OrderProduct))]
[JsonSerializable(typeof(OrderRequest))]
[JsonSerializable(typeof(OrderResponse))]
[JsonSerializable(typeof(List<OrderStatusItem>))]
[JsonSerializable(typeof(OrderStatusItem))]
// Emission
// Codes
[JsonSerializable(typeof(CodesResponse))]
/* Products */
// Product info
[JsonSerializable(typeof(ProductInfoRequest))]
[JsonSerializable(typeof(ProductInfoItem))]
[JsonSerializable(typeof(ProductInfoResponse))]
// GTIN
// ListGTIN
[JsonSerializable(typeof(GtinListResponse))]
[JsonSerializable(typeof(GtinListItem))]
/* Utilisation */
// Utilisation
/* AggregationCodes */
[JsonSerializable(typeof(SetGtinRef))]
[JsonSerializable(typeof(UtilisationRequest))]
[JsonSerializable(typeof(ReportResult))]
[JsonSerializable(typeof(ReportStatusDto))]
// CIS info
// CisInfo
[JsonSerializable(typeof(CertDocumentData))]
// Introduce goods (certified documents)
// IntroduceGoods
[JsonSerializable(typeof(IntroduceProduct))]
[JsonSerializable(typeof(IntroduceGoodsDocument))]
// UniformDocument
[JsonSerializable(typeof(UniformDocumentRequest))]
[JsonSerializable(typeof(CiListItem))]
[JsonSerializable(typeof(CertDocItem))]
[JsonSerializable(typeof(CisInfo))]
[JsonSerializable(typeof(CisesInfoItem))]
[JsonSerializable(typeof(CisesListItem))]
[JsonSerializable(typeof(List<CisesInfoItem>))]
[JsonSerializable(typeof(List<CisesListItem>))]
[JsonSerializable(typeof(List<string>))]
// Balance
// MasterControl
[JsonSerializable(typeof(BalanceItem))]
[JsonSerializable(typeof(List<BalanceItem>))]
public partial class JsonContext : JsonSerializerContext { }
