using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

// ===== Request =====

public class SimpleSignInRequest
{
	[JsonPropertyName("inn")] public string Inn { get; set; } = "";
	[JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
	[JsonPropertyName("signature")] public string Signature { get; set; } = "";
}

/// <summary>
/// Sign-in returns a one-time key in Code; the client signs it and sends it back in
/// SimpleSignInRequest to get a token.
/// </summary>
public class AuthKeyResponse
{
	[JsonPropertyName("code")] public string Code { get; set; } = "";
}

public class TokenResponse
{
	[JsonPropertyName("token")] public string Token { get; set; } = "";
}

public class OrderAttributes
{
	[JsonPropertyName("gtin")] public string Gtin { get; set; } = "";
	/// <summary>
	/// Product group and release method are nullable, so they can be left unset on an order.
	/// </summary>
	[JsonPropertyName("product_group_id")] public int? ProductGroupId { get; set; }
	[JsonPropertyName("release_method")] public string? ReleaseMethod { get; set; }
	[JsonPropertyName("owner_inn")] public string OwnerInn { get; set; } = "";
	[JsonPropertyName("labels")] public List<string> Labels { get; set; } = new();

	[JsonPropertyName("tnved_code")] public string? TnvedCode { get; set; }
	[JsonPropertyName("name")] public string? Name { get; set; }
	[JsonPropertyName("supply_type")] public string? SupplyType { get; set; }
	[JsonPropertyName("service_provider_id")] public int? ServiceProviderId { get; set; }
	[JsonPropertyName("import_product_type")] public string? ImportProductType { get; set; }
	[JsonPropertyName("packaging_type")] public string? PackagingType { get; set; }
}

public class OrderProduct
{
	/// <summary>
	/// Quantity is the number of codes asked for this product line.
	/// </summary>
	[JsonPropertyName("cis_type")] public string CisType { get; set; } = "";
	[JsonPropertyName("quantity")] public int Quantity { get; set; }
	[JsonPropertyName("attributes")] public OrderAttributes Attributes { get; set; } = new();
}

public class OrderRequest
{
	/// <summary>
	/// Defaults to the order request type, so a new OrderRequest needs only its products filled in.
	/// </summary>
	[JsonPropertyName("type")] public string Type { get; set; } = "ORDER";
	[JsonPropertyName("products")] public List<OrderProduct> Products { get; set; } = new();
}

// ===== Ответы =====

public class OrderResponse
{
	[JsonPropertyName("order_id")] public int OrderId { get; set; }
}

public class OrderStatusItem
{
	[JsonPropertyName("status")] public string? Status { get; set; }
}

public class CodesResponse
{
	[JsonPropertyName("codes")] public List<string> Codes { get; set; } = new();
	/// <summary>
	/// Codes and order status arrive together; an empty code list with a status means nothing has
	/// been issued yet.
	/// </summary>
	[JsonPropertyName("order_status")] public string? OrderStatus { get; set; }
}

public class ProductInfoRequest
{
	[JsonPropertyName("gtins")] public List<string> Gtins { get; set; } = new();
}

public class ProductInfoItem
{
	[JsonPropertyName("gtin")] public string Gtin { get; set; } = "";
	[JsonPropertyName("name")] public string Name { get; set; } = "";
	[JsonPropertyName("owner_inn")] public string? OwnerInn { get; set; }
	[JsonPropertyName("owner_name")] public string? OwnerName { get; set; }
}

public class ProductInfoResponse
{
	[JsonPropertyName("products")] public List<ProductInfoItem> Products { get; set; } = new();
}

	// ===== Эмиссия: /api/v5/codes/list (выведенные из оборота) =====

	public class GtinListResponse
	{
		[JsonPropertyName("limit")] public int Limit { get; set; }
		[JsonPropertyName("offset")] public int Offset { get; set; }
		/// <summary>
		/// Total count is a long, while limit and offset are int; the total may exceed what one
		/// page covers, so paging continues while offset plus items is below it.
		/// </summary>
		[JsonPropertyName("total_count")] public long TotalCount { get; set; }
		[JsonPropertyName("items")] public List<GtinListItem> Items { get; set; } = new();
	}

	public class GtinListItem
	{
		[JsonPropertyName("documentID")] public string DocumentId { get; set; } = "";
		[JsonPropertyName("gtin")] public string Gtin { get; set; } = "";
		// В JSON дата идёт и как number, и как string — поэтому string,
		// иначе десериализация падает с NotSupportedException.
		[JsonPropertyName("date")] public string? Date { get; set; }
		[JsonPropertyName("type")] public string Type { get; set; } = "";
		[JsonPropertyName("status")] public string Status { get; set; } = "";
		[JsonPropertyName("operationType")] public string OperationType { get; set; } = "";
		/// <summary>
		/// Summary may be absent, and its product group is nullable as well, so both levels need a
		/// null check before use.
		/// </summary>
		[JsonPropertyName("summary")] public SetGtinRef? Summary { get; set; }
	}

