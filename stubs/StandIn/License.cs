// Stand-in for the licence server (ZENDETRO_LICENSE_URL): cabinet registration, payment, notice,
// the remote log and the update feed. It never grants access: /api/register answers a status without
// full access, a payment is created but stays unpaid. Log batches are kept per cabinet. The update
// feed offers the version seeded through /standin/update, by default the caller's own version.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandIn;

/// <summary>Licence-server state: registered cabinets, payments, received log entries.</summary>
public sealed partial class State
{
    public sealed record Cabinet(string Sid, string Name, string Inn, string Email);
    public sealed record Payment(string OrderId, string Sid, string Period, int Amount);

    public readonly Dictionary<string, Cabinet> Cabinets = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Payment> Payments = new(StringComparer.Ordinal);
    /// <summary>sid → log entries received through /api/log, in order.</summary>
    public readonly Dictionary<string, List<JsonElement>> Logs = new(StringComparer.Ordinal);
    /// <summary>Latest release of the update feed (seeded by /standin/update); null — the caller's version.</summary>
    public string? ReleaseVersion;
    public string ReleaseNotes = "";
}

static class License
{
    // Tariffs of the stand-in, roubles.
    static readonly Dictionary<string, int> Prices = new() { ["month"] = 1500, ["year"] = 15000, ["lifetime"] = 45000 };

    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/api/register", (Dictionary<string, string> b) =>
        {
            if (CheckSid(b) is { } bad) return bad;
            lock (state.Gate)
                state.Cabinets[b["sid"]] = new State.Cabinet(b["sid"], b.GetValueOrDefault("name", ""), b["inn"], b.GetValueOrDefault("email", ""));
            return Results.Json(Refused());
        });

        app.MapPost("/api/payment/create", (HttpRequest req, Dictionary<string, string> b) =>
        {
            if (CheckSid(b) is { } bad) return bad;
            var period = b.GetValueOrDefault("period", "");
            if (!Prices.TryGetValue(period, out var amount))
                return Results.Json(new { ok = false, error = $"Неизвестный период «{period}»" });
            var p = new State.Payment(Guid.NewGuid().ToString("N"), b["sid"], period, amount);
            lock (state.Gate) state.Payments[p.OrderId] = p;
            return Results.Json(new { ok = true, payment = new { orderId = p.OrderId, url = $"{req.Scheme}://{req.Host}/pay/{p.OrderId}", amount } });
        });

        // The payment link: the stand-in takes no money, the order stays unpaid.
        app.MapGet("/pay/{id}", (string id) =>
        {
            lock (state.Gate)
                return state.Payments.TryGetValue(id, out var p)
                    ? Results.Text($"Стенд: оплата {p.Amount} ₽ ({p.Period}) не проводится, заказ {id} остаётся неоплаченным.")
                    : Results.NotFound();
        });

        app.MapPost("/api/payment/status", (Dictionary<string, string> b) =>
        {
            lock (state.Gate)
                return state.Payments.TryGetValue(b.GetValueOrDefault("orderId", ""), out var p) && p.Sid == b.GetValueOrDefault("sid")
                    ? Results.Json(new { status = "pending", license = Refused() })
                    : Results.Json(new { ok = false, error = "Платёж не найден" });
        });

        // The notice comes from STANDIN_NOTICE; unset, there is none.
        app.MapGet("/api/notice", () =>
        {
            var text = Environment.GetEnvironmentVariable("STANDIN_NOTICE");
            return Results.Json(new { notice = string.IsNullOrWhiteSpace(text) ? null : new { id = ShortHash(text), text, level = "info" } });
        });

        // Update feed: the latest release, its download link and the md5 of what that link serves.
        app.MapPost("/standin/update", (Dictionary<string, string> b) =>
        {
            lock (state.Gate) (state.ReleaseVersion, state.ReleaseNotes) = (b.GetValueOrDefault("version"), b.GetValueOrDefault("notes", ""));
            return Results.Json(new { ok = true });
        });
        app.MapGet("/api/update", (HttpRequest req, string? version) =>
        {
            string v, notes;
            lock (state.Gate) (v, notes) = (state.ReleaseVersion ?? version ?? "0.0.0", state.ReleaseNotes);
            return Results.Json(new { version = v, url = $"{req.Scheme}://{req.Host}/download/{v}", md5 = Convert.ToHexString(MD5.HashData(Package(v))).ToLowerInvariant(), notes });
        });
        app.MapGet("/download/{version}", (string version) => Results.Bytes(Package(version), "application/octet-stream", $"GalviVik-{version}.zip"));

        app.MapPost("/api/log", (JsonElement b) =>
        {
            var sid = b.TryGetProperty("sid", out var s) ? s.GetString() ?? "" : "";
            if (sid.Length == 0 || !b.TryGetProperty("entries", out var e) || e.ValueKind != JsonValueKind.Array)
                return Results.Json(new { ok = false, error = "Нужны sid и entries" });
            lock (state.Gate)
            {
                if (!state.Logs.TryGetValue(sid, out var list)) state.Logs[sid] = list = new();
                list.AddRange(e.EnumerateArray().Select(x => x.Clone()));
            }
            return Results.Json(new { ok = true, stored = e.GetArrayLength() });
        });
    }

    /// <summary>The stand-in grants no access: every licence answer is "expired".</summary>
    static object Refused() => new
    {
        status = "expired", days_left = 0, server_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        trial_until = 0, paid_until = 0, lifetime = false, owner = false
    };

    /// <summary>The cabinet id must be "zendetro-" + the first 20 hex digits of SHA-1(lower(trim(name)) + "|" + trim(inn)).</summary>
    static IResult? CheckSid(Dictionary<string, string> b)
    {
        var raw = b.GetValueOrDefault("name", "").Trim().ToLowerInvariant() + "|" + b.GetValueOrDefault("inn", "").Trim();
        if (b.GetValueOrDefault("inn", "").Trim().Length == 0) return Results.Json(new { ok = false, error = "Нужен ИНН" });
        return b.GetValueOrDefault("sid") == "zendetro-" + ShortHash(raw) ? null : Results.Json(new { ok = false, error = "sid не совпадает" });
    }

    /// <summary>The stand-in's download for a version: a short text, not a real package.</summary>
    static byte[] Package(string version) => Encoding.UTF8.GetBytes($"Стенд: пакет обновления GalviVik {version}.");

    static string ShortHash(string s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant()[..20];
}
