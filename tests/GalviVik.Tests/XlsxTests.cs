/*
 * Each test writes or hand-builds an .xlsx file in a fresh data directory and reads it back with
 * XlsxTemplate.Read, which returns rows of strings. The second test also passes those rows to
 * OrderTemplate.Parse.
 */
using System.IO.Compression;
using GalviVik.Services;

namespace GalviVik.Tests;

// .xlsx: the KIZ export reads back as written (GS in a code included); an Excel-made book with shared
// strings and a skipped column gives the order table rows.
public class XlsxTests
{
    [Fact]
    public void KizExport_ReadsBackAsWritten()
    {
        var path = Path.Combine(TestSetup.FreshDataDir(), "kiz.xlsx");
        new XlsxTemplate(["КИЗ", "Наименование"]).Write(path, [["0104659168193633215abc\u001d91EE12", "Футболка <синяя> & \"белая\""]]);
        Assert.Equal([["КИЗ", "Наименование"], ["0104659168193633215abc\u001d91EE12", "Футболка <синяя> & \"белая\""]], XlsxTemplate.Read(path));
    }

    [Fact]
    public void OrderBook_SharedStringsAndGaps()
    {
        // The directory is created here because ZipFile.Open in Create mode does not create
        // missing folders.
        var path = Path.Combine(Directory.CreateDirectory(TestSetup.FreshDataDir()).FullName, "order.xlsx");
        const string m = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        // The sheet is reachable only through relationship rId7 to worksheets/data.xml. Shared
        // string 1 is split into two runs, "Коли" and "чество", which must join into "Количество".
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, xml) in new[]
            {
                ("xl/workbook.xml", $"<workbook {m} xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Заказ\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Target=\"worksheets/data.xml\"/></Relationships>"),
                ("xl/sharedStrings.xml", $"<sst {m}><si><t>Штрихкод</t></si><si><r><t>Коли</t></r><r><t>чество</t></r></si></sst>"),
                ("xl/worksheets/data.xml", $"<worksheet {m}><sheetData><row r=\"1\"><c r=\"B1\" t=\"s\"><v>0</v></c><c r=\"D1\" t=\"s\"><v>1</v></c></row>" +
                    "<row r=\"2\"><c r=\"B2\"><v>2049649984614</v></c><c r=\"D2\"><v>3</v></c></row></sheetData></worksheet>"),
            })
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml);
        var rows = XlsxTemplate.Read(path);
        // Cells sit only in B and D, so A and C come back as empty strings. Row 2 has no t
        // attribute, so its values are read as literal text.
        Assert.Equal([["", "Штрихкод", "", "Количество"], ["", "2049649984614", "", "3"]], rows);
        // Parse locates the header columns and turns row 2 into one item: the barcode with
        // quantity 3.
        Assert.Equal([new OrderTemplate.Item("2049649984614", 3)], OrderTemplate.Parse(rows).Items);
    }
}
