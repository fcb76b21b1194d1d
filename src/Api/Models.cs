using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace GalviVik.Api;

/* Auth */

public record AuthKeyResponse(string uuid, string data)
{
    /// <summary>
    /// The primary constructor parameter and this property differ only in case; with
    /// System.Text.Json's default case-sensitive matching, both "uuid" and "Uuid" are separate JSON
    /// names, and a null parameter becomes an empty string.
    /// </summary>
    public string Uuid { get; set; } = uuid ?? "";
    public string Data { get; set; } = data ?? "";
}

/// <summary>
/// Serializing writes only the public properties Uuid and Data, so the JSON keys are capitalised
/// unless a naming policy is set elsewhere.
/// </summary>
public record SimpleSignInRequest(string uuid, string data)
{
    public string Uuid { get; set; } = uuid ?? "";
    public string Data { get; set; } = data ?? "";
}

public record TokenResponse(string token)
{
    public string Token { get; set; } = token ?? "";
}

/* Orders */

public record OrderAttributes(string name, string inn)
{
    public string Name { get; set; } = name ?? "";
    public string Inn { get; set; } = inn ?? "";
}

public record OrderProduct(string productGroup, string gtin)
{
    public string ProductGroup { get; set; } = productGroup ?? "";
    public string Gtin { get; set; } = gtin ?? "";
}

/// <summary>
/// Products falls back to an empty list and Attributes to an empty pair, so a null argument still
/// serializes as a well-formed body.
/// </summary>
public record OrderRequest(OrderAttributes attributes, List<OrderProduct> products, string serviceProcessingCloudKey = "")
{
    public OrderAttributes Attributes { get; set; } = attributes ?? new OrderAttributes("", "");
    public List<OrderProduct> Products { get; set; } = products ?? [];
    /// <summary>
    /// An empty or null key is stored as null, not "", so an ignore-null setting can drop it from
    /// the body; any other value is sent as given.
    /// </summary>
    public string ServiceProcessingCloudKey { get; set; } = string.IsNullOrEmpty(serviceProcessingCloudKey) ? null! : serviceProcessingCloudKey;
}

public record OrderResponse(string orderId, string orderDate, string exportDate, string serviceProcessingCloudKey)
{
    public string OrderId { get; set; } = orderId ?? "";
    public string OrderDate { get; set; } = orderDate ?? "";
    public string ExportDate { get; set; } = exportDate ?? "";
    public string ServiceProcessingCloudKey { get; set; } = serviceProcessingCloudKey ?? "";
}

/// <summary>
/// Shortages is a plain bool, so a missing JSON value reads as false.
/// </summary>
public record OrderStatusItem(string orderId, string orderDate, bool shortages, string status)
{
    public string OrderId { get; set; } = orderId ?? "";
    public string OrderDate { get; set; } = orderDate ?? "";
    public bool Shortages { get; set; } = shortages;
    public string Status { get; set; } = status ?? "";
}

public record CodesResponse(string orderId, List<string> codes)
{
    public string OrderId { get; set; } = orderId ?? "";
    public List<string> Codes { get; set; } = codes ?? [];
}

/* Products */

public record ProductInfoRequest(List<string> gtins)
{
    public List<string> Gtins { get; set; } = gtins ?? [];
}

/// <summary>
/// Unlike the positional records above, this type binds through explicit camelCase names and has a
/// parameterless shape; every string starts as "" so a field missing from the response never reads
/// as null.
/// </summary>
public record ProductInfoItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("fullName")]
    public string FullName { get; set; } = "";
    [JsonPropertyName("gtin")]
    public string Gtin { get; set; } = "";
    [JsonPropertyName("brand")]
    public string Brand { get; set; } = "";
    [JsonPropertyName("model")]
    public string Model { get; set; } = "";
    [JsonPropertyName("color")]
    public string Color { get; set; } = "";
    [JsonPropertyName("packageType")]
    public string PackageType { get; set; } = "";
    [JsonPropertyName("productGroup")]
    public string ProductGroup { get; set; } = "";
    [JsonPropertyName("goodStatus")]
    public string GoodStatus { get; set; } = "";
    [JsonPropertyName("productKind")]
    public string ProductKind { get; set; } = "";
    [JsonPropertyName("size")]
    public string Size { get; set; } = "";
    [JsonPropertyName("structure")]
    public string Structure { get; set; } = "";
    [JsonPropertyName("tnVedCode")]
    public string TnVedCode { get; set; } = "";
    [JsonPropertyName("tnVedCode10")]
    public string TnVedCode10 { get; set; } = "";
    [JsonPropertyName("conformityDeclaration")]
    public string ConformityDeclaration { get; set; } = "";
    [JsonPropertyName("inn")]
    public string Inn { get; set; } = "";
}

/// <summary>
/// A missing "results" array leaves an empty list, so callers can iterate without a null check.
/// </summary>
public record ProductInfoResponse
{
    [JsonPropertyName("results")]
    public List<ProductInfoItem> Results { get; set; } = [];
}

/// <summary>
/// This positional record has no JsonPropertyName, so the parameter name "results" must match the
/// JSON key under the serializer's case rules.
/// </summary>
public record GtinListResponse(List<GtinListItem> results);

