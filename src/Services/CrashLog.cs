/*
 * Appends time-stamped exception records to a UTF-8 file under the user's roaming application data
 * folder, and reads it back either as its last lines or as a count of records. Each record starts
 * with a line beginning with "=====", and Count relies on that marker. All three methods swallow
 * I/O errors, returning nothing, an empty string or zero.
 */
using System;
using System.IO;
using System.Text;

namespace GalviVik.Services;

/// <summary>
/// Журнал необработанных исключений.
/// Путь: %AppData%\GalviVik\crash.log
/// </summary>
public static class CrashLog
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GalviVik", "crash.log");

    public static void Write(string @where, Exception? ex)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            // The folder may not exist before the first write; CreateDirectory does nothing when
            // it already does.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.AppendLine($"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{@where}]");
            sb.AppendLine(ex?.ToString() ?? "(исключение без данных)");
            // A blank line separates one record from the next.
            sb.AppendLine();
            File.AppendAllText(FilePath, sb.ToString(), Encoding.UTF8);
        }
        catch { /* журнал не должен бросать исключений сам */ }
    }

    /// <summary>Последние lines строк журнала, каждая с отступом.</summary>
    public static string Tail(int lines)
    {
        try
        {
            if (!File.Exists(FilePath)) return "";
            var all = File.ReadAllLines(FilePath, Encoding.UTF8);
            // Clamps at zero, so with 100 lines and lines = 20 the loop starts at index 80, and a
            // file shorter than the request is returned whole.
            var start = Math.Max(0, all.Length - lines);
            var sb = new StringBuilder();
            for (int i = start; i < all.Length; i++) sb.AppendLine("  " + all[i]);
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>Число записей в журнале</summary>
    public static int Count()
    {
        try
        {
            if (!File.Exists(FilePath)) return 0;
            int n = 0;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                if (line.StartsWith("=====", StringComparison.Ordinal)) n++;
            return n;
        }
        catch { return 0; }
    }
}
