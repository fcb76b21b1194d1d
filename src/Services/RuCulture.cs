/*
 * Makes ru-RU the culture and UI culture of the current thread and the default for threads started
 * afterwards.
 */
using System.Globalization;

namespace GalviVik.Services;

public static class RuCulture
{
    public static void Install()
    {
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        CultureInfo.DefaultThreadCurrentCulture = ru;
        CultureInfo.DefaultThreadCurrentUICulture = ru;
        CultureInfo.CurrentCulture = ru;
        CultureInfo.CurrentUICulture = ru;
    }
}