	public class SetGtinRef
	{
		[JsonPropertyName("productGroup")] public int? ProductGroupId { get; set; }
	}

// ===== Отчет о нанесении =====

public class UtilisationRequest
{
	[JsonPropertyName("utilisationReportInfo")] public ReportResult ReportInfo { get; set; } = new();
}

public class ReportResult
{
	/// <summary>
	/// Action and utilisation type default to a production utilisation report; callers set only the
	/// participant, product and serial fields.
	/// </summary>
	[JsonPropertyName("action")] public string Action { get; set; } = "SUBMIT_UTILISATION_REPORT";
	/// <summary>
	/// Each new ReportResult gets a fresh random report id, so building the request twice yields
	/// two distinct reports rather than a repeat of one.
	/// </summary>
	[JsonPropertyName("reportId")] public string ReportId { get; set; } = Guid.NewGuid().ToString();
	[JsonPropertyName("utilisationType")] public string UtilisationType { get; set; } = "PRODUCTION";
	/// <summary>
	/// Serialized as UTC with millisecond precision and a literal Z, using the invariant culture so
	/// the digits and separators stay the same on every machine locale. Example shape:
	/// 2024-01-31T09:05:07.123Z. The value is taken when the object is built, not when it is sent.
	/// </summary>
	[JsonPropertyName("utilisationDate")] public string UtilisationDate { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
	[JsonPropertyName("emissionType")] public string EmissionType { get; set; } = "";
	[JsonPropertyName("producerInn")] public string ProducerInn { get; set; } = "";
	[JsonPropertyName("ownerInn")] public string? OwnerInn { get; set; }
	[JsonPropertyName("participantInn")] public string ParticipantInn { get; set; } = "";
	[JsonPropertyName("productGroup")] public string ProductGroup { get; set; } = "";
	[JsonPropertyName("productInfo")] public UtilisationProductInfo ProductInfo { get; set; } = new();
	[JsonPropertyName("sntins")] public List<string> Sntins { get; set; } = new();
}

public class UtilisationProductInfo
{
	[JsonPropertyName("gtin")] public string Gtin { get; set; } = "";
	[JsonPropertyName("productName")] public string ProductName { get; set; } = "";
}

public class ReportStatusDto
{
	[JsonPropertyName("status")] public string? Status { get; set; }
}

// ===== Эмиссия: информация об этикетке (/api/v3/cis/info) =====

/// <summary>Ответ POST /api/v3/cis/info — информация о кодах маркировки по их списку.</summary>
public class CisesInfoItem
{
	[JsonPropertyName("cis")] public string Cis { get; set; } = "";
	[JsonPropertyName("status")] public string Status { get; set; } = "";
	[JsonPropertyName("printView")] public string PrintView { get; set; } = "";
}

public class CisesListItem
{
	[JsonPropertyName("cis")] public string Cis { get; set; } = "";
	[JsonPropertyName("status")] public string? Status { get; set; }
	[JsonPropertyName("printView")] public string PrintView { get; set; } = "";
}

public class CisInfo
{
	[JsonPropertyName("cis")] public string Cis { get; set; } = "";
	[JsonPropertyName("requestedCis")] public string? RequestedCis { get; set; }
	[JsonPropertyName("printView")] public string? PrintView { get; set; }
	[JsonPropertyName("status")] public string Status { get; set; } = "";
}
// ===== Обязательные документы (прод: json/document/add|send) =====

public class UniformDocumentRequest
{
	/// <summary>
	/// Carries the goods document as a string, paired with a signature and a type that defaults to
	/// introducing goods into circulation.
	/// </summary>
	[JsonPropertyName("product_document")] public string ProductDocument { get; set; } = "";
	[JsonPropertyName("document_format")] public string DocumentFormat { get; set; } = "MANUAL";
	[JsonPropertyName("type")] public string Type { get; set; } = "LP_INTRODUCE_GOODS";
	[JsonPropertyName("signature")] public string? Signature { get; set; }
}

public class IntroduceProduct
{
	[JsonPropertyName("uit_code")] public string UitCode { get; set; } = "";
	/// <summary>
	/// The optional fields below are left out of the JSON when null, so a product line carries only
	/// the data actually filled in rather than explicit nulls.
	/// </summary>
	[JsonPropertyName("tnved_code")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? TnvedCode { get; set; }
	[JsonPropertyName("certificate_document_data")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<CertDocumentData>? CertificateDocumentData { get; set; }
	[JsonPropertyName("production_date")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProductionDate { get; set; }
	[JsonPropertyName("primary_document_number")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PrimaryDocumentNumber { get; set; }
}

public class IntroduceGoodsDocument
{
	[JsonPropertyName("participant_inn")] public string ParticipantInn { get; set; } = "";
	[JsonPropertyName("producer_inn")] public string ProducerInn { get; set; } = "";
	[JsonPropertyName("owner_inn")] public string OwnerInn { get; set; } = "";
	[JsonPropertyName("production_date")] public string ProductionDate { get; set; } = "";
	[JsonPropertyName("production_type")] public string ProductionType { get; set; } = "REMOTE_PRODUCTION";
	[JsonPropertyName("products")] public List<IntroduceProduct> Products { get; set; } = new();
}

public class CiListItem
{
	[JsonPropertyName("ci")] public string Ci { get; set; } = "";
	[JsonPropertyName("status")] public string? Status { get; set; }
}
