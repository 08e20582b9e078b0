/*
 * Converts Excel workbooks in one folder to PDF files in that same folder through Excel
 * automation. It returns a map from each given file name to the PDF file name, or to null when
 * that file was skipped or could not be converted. A single Excel instance handles the files one
 * after another. After an exception, that instance is quit and replaced.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Jalnovik.EDS.ExcelAddIn.Commons;

namespace Jalnovik.EDS.ValtaNix
{
    public class ExcelConverter
    {
        public IDictionary<string, string> ConvertToPdf(IList<string> excelFiles, string path)
        {
            // A null or empty file list, or an empty folder path, returns null rather than an
            // empty map.
            if (excelFiles == null || excelFiles.Count == 0 ||
                string.IsNullOrEmpty(path))
            {
                return null;
            }

            Dictionary<string, string> result = new Dictionary<string, string>();
            if (excelFiles.Count > 0)
            {
                Application excelApp = new ApplicationClass();
                excelApp.Visible = true;
                foreach (var excelFile in excelFiles)
                {
                    try
                    {
                        // Each entry is treated as a name relative to path.
                        var excelFilePath = System.IO.Path.Combine(path, excelFile);
                        // The extension check ignores case, so "A.XLSX" is accepted; a missing
                        // file or any other extension falls through to the null entry below.
                        if (System.IO.File.Exists(excelFilePath) &&
                            (System.IO.Path.GetExtension(excelFilePath).ToLower() == ".xlsx" ||
                            System.IO.Path.GetExtension(excelFilePath).ToLower() == ".xls"))
                        {
                            var workbook = excelApp.Workbooks.Open(excelFilePath);
                            if (workbook != null)
                            {
                                // Takes the name up to its last dot, so "Report.v2.xlsx" becomes
                                // "Report.v2.pdf".
                                string pdfName = excelFile.Substring(0, excelFile.LastIndexOf('.')) + ".pdf";
                                var pdfPath = System.IO.Path.Combine(path, pdfName);
                                workbook.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, pdfPath);

                                // The workbook is closed without saving, so the source file is
                                // left unchanged.
                                workbook.Close(false);
                                // Success is judged only by the PDF existing after the export.
                                if (System.IO.File.Exists(pdfPath))
                                {
                                    // Success and failure are both keyed by the name as passed in.
                                    result[excelFile] = pdfName;
                                    // Skips the null assignment that follows, which marks every
                                    // other path as a failure.
                                    continue;
                                }
                            }
                        }

                        // A file name given twice keeps only the result of its last conversion,
                        // because both use the same key.
                        result[excelFile] = null;
                    }
                    catch (Exception exp)
                    {
                        // An exception is a failure too: a null entry for that file.
                        result[excelFile] = null;
                        EdsLoggers.Error("WorkStationLogger", exp, false);
                        // Quits the previous instance, which closes the workbook it had open, and
                        // continues the loop with a new Excel instance.
                        try
                        {
                            excelApp.Quit();
                        }
                        catch (Exception)
                        {
                        }
                        excelApp = new ApplicationClass();
                        excelApp.Visible = true;
                    }
                }

                // The instance current at the end of the loop is quit here.
                excelApp.Quit();
            }
            return result;
        }
    }
}
