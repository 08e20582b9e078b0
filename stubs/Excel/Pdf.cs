// Part of the Excel stand-in: the PDF of ExportAsFixedFormat, written by hand since no served
// package renders a workbook. Each sheet's shown values become lines of text in Helvetica.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Pdf
    {
        private const int LinesPerPage = 60;

        internal static void Write(XLWorkbook book, string path)
        {
            var pages = new List<List<string>>();
            foreach (var sheet in book.Worksheets)
            {
                var lines = new List<string> { sheet.Name };
                var used = sheet.RangeUsed();
                if (used != null)
                {
                    lines.AddRange(used.Rows().Select(row => string.Join("   ", row.Cells()
                        .Select(c => c.GetFormattedString(CultureInfo.CurrentCulture)).Where(t => t != string.Empty))));
                }
                for (int i = 0; i < lines.Count; i += LinesPerPage)
                {
                    pages.Add(lines.Skip(i).Take(LinesPerPage).ToList());
                }
            }

            // Objects 1 to 3 are the catalog, the page tree and the font; each page then takes two,
            // itself and its text.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                var text = "BT /F1 10 Tf 13 TL 40 800 Td\n" +
                    string.Concat(pages[i].Select(line => "(" + Escape(line) + ") Tj T*\n")) + "ET";
                // A4, made wider where a row's text needs it.
                var width = System.Math.Max(595, 80 + 6 * pages[i].Max(line => line.Length));
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " 842] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10")).Append(" 00000 n \n"));
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            // One byte a character, so the offsets above are byte offsets.
            File.WriteAllBytes(path, Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString()));
        }

        private static string Escape(string text)
        {
            return new string(text.Select(c => c > 255 ? '?' : c < ' ' ? ' ' : c).ToArray())
                .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
