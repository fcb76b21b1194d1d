using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// Source-generated System.Text.Json context, so serialization needs no runtime reflection. Only
// the types listed here can be passed through it; a new request or response type must get its own
// attribute. Lists need a separate entry too, as List<OrderStatusItem> and List<BalanceItem> show.
// Indenting is off to keep request bodies compact.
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
public partial class JsonContext : JsonSerializerContext { }
