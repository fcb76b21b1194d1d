using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// Source-generated serializer metadata for every DTO the API layer sends or reads. A type passed
// to JsonSerializer through this context must be listed here, or the call has no type info for it.
// Both the bare item types and their List forms are registered because responses arrive either as
// single objects or as top-level arrays.
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(AuthKeyResponse))]
[JsonSerializable(typeof(SimpleSignInRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(OrderRequest))]
[JsonSerializable(typeof(OrderResponse))]
[JsonSerializable(typeof(List<OrderStatusItem>))]
[JsonSerializable(typeof(OrderStatusItem))]
[JsonSerializable(typeof(CodesResponse))]
[JsonSerializable(typeof(ProductInfoRequest))]
[JsonSerializable(typeof(ProductInfoItem))]
[JsonSerializable(typeof(ProductInfoResponse))]
[JsonSerializable(typeof(GtinListResponse))]
[JsonSerializable(typeof(GtinListItem))]
[JsonSerializable(typeof(SetGtinRef))]
[JsonSerializable(typeof(UtilisationRequest))]
[JsonSerializable(typeof(ReportResult))]
[JsonSerializable(typeof(ReportStatusDto))]
[JsonSerializable(typeof(CertDocumentData))]
[JsonSerializable(typeof(IntroduceProduct))]
[JsonSerializable(typeof(IntroduceGoodsDocument))]
[JsonSerializable(typeof(UniformDocumentRequest))]
[JsonSerializable(typeof(CiListItem))]
[JsonSerializable(typeof(CertDocItem))]
[JsonSerializable(typeof(CisInfo))]
[JsonSerializable(typeof(CisesInfoItem))]
[JsonSerializable(typeof(List<CisesInfoItem>))]
[JsonSerializable(typeof(CisesListItem))]
[JsonSerializable(typeof(List<CisesListItem>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(BalanceItem))]
[JsonSerializable(typeof(List<BalanceItem>))]
[JsonSerializable(typeof(OrderProduct))]
[JsonSerializable(typeof(OrderAttributes))]
public partial class JsonContext : JsonSerializerContext
{
}
