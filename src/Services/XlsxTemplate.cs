/*
 * Reads and writes small .xlsx workbooks by handling the zip parts and SpreadsheetML XML directly.
 * Read is static: it opens the zip, loads shared strings, finds the first sheet through
 * workbook.xml and its relationships, then returns each row as a list of cell texts. Write puts
 * the instance's Headers first, then the given rows, all as inline strings in one sheet, and
 * builds the five package parts by hand. Escape and Unescape carry control characters through XML
 * as _xHHHH_ tokens, and ColumnName and ColumnIndex convert between zero-based indexes and column
 * letters.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace GalviVik.Services;

/// <summary>Пользовательский .xlsx-шаблон: заголовки столбцов.</summary>
public sealed class XlsxTemplate
{
    public XlsxTemplate(IReadOnlyList<string> headers) => Headers = headers;
    public IReadOnlyList<string> Headers { get; }

    // ─── Чтение и запись .xlsx (SpreadsheetML в zip) ───
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    /// <summary>
    /// Namespace of the r:id attribute that links a sheet element to its relationship.
    /// </summary>
    private static readonly XNamespace RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespace of package relationship files, used both when reading and when writing .rels
    /// parts.
    /// </summary>
    private static readonly XNamespace PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Первый лист книги — строки ячеек текстом (пропуски столбцов — пустые строки).</summary>
    public static List<List<string>> Read(string path)
    {
        // The archive stays open for the whole method because the local Load reads entries from
        // it.
        using var zip = ZipFile.OpenRead(path);
        XDocument? Load(string name)
        {
            var e = zip.GetEntry(name);
            // A missing part gives null, and the ?. chains below turn that into an empty sequence
            // or the default sheet path, so a book without sharedStrings.xml still reads.
            if (e == null) return null;
            using var st = e.Open();
            return XDocument.Load(st);
        }
        var shared = new List<string>();
        // An si element may split its text into several t runs. Joining them gives the whole
        // string, and its list position is the index that t="s" cells refer to.
        foreach (var si in Load("xl/sharedStrings.xml")?.Root?.Elements(Main + "si") ?? [])
            shared.Add(Unescape(string.Concat(si.Descendants(Main + "t").Select(t => t.Value))));
        // Первый лист — по связи книги; без неё — sheet1.xml.
        string sheet = "xl/worksheets/sheet1.xml";
        var first = Load("xl/workbook.xml")?.Root?.Element(Main + "sheets")?.Elements(Main + "sheet").FirstOrDefault();
        var rid = (string?)first?.Attribute(RelNs + "id");
        var target = (string?)Load("xl/_rels/workbook.xml.rels")?.Root?.Elements(PkgRel + "Relationship")
            .FirstOrDefault(r => (string?)r.Attribute("Id") == rid)?.Attribute("Target");
        // A relative target resolves under xl/, so "worksheets/sheet1.xml" becomes
        // "xl/worksheets/sheet1.xml". A leading slash marks a package-absolute path, so
        // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
        if (!string.IsNullOrEmpty(target))
            sheet = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
        var rows = new List<List<string>>();
        // A missing sheet or sheetData gives an empty list rather than an exception. Row numbers
        // are not read, so skipped rows leave no empty entries.
        foreach (var row in Load(sheet)?.Root?.Element(Main + "sheetData")?.Elements(Main + "row") ?? [])
        {
            var cells = new List<string>();
            foreach (var c in row.Elements(Main + "c"))
            {
                // Cells may be sparse, so the reference sets the column. A row with A1 and C1
                // becomes ["a", "", "c"] after padding, and trailing cells are never padded.
                int col = ColumnIndex((string?)c.Attribute("r"), cells.Count);
                while (cells.Count < col) cells.Add("");
                var type = (string?)c.Attribute("t");
                var v = (string?)c.Element(Main + "v") ?? "";
                // t="s" looks up the shared strings, and a bad or out-of-range index gives "".
                // inlineStr joins its t runs. Any other type, numbers included, returns the raw v
                // text.
                string text = type switch
                {
                    "s" => int.TryParse(v, out var i) && i >= 0 && i < shared.Count ? shared[i] : "",
                    "inlineStr" => Unescape(string.Concat(c.Descendants(Main + "t").Select(t => t.Value))),
                    _ => Unescape(v)
                };
                cells.Add(text);
            }
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>Книга из одного листа: строка заголовков, затем строки (всё — строками).</summary>
    public void Write(string path, IEnumerable<IReadOnlyList<string>> rows)
    {
        // GetFullPath makes a bare file name resolve to the current directory, so dir is set even
        // for "out.xlsx".
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<worksheet xmlns=\"" + Main + "\"><sheetData>");
        int r = 0;
        // The header row is always r=1, and data rows follow from r=2.
        foreach (var row in new[] { Headers }.Concat(rows))
        {
            r++;
            sb.Append("<row r=\"").Append(r).Append("\">");
            // Each cell gets an explicit reference and is stored as an inline string, so numbers
            // come back as text. Control characters become _xHHHH_ first, then XML specials such
            // as & and < are escaped, and xml:space keeps leading and trailing spaces.
            for (int i = 0; i < row.Count; i++)
                sb.Append("<c r=\"").Append(ColumnName(i)).Append(r).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                  .Append(SecurityElement.Escape(Escape(row[i] ?? ""))).Append("</t></is></c>");
            sb.Append("</row>");
        }
        sb.Append("</sheetData></worksheet>");
        const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
        // Content types, the root link to the workbook, one sheet with rId1, and rId1 pointing to
        // worksheets/sheet1.xml, which Read resolves to xl/worksheets/sheet1.xml.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = head + "<Relationships xmlns=\"" + PkgRel + "\"><Relationship Id=\"rId1\" " +
                "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = head + "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + RelNs + "\"><sheets>" +
                "<sheet name=\"КИЗ\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = head + "<Relationships xmlns=\"" + PkgRel + "\"><Relationship Id=\"rId1\" " +
                "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = sb.ToString()
        };
        // File.Create overwrites an existing file. Disposing the archive writes the zip directory
        // and closes the stream.
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
            {
                // In Create mode only one entry may be open at a time, so each writer is disposed
                // before the next entry. UTF-8 is written without a BOM, matching the XML
                // declaration.
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(xml);
            }
    }

    // Управляющие символы (GS в КИЗ) в XML недопустимы: в ячейке они пишутся как _xHHHH_.
    private static string Escape(string s)
    {
        // Tab, LF and CR are legal in XML and kept as they are; other characters below space are
        // encoded, so GS (0x1D) becomes "_x001D_".
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (ch < ' ' && ch != '\t' && ch != '\n' && ch != '\r') sb.Append("_x").Append(((int)ch).ToString("X4")).Append('_');
            else sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>
    /// Regex runs only when "_x" occurs. Each _xHHHH_ becomes that character, so "_x001D_" turns
    /// back into GS.
    /// </summary>
    private static string Unescape(string s) => s.Contains("_x", StringComparison.Ordinal)
        ? System.Text.RegularExpressions.Regex.Replace(s, "_x([0-9A-Fa-f]{4})_", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())
        : s;

    /// <summary>
    /// Zero-based recursive conversion: 0→A, 25→Z, 26→AA, 27→AB, 52→BA.
    /// </summary>
    private static string ColumnName(int i) => i < 26 ? ((char)('A' + i)).ToString() : ColumnName(i / 26 - 1) + (char)('A' + i % 26);

    // «C7» → 2; без ссылки — следующий столбец.
    private static int ColumnIndex(string? cellRef, int next)
    {
        // Leading uppercase letters are read as base 26 with A=1, stopping at the first digit:
        // "AB12" gives 1*26+2=28, which returns 27. A reference with no letters falls back to
        // next.
        int n = 0;
        foreach (var ch in cellRef ?? "")
            if (ch is >= 'A' and <= 'Z') n = n * 26 + (ch - 'A' + 1);
            else break;
        return n > 0 ? n - 1 : next;
    }
}
