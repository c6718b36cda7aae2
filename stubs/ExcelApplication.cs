using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace Stubs
{
    // Stands in for Excel.Application, Microsoft Excel's automation object: it opens an .xlsx
    // itself and reads the rows of its first worksheet, which is all ExcelProbe asks of Excel.
    [ProgId("Excel.Application")]
    public class ExcelApplication
    {
        public int Hwnd => 0;   // no window, so no process for ExcelProbe to find or kill
        public bool Visible, DisplayAlerts, ScreenUpdating, AskToUpdateLinks;
        public int AutomationSecurity;
        public string Version => "16.0";
        public readonly Workbooks Workbooks = new Workbooks();
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Open(string path, int updateLinks, bool readOnly) { return new Workbook(path); }
    }

    public class Workbook
    {
        static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        // Excel counts sheets from 1; only the first is read.
        public readonly Dictionary<int, Worksheet> Worksheets = new Dictionary<int, Worksheet>();

        internal Workbook(string path)
        {
            using (var zip = new ZipArchive(File.OpenRead(path)))
            {
                // The first sheet listed in the workbook, found through its relationship id.
                string id = (string)XDocument.Load(zip.GetEntry("xl/workbook.xml").Open())
                    .Descendants(Main + "sheet").First().Attribute(R + "id");
                string target = (string)XDocument.Load(zip.GetEntry("xl/_rels/workbook.xml.rels").Open())
                    .Root.Elements().First(e => (string)e.Attribute("Id") == id).Attribute("Target");
                int rows = 0;
                using (var r = XmlReader.Create(zip.GetEntry(target.StartsWith("/") ? target.Substring(1) : "xl/" + target).Open()))
                    while (r.ReadToFollowing("row", Main.NamespaceName)) rows++;
                Worksheets[1] = new Worksheet { UsedRange = new Range { Rows = new Range { Count = rows } } };
            }
        }

        public void Close(bool saveChanges) { }
    }

    public class Worksheet { public Range UsedRange; }

    // As in Excel, the Rows of a range are again a range, whose Count is then its number of rows.
    public class Range { public Range Rows; public int Count; }
}
