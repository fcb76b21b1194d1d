/*
 * Keeps an archive of order emissions in a SQLite file under the data directory, one row per saved
 * emission with its codes held as a JSON array string. Every public method opens its own
 * connection through Open, which creates the directory, the table and the three later columns when
 * missing, so no setup call is needed before first use. Every public method catches all exceptions
 * and only logs a warning, so on failure callers get an empty or partial list, null, or nothing at
 * all. Codes pass through a small hand-written JSON encoder and a lenient parser built to read
 * back its output.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GalviVik.Services;

/// <summary>
/// SQLite-архив заказов/эмиссий.
/// </summary>
public static class OrderArchiveStore
{
    /// <summary>
    /// Read on every access, so the folder from AppPaths is looked up afresh for each connection.
    /// </summary>
    private static string Dir => AppPaths.DataDir;
    private static string DbPath => System.IO.Path.Combine(Dir, "history.db");
    public static string DatabasePath => DbPath;

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. Each call reruns the
    /// CREATE TABLE IF NOT EXISTS and the column checks, so any method can be the first one used on
    /// a fresh or older file.
    /// </summary>
    private static SqliteConnection Open()
    {
        System.IO.Directory.CreateDirectory(Dir);
        var cn = new SqliteConnection("Data Source=" + DbPath);
        try
        {
            cn.Open();
            using var c = cn.CreateCommand();
            c.CommandText =
                "CREATE TABLE IF NOT EXISTS order_archive (" +
                "id INTEGER PRIMARY KEY AUTOINCREMENT," +
                "ts TEXT NOT NULL," +
                "order_id TEXT NOT NULL," +
                "block_id TEXT," +
                "gtin TEXT," +
                "name TEXT," +
                "qty INTEGER NOT NULL," +
                "status TEXT NOT NULL," +
                "codes_json TEXT NOT NULL);";
            c.ExecuteNonQuery();
            // These columns are not in the CREATE statement, so files created before them get them
            // added as nullable TEXT and their existing rows read NULL there.
            EnsureColumn(cn, "run_id");
            EnsureColumn(cn, "source");
            EnsureColumn(cn, "set_of");
            return cn;
        }
        catch
        {
            // No caller receives the connection if the upgrade fails, so it is closed here.
            cn.Dispose();
            throw;
        }
    }

    private static void EnsureColumn(SqliteConnection cn, string name)
    {
        using (var chk = cn.CreateCommand())
        {
            chk.CommandText = "PRAGMA table_info(order_archive);";
            using var rd = chk.ExecuteReader();
            while (rd.Read())
                if (string.Equals(rd.GetString(1), name, StringComparison.OrdinalIgnoreCase)) return;
        }
        // The check's reader and command are disposed when the block above closes, before the
        // ALTER runs on the same connection.
        using var alt = cn.CreateCommand();
        alt.CommandText = "ALTER TABLE order_archive ADD COLUMN " + name + " TEXT;";
        alt.ExecuteNonQuery();
    }

    /// <summary>
    /// Null optional values are stored as SQL NULL. A null orderId or status breaks the NOT NULL
    /// columns, and a null codes list fails in SerializeCodes; either way the row is not written
    /// and only a warning is logged.
    /// </summary>
    public static void Save(string orderId, string blockId, string? gtin, string? name, int qty, string status,
                            List<string> codes, string? runId = null,
                            string source = SourceOrder, string? setOf = null)
    {
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "INSERT INTO order_archive(ts,order_id,block_id,gtin,name,qty,status,codes_json,run_id,source,set_of) " +
                "VALUES($ts,$o,$b,$g,$n,$q,$s,$j,$r,$src,$so);";
            // Local time in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss with no offset, so text
            // order matches time order.
            c.Parameters.AddWithValue("$ts", DateTime.Now.ToString("s"));
            c.Parameters.AddWithValue("$o", orderId);
            c.Parameters.AddWithValue("$b", blockId ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("$g", gtin ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("$n", name ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("$q", qty);
            c.Parameters.AddWithValue("$s", status);
            c.Parameters.AddWithValue("$j", SerializeCodes(codes));
            c.Parameters.AddWithValue("$r", runId ?? (object)DBNull.Value);
            c.Parameters.AddWithValue("$src", source);
            c.Parameters.AddWithValue("$so", setOf ?? (object)DBNull.Value);
            c.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn($"Архив: не удалось сохранить ({ex.Message})"); }
    }

    /// <summary>
    /// Values for the source column; Save uses SourceOrder unless told otherwise.
    /// </summary>
    public const string SourceOrder = "ORDER";
    public const string SourceFbs = "FBS";

    /// <summary>
    /// Readers map NULL columns to "", so the string members of a record read from the table are
    /// never null.
    /// </summary>
    public sealed record OrderRecord(int Id, string Ts, string OrderId, string BlockId, string Gtin, string Name,
                                     int Qty, string Status, List<string> Codes,
                                     string RunId, string Source, string SetOf);

    /// <summary>
    /// Newest first by id. Rows are added as they are read, so an error partway through returns the
    /// rows collected before it rather than an empty list.
    /// </summary>
    public static List<OrderRecord> ListAll()
    {
        var list = new List<OrderRecord>();
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT id,ts,order_id,block_id,gtin,name,qty,status,codes_json,run_id,source,set_of FROM order_archive ORDER BY id DESC";
            using var rd = c.ExecuteReader();
            while (rd.Read())
            {
                // codes_json is NOT NULL, so GetString is read without a null check; a malformed
                // value yields a shorter or empty list instead of an error.
                var codes = DeserializeCodes(rd.GetString(8));
                list.Add(new OrderRecord(
                    rd.GetInt32(0), rd.GetString(1), rd.GetString(2),
                    rd.IsDBNull(3) ? "" : rd.GetString(3),
                    rd.IsDBNull(4) ? "" : rd.GetString(4),
                    rd.IsDBNull(5) ? "" : rd.GetString(5),
                    rd.GetInt32(6), rd.GetString(7), codes,
                    rd.IsDBNull(9) ? "" : rd.GetString(9),
                    rd.IsDBNull(10) ? "" : rd.GetString(10),
                    rd.FieldCount > 11 && !rd.IsDBNull(11) ? rd.GetString(11) : ""));
            }
        }
        catch (Exception ex) { Logger.Warn("Архив: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Returns null both when no row has this id and when the query fails; the two cases cannot be
    /// told apart here.
    /// </summary>
    public static OrderRecord? GetById(int id)
    {
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "SELECT id,ts,order_id,block_id,gtin,name,qty,status,codes_json,run_id,source,set_of FROM order_archive WHERE id = $id";
            c.Parameters.AddWithValue("$id", id);
            using var rd = c.ExecuteReader();
            if (rd.Read())
            {
                var codes = DeserializeCodes(rd.GetString(8));
                return new OrderRecord(
                    rd.GetInt32(0), rd.GetString(1), rd.GetString(2),
                    rd.IsDBNull(3) ? "" : rd.GetString(3),
                    rd.IsDBNull(4) ? "" : rd.GetString(4),
                    rd.IsDBNull(5) ? "" : rd.GetString(5),
                    rd.GetInt32(6), rd.GetString(7), codes,
                    rd.IsDBNull(9) ? "" : rd.GetString(9),
                    rd.IsDBNull(10) ? "" : rd.GetString(10),
                    rd.FieldCount > 11 && !rd.IsDBNull(11) ? rd.GetString(11) : "");
            }
        }
        catch (Exception ex) { Logger.Warn("Архив: " + ex.Message); }
        return null;
    }

    /// <summary>
    /// An id that matches no row changes nothing and raises no warning.
    /// </summary>
    public static void UpdateStatus(int id, string status)
    {
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "UPDATE order_archive SET status = $s WHERE id = $id;";
            c.Parameters.AddWithValue("$s", status);
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("Архив: не удалось обновить статус (" + ex.Message + ")"); }
    }

    /// <summary>
    /// Updates every row sharing this order id, such as several blocks saved under one order.
    /// </summary>
    public static void UpdateStatusByOrderId(string orderId, string status)
    {
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "UPDATE order_archive SET status = $s WHERE order_id = $o;";
            c.Parameters.AddWithValue("$s", status);
            c.Parameters.AddWithValue("$o", orderId);
            c.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("Архив: не удалось обновить статус по заказу (" + ex.Message + ")"); }
    }

    public static void Delete(int id)
    {
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "DELETE FROM order_archive WHERE id = $id;";
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("Архив: не удалось удалить (" + ex.Message + ")"); }
    }

    /// <summary>
    /// A null, empty or whitespace value stores NULL, which readers show as ""; otherwise the
    /// trimmed value is stored, so " 123 " becomes "123".
    /// </summary>
    public static void SetSetOf(int id, string? setGtin)
    {
        try
        {
            using var cn = Open();
            using var c = cn.CreateCommand();
            c.CommandText = "UPDATE order_archive SET set_of = $so WHERE id = $id;";
            c.Parameters.AddWithValue("$so", string.IsNullOrWhiteSpace(setGtin) ? (object)DBNull.Value : setGtin.Trim());
            c.Parameters.AddWithValue("$id", id);
            c.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("Архив: не удалось связать состав с набором (" + ex.Message + ")"); }
    }

    /// <summary>
    /// A null sequence counts as empty. Each id opens its own connection with no shared
    /// transaction, so if one update fails the ids before it stay cleared.
    /// </summary>
    public static void ClearSetOf(IEnumerable<int> ids)
    {
        foreach (var id in ids ?? Array.Empty<int>())
            SetSetOf(id, null);
    }

    /// <summary>
    /// Writes a JSON array of strings, for example a list of a and b"c gives ["a","b\"c"], and an
    /// empty list gives [].
    /// </summary>
    private static string SerializeCodes(List<string> codes)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (int i = 0; i < codes.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('"');
            AppendEscaped(sb, codes[i]);
            sb.Append('"');
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Walks the text by hand rather than with a full JSON parser. Anything between strings, such
    /// as commas, is skipped one character at a time, and a string missing its closing quote is
    /// still added with what was read.
    /// </summary>
    private static List<string> DeserializeCodes(string json)
    {
        var list = new List<string>();
        try
        {
            // Text not starting with '[' at index 0, including text with leading whitespace,
            // yields an empty list.
            if (string.IsNullOrEmpty(json) || json[0] != '[') return list;
            int i = 1;
            while (i < json.Length)
            {
                while (i < json.Length && (json[i] == ' ' || json[i] == '\t' || json[i] == '\n' || json[i] == '\r')) i++;
                if (i >= json.Length || json[i] == ']') break;
                // Skips commas and any token that is not a quoted string.
                if (json[i] != '"') { i++; continue; }
                i++;
                var sb = new StringBuilder();
                while (i < json.Length)
                {
                    char ch = json[i];
                    if (ch == '"') { i++; break; }
                    if (ch == '\\')
                    {
                        i++;
                        if (i >= json.Length) break;
                        switch (json[i])
                        {
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'u':
                                if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4),
                                    System.Globalization.NumberStyles.HexNumber, null, out int cp))
                                { sb.Append((char)cp); i += 4; }
                                break;
                            default: sb.Append(ch); break;
                        }
                        i++;
                    }
                    else { sb.Append(ch); i++; }
                }
                list.Add(sb.ToString());
            }
        }
        catch { }
        return list;
    }

    private static void AppendEscaped(StringBuilder sb, string s)
    {
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20) sb.Append($"\\u{(int)ch:X4}");
                    else sb.Append(ch);
                    break;
            }
        }
    }
}
