using GalviVik.Api;
using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>Итог ожидания «Нанесён»: готовые к печати/вводу коды, не дождавшиеся и статус
/// каждого кода (короткий КИ → статус ЧЗ).</summary>
public sealed class AppliedGate
{
    public List<string> Ready { get; set; } = new();
    public List<string> Stuck { get; set; } = new();
    public Dictionary<string, string> StatusByCi { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Статусы кодов в ЧЗ (cises/info): чтение, ожидание «Нанесён» (APPLIED), запись в архив.</summary>
public static class CirculationService
{
    // Порция cises/info и бюджет ожидания «Нанесён».
    private const int ChunkSize = 500;
    private static readonly TimeSpan AppliedBudget = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);
    // Порядок статусов для архива заказа: по нему берётся наименее продвинутый статус его кодов.
    private static readonly string[] StatusOrder = { "EMITTED", "APPLIED", "INTRODUCED" };

    /// <summary>Статусы кодов порциями по 500: короткий КИ → сведения ЧЗ (null — ЧЗ о коде не ответил).</summary>
    public static async Task<Dictionary<string, CisInfo?>> ReadStatusesAsync(TrueApiClient api, AppSettings s,
        List<string> shortCodes, Action<string>? progress, CancellationToken ct)
    {
        var map = new Dictionary<string, CisInfo?>(StringComparer.Ordinal);
        var done = 0;
        var all = shortCodes.Distinct().ToList();
        foreach (var chunk in all.Chunk(ChunkSize))
        {
            foreach (var c in chunk) map[c] = null;
            foreach (var info in await api.CisesInfoAsync(s, chunk.ToList(), ct))
            {
                var key = CisCode.ShortCi(info.RequestedCis ?? info.Cis ?? "");
                if (map.ContainsKey(key)) map[key] = info;
            }
            done += chunk.Length;
            progress?.Invoke($"статусы кодов: {done} из {all.Count}");
        }
        return map;
    }

    /// <summary>Опрос cises/info, пока коды не станут «Нанесён» (APPLIED), но не дольше 20 мин.
    /// Код в ином статусе, чем «Эмитирован» (или без ответа ЧЗ), больше не ждём.</summary>
    public static async Task<AppliedGate> WaitAppliedAsync(TrueApiClient api, AppSettings s,
        List<string> codes, Action<string> progress, CancellationToken ct)
    {
        var gate = new AppliedGate();
        // Короткий КИ → полный код, как его дал СУЗ.
        var byShort = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in codes)
        {
            var k = CisCode.ShortCi(c);
            if (k.Length > 0) byShort.TryAdd(k, c);
        }
        var waiting = byShort.Keys.ToList();
        var started = DateTime.UtcNow;
        while (true)
        {
            var map = await ReadStatusesAsync(api, s, waiting, null, ct);
            var still = new List<string>();
            foreach (var k in waiting)
            {
                var st = (map.GetValueOrDefault(k)?.Status ?? "").ToUpperInvariant();
                if (st.Length > 0) gate.StatusByCi[k] = st;
                if (st == "APPLIED") gate.Ready.Add(byShort[k]);
                else if (st is "" or "EMITTED") still.Add(k);
                else gate.Stuck.Add(byShort[k]);
            }
            waiting = still;
            var elapsed = DateTime.UtcNow - started;
            progress($"«Нанесён»: {gate.Ready.Count} из {byShort.Count}" +
                     (waiting.Count > 0 ? $", ждут {waiting.Count} ({elapsed.TotalMinutes:0} мин)" : ""));
            if (waiting.Count == 0) break;
            if (elapsed >= AppliedBudget)
            {
                gate.Stuck.AddRange(waiting.Select(k => byShort[k]));
                break;
            }
            await Task.Delay(PollInterval, ct);
        }
        return gate;
    }

    /// <summary>Статусы ЧЗ в архив заказов: заказ СУЗ (ownerByCi: короткий КИ → заказ) получает
    /// наименее продвинутый статус своих кодов (EMITTED → APPLIED → INTRODUCED; иной статус — последним).</summary>
    public static void WriteArchiveStatusesFromZendetro(Dictionary<string, string> statusByCi,
        Dictionary<string, string> ownerByCi)
    {
        int Rank(string st) { var i = Array.IndexOf(StatusOrder, st); return i < 0 ? StatusOrder.Length : i; }
        foreach (var order in statusByCi.Where(p => ownerByCi.ContainsKey(p.Key))
                     .GroupBy(p => ownerByCi[p.Key], StringComparer.Ordinal))
        {
            var status = order.Select(p => p.Value).OrderBy(Rank).First();
            OrderArchiveStore.UpdateStatusByOrderId(order.Key, status);
        }
    }
}
