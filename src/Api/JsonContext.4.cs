using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// Source-generated metadata covers only the types listed; serializing a type or collection shape
// missing here, such as List<OrderProduct> on its own or an array, makes the generated path unable
// to find metadata.
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(AuthKeyResponse))]
[JsonSerializable(typeof(SimpleSignInRequest))]
[JsonSerializable(typeof(TokenResponse))]
/* Orders */
[JsonSerializable(typeof(OrderAttributes))]
[JsonSerializable(typeof(OrderProduct))]
[JsonSerializable(typeof(OrderRequest))]
[JsonSerializable(typeof(OrderResponse))]
[JsonSerializable(typeof(List<OrderStatusItem>))]
[JsonSerializable(typeof(OrderStatusItem))]
[JsonSerializable(typeof(CodesResponse))]
/* Products */
[JsonSerializable(typeof(ProductInfoRequest))]
[JsonSerializable(typeof(ProductInfoItem))]
[JsonSerializable(typeof(ProductInfoResponse))]
[JsonSerializable(typeof(GtinListResponse))]
[JsonSerializable(typeof(GtinListItem))]
[JsonSerializable(typeof(SetGtinRef))]
/* Utilisation */
[JsonSerializable(typeof(UtilisationRequest))]
[JsonSerializable(typeof(ReportResult))]
[JsonSerializable(typeof(ReportStatusDto))]
[JsonSerializable(typeof(CertDocumentData))]
[JsonSerializable(typeof(IntroduceProduct))]
[JsonSerializable(typeof(IntroduceGoodsDocument))]
[JsonSerializable(typeof(UniformDocumentRequest))]
/* AggregationCodes */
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
