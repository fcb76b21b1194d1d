/*
 * Holds fixed data for the main window as static members shared by every instance: document-type
 * choices, lists of button names and operation labels, two sync cooldown spans and colour brushes.
 */
namespace GalviVik
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>
        /// Unlike the other fields this one is neither readonly nor private, so other code in the
        /// assembly can change it at run time; it starts as true.
        /// </summary>
        internal static bool ForceMaximized = true;
        /// <summary>
        /// Each entry pairs an upper-case code with a Russian title; the field is readonly, but the
        /// list's contents can still change.
        /// </summary>
        private static readonly System.Collections.Generic.List<GalviVik.Models.DocTypeOption> DocTypes = new System.Collections.Generic.List<GalviVik.Models.DocTypeOption>
        {
            new GalviVik.Models.DocTypeOption { Code = "CONFORMITY_DECLARATION", Title = "Декларация соответствия" },
            new GalviVik.Models.DocTypeOption { Code = "CONFORMITY_CERTIFICATE", Title = "Сертификат соответствия" },
            new GalviVik.Models.DocTypeOption { Code = "STATE_REGISTRATION_CERTIFICATE", Title = "Свидетельство о госрегистрации" }
        };
        /// <summary>
        /// Six button names; every name in GateButtons below also appears here.
        /// </summary>
        private static readonly string[] BusyButtons = new string[]{"BtnOrderRun", "BtnPrintLabels", "BtnArchiveIntroduce", "BtnArchivePrint", "BtnArchiveTidy", "BtnFbsRunCycle"};
        /// <summary>
        /// Four operation labels, written in Russian.
        /// </summary>
        private static readonly string[] PowerOffUnsafe = new string[]{"пакетный цикл", "ввод из архива", "полный цикл FBS", "подгрузка КИЗ"};
        /// <summary>
        /// Forty-five seconds, against ten for the view sync below.
        /// </summary>
        private static readonly System.TimeSpan FbsEnterSyncCooldown = System.TimeSpan.FromSeconds(45);
        private static readonly System.TimeSpan FbsViewSyncCooldown = System.TimeSpan.FromSeconds(10);
        /// <summary>
        /// Colours are opaque ARGB hex strings, parsed once when the type is initialised.
        /// </summary>
        private static readonly Avalonia.Media.IBrush StatGrey = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF8A8A8A"));
        private static readonly Avalonia.Media.IBrush StatGreen = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF0A8F2C"));
        /// <summary>
        /// A four-name subset of BusyButtons that leaves out the archive print and tidy buttons.
        /// </summary>
        private static readonly string[] GateButtons = new string[]{"BtnOrderRun", "BtnPrintLabels", "BtnArchiveIntroduce", "BtnFbsRunCycle"};
        private static readonly Avalonia.Media.IBrush LicNormal = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF333333"));
        private static readonly Avalonia.Media.IBrush LicRed = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FFB00020"));
        private static readonly Avalonia.Media.IBrush LicGreen = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#FF1B9E3E"));
    }
}
