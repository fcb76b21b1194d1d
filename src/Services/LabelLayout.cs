using GalviVik.Models;

namespace GalviVik.Services;

/// <summary>
/// Геометрия этикетки и параметры печати: размер в мм (из «Размер этикетки»),
/// плотность, скорость, модуль DataMatrix в точках, печать через драйвер.
/// Размер в точках считается для термопринтера 203 dpi (8 точек на мм).
/// </summary>
public sealed class LabelLayout
{
    public const int Dpi = 203;

    public int WidthMm { get; set; } = 58;
    public int HeightMm { get; set; } = 40;
    public int Module { get; set; } = 4;      // размер модуля DataMatrix, точек
    public int Density { get; set; } = 10;    // плотность печати
    public int Speed { get; set; } = 3;       // скорость печати
    public bool ViaDriver { get; set; }       // картинкой через драйвер вместо команд принтера

    /// <summary>Ширина в точках принтера: мм × dpi / 25,4.</summary>
    public int WidthPx => (int)Math.Round(WidthMm * Dpi / 25.4);
    /// <summary>Высота в точках принтера.</summary>
    public int HeightPx => (int)Math.Round(HeightMm * Dpi / 25.4);

    /// <summary>Макет из настроек: размер этикетки, модуль, плотность, скорость, печать через драйвер.</summary>
    public static LabelLayout From(AppSettings s)
    {
        var (w, h) = s.ParseLabelSize();
        return new LabelLayout { WidthMm = w, HeightMm = h, Module = s.LabelModule, Density = s.PrintDensity,
            Speed = s.PrintSpeed, ViaDriver = s.LabelPrintViaDriver };
    }
}
