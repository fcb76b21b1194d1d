/*
 * Writes each message, tagged with a local-time timestamp and a four-character level, to the
 * console, an optional Sink callback and a log file under ApplicationData, then passes the raw
 * message to LogUploader. When the file grows past about 2 MB it is moved to a ".1" copy before
 * the next append; file errors are ignored.
 */
namespace GalviVik.Services;

public static class Logger
{
    private static readonly object Gate = new();

    // %AppData%\GalviVik\log.txt
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GalviVik",
        "log.txt");

    /// <summary>
    /// Optional extra receiver of each formatted line; it is called on the thread that logs.
    /// </summary>
    public static Action<string>? Sink { get; set; }

    public static void Info(string msg) => Write("INFO", msg);
    public static void Ok(string msg) => Write(" OK ", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Err(string msg) => Write("ERR ", msg);

    private static void Write(string level, string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {level}  {msg}";
        Console.WriteLine(line);
        Sink?.Invoke(line);
        TryAppendFile(line);
        // The uploader gets the bare level tag and message without the timestamp; it decides on
        // its own whether to queue the message.
        LogUploader.Capture(level, msg);
    }

    private static void TryAppendFile(string line)
    {
        try
        {
            // Serializes the size check, rotation and append, so that concurrent writers do not
            // interleave or rotate twice.
            lock (Gate)
            {
                var dir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // простая ротация: при превышении ~2 MB переименовываем в log.1
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 2_000_000)
                    File.Move(LogPath, LogPath + ".1", overwrite: true);
                // The file is opened and closed on every line, so no handle stays open between
                // writes.
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // логирование не должно ронять приложение
        }
    }
}
