/*
 * Builds preconfigured HTTP clients and defines the JSON shapes exchanged with a remote service: a
 * sign-in key and the token returned after sign-in, an order with its status and a block of code
 * strings, and product lookups by GTIN. Each property's JSON name is fixed with JsonPropertyName,
 * so renaming a C# property does not change what is sent or read. SimpleSignInRequest repeats the
 * uuid and data fields of AuthKeyResponse. The order and product requests carry defaults that are
 * sent unless a caller overrides them. Nothing here sends requests or holds shared state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalviVik.Api;

/// <summary>Shared HttpClient factory: every client identifies itself with
/// a User-Agent and accepts JSON.</summary>
public static class ZendetroHttp
{
    public const string UserAgent = "GalviVik/0.1";

    /// <summary>
    /// Each call returns a new client that the caller owns and must dispose, and the timeout
    /// applies to every request sent through it.
    /// </summary>
    public static HttpClient Create(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        // Headers set on DefaultRequestHeaders go out with every request from this client, so call
        // sites need not add them again.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }
}

/// <summary>Sign-in key: the uuid and the data to be signed.</summary>
public sealed class AuthKeyResponse
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";
    [JsonPropertyName("data")]
    public string Data { get; set; } = "";
}

public sealed class SimpleSignInRequest
{
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";
    [JsonPropertyName("data")]
    public string Data { get; set; } = "";
    /// <summary>
    /// WhenWritingNull leaves a null property out of the JSON instead of writing null, so a request
    /// with only Uuid and Data set serializes to just those two properties.
    /// </summary>
    [JsonPropertyName("inn"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Inn { get; set; }
    [JsonPropertyName("details"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Details { get; set; }
    /// <summary>
    /// Because the bool is nullable, there are three outcomes: the property is left out when null,
    /// or written as true or false.
    /// </summary>
    [JsonPropertyName("unitedToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? UnitedToken { get; set; }
}

public sealed class TokenResponse
{
    /// <summary>
    /// If the response has no token field, the property keeps its empty-string default rather than
    /// becoming null.
    /// </summary>
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
    [JsonPropertyName("uuidToken")]
    public string? UuidToken { get; set; }
    [JsonPropertyName("expireDate")]
    public string? ExpireDate { get; set; }
}

public sealed class OrderAttributes
{
    /// <summary>
    /// These defaults are serialized as they are unless the caller overrides them. ContactPerson
    /// has no ignore condition, so an unset value goes out as an empty string.
    /// </summary>
    [JsonPropertyName("releaseMethodType")]
    public string ReleaseMethodType { get; set; } = "PRODUCTION";
    [JsonPropertyName("createMethodType")]
    public string CreateMethodType { get; set; } = "SELF_MADE";
    [JsonPropertyName("contactPerson")]
    public string ContactPerson { get; set; } = "";
}

public sealed class OrderProduct
{
    [JsonPropertyName("gtin")]
    public string Gtin { get; set; } = "";
    /// <summary>
    /// Quantity has no default, so an unset quantity is sent as 0.
    /// </summary>
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }
    [JsonPropertyName("templateId")]
    public int TemplateId { get; set; } = 10;
    [JsonPropertyName("serialNumberType")]
    public string SerialNumberType { get; set; } = "OPERATOR";
    [JsonPropertyName("cisType")]
    public string CisType { get; set; } = "UNIT";
}

public sealed class OrderRequest
{
    [JsonPropertyName("productGroup")]
    public string ProductGroup { get; set; } = "lp";
    [JsonPropertyName("attributes")]
    public OrderAttributes Attributes { get; set; } = new();
    /// <summary>
    /// The list is initialized so callers can add products without a null check, and an empty list
    /// is sent as [].
    /// </summary>
    [JsonPropertyName("products")]
    public List<OrderProduct> Products { get; set; } = new();
}

public sealed class OrderResponse
{
    [JsonPropertyName("orderId")]
    public string OrderId { get; set; } = "";
    [JsonPropertyName("omsId")]
    public string OmsId { get; set; } = "";
    [JsonPropertyName("expectedCompleteTimestamp")]
    public long ExpectedCompleteTimestamp { get; set; }
}

public sealed class OrderStatusItem
{
    [JsonPropertyName("omsId")]
    public string? OmsId { get; set; }
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }
    [JsonPropertyName("orderStatus")]
    public string? OrderStatus { get; set; }
    [JsonPropertyName("bufferStatus")]
    public string? BufferStatus { get; set; }
    /// <summary>
    /// A missing count stays 0, but an explicit JSON null for these non-nullable ints makes
    /// deserialization throw a JsonException.
    /// </summary>
    [JsonPropertyName("availableCodes")]
    public int AvailableCodes { get; set; }
    [JsonPropertyName("leftInBuffer")]
    public int LeftInBuffer { get; set; }
    [JsonPropertyName("totalCodes")]
    public int TotalCodes { get; set; }
    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }
    [JsonPropertyName("poolsExhausted")]
    public bool PoolsExhausted { get; set; }
    /// <summary>
    /// Because this value is nullable, a null or missing value deserializes without error, unlike
    /// the int counts above.
    /// </summary>
    [JsonPropertyName("expiredDate")]
    public long? ExpiredDate { get; set; }
}

public sealed class CodesResponse
{
    [JsonPropertyName("blockId")]
    public string? BlockId { get; set; }
    /// <summary>
    /// The list starts empty, but an explicit null in the JSON replaces it with null, so code
    /// reading Codes must handle that case.
    /// </summary>
    [JsonPropertyName("codes")]
    public List<string> Codes { get; set; } = new();
}

public sealed class ProductInfoRequest
{
    /// <summary>
    /// This has the same default as OrderRequest.ProductGroup but is written under the JSON name
    /// pg.
    /// </summary>
    [JsonPropertyName("pg")]
    public string Pg { get; set; } = "lp";
    [JsonPropertyName("gtins")]
    public List<string> Gtins { get; set; } = new();
}

public sealed class ProductInfoItem
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("fullName")]
    public string? FullName { get; set; }
    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }
    [JsonPropertyName("brand")]
    public string? Brand { get; set; }
    [JsonPropertyName("model")]
    public string? Model { get; set; }
    [JsonPropertyName("color")]
    public string? Color { get; set; }
    [JsonPropertyName("packageType")]
    public string? PackageType { get; set; }
    [JsonPropertyName("productGroup")]
    public string? ProductGroup { get; set; }
    [JsonPropertyName("goodStatus")]
    public string? GoodStatus { get; set; }
    [JsonPropertyName("productKind")]
    public string? ProductKind { get; set; }
    [JsonPropertyName("size")]
    public string? Size { get; set; }
    [JsonPropertyName("structure")]
    public string? Structure { get; set; }
    [JsonPropertyName("tnVedCode")]
    public string? TnVedCode { get; set; }
    [JsonPropertyName("tnVedCode10")]
    public string? TnVedCode10 { get; set; }
    [JsonPropertyName("conformityDeclaration")]
    public string? ConformityDeclaration { get; set; }
    [JsonPropertyName("inn")]
    public string? Inn { get; set; }
}

public sealed class ProductInfoResponse
{
    [JsonPropertyName("results")]
    public List<ProductInfoItem> Results { get; set; } = new();
}

public sealed class GtinListResponse
{
    /// <summary>
    /// Total is read from the JSON rather than computed from Results, so it can differ from
    /// Results.Count.
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }
    [JsonPropertyName("results")]
    public List<GtinListItem> Results { get; set; } = new();
}

public sealed class GtinListItem
{
    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }
    [JsonPropertyName("goodStatus")]
    public string? GoodStatus { get; set; }
    [JsonPropertyName("isKit")]
    public bool IsKit { get; set; }
    [JsonPropertyName("isSet")]
    public bool IsSet { get; set; }
}

public sealed class SetGtinRef
{
    [JsonPropertyName("gtin")]
    public string? Gtin { get; set; }
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }
}
