// Stand-in for the Честный знак True API (markirovka.crpt.ru/api/v3|v4/true-api): sign-in by a
// signed challenge, code statuses (cises/info), LP_INTRODUCE_GOODS and AGGREGATION_DOCUMENT documents and their status,
// the balance, product info and the participant's GTIN list. Every signature is checked
// (CMS, .NET SignedCms); answers come from the shared State below.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace StandIn;

/// <summary>
/// Shared Честный знак state of the stand-in, for every part (True API, НК, СУЗ, WB). All changes under lock(Gate).
/// - Codes: short code (01+GTIN+21+serial, the part before the first GS) → Code {Gtin, Status, OwnerInn}.
///   Status goes EMITTED (issued by СУЗ) → APPLIED (its utilisation report arrived, СУЗ part)
///   → INTRODUCED (named by an accepted LP_INTRODUCE_GOODS document, or a set code assembled by an
///   accepted AGGREGATION_DOCUMENT, True API part).
/// - Goods: GTIN → Good (the national-catalogue card): owner, name, ТН ВЭД, set composition, permit
///   document. Registered when codes are ordered for a GTIN (СУЗ part) or as an НК card.
/// - Tokens: bearer token → participant INN (from the certificate that signed the challenge).
/// - Balances: INN → personal-account balance, kopecks; a participant starts with StartBalance at its
///   first sign-in; the СУЗ part charges issued codes against it.
/// - Documents: document id → Document (type, sender, status, errors).
/// </summary>
public sealed partial class State
{
    public sealed class Code
    {
        public string Gtin { get; set; } = "";
        public string Status { get; set; } = "EMITTED";
        public string OwnerInn { get; set; } = "";
        /// <summary>Product group of the СУЗ order that issued the code (a code seeded without one is «lp»).</summary>
        public string ProductGroup { get; set; } = "lp";
        public DateTime EmittedAt { get; set; } = DateTime.UtcNow;
        public DateTime? AppliedAt { get; set; }
        public DateTime? IntroducedAt { get; set; }
    }

    public sealed class Good
    {
        public string Gtin { get; set; } = "";
        public string OwnerInn { get; set; } = "";
        public string ProducerName { get; set; } = "";
        public string Name { get; set; } = "";
        public string Brand { get; set; } = "";
        public string Tnved { get; set; } = "";
        public string Status { get; set; } = "published";
        public bool IsKit { get; set; }
        public bool IsSet { get; set; }
        public List<(string Gtin, int Quantity)> SetGtins { get; set; } = new();
        /// <summary>Permit document: НК attr_id (23557 declaration, 23561 certificate, 23765 state registration).</summary>
        public long DocAttrId { get; set; }
        public string DocNumber { get; set; } = "";
        public string DocDate { get; set; } = "";
        public string DocDateTo { get; set; } = "";
    }

    public sealed class Document
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string SenderInn { get; set; } = "";
        public string Status { get; set; } = "";
        public List<string> Errors { get; set; } = new();
        public DateTime At { get; set; } = DateTime.UtcNow;
    }

    public const long StartBalance = 1_000_000;
    /// <summary>Product group → its id in Честный знак (balance answers by id).</summary>
    public static readonly string[] ProductGroupIds = ["", "lp", "shoes", "tobacco", "perfumery", "tires", "electronics", "pharma", "milk", "bicycle", "wheelchairs"];

    public readonly Dictionary<string, Code> Codes = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Good> Goods = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Tokens = new(StringComparer.Ordinal);
    public readonly Dictionary<string, long> Balances = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Document> Documents = new(StringComparer.Ordinal);
    /// <summary>Open sign-in challenges: uuid → data to be signed (each used once).</summary>
    public readonly Dictionary<string, string> Challenges = new(StringComparer.Ordinal);

    /// <summary>Short code: the part before the first GS (or its escaped form).</summary>
    public static string ShortCode(string code) => code.Split('\u001d')[0].Split("\\u001d")[0].Trim();

    /// <summary>INN of the participant behind "Authorization: Bearer …", or null.</summary>
    public string? InnOfBearer(HttpRequest req)
    {
        var h = req.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (Gate) return Tokens.GetValueOrDefault(h[7..].Trim());
    }

    static readonly ConditionalWeakTable<WebApplication, State> ByApp = new();
    /// <summary>The state of a stand-in started in-process (tests).</summary>
    public static State Of(WebApplication app) => ByApp.TryGetValue(app, out var s) ? s : throw new InvalidOperationException("no stand-in state");
    internal static void Register(WebApplication app, State state) => ByApp.AddOrUpdate(app, state);
}

