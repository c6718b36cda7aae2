/*
 * Produces an in-memory .xlsx zip of a chosen size to serve as a test document. Build first writes
 * the four fixed package parts through Part. It then streams report rows, each built by Row, into
 * the worksheet entry until the underlying MemoryStream reaches the asked byte count, closes the
 * sheet XML and returns the finished archive bytes. Rows come from a Random seeded with the size,
 * so the same size always gives the same content.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MilaNex.Core
{
    /// <summary>
    /// Builds the test document: a real .xlsx workbook (OOXML zip) with one worksheet of report rows.
    /// </summary>
    public static class Workbook
    {
        /// <summary>
        /// Invariant culture keeps dates and numbers in the sheet XML with '.' decimals on any
        /// machine, and Row's numeric test parses with the same culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Each row's branch and item text cells are picked at random from these lists.
        /// </summary>
        static readonly string[] Branches = { "Vilnius", "Kaunas", "Klaipėda", "Šiauliai", "Panevėžys" };
        static readonly string[] Items = { "Paslaugos", "Prekės", "Nuoma", "Transportas", "Konsultacijos", "Licencijos" };

        /// <summary>A workbook of about <paramref name="kb"/> KB: rows are added until the zip reaches that size.</summary>
        public static byte[] Build(int kb)
        {
            // Sizes below 1 KB are raised to 1 KB; for example kb = 256 gives a target of 262144
            // bytes. The long multiply keeps a large kb from overflowing int.
            long want = Math.Max(1, kb) * 1024L;
            var ms = new MemoryStream();
            // leaveOpen true keeps ms usable after the archive is disposed. Disposing the archive
            // is what writes the zip's central directory, so ToArray has to come after this block.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                Part(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "</Types>");
                Part(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                    + "</Relationships>");
                // The sheet's r:id matches rId1 in workbook.xml.rels, which points at
                // worksheets/sheet1.xml.
                Part(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                    + "<sheets><sheet name=\"Ataskaita\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "</Relationships>");

                // The worksheet goes last, so its rows are the only thing still growing the zip.
                using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open(), new UTF8Encoding(false)))
                {
                    w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                        + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                    // Row 1 holds the column headers; none of them parse as numbers, so all become
                    // inline strings.
                    w.Write(Row(1, "Data", "Filialas", "Sąskaita", "Prekė", "Kiekis", "Kaina", "Suma"));
                    // Seeding with kb makes the output repeatable for a given size.
                    var rnd = new Random(kb);
                    var day = new DateTime(2024, 1, 1);
                    // The deflate stream holds back a little, so the size is checked as rows go and
                    // the last few rows only top it up.
                    for (int i = 2; ms.Length < want; i++)
                    {
                        // qty is 1 to 499 and price is 0 to 1000 rounded to cents; the last cell
                        // is their product with two decimals, e.g. 3 × 12.5 gives "37.50".
                        int qty = rnd.Next(1, 500);
                        double price = Math.Round(rnd.NextDouble() * 1000, 2);
                        // i / 40 moves the date forward once every 40 rows, so rows 2 to 39 share
                        // the first day and row 40 starts the next. Invoice numbers are six digits
                        // after "SF-".
                        w.Write(Row(i, day.AddDays(i / 40).ToString("yyyy-MM-dd", Inv), Branches[rnd.Next(Branches.Length)],
                            "SF-" + rnd.Next(100000, 999999).ToString(Inv), Items[rnd.Next(Items.Length)],
                            qty.ToString(Inv), price.ToString(Inv), (qty * price).ToString("0.00", Inv)));
                        // Flushing every 50 rows pushes buffered text into the deflate stream so
                        // ms.Length keeps moving. Without it the loop could run far past the
                        // target before the size changes.
                        if (i % 50 == 0) w.Flush();
                    }
                    // Written after the loop so the XML stays well formed; it adds a few bytes
                    // beyond want.
                    w.Write("</sheetData></worksheet>");
                }
            }
            // Runs after the archive is disposed, so the bytes include the central directory.
            return ms.ToArray();
        }

        /// <summary>
        /// Writes one small zip entry with the XML declaration prepended, in UTF-8 without a BOM.
        /// Disposing the writer closes the entry, which Create mode needs before the next
        /// CreateEntry.
        /// </summary>
        static void Part(ZipArchive zip, string name, string xml)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }

        // Numbers go in as numeric cells, everything else as inline strings.
        static string Row(int n, params string[] cells)
        {
            // r carries the 1-based row number that spreadsheet readers use to place the row.
            var sb = new StringBuilder("<row r=\"" + n + "\">");
            // A cell counts as numeric when it parses as a double under the invariant culture. So
            // "37" and "12.5" become <v> values, while a dashed date or "SF-123456" fail to parse
            // and go in as escaped inline text. Numeric text is written without escaping.
            foreach (var c in cells)
                sb.Append(double.TryParse(c, NumberStyles.Float, Inv, out _) ? "<c><v>" + c + "</v></c>"
                    : "<c t=\"inlineStr\"><is><t>" + System.Security.SecurityElement.Escape(c) + "</t></is></c>");
            return sb.Append("</row>").ToString();
        }
    }
}
