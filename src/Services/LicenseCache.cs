using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalviVik.Services;

/// <summary>
/// Последний ответ сервера лицензий с полным доступом (license.json в AppPaths.DataDir). Пока
/// сервер недоступен, программа держится за него — но только для того же кабинета (sid) и только
/// до paid_until/trial_until из этого ответа. Ответ без полного доступа кэш стирает. Запись подписана
/// (HMAC от полей, ключ — этот компьютер, пользователь и кабинет): правленый или чужой файл не действует.
/// </summary>
public static class LicenseCache
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "license.json");

    private static string Sign(string sid, string status, string trial, string paid) =>
        Convert.ToHexString(HMACSHA256.HashData(
            SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|" + sid)),
            Encoding.UTF8.GetBytes(status + "|" + trial + "|" + paid)));

    /// <summary>Ответ действует сейчас: полный доступ и срок (оплата или триал) ещё не вышел.</summary>
    public static bool Valid(LicenseInfo info, DateTimeOffset now) =>
        info.FullAccess && Math.Max(info.PaidUntil, info.TrialUntil) > now.ToUnixTimeSeconds();

    /// <summary>Запомнить ответ с полным доступом; иной ответ сервера стирает запомненный.</summary>
    public static void Store(string sid, LicenseInfo info)
    {
        try
        {
            if (!info.FullAccess) { File.Delete(FilePath); return; }
            var d = new Dictionary<string, string>
            {
                ["sid"] = sid,
                ["status"] = info.Status,
                ["trial_until"] = info.TrialUntil.ToString(CultureInfo.InvariantCulture),
                ["paid_until"] = info.PaidUntil.ToString(CultureInfo.InvariantCulture),
            };
            d["sig"] = Sign(sid, d["status"], d["trial_until"], d["paid_until"]);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(d, LicenseJsonContext.Default.DictionaryStringString));
        }
        catch (Exception ex) { Logger.Warn("Лицензия: ответ сервера не сохранён — " + ex.Message); }
    }

    /// <summary>Запомненный ответ этого кабинета, если он ещё действует; иначе null.</summary>
    public static LicenseInfo? Load(string sid, DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var d = JsonSerializer.Deserialize(File.ReadAllText(FilePath), LicenseJsonContext.Default.DictionaryStringString);
            if (d == null || d.GetValueOrDefault("sid") != sid) return null;
            if (d.GetValueOrDefault("sig") != Sign(sid, d.GetValueOrDefault("status", ""), d.GetValueOrDefault("trial_until", ""),
                    d.GetValueOrDefault("paid_until", ""))) return null;
            var info = new LicenseInfo
            {
                Status = d.GetValueOrDefault("status", ""),
                TrialUntil = double.TryParse(d.GetValueOrDefault("trial_until"), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : 0,
                PaidUntil = double.TryParse(d.GetValueOrDefault("paid_until"), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0,
            };
            return Valid(info, now) ? info : null;
        }
        catch (Exception ex)
        {
            Logger.Warn("Лицензия: сохранённый ответ не прочитан — " + ex.Message);
            return null;
        }
    }
}