static class TrueApi
{
    const string V3 = "/api/v3/true-api", V4 = "/api/v4/true-api";

    static IResult Error(int status, string message) => Results.Json(new { error_message = message }, statusCode: status);

    public static void Map(WebApplication app, State state)
    {
        State.Register(app, state);

        // Stand-in only: national-catalogue cards of a participant's goods, as the catalogue would hold them.
        // {"goods":[{"gtin":"…","ownerInn":"…","name":"…","tnved":"…","isSet":false,"setGtins":[{"gtin":"…","quantity":1}],
        //   "docAttrId":23557,"docNumber":"…","docDate":"2024-01-10"}]}
        app.MapPost("/standin/goods", (JsonElement body) =>
        {
            var list = new List<string>();
            if (body.TryGetProperty("goods", out var goods) && goods.ValueKind == JsonValueKind.Array)
                foreach (var g in goods.EnumerateArray())
                {
                    var good = new State.Good
                    {
                        Gtin = Str(g, "gtin"), OwnerInn = Str(g, "ownerInn"), Name = Str(g, "name"), Tnved = Str(g, "tnved"),
                        IsSet = g.TryGetProperty("isSet", out var set) && set.ValueKind == JsonValueKind.True,
                        DocAttrId = g.TryGetProperty("docAttrId", out var a) && a.TryGetInt64(out var id) ? id : 23557,
                        DocNumber = Str(g, "docNumber"), DocDate = Str(g, "docDate"),
                    };
                    if (g.TryGetProperty("setGtins", out var parts) && parts.ValueKind == JsonValueKind.Array)
                        foreach (var part in parts.EnumerateArray())
                            good.SetGtins.Add((Str(part, "gtin"), part.TryGetProperty("quantity", out var q) && q.TryGetInt32(out var n) ? n : 1));
                    if (good.Gtin.Length != 14 || good.OwnerInn.Length == 0) return Error(400, "Нужны gtin (14 цифр) и ownerInn");
                    lock (state.Gate) state.Goods[good.Gtin] = good;
                    list.Add(good.Gtin);
                }
            return Results.Json(new { goods = list });
        });

        app.MapGet(V3 + "/auth/key", () =>
        {
            var uuid = Guid.NewGuid().ToString();
            var data = Convert.ToHexString(RandomNumberGenerator.GetBytes(15));
            lock (state.Gate) state.Challenges[uuid] = data;
            return Results.Json(new { uuid, data });
        });

        app.MapPost(V3 + "/auth/simpleSignIn", (JsonElement body) =>
        {
            var uuid = Str(body, "uuid");
            string? challenge;
            lock (state.Gate) { state.Challenges.Remove(uuid, out challenge); }
            if (challenge == null) return Error(401, "Неизвестный или уже использованный uuid");
            byte[] content;
            X509Certificate2 cert;
            try { (content, cert) = Verify(Convert.FromBase64String(Str(body, "data")), null); }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            { return Error(401, "Подпись не прошла проверку: " + ex.Message); }
            if (Encoding.UTF8.GetString(content) != challenge) return Error(401, "Подписаны не те данные");
            var inn = Inn(cert.SubjectName);
            if (inn.Length == 0) return Error(401, "В сертификате нет ИНН");
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            lock (state.Gate)
            {
                state.Tokens[token] = inn;
                state.Balances.TryAdd(inn, State.StartBalance);
            }
            return Results.Json(new { token });
        });

        app.MapPost(V3 + "/cises/info", (HttpRequest req, List<string> codes) =>
        {
            if (state.InnOfBearer(req) == null) return Error(401, "Нет токена");
            lock (state.Gate)
                return Results.Json(codes.Select(c => state.Codes.GetValueOrDefault(State.ShortCode(c)) is { } k
                    ? (object)new
                    {
                        cisInfo = new
                        {
                            requestedCis = c, cis = State.ShortCode(c), gtin = k.Gtin, status = k.Status,
                            ownerInn = k.OwnerInn, producerInn = k.OwnerInn, productGroup = k.ProductGroup,
                            productName = state.Goods.GetValueOrDefault(k.Gtin)?.Name,
                            emissionDate = k.EmittedAt.ToString("o"), applicationDate = k.AppliedAt?.ToString("o"),
                            introducedDate = k.IntroducedAt?.ToString("o")
                        }
                    }
                    : new { cisInfo = new { requestedCis = c }, errorMessage = "Код не найден" }).ToList());
        });

        app.MapPost(V3 + "/lk/documents/create", (HttpRequest req, JsonElement body) =>
        {
            var inn = state.InnOfBearer(req);
            if (inn == null) return Error(401, "Нет токена");
            var type = Str(body, "type");
            if (type is not ("LP_INTRODUCE_GOODS" or "AGGREGATION_DOCUMENT")) return Error(400, $"Тип документа {type} стендом не поддерживается");
            byte[] docBytes;
            X509Certificate2 cert;
            try
            {
                docBytes = Convert.FromBase64String(Str(body, "product_document"));
                (_, cert) = Verify(Convert.FromBase64String(Str(body, "signature")), docBytes);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            { return Error(400, "Подпись документа не прошла проверку: " + ex.Message); }
            var doc = new State.Document { Id = Guid.NewGuid().ToString(), Type = type, SenderInn = inn };
            if (Inn(cert.SubjectName) != inn) doc.Errors.Add("Документ подписан сертификатом другого участника");
            using (var json = JsonDocument.Parse(docBytes))
            {
                var root = json.RootElement;
                if (type == "AGGREGATION_DOCUMENT") { Aggregate(state, root, inn, doc); return Results.Text(doc.Id); }
                if (Str(root, "participant_inn") != inn) doc.Errors.Add("participant_inn не совпадает с участником");
                var codes = root.TryGetProperty("products", out var p) && p.ValueKind == JsonValueKind.Array
                    ? p.EnumerateArray().Select(x => State.ShortCode(Str(x, "uit_code"))).ToList() : new();
                if (codes.Count == 0) doc.Errors.Add("В документе нет кодов");
                lock (state.Gate)
                {
                    foreach (var c in codes)
                    {
                        if (!state.Codes.TryGetValue(c, out var k)) doc.Errors.Add($"{c}: код не найден");
                        else if (k.OwnerInn != inn) doc.Errors.Add($"{c}: код принадлежит другому участнику");
                        else if (k.Status != "APPLIED") doc.Errors.Add($"{c}: статус {k.Status}, нужен APPLIED");
                    }
                    doc.Status = doc.Errors.Count == 0 ? "CHECKED_OK" : "CHECKED_NOT_OK";
                    if (doc.Errors.Count == 0)
                        foreach (var c in codes) { state.Codes[c].Status = "INTRODUCED"; state.Codes[c].IntroducedAt = DateTime.UtcNow; }
                    state.Documents[doc.Id] = doc;
                }
            }
            return Results.Text(doc.Id);
        });

        app.MapGet(V4 + "/doc/{id}/info", (HttpRequest req, string id) =>
        {
            var inn = state.InnOfBearer(req);
            if (inn == null) return Error(401, "Нет токена");
            lock (state.Gate)
                return state.Documents.GetValueOrDefault(id) is { } d && d.SenderInn == inn
                    ? Results.Json(new[] { new { number = d.Id, type = d.Type, status = d.Status, senderInn = d.SenderInn,
                        docDate = d.At.ToString("o"), errors = d.Errors } })
                    : Error(404, "Документ не найден");
        });

        app.MapGet(V3 + "/elk/product-groups/balance/all", (HttpRequest req) =>
        {
            var inn = state.InnOfBearer(req);
            if (inn == null) return Error(401, "Нет токена");
            lock (state.Gate)
                // One personal account; a row for each product group the participant has codes in.
                return Results.Json(state.Codes.Values.Where(k => k.OwnerInn == inn).Select(k => k.ProductGroup).Distinct()
                    .Select(g => new { balance = state.Balances.GetValueOrDefault(inn), productGroupId = Array.IndexOf(State.ProductGroupIds, g) }).ToList());
        });

        app.MapPost(V4 + "/product/info", (HttpRequest req, JsonElement body) =>
        {
            if (state.InnOfBearer(req) == null) return Error(401, "Нет токена");
            var gtins = body.TryGetProperty("gtins", out var g) && g.ValueKind == JsonValueKind.Array
                ? g.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new();
            lock (state.Gate)
            {
                var results = gtins.Select(x => state.Goods.GetValueOrDefault(x)).OfType<State.Good>()
                    .Select(x => new { name = x.Name, fullName = x.Name, gtin = x.Gtin, brand = x.Brand,
                        productGroup = state.Codes.Values.FirstOrDefault(k => k.Gtin == x.Gtin)?.ProductGroup,
                        goodStatus = x.Status, tnVedCode10 = x.Tnved, tnVedCode = x.Tnved.Length >= 4 ? x.Tnved[..4] : x.Tnved,
                        inn = x.OwnerInn, conformityDeclaration = x.DocNumber })
                    .ToList();
                return Results.Json(new { results, total = results.Count });
            }
        });

        app.MapGet(V4 + "/product/gtin/list", (HttpRequest req, int? limit, int? offset) =>
        {
            var inn = state.InnOfBearer(req);
            if (inn == null) return Error(401, "Нет токена");
            lock (state.Gate)
            {
                var own = state.Goods.Values.Where(x => x.OwnerInn == inn).OrderBy(x => x.Gtin, StringComparer.Ordinal).ToList();
                return Results.Json(new
                {
                    total = own.Count,
                    results = own.Skip(offset ?? 0).Take(limit ?? 1000)
                        .Select(x => new { gtin = x.Gtin, goodStatus = x.Status, isKit = x.IsKit, isSet = x.IsSet })
                });
            }
        });
    }

    /// <summary>AGGREGATION_DOCUMENT: sets assembled from their parts. Each unit's set code must be the sender's and
    /// EMITTED or APPLIED, each nested code the sender's and INTRODUCED (or APPLIED); then the set codes become INTRODUCED.</summary>
    static void Aggregate(State state, JsonElement root, string inn, State.Document doc)
    {
        if (Str(root, "participantId") != inn) doc.Errors.Add("participantId не совпадает с участником");
        var units = root.TryGetProperty("aggregationUnits", out var u) && u.ValueKind == JsonValueKind.Array
            ? u.EnumerateArray().Select(x => (Set: State.ShortCode(Str(x, "unitSerialNumber")),
                Nested: x.TryGetProperty("sntins", out var n) && n.ValueKind == JsonValueKind.Array
                    ? n.EnumerateArray().Select(c => State.ShortCode(c.GetString() ?? "")).ToList() : new List<string>())).ToList()
            : new();
        if (units.Count == 0) doc.Errors.Add("В документе нет наборов");
        lock (state.Gate)
        {
            void Check(string c, params string[] allowed)
            {
                if (!state.Codes.TryGetValue(c, out var k)) doc.Errors.Add($"{c}: код не найден");
                else if (k.OwnerInn != inn) doc.Errors.Add($"{c}: код принадлежит другому участнику");
                else if (!allowed.Contains(k.Status)) doc.Errors.Add($"{c}: статус {k.Status}, нужен {string.Join(" или ", allowed)}");
            }
            foreach (var (set, nested) in units)
            {
                Check(set, "EMITTED", "APPLIED");
                if (nested.Count == 0) doc.Errors.Add($"{set}: в наборе нет кодов");
                foreach (var c in nested) Check(c, "INTRODUCED", "APPLIED");
            }
            doc.Status = doc.Errors.Count == 0 ? "CHECKED_OK" : "CHECKED_NOT_OK";
            if (doc.Errors.Count == 0)
                foreach (var (set, _) in units) { state.Codes[set].Status = "INTRODUCED"; state.Codes[set].IntroducedAt = DateTime.UtcNow; }
            state.Documents[doc.Id] = doc;
        }
    }

    internal static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Checks a CMS signature (attached, or detached over <paramref name="detached"/>);
    /// returns the signed content and the signer's certificate.</summary>
    internal static (byte[] Content, X509Certificate2 Cert) Verify(byte[] cms, byte[]? detached)
    {
        var signed = detached == null ? new SignedCms() : new SignedCms(new ContentInfo(detached), detached: true);
        signed.Decode(cms);
        signed.CheckSignature(verifySignatureOnly: true);
        var cert = signed.SignerInfos[0].Certificate ?? throw new CryptographicException("нет сертификата подписанта");
        return (signed.ContentInfo.Content, cert);
    }

    /// <summary>INN from the subject: INNLE (1.2.643.100.4), else INN (1.2.643.3.131.1.1, "00"+10 digits → 10).</summary>
    internal static string Inn(X500DistinguishedName name)
    {
        string inn = "", innLe = "";
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
        {
            if (rdn.HasMultipleElements) continue;
            var oid = rdn.GetSingleElementType().Value;
            if (oid == "1.2.643.100.4") innLe = rdn.GetSingleElementValue() ?? "";
            else if (oid == "1.2.643.3.131.1.1") inn = rdn.GetSingleElementValue() ?? "";
        }
        if (innLe.Length > 0) return innLe.Trim();
        inn = inn.Trim();
        return inn.Length == 12 && inn.StartsWith("00") ? inn[2..] : inn;
    }
}
