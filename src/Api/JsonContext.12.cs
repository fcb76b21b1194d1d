using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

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
// Orders
[JsonSerializable(typeof(OrderAttributes))]
[JsonSerializable(typeof(OrderProduct))]
[JsonSerializable(typeof(OrderRequest))]
[JsonSerializable(typeof(OrderResponse))]
[JsonSerializable(typeof(List<OrderStatusItem>))]
[JsonSerializable(typeof(OrderStatusItem))]
// Codes
[JsonSerializable(typeof(CodesResponse))]
// Product info
[JsonSerializable(typeof(ProductInfoRequest))]
[JsonSerializable(typeof(ProductInfoItem))]
[JsonSerializable(typeof(ProductInfoResponse))]
// GTIN
[JsonSerializable(typeof(GtinListResponse))]
[JsonSerializable(typeof(GtinListItem))]
[JsonSerializable(typeof(SetGtinRef))]
// Utilisation
[JsonSerializable(typeof(UtilisationRequest))]
[JsonSerializable(typeof(ReportResult))]
[JsonSerializable(typeof(ReportStatusDto))]
// Introduce goods (certified documents)
[JsonSerializable(typeof(CertDocumentData))]
[JsonSerializable(typeof(IntroduceProduct))]
[JsonSerializable(typeof(IntroduceGoodsDocument))]
[JsonSerializable(typeof(UniformDocumentRequest))]
// CIS info
[JsonSerializable(typeof(CiListItem))]
[JsonSerializable(typeof(CertDocItem))]
[JsonSerializable(typeof(CisInfo))]
[JsonSerializable(typeof(CisesInfoItem))]
[JsonSerializable(typeof(List<CisesInfoItem>))]
[JsonSerializable(typeof(CisesListItem))]
[JsonSerializable(typeof(List<CisesListItem>))]
[JsonSerializable(typeof(List<string>))]
// Balance
[JsonSerializable(typeof(BalanceItem))]
[JsonSerializable(typeof(List<BalanceItem>))]
public partial class JsonContext : JsonSerializerContext
{
}