public record GtinListItem
{
    [JsonPropertyName("gtin")]
    public string Gtin { get; set; } = "";
    [JsonPropertyName("brand")]
    public string Brand { get; set; } = "";
    [JsonPropertyName("model")]
    public string Model { get; set; } = "";
    [JsonPropertyName("color")]
    public string Color { get; set; } = "";
    [JsonPropertyName("tnVedCode")]
    public string TnVedCode { get; set; } = "";
    [JsonPropertyName("packageType")]
    public string PackageType { get; set; } = "";
    /// <summary>
    /// Capacity is an int; a missing value reads as 0, and a fractional or quoted number fails
    /// deserialization.
    /// </summary>
    [JsonPropertyName("capacity")]
    public int Capacity { get; set; }
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("emitId")]
    public string EmitId { get; set; } = "";
    [JsonPropertyName("emitIdTitle")]
    public string EmitIdTitle { get; set; } = "";
    [JsonPropertyName("pakId")]
    public string PakId { get; set; } = "";
    [JsonPropertyName("pakIdTitle")]
    public string PakIdTitle { get; set; } = "";
    [JsonPropertyName("prId")]
    public string PrId { get; set; } = "";
    [JsonPropertyName("prIdTitle")]
    public string PrIdTitle { get; set; } = "";
    [JsonPropertyName("soId")]
    public string SoId { get; set; } = "";
    [JsonPropertyName("soIdTitle")]
    public string SoIdTitle { get; set; } = "";
    [JsonPropertyName("siId")]
    public string SiId { get; set; } = "";
    [JsonPropertyName("siIdTitle")]
    public string SiIdTitle { get; set; } = "";
    [JsonPropertyName("rcId")]
    public string RcId { get; set; } = "";
    [JsonPropertyName("rcIdTitle")]
    public string RcIdTitle { get; set; } = "";
}

public record SetGtinRef(string agentId, string gtin);

/* Utilisation */

public record UtilisationRequest(string reportDate)
{
    public string ReportDate { get; set; } = reportDate ?? "";
}

/// <summary>
/// reportId is an int, so a string id from the server fails to bind.
/// </summary>
public record ReportResult(int reportId, string url);

public record ReportStatusDto(string url, string status, string statusString);

public record CertDocumentData(
    string serialNumberOfCertificate,
    List<IntroduceProduct> products);

/// <summary>
/// All fields are positional and sent with their parameter names as JSON keys; dates are plain
/// strings, so their format is whatever the caller puts in.
/// </summary>
public record IntroduceProduct(
    string tnVedEaesGroupCode,
    string tnVedEaesGroup,
    string tnVedEaesGroup10,
    string productDescription,
    string tradeMark,
    string model,
    string color,
    string dateOfProduction,
    string expirationDate,
    string certificateCode,
    List<string> codes);

public record IntroduceGoodsDocument(
    string number,
    string documentDate,
    string documentTypeId,
    string countryOfProduction,
    CertDocumentData certDocumentData);

public record UniformDocumentRequest(IntroduceGoodsDocument introduceGoodsDocument);

/* AggregationCodes */

public record CiListItem(
    string cis, string status, string emitId, string bottlerId,
    string circulationId, string storeId, string saleId, string decomId,
    string destroyId, string utilisationId, string reportId, string userId,
    string imgUri, string expiration, string produced, string comment)
{
    public string Cis { get; set; } = cis ?? "";
    public string Status { get; set; } = status ?? "";
    public string EmitId { get; set; } = emitId ?? "";
    public string BottlerId { get; set; } = bottlerId ?? "";
    public string CirculationId { get; set; } = circulationId ?? "";
    public string StoreId { get; set; } = storeId ?? "";
    public string SaleId { get; set; } = saleId ?? "";
    public string DecomId { get; set; } = decomId ?? "";
    public string DestroyId { get; set; } = destroyId ?? "";
    public string UtilisationId { get; set; } = utilisationId ?? "";
    public string ReportId { get; set; } = reportId ?? "";
    public string UserId { get; set; } = userId ?? "";
    public string ImgUri { get; set; } = imgUri ?? "";
    public string Expiration { get; set; } = expiration ?? "";
    public string Produced { get; set; } = produced ?? "";
    public string Comment { get; set; } = comment ?? "";
}

public record CertDocItem(string number, string date, string specific, CiListItem[] ciList)
{
    public string Number { get; set; } = number ?? "";
    public string Date { get; set; } = date ?? "";
    public string Specific { get; set; } = specific ?? "";
    public CiListItem[] CiList { get; set; } = ciList ?? [];
}

public record CisInfo(
    string status, string cis, string gtin, string name, string producer,
    string emitDate, string emitId, string producedDate, string bottlingDate,
    string packageType, string tnVedCode, string grp, string productNmId,
    string introducedDate, string introducedId, string deamitted,
    string realizationStartDate, string realizationDate, string utilisationDate,
    string utilisationId, string utilisationType, string cisType, string tracker);

/// <summary>
/// It mirrors CisInfo except that utilisationDate and utilisationId are nullable, so items not yet
/// utilised can carry null there.
/// </summary>
public record CisesInfoItem(
    string status, string cis, string gtin, string name, string producer,
    string emitDate, string emitId, string producedDate, string bottlingDate,
    string packageType, string tnVedCode, string grp, string productNmId,
    string introducedDate, string introducedId, string deamitted,
    string realizationStartDate, string realizationDate, string? utilisationDate,
    string? utilisationId, string utilisationType, string cisType, string tracker);

public record CisesListItem(string cis, string status, string requestedStatus, string uuid);

/// <summary>
/// Both values are int, so a GTIN longer than int.MaxValue (2,147,483,647, ten digits) cannot be
/// held; a typical 14-digit GTIN would overflow.
/// </summary>
public record BalanceItem(int gtin, int balance)
{
    public int Gtin { get; set; } = gtin;
    public int Balance { get; set; } = balance;
}
