using GalviVik.Models;

namespace GalviVik.Services;

public static class FbsPipeline
{
    /// <summary>Токен WB: активного кабинета, иначе из настроек; вторым — откуда он взят.</summary>
    public static (string Token, string Source) ResolveWbToken(AppSettings s)
    {
        var cab = Cabinets.Active(s);
        var t = (cab?.WbToken ?? "").Trim();
        if (t.Length > 0) return (t, $"кабинет «{cab!.Name}»");
        t = (s.WbToken ?? "").Trim();
        return t.Length > 0 ? (t, "настройки") : ("", "");
    }
}
