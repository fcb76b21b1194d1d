using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// Source-generated serializer metadata: every type passed to System.Text.Json through this context
// must be listed here, including list wrappers such as List of CisesInfoItem, or serialization of
// it fails at run time. Output is compact with no indentation, which keeps request bodies small
// and the exact bytes of a signed document stable.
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
