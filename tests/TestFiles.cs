using System;
using System.IO;
using ClosedXML.Excel;

namespace Jalnovik.EDS.ValtaNix.Tests
{
    /// <summary>
    /// Folders of workbooks for the tests: copies of the example's sample, and small workbooks
    /// written here.
    /// </summary>
    internal static class TestFiles
    {
        /// <summary>
        /// A new folder, beside the tests, holding copies of the sample workbooks.
        /// </summary>
        internal static string SampleFolder()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runs", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        /// <summary>
        /// Writes NAME.xlsx with one sheet, filled by fill.
        /// </summary>
        internal static void Workbook(string folder, string name, Action<IXLWorksheet> fill)
        {
            using (var workbook = new XLWorkbook())
            {
                fill(workbook.AddWorksheet("Calc"));
                workbook.SaveAs(Path.Combine(folder, name + ".xlsx"));
            }
        }

        /// <summary>
        /// Writes rows from firstRow down, from column A; text starting with "=" is a formula.
        /// </summary>
        internal static void Rows(IXLWorksheet sheet, int firstRow, params object[][] rows)
        {
            for (int i = 0; i < rows.Length; i++)
            {
                for (int j = 0; j < rows[i].Length; j++)
                {
                    var cell = sheet.Cell(firstRow + i, j + 1);
                    if (rows[i][j] is string text && text.StartsWith("="))
                    {
                        cell.FormulaA1 = text.Substring(1);
                    }
                    else
                    {
                        cell.Value = XLCellValue.FromObject(rows[i][j]);
                    }
                }
            }
        }

        /// <summary>
        /// Names the range of the workbook that sheet belongs to.
        /// </summary>
        internal static void Name(IXLWorksheet sheet, string name, string range)
        {
            sheet.Workbook.DefinedNames.Add(name, sheet.Range(range));
        }
    }
}
