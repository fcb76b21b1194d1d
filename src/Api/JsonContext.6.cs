namespace GalviVik.Api;

using System.Collections.Generic;
using System.Text.Json.Serialization;

// Serialization metadata for every request and response type is generated at compile time. A type
// missing from this list has no entry in the context, so serializing or deserializing it through
// JsonContext fails at run time. Lists need their own entries (for example List<BalanceItem> next
// to BalanceItem) whenever a list is the top-level payload.
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(AuthKeyResponse))]
[JsonSerializable(typeof(SimpleSignInRequest))]
[JsonSerializable(typeof(TokenResponse))]

[JsonSerializable(typeof(OrderAttributes))]
[JsonSerializable(typeof(OrderProduct))]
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

public partial class JsonContext : JsonSerializerContext
{
}
