/*
 * Builds the LP_INTRODUCE_GOODS document from catalogue items and their codes, serializes it, and
 * sends documents through a shared routine. That routine signs and creates the document via
 * TrueApiClient, then polls its status until it is accepted, rejected or the polls run out. The
 * result is a tuple of outcome, document id and detail rather than an exception; only cancellation
 * propagates.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalviVik.Api;
using GalviVik.Models;

namespace GalviVik.Services;

// Документ ввода в оборот LP_INTRODUCE_GOODS — один для окна, цикла FBS и диагностики; подпись,
// отправка и опрос статуса — одни и для него, и для документа агрегации наборов.
public static class IntroduceDocument
{
    // Опрос статуса документа: не дольше ~1,5 мин.
    private const int StatusPolls = 30;
    /// <summary>
    /// Pause between later polls; with 30 polls the wait is 1 s + 29 × 3 s = 88 s.
    /// </summary>
    private const int StatusPauseMs = 3000;

    /// <summary>Документ по кодам товаров: ИНН производителя и владельца — из настроек, иначе ИНН участника;
    /// ТН ВЭД и разрешительный документ — из карточки товара.</summary>
    public static IntroduceGoodsDocument Build(AppSettings s, IEnumerable<(GoodsItem Goods, List<string> Codes)> groups, DateTime prodDate)
    {
        // The setting value, trimmed, unless blank; otherwise the participant INN.
        string Or(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a.Trim();
        var inn = s.ParticipantInn.Trim();
        // One product per code across all groups; TN VED and permit data are null when the item
        // has no TN VED or no document number.
        return new IntroduceGoodsDocument
        {
            ParticipantInn = inn,
            ProducerInn = Or(s.ProducerInn, inn),
            OwnerInn = Or(s.OwnerInn, inn),
            ProductionDate = prodDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Products = groups.SelectMany(g => g.Codes.Select(c => new IntroduceProduct
            {
                UitCode = CisCode.ShortCi(c),
                TnvedCode = g.Goods.Tnved.Trim().Length > 0 ? g.Goods.Tnved.Trim() : null,
                CertificateDocumentData = g.Goods.DocNumber.Trim().Length > 0
                    ? new List<CertDocumentData> { new() { CertificateType = g.Goods.DocType, CertificateNumber = g.Goods.DocNumber.Trim(),
                        CertificateDate = g.Goods.DocDate } }
                    : null
            })).ToList()
        };
    }

    public static string Json(IntroduceGoodsDocument doc) => JsonSerializer.Serialize(doc, JsonContext.Default.IntroduceGoodsDocument);

    /// <summary>
    /// Shortcut that serializes an introduce document and sends it through the general SendAsync.
    /// </summary>
    public static Task<(string Outcome, string DocId, string Detail)> SendAsync(TrueApiClient api, AppSettings s,
        IntroduceGoodsDocument doc, Action<string> progress, CancellationToken ct) =>
        SendAsync(api, s, "LP_INTRODUCE_GOODS", Json(doc), "Ввод в оборот", progress, ct);

    /// <summary>Подпись, отправка, опрос статуса. ACCEPTED — принят; ERROR — отклонён или не ушёл
    /// (Detail — причина); UNCONFIRMED — статус не дождались.</summary>
    public static async Task<(string Outcome, string DocId, string Detail)> SendAsync(TrueApiClient api, AppSettings s,
        string type, string json, string what, Action<string> progress, CancellationToken ct)
    {
        string docId;
        try
        {
            progress("подписываю и отправляю документ…");
            docId = await api.CreateDocumentAsync(s, type, json, ct);
            Logger.Info($"{what}: документ {docId} отправлен.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Err($"{what}: документ не отправлен — " + ex.Message);
            // A creation failure returns ERROR with no document id, so no polling happens.
            return ("ERROR", "", ex.Message);
        }

        for (int i = 0; i < StatusPolls; i++)
        {
            // First check after 1 s; cancellation during the delay ends the method with
            // OperationCanceledException.
            await Task.Delay(i == 0 ? 1000 : StatusPauseMs, ct);
            DocumentStatus st;
            // A 404 means the document is not yet visible; it and any other non-cancellation error
            // use up a poll, and the loop goes on.
            try { st = await api.DocumentStatusAsync(s, docId, ct); }
            catch (TrueApiException ex) when (ex.StatusCode == 404) { progress($"документ {docId}: ещё не виден в ЧЗ…"); continue; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn($"{what}: статус документа — " + ex.Message);
                continue;
            }
            progress($"документ {docId}: {(st.Status.Length > 0 ? st.Status : "обрабатывается")} ({i + 1}/{StatusPolls})");
            // Acceptance is checked before errors, so an accepted status wins even if errors are
            // listed.
            if (st.Status is "CHECKED_OK" or "ACCEPTED") return ("ACCEPTED", docId, "");
            // Any listed error counts as rejection, whatever the status.
            if (st.Status is "CHECKED_NOT_OK" or "PARSE_ERROR" or "REJECTED" || st.Errors.Count > 0)
            {
                Logger.Err($"{what}: документ {docId} отклонён ({st.Status}).");
                // The log holds the first 20 errors plus a count of the rest; Detail gets all of
                // them.
                foreach (var e in st.Errors.Take(20)) Logger.Err("  " + e);
                if (st.Errors.Count > 20) Logger.Err($"  … ещё ошибок: {st.Errors.Count - 20}");
                return ("ERROR", docId, $"документ {docId}: {st.Status}" + (st.Errors.Count > 0 ? " — " + string.Join("; ", st.Errors) : ""));
            }
        }
        // All 30 polls used without a final status: UNCONFIRMED keeps the document id so it can be
        // checked later.
        Logger.Warn($"{what}: документ {docId} — статус не дождались, проверьте в кабинете ЧЗ.");
        return ("UNCONFIRMED", docId, $"документ {docId}: статус не дождались");
    }
}

/// <summary>Документ агрегации (AGGREGATION_DOCUMENT): КМ набора и вложенные КМ его состава.</summary>
public sealed class AggregationDocument
{
    [JsonPropertyName("participantId")] public string ParticipantId { get; set; } = "";
    [JsonPropertyName("aggregationUnits")] public List<AggregationUnit> AggregationUnits { get; set; } = new();
}

public sealed class AggregationUnit
{
    [JsonPropertyName("unitSerialNumber")] public string UnitSerialNumber { get; set; } = "";
    /// <summary>
    /// Defaults to AGGREGATION; serialized under the names given by JsonPropertyName.
    /// </summary>
    [JsonPropertyName("aggregationType")] public string AggregationType { get; set; } = "AGGREGATION";
    [JsonPropertyName("sntins")] public List<string> Sntins { get; set; } = new();
}

[JsonSerializable(typeof(AggregationDocument))]
public partial class AggregationJsonContext : JsonSerializerContext
{
}
