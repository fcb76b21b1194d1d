/*
 * Plain data classes that System.Text.Json maps to and from request and response bodies. Every
 * property carries an explicit JsonPropertyName, so C# names can change freely, but editing an
 * attribute string changes the wire format. Types that are filled in and sent start with non-null
 * defaults, so an object with only a few assignments still serialises every key; response-shaped
 * types mostly use nullable properties, so an omitted field reads as null rather than as an empty
 * value. Wire names are camelCase in some types and snake_case in others, and both must stay as
 * written.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// ===== Utilisation report =====

public sealed class UtilisationRequest
{
    [JsonPropertyName("productGroup")]
    public string ProductGroup { get; set; } = "lp";

    /// <summary>
    /// Starts as an empty list, never null, so a request built without adding codes serialises
    /// "sntins": [].
    /// </summary>
    [JsonPropertyName("sntins")]
    public List<string> Sntins { get; set; } = new();

    [JsonPropertyName("usageType")]
    public string UsageType { get; set; } = "PRINTED";
}

/// <summary>
/// Both properties are nullable, so a response lacking either leaves it null and callers must check
/// before using the identifiers.
/// </summary>
public sealed class ReportResult
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }

    [JsonPropertyName("reportId")]
    public string? ReportId { get; set; }
}

public sealed class ReportStatusDto
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }

    [JsonPropertyName("reportId")]
    public string? ReportId { get; set; }

    [JsonPropertyName("reportStatus")]
    public string? ReportStatus { get; set; }

    /// <summary>
    /// Null when the response carries no errorReason.
    /// </summary>
    [JsonPropertyName("errorReason")]
    public string? ErrorReason { get; set; }
}

/// <summary>
/// Carries certificate number and date in snake_case, while CertDocItem carries similar values as
/// camelCase "number" and "date"; nothing links the two, so copying between them means assigning
/// each property by hand.
/// </summary>
public sealed class CertDocumentData
{
    [JsonPropertyName("certificate_type")]
    public string CertificateType { get; set; } = "CONFORMITY_DECLARATION";

    [JsonPropertyName("certificate_number")]
    public string CertificateNumber { get; set; } = "";

    /// <summary>
    /// Kept as a plain string, so no date format is checked or converted during serialisation.
    /// </summary>
    [JsonPropertyName("certificate_date")]
    public string CertificateDate { get; set; } = "";
}

/// <summary>
/// The three INN properties and ProductionDate default to "", so any left unset are still written
/// as empty strings rather than left out.
/// </summary>
public sealed class IntroduceGoodsDocument
{
    [JsonPropertyName("participant_inn")]
    public string ParticipantInn { get; set; } = "";

    [JsonPropertyName("producer_inn")]
    public string ProducerInn { get; set; } = "";

    [JsonPropertyName("owner_inn")]
    public string OwnerInn { get; set; } = "";

    [JsonPropertyName("production_date")]
    public string ProductionDate { get; set; } = "";

    [JsonPropertyName("production_type")]
    public string ProductionType { get; set; } = "OWN_PRODUCTION";

    [JsonPropertyName("products")]
    public List<IntroduceProduct> Products { get; set; } = new();
}

/// <summary>
/// Every property defaults to a non-null string, so an unset Signature or ProductDocument is sent
/// as "" and never dropped from the JSON.
/// </summary>
public sealed class UniformDocumentRequest
{
    [JsonPropertyName("product_document")]
    public string ProductDocument { get; set; } = "";

    [JsonPropertyName("document_format")]
    public string DocumentFormat { get; set; } = "MANUAL";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "LP_INTRODUCE_GOODS";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

/// <summary>
/// All properties are nullable, so whatever the response leaves out deserialises as null, including
/// the CertDoc list.
/// </summary>
public sealed class CisInfo
{
    [JsonPropertyName("cis")]
    public string? Cis { get; set; }

    [JsonPropertyName("requestedCis")]
    public string? RequestedCis { get; set; }

    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }

    [JsonPropertyName("productName")]
    public string? ProductName { get; set; }

    [JsonPropertyName("brand")]
    public string? Brand { get; set; }

    [JsonPropertyName("tnVedEaes")]
    public string? TnVedEaes { get; set; }

    [JsonPropertyName("tnVedEaesGroup")]
    public string? TnVedEaesGroup { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("statusEx")]
    public string? StatusEx { get; set; }

    [JsonPropertyName("emissionDate")]
    public string? EmissionDate { get; set; }

    [JsonPropertyName("introducedDate")]
    public string? IntroducedDate { get; set; }

    [JsonPropertyName("producedDate")]
    public string? ProducedDate { get; set; }

    [JsonPropertyName("applicationDate")]
    public string? ApplicationDate { get; set; }

    [JsonPropertyName("productGroup")]
    public string? ProductGroup { get; set; }

    [JsonPropertyName("ownerInn")]
    public string? OwnerInn { get; set; }

    [JsonPropertyName("ownerName")]
    public string? OwnerName { get; set; }

    [JsonPropertyName("producerInn")]
    public string? ProducerInn { get; set; }

    [JsonPropertyName("manufacturerInn")]
    public string? ManufacturerInn { get; set; }

    [JsonPropertyName("certDoc")]
    public List<CertDocItem>? CertDoc { get; set; }
}

/// <summary>
/// Numeric fields are nullable, so a missing balance reads as null, not 0. ProductGroupId is an int
/// here, while other types carry the product group as a string.
/// </summary>
public sealed class BalanceItem
{
    [JsonPropertyName("balance")]
    public double? Balance { get; set; }

    [JsonPropertyName("contractId")]
    public long? ContractId { get; set; }

    [JsonPropertyName("organisationId")]
    public long? OrganisationId { get; set; }

    [JsonPropertyName("productGroupId")]
    public int? ProductGroupId { get; set; }
}

public sealed class CisesListItem
{
    [JsonPropertyName("cis")]
    public string? Cis { get; set; }

    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }

    [JsonPropertyName("productName")]
    public string? ProductName { get; set; }

    [JsonPropertyName("tnVedEaes")]
    public string? TnVedEaes { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("producerInn")]
    public string? ProducerInn { get; set; }

    [JsonPropertyName("ownerInn")]
    public string? OwnerInn { get; set; }

    [JsonPropertyName("manufacturerInn")]
    public string? ManufacturerInn { get; set; }

    [JsonPropertyName("certDoc")]
    public List<CertDocItem>? CertDoc { get; set; }
}

public class UtilisationProductInfo
{
	[JsonPropertyName("gtin")] public string Gtin { get; set; } = "";
	[JsonPropertyName("productName")] public string ProductName { get; set; } = "";
}

public class IntroduceProduct
{
	[JsonPropertyName("uit_code")] public string UitCode { get; set; } = "";
	/// <summary>
	/// With WhenWritingNull, a null value drops the key from the output, whereas an empty string is
	/// still written; for example, TnvedCode = null omits "tnved_code", but TnvedCode = "" writes
	/// "tnved_code": "".
	/// </summary>
	[JsonPropertyName("tnved_code")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TnvedCode { get; set; }
	[JsonPropertyName("certificate_document_data")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<CertDocumentData>? CertificateDocumentData { get; set; }
	[JsonPropertyName("production_date")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProductionDate { get; set; }
	[JsonPropertyName("primary_document_number")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PrimaryDocumentNumber { get; set; }
}

public class CiListItem
{
	/// <summary>
	/// Ci defaults to "", so it is never null after construction; Status may be null.
	/// </summary>
	[JsonPropertyName("ci")] public string Ci { get; set; } = "";
	[JsonPropertyName("status")] public string? Status { get; set; }
}

/// <summary>Ответ POST /api/v3/cis/info — информация о кодах маркировки по их списку.</summary>
public class CisesInfoItem
{
	/// <summary>
	/// Defaults of "" mean a field the response omits reads as an empty string, not null.
	/// </summary>
	[JsonPropertyName("cis")] public string Cis { get; set; } = "";
	[JsonPropertyName("status")] public string Status { get; set; } = "";
	[JsonPropertyName("printView")] public string PrintView { get; set; } = "";
}

// Wire names as the positional parameters had them; no positional constructor, so the JSON
// deserializer has one member per name.
public record CertDocItem
{
    [JsonPropertyName("number")]
    public string Number { get; set; } = "";
    [JsonPropertyName("date")]
    public string Date { get; set; } = "";
    [JsonPropertyName("specific")]
    public string Specific { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array, so a certDoc entry without "ciList" can be enumerated without a
    /// null check.
    /// </summary>
    [JsonPropertyName("ciList")]
    public CiListItem[] CiList { get; set; } = [];
}
