/*
 * Collects warnings, errors and summary lines from Logger into an in-memory queue capped at
 * MaxQueue entries, and sends them to the license server's /api/log endpoint in batches. The queue
 * is mirrored to a JSON-lines file, so unsent entries survive going offline and restarting; the
 * file is reloaded at start and put ahead of new entries. Start binds the cabinet sid, enables
 * capture through _started, and runs FlushAsync immediately and then every minute. Queue access is
 * serialized by Gate, and _busy lets only one flush run at a time. Every failure is swallowed.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalviVik.Models;

namespace GalviVik.Services;

// Удалённый журнал: предупреждения, ошибки и сводки Logger уходят
// на сервер лицензий. Очередь живёт в памяти и на диске (переживает
// оффлайн и перезапуск), отправка одним обработчиком.
// Любая ошибка = молча: журнал не должен ронять работу.
public static class LogUploader
{
    /// <summary>
    /// Guards Queue. The queue is read and changed under this lock, while the network send and file
    /// writes happen on snapshots taken outside it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<LogEntry> Queue = new();
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };
    private static string _sid = "";
    private static string _name = "";

    // Исход последней попытки: "" = успех, иначе причина от сервера
    public static string LastResult { get; private set; } = "";

    /// <summary>
    /// With a cap of 400 and batches of 200, a full queue is drained in two requests. Texts are cut
    /// to 1900 characters; summaries add their "СВОДКА: " prefix after that cut.
    /// </summary>
    private const int MaxQueue = 400;
    private const int BatchSize = 200;
    private const int MaxText = 1900;

    /// <summary>
    /// Read on each access; a non-empty environment override replaces the default file under
    /// ApplicationData.
    /// </summary>
    private static string QueuePath
    {
        get
        {
            var o = Environment.GetEnvironmentVariable("ZENDETRO_LOG_QUEUE");
            return o is { Length: > 0 } ? o : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GalviVik", "log-queue.jsonl");
        }
    }

    /// <summary>
    /// _started switches capture on, and it is set by Start or StartForTest. _busy is 0 or 1 and
    /// changed only through Interlocked. _timer holds the periodic flush.
    /// </summary>
    private static bool _started;
    private static int _busy;
    private static Timer? _timer;

    /// <summary>
    /// Reports Major.Minor.Build, dropping the revision, or "" if the version cannot be read.
    /// </summary>
    public static string AppVersion
    {
        get
        {
            try
            {
                var v = typeof(LogUploader).Assembly.GetName().Version;
                return v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Removes the substring "Microsoft " wherever it appears in the OS description.
    /// </summary>
    public static string OsName
    {
        get
        {
            try
            {
                return System.Runtime.InteropServices.RuntimeInformation.OSDescription
                    .Replace("Microsoft ", "").Trim();
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Does nothing when licensing is disabled. BindCabinet runs before the _started check, so a
    /// repeated call rebinds the sid even though the queue is loaded and the timer created only on
    /// the first call.
    /// </summary>
    public static void Start(AppSettings settings)
    {
        try
        {
            if (!LicenseClient.Enabled)
                return;
            BindCabinet(settings);
            if (_started)
                return;
            _started = true;
            LoadQueueFromDisk();
            Summary("кабинет «" + _name + "», ИНН "
                    + (settings?.ParticipantInn ?? "").Trim());
            // Under this variable the queue is still loaded and filled, but nothing is sent over
            // the network.
            if (Environment.GetEnvironmentVariable("ZENDETRO_LOG_NOFLUSH") == "1")
                return;
            _ = Task.Run(() => FlushAsync());
            // The first tick comes one minute after start, following the immediate flush above.
            // Overlapping ticks are turned away by the _busy check in FlushAsync.
            _timer = new Timer(_ => _ = Task.Run(() => FlushAsync()),
                null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing active cabinet name falls back to "кабинет". The sid comes from
    /// LicenseClient.CabinetSid, so the log batches carry the same identifier as the license
    /// requests.
    /// </summary>
    public static void BindCabinet(AppSettings? settings)
    {
        try
        {
            if (settings == null)
                return;
            var inn = (settings.ParticipantInn ?? "").Trim();
            var name = (Cabinets.Active(settings)?.Name ?? "").Trim();
            if (name.Length == 0)
                name = "кабинет";
            _sid = LicenseClient.CabinetSid(name, inn);
            _name = name;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike Start, this skips the Enabled check, the startup summary and any flushing, so tests
    /// can inspect the queue without network traffic.
    /// </summary>
    internal static void StartForTest(AppSettings settings)
    {
        try
        {
            BindCabinet(settings);
            _started = true;
            LoadQueueFromDisk();
        }
        catch
        {
        }
    }

    public static void Capture(string level, string text)
    {
        try
        {
            if (!_started)
                return;
            // Matches Logger's padded level tags exactly. " OK " and "INFO" both map to "info".
            var kind = level switch
            {
                "ERR " => "error",
                "WARN" => "warn",
                _ => "info",
            };
            // Info-level lines are kept only when the message begins with "СВОДКА", so plain info
            // and OK messages are never queued.
            if (kind == "info" && !text.StartsWith("СВОДКА", StringComparison.Ordinal))
                return; // только предупреждения, ошибки и итоги
            var e = new LogEntry
            {
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                Level = kind,
                Ver = AppVersion,
                Os = OsName,
                Kind = kind,
                Text = text.Length > MaxText ? text[..MaxText] : text,
            };
            lock (Gate)
            {
                Queue.Add(e);
                // When the cap is exceeded, the oldest entries are dropped from the front.
                if (Queue.Count > MaxQueue)
                    Queue.RemoveRange(0, Queue.Count - MaxQueue);
            }
        }
        catch
        {
        }
    }

    public static void Summary(string text)
    {
        try
        {
            if (!_started)
                return;
            // Bypasses the level filter in Capture and always queues, adding the prefix that marks
            // the entry as a summary.
            var e = new LogEntry
            {
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                Level = "summary",
                Ver = AppVersion,
                Os = OsName,
                Kind = "summary",
                Text = "СВОДКА: " + (text.Length > MaxText ? text[..MaxText] : text),
            };
            lock (Gate)
            {
                Queue.Add(e);
                if (Queue.Count > MaxQueue)
                    Queue.RemoveRange(0, Queue.Count - MaxQueue);
            }
        }
        catch
        {
        }
    }

    // Отправить всю очередь пачками. Если очередь пуста: быстрый выход
    public static async Task<int> FlushAsync(CancellationToken ct = default)
    {
        // A second caller arriving while a flush runs gets 0 at once; the flag is reset in
        // finally.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            return 0;
        try
        {
            // Without a bound cabinet nothing is sent, but finally still rewrites the queue file.
            if (_sid.Length == 0)
                return 0;
            var sent = 0;
            while (true)
            {
                List<LogEntry> batch;
                lock (Gate)
                {
                    if (Queue.Count == 0)
                        break;
                    // Takes up to BatchSize entries from the front, the oldest first, copied so
                    // the send can run without holding the lock.
                    var n = Math.Min(BatchSize, Queue.Count);
                    batch = Queue.GetRange(0, n);
                }
                // The first failed batch ends the loop, so later batches wait for the next flush
                // instead of being tried against a server that is failing.
                if (!await SendAsync(batch, ct))
                    break; // не ушло: остаётся в очереди и на диске
                // Only the entries sent are removed: the cap may already have trimmed some of them
                // from the front while the batch was on its way.
                lock (Gate)
                    Queue.RemoveAll(batch.Contains);
                sent += batch.Count;
            }
            if (sent > 0)
                SaveQueueToDisk();
            return sent;
        }
        catch
        {
            return 0;
        }
        finally
        {
            // Runs on every exit path, so the file matches the queue after each flush, whatever
            // its outcome.
            SaveQueueToDisk();
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    /// <summary>
    /// Reports success only when the reply is JSON with "ok": true. An "error" property updates
    /// LastResult; other failures leave it as it was.
    /// </summary>
    private static async Task<bool> SendAsync(List<LogEntry> batch, CancellationToken ct)
    {
        try
        {
            var body = JsonSerializer.Serialize(
                new LogBatch { Sid = _sid, Name = _name, Entries = batch },
                LogUploadJsonContext.Default.LogBatch);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(LicenseClient.ServerAddress + "/api/log", content, ct);
            var s = await resp.Content.ReadAsStringAsync(ct);
            try
            {
                using var doc = JsonDocument.Parse(s);
                if (doc.RootElement.TryGetProperty("ok", out var ok)
                    && ok.ValueKind == JsonValueKind.True)
                {
                    LastResult = "";
                    return true;
                }
                if (doc.RootElement.TryGetProperty("error", out var er))
                    LastResult = er.GetString() ?? "";
                return false;
            }
            catch
            {
                return false;
            }
        }
        catch
        {
            return false;
        }
    }

    private static void LoadQueueFromDisk()
    {
        try
        {
            // Blank lines and lines that fail to parse are skipped one by one, so a single damaged
            // line does not lose the rest of the file.
            if (!File.Exists(QueuePath))
                return;
            var lines = File.ReadAllLines(QueuePath);
            var loaded = new List<LogEntry>();
            foreach (var line in lines)
            {
                if (line.Length == 0)
                    continue;
                try
                {
                    var e = JsonSerializer.Deserialize(line, LogUploadJsonContext.Default.LogEntry);
                    if (e != null)
                        loaded.Add(e);
                }
                catch
                {
                }
            }
            lock (Gate)
            {
                // Очередь с прошлого запуска: вернуть в
                // НАЧАЛО новой, чтобы она ушла первой
                Queue.InsertRange(0, loaded);
                // The trim removes from the front, which is where the reloaded entries sit, so
                // when the limit is hit the oldest saved entries are the first to go.
                if (Queue.Count > MaxQueue)
                    Queue.RemoveRange(0, Queue.Count - MaxQueue);
            }
            // This info line does not start with "СВОДКА", so Capture drops it and it does not
            // re-enter the queue.
            Logger.Info($"Журнал на сервер: поднято из очереди {loaded.Count} записей после перезапуска.");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Takes a snapshot under the lock and writes the file outside it. An empty queue deletes the
    /// file instead, and a non-empty one overwrites it in full, one JSON object per line.
    /// </summary>
    private static void SaveQueueToDisk()
    {
        try
        {
            List<LogEntry> snap;
            lock (Gate)
                snap = new List<LogEntry>(Queue);
            var dir = Path.GetDirectoryName(QueuePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            if (snap.Count == 0)
            {
                if (File.Exists(QueuePath))
                    File.Delete(QueuePath);
                return;
            }
            // Без BOM: первая строка не должна мусориться невидимым U+FEFF
            using var sw = new StreamWriter(QueuePath, false, new UTF8Encoding(false));
            foreach (var e in snap)
            {
                sw.WriteLine(JsonSerializer.Serialize(e, LogUploadJsonContext.Default.LogEntry));
            }
        }
        catch
        {
        }
    }

    // Тесты: состояние очереди и принудительное сохранение
    public static int QueuedForTest
    {
        get
        {
            lock (Gate)
                return Queue.Count;
        }
    }

    public static void FlushToDiskForTest()
        => SaveQueueToDisk();
}

// Одна запись журнала
public sealed class LogEntry
{
    /// <summary>
    /// Serialized by LogUploadJsonContext with snake_case names, for example Ts becomes "ts"; the
    /// same form is used in the queue file and in the request body.
    /// </summary>
    public double Ts { get; set; }
    public string Level { get; set; } = "info";
    public string Ver { get; set; } = "";
    public string Os { get; set; } = "";
    public string Stage { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
}

// Тело POST /api/log: идентификатор кабинета (как в лицензии) и пачка
public sealed class LogBatch
{
    /// <summary>
    /// Sid and Name are taken from the fields set by BindCabinet at the moment of sending.
    /// </summary>
    public string Sid { get; set; } = "";
    public string Name { get; set; } = "";
    public List<LogEntry> Entries { get; set; } = new();
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(LogBatch))]
[JsonSerializable(typeof(LogEntry))]
public partial class LogUploadJsonContext : JsonSerializerContext
{
}
