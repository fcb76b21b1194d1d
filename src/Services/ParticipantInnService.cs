using GalviVik.Api;
using GalviVik.Models;
using System.Security.Cryptography;
using System.Text;

namespace GalviVik.Services;

/// <summary>
/// ИНН участника оборота. Кабинет WB знает свой ИНН — им программа и пользуется.
/// Кэшируется вместе с кабинетом: сменился токен кабинета — ИНН с ним.
/// </summary>
public static class ParticipantInnService
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Тянет ИНН из WB прямо сейчас — ВСЕГДА, даже когда уже есть сохранённый.
    /// </summary>
    public static async Task<string> FetchFromWbAsync(AppSettings s, CancellationToken ct = default)
    {
        var (token, source) = FbsPipeline.ResolveWbToken(s);
        if (token.Length == 0) { Logger.Warn("ИНН участника: токен WB не задан — взять его неоткуда."); return ""; }
        // Every failure, including a cancelled request, comes back as "" rather than an exception.
        try
        {
            var (name, inn) = await WbClient.SellerInfoAsync(token, ct);
            inn = (inn ?? "").Trim();
            if (inn.Length == 0)
            {
                Logger.Warn($"ИНН участника: WB не отдал ИНН (кабинет «{name}», токен из «{source}»).");
                return "";
            }
            return inn;
        }
        catch (Exception ex)
        {
            Logger.Warn("ИНН участника: WB не ответил — " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// The print is the first 16 lowercase hex characters of the token's SHA-256, enough to tell
    /// whether a token changed.
    /// </summary>
    public static string TokenPrintOf(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""))).Substring(0, 16).ToLowerInvariant();

    /// <summary>
    /// Сверяет ИНН с кабинетом по ОТПЕЧАТКУ ТОКЕНА: тот же отпечаток и ИНН уже
    /// известен — больше не тянем. Сменился токен — ИНН тянется заново.
    /// </summary>
    public static async Task<bool> SyncAsync(AppSettings s, CancellationToken ct = default)
    {
        var (token, source) = FbsPipeline.ResolveWbToken(s);
        if (token.Length == 0) { Logger.Warn("ИНН участника: токен WB не задан — сверить его не с чем."); return false; }
        var print = TokenPrintOf(token);
        var cab = Cabinets.Active(s);
        var storedPrint = (cab?.WbTokenPrint ?? "").Trim();
        // Gate serialises SyncAsync and EnsureAsync, so concurrent callers never fetch and save at
        // the same time.
        await Gate.WaitAsync(ct);
        try
        {
            // The fetch is skipped only when the token print matches the stored one and the INN is
            // non-empty. A new token forces a refetch even if an INN is already known.
            if (storedPrint == print && (s.ParticipantInn ?? "").Trim().Length > 0) return true;
            var inn = await FetchFromWbAsync(s, ct);
            // A failed fetch leaves the stored INN and print untouched, so the next call tries
            // again.
            if (inn.Length == 0) return false;
            var was = (s.ParticipantInn ?? "").Trim();
            if (was.Length > 0 && !string.Equals(was, inn, StringComparison.Ordinal))
                Logger.Warn($"ИНН участника: токен кабинета сменился — было {was}, стало {inn} (кабинет «{cab?.Name}», токен из «{source}»).");
            s.ParticipantInn = inn;
            if (cab != null) { cab.ParticipantInn = inn; cab.WbTokenPrint = print; }
            AppData.Save(s);
            Logger.Ok($"ИНН участника оборота взят из кабинета WB: {inn} (кабинет «{cab?.Name}»).");
            return true;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Есть ИНН — отдаём сразу. Нет — берём из кабинета WB, кладём в
    /// настройки и запоминаем за кабинетом: дальше уже не спрашиваем.
    /// </summary>
    public static async Task<bool> EnsureAsync(AppSettings s, CancellationToken ct = default)
    {
        // This is a lock-free fast path for the common case where the INN is already set.
        if ((s.ParticipantInn ?? "").Trim().Length > 0) return true;
        await Gate.WaitAsync(ct);
        try
        {
            // This re-check is needed because another caller may have filled the INN while this
            // one waited on the gate.
            if ((s.ParticipantInn ?? "").Trim().Length > 0) return true;
            var inn = await FetchFromWbAsync(s, ct);
            if (inn.Length == 0) return false;
            s.ParticipantInn = inn;
            var cab = Cabinets.Active(s);
            // No token print is recorded here, so a later SyncAsync with an empty stored print
            // fetches once more.
            if (cab != null) cab.ParticipantInn = inn;
            AppData.Save(s);
            Logger.Ok("ИНН участника оборота взят из кабинета WB: " + inn);
            return true;
        }
        finally { Gate.Release(); }
    }
}
