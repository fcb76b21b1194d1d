/*
 * Appends one row per logged operation to a history table in the SQLite file shared with the order
 * archive, creating the table on first use. Any error inside is logged as a warning and the call
 * returns normally.
 */
using Microsoft.Data.Sqlite;

namespace GalviVik.Services;

/// <summary>Журнал операций (заказ, коды, печать) в history.db рядом с архивом.</summary>
public static class HistoryStore
{
    public static void Add(string kind, string gtin, string name, int qty, string? orderId, string? blockId,
        string? docId, string? reportId, string status, string? note = null)
    {
        try
        {
            // Each call opens and disposes its own connection; nothing stays open between calls.
            using var cn = new SqliteConnection("Data Source=" + OrderArchiveStore.DatabasePath);
            cn.Open();
            using var c = cn.CreateCommand();
            // Create and insert run as two statements of one command, so the first write to a new
            // file creates the table.
            c.CommandText =
                "CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT NOT NULL, kind TEXT, " +
                "gtin TEXT, name TEXT, qty INTEGER, order_id TEXT, block_id TEXT, doc_id TEXT, report_id TEXT, status TEXT, note TEXT);" +
                "INSERT INTO history(ts,kind,gtin,name,qty,order_id,block_id,doc_id,report_id,status,note) " +
                "VALUES($ts,$k,$g,$n,$q,$o,$b,$d,$r,$s,$note);";
            // Local time in a fixed format that sorts as text in time order.
            c.Parameters.AddWithValue("$ts", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            c.Parameters.AddWithValue("$k", kind);
            c.Parameters.AddWithValue("$g", gtin);
            c.Parameters.AddWithValue("$n", name);
            c.Parameters.AddWithValue("$q", qty);
            // Absent optional values are stored as NULL rather than as empty text.
            c.Parameters.AddWithValue("$o", (object?)orderId ?? DBNull.Value);
            c.Parameters.AddWithValue("$b", (object?)blockId ?? DBNull.Value);
            c.Parameters.AddWithValue("$d", (object?)docId ?? DBNull.Value);
            c.Parameters.AddWithValue("$r", (object?)reportId ?? DBNull.Value);
            c.Parameters.AddWithValue("$s", status);
            c.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
            c.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("Журнал операций: запись не добавлена (" + ex.Message + ")"); }
    }
}
