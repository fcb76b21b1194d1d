using System;
using System.Collections.Generic;
using System.Text;

namespace GalviVik.Services;

/// <summary>
/// Работа с кодом маркировки (КиЗ / Честный ЗНАК).
/// Сканер в режиме GS1 DataMatrix даёт длинную строку
/// AI-сегментов, разделённых символом-сепаратором (GS, ASCII 29).
/// Хранится:
///   • полный код — включая все AI (91/92/93)
///   • короткий КиЗ — обрезан до сепаратора, для сравнения с БД
/// </summary>
public static class CisCode
{
    private const char Gs = (char)29;          // ASCII 29 — Group Separator
    private const string GsEscaped = @"\u001D"; // JSON-escape для GS в строках

    /// <summary>Короткий код КиЗ — всё до первого сепаратора (литерального или экранированного).</summary>
    public static string ShortCi(string fullKm)
    {
        if (string.IsNullOrEmpty(fullKm)) return fullKm;
        int sepIdx    = FirstSeparator(fullKm);                                              // ищем любой AI-сепаратор
        int escapedIdx = fullKm.IndexOf(GsEscaped, StringComparison.Ordinal);                // проверяем экранированный
        // When both forms occur the earlier one wins; when only one occurs Max picks it, since the
        // other is -1.
        int cutIdx = sepIdx >= 0 && escapedIdx >= 0 ? Math.Min(sepIdx, escapedIdx) : Math.Max(sepIdx, escapedIdx);
        // A separator at index 0 gives an empty prefix, so the whole code is returned instead of
        // "".
        if (cutIdx <= 0) return fullKm;
        return fullKm[..cutIdx];
    }

    /// <summary>
    /// GTIN (14 цифр после AI '01') из короткого кода, либо пустая строка.
    /// </summary>
    public static string Gtin(string fullKm)
    {
        var ci = ShortCi(fullKm).Trim();
        // Two AI digits plus 14 GTIN digits: for "0104601234567890..." the GTIN is
        // "04601234567890".
        if (ci.Length < 16) return "";                  // 01 + 14 цифр минимум
        if (!ci.StartsWith("01", StringComparison.Ordinal)) return "";
        var gtin = ci.Substring(2, 14);
        foreach (var c in gtin) if (c is < '0' or > '9') return "";
        return gtin;
    }

    /// <summary>Содержит ли код криптоподпись (AI 91/92/93 за сепаратором).</summary>
    public static bool HasCrypto(string fullKm)
    {
        if (string.IsNullOrEmpty(fullKm)) return false;
        // Strictly greater than zero: a separator at the very start does not count as a crypto
        // tail.
        return FirstSeparator(fullKm) > 0;
    }

    /// <summary>
    /// Символ-сепаратор AI в сканированной строке КиЗ:
    /// GS (ASCII 29), любой символ выше '~' и управляющие символы,
    /// кроме табуляции и перевода строки.
    /// </summary>
    private static bool IsSeparator(char c)
        => c == Gs || c > '~' || (c < ' ' && c != '\t' && c != '\n' && c != '\r');

    private static int FirstSeparator(string s)
    {
        for (int i = 0; i < s.Length; i++) if (IsSeparator(s[i])) return i;
        return -1;
    }

    /// <summary>КиЗ завершается сепаратором.</summary>
    public static bool EndsWithSeparator(string s)
        => !string.IsNullOrEmpty(s) && IsSeparator(s[^1]);

    // ── Длины AI-сегментов ──────────────────────────────────────────

    /// <summary>
    /// Длины сегментов КиЗ перед каждым сепаратором, через «;».
    /// Экранированный «\u001D» считается одним сепаратором.
    /// Сепаратор в начале сегмента — пустая строка.
    /// </summary>
    public static string GsSegments(string km)
    {
        var value = (km ?? "").Trim();
        if (value.Length == 0) return "";
        // Escaped GS is collapsed to one char first so it counts as one separator, not six
        // characters.
        string unified = value.Replace(GsEscaped, "\u001D", StringComparison.Ordinal);
        var list = new List<string>();
        var start = 0;
        for (var i = 0; i < unified.Length; i++)
        {
            if (IsSeparator(unified[i]))
            {
                var len = i - start;
                // Two adjacent separators or a leading one make the whole result empty, not a
                // partial list.
                if (len <= 0) return "";          // пустой сегмент — сломанный КиЗ
                list.Add(len.ToString());
                start = i + 1;
            }
        }
        // Text after the last separator is not recorded; "AAA<GS>BB" yields "3", and InsertGs puts
        // the rest after the last cut.
        return list.Count == 0 ? "" : string.Join(";", list);
    }

    /// <summary>Разложить «31;6» обратно в длины сегментов.</summary>
    public static List<int> ParseSegments(string? segments)
    {
        var result = new List<int>();
        if (string.IsNullOrWhiteSpace(segments)) return result;
        foreach (var part in segments.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // One bad or non-positive part discards all lengths, so InsertGs then leaves the code
            // unchanged.
            if (!int.TryParse(part.Trim(), out var len) || len <= 0) return new List<int>();
            result.Add(len);
        }
        return result;
    }

    /// <summary>КиЗ содержит литеральный сепаратор.</summary>
    public static bool HasAnySeparator(string? s)
        => !string.IsNullOrEmpty(s) && FirstSeparator(s) >= 0;

    /// <summary>КиЗ содержит экранированный GS («\u001D»).</summary>
    public static bool HasEscapedSeparator(string? s)
        => !string.IsNullOrEmpty(s) && s.IndexOf(GsEscaped, StringComparison.Ordinal) >= 0;

    /// <summary>
    /// Вставить GS в КиЗ по длинам сегментов.
    /// Код без изменений, если сепаратор уже есть (литеральный или экранированный),
    /// код не начинается с «01», длины не заданы или не помещаются в код.
    /// </summary>
    public static string InsertGs(string? km, string? segments)
    {
        var value = (km ?? "").Trim();
        if (value.Length == 0) return value;
        // Never insert into a code that already has separators, or the same code would be split
        // twice.
        if (FirstSeparator(value) >= 0) return value;         // сепаратор уже есть
        if (value.IndexOf(GsEscaped, StringComparison.Ordinal) >= 0) return value;
        if (!value.StartsWith("01", StringComparison.Ordinal)) return value;
        var lens = ParseSegments(segments);
        if (lens.Count == 0) return value;

        var sb = new StringBuilder(value.Length + lens.Count);
        int cut = 0, prev = 0;
        foreach (var len in lens)
        {
            cut += len;
            // Lengths add up to absolute cut points; a cut at or past the end would leave an empty
            // tail, so the code is kept as is.
            if (cut <= 0 || cut >= value.Length) return value;
            sb.Append(value, prev, cut - prev);
            sb.Append(Gs);
            prev = cut;
        }
        sb.Append(value, prev, value.Length - prev);
        return sb.ToString();
    }

    /// <summary>
    /// Нормализация сканированной строки:
    /// при cut — вставить GS по сегментам,
    /// затем привести сепараторы к одной форме — GsEscaped.
    /// </summary>
    public static string NormalizeScanned(string? text, bool cut, string? segments)
    {
        var s = text ?? "";
        // InsertGs trims, but when cut is false the text goes to EscapeGs untrimmed.
        if (cut) s = CisCode.InsertGs(s, segments);
        return EscapeGs(s);
    }

    /// <summary>
    /// Длина кода в символах: каждый GS = 1 символ,
    /// даже если в строке он записан как 6-символьный «\u001D».
    /// </summary>
    public static int CodeLen(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int n = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 5 < s.Length && string.Compare(s, i, GsEscaped, 0, 6, StringComparison.OrdinalIgnoreCase) == 0)
            { i += 5; n++; }
            else n++;
        }
        return n;
    }

    /// <summary>
    /// Есть ли в строке кириллица — признак ошибки ввода/раскладки.
    /// </summary>
    public static bool HasCyrillic(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var ch in s!)
            if ((ch >= '\u0400' && ch <= '\u04FF') || (ch >= '\u0500' && ch <= '\u052F')) return true;
        return false;
    }

    /// <summary>
    /// Нормализация полного кода ЧЗ: экранированный и любой другой
    /// символ-разделитель AI → один литеральный GS; разделители в начале
    /// и в конце отбрасываются.
    /// </summary>
    public static string FullKm(string? km)
    {
        if (string.IsNullOrEmpty(km)) return km ?? "";
        // Escaped separators are turned literal first so both forms go through the one collapse
        // loop below.
        var s = km!.IndexOf(GsEscaped, StringComparison.Ordinal) >= 0
            ? km.Replace(GsEscaped, $"{Gs}", StringComparison.Ordinal) : km;
        if (FirstSeparator(s) < 0) return s;              // сепараторов нет — как есть
        var sb = new StringBuilder(s.Length);
        var pend = false;                                  // был ли сепаратор перед символом
        foreach (var ch in s)
        {
            // A run of separators gives one GS; leading ones are dropped because sb is still
            // empty, trailing ones because no character follows.
            if (IsSeparator(ch)) { pend = true; continue; }
            if (pend && sb.Length > 0) sb.Append(Gs);
            pend = false;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Алиас FullKm.</summary>
    public static string ToWbFormat(string? km) => FullKm(km);

    /// <summary>Любые литеральные разделители AI → экранированный «\u001D»;
    /// разделители в начале и в конце отбрасываются.</summary>
    public static string EscapeGs(string? km)
    {
        if (string.IsNullOrEmpty(km)) return km ?? "";
        // Without separators the input is returned as it is, escaped forms included.
        if (FirstSeparator(km) < 0) return km!;
        var sb = new StringBuilder(km!.Length + 8);
        var pend = false;
        foreach (var ch in km)
        {
            if (IsSeparator(ch)) { pend = true; continue; }
            if (pend && sb.Length > 0) sb.Append(GsEscaped);
            pend = false;
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
