/*
 * Runs the library from the command line. The first argument picks converting workbooks to PDF,
 * computing whole drawings, or computing one drawing's part, and the second names the folder that
 * holds the workbooks. For computing, the other arguments split into plain words (drawing or part
 * numbers) and NAME=VALUE inputs. Create builds the ValtaNix from them and hooks in CopyWorkbook,
 * which fetches a workbook by drawing number. Events are printed as they arrive, then each
 * returned BomInfo is printed as an indented tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalnovik.EDS.ValtaNix;

namespace Jalnovik.EDS.ValtaNix.Example
{
    /// <summary>
    /// The caller's part: sets ExcelPath and InputParameter, hands in the workbooks, and prints
    /// what comes back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // For example, "run FOLDER" (two arguments) and "one FOLDER DRW-200" (three) both get
            // the usage text and exit code 1.
            if (args.Length < 3 || (args[0] == "one" && args.Length < 4) || !new[] { "run", "one", "pdf" }.Contains(args[0]))
            {
                Console.Error.WriteLine("usage: run FOLDER DRAWINGNO... [NAME=VALUE...]");
                Console.Error.WriteLine("       one FOLDER DRAWINGNO PARTNO [NAME=VALUE...]");
                Console.Error.WriteLine("       pdf FOLDER FILE...");
                return 1;
            }

            var folder = args[1];
            if (args[0] == "pdf")
            {
                // Each file name is joined with the folder. The result maps each name to its PDF
                // name, or to null where that file could not be converted.
                var pdfs = new ExcelConverter().ConvertToPdf(args.Skip(2).ToList(), folder);
                if (pdfs == null)
                {
                    Console.WriteLine("(no result)");
                    return 1;
                }
                foreach (var pair in pdfs)
                {
                    Console.WriteLine("{0} -> {1}", pair.Key, pair.Value ?? "(failed)");
                }
                return 0;
            }

            // Any argument holding '=' is an input and everything else is a number, so the two
            // kinds may be mixed in any order after the folder.
            var words = args.Skip(2).Where(o => !o.Contains("=")).ToList();
            var valtaNix = Create(folder, args.Skip(2).Where(o => o.Contains("=")));
            valtaNix.Log += (text, isErr) => Console.WriteLine((isErr ? "ERROR: " : "log: ") + text);
            valtaNix.TotalFiles += (sender, count) => Console.WriteLine("TotalFiles: " + count);
            valtaNix.CompleteRunFile += (sender, bom, index) =>
                Console.WriteLine("CompleteRunFile: {0} ({1})", bom.DrawingNo ?? bom.PartNo, index);

            IList<BomInfo> boms;
            if (args[0] == "run")
            {
                // Each drawing gets a fresh Guid as its key, so a repeated drawing number causes
                // no duplicate-key error. With no drawings left, Run returns null and the program
                // prints "(no result)".
                boms = valtaNix.Run(words.ToDictionary(o => Guid.NewGuid(), o => o));
            }
            else
            {
                // A fresh temporary folder is passed as the third argument and is removed with all
                // its contents after the call.
                var copies = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(copies);
                boms = new[] { valtaNix.GetBomInfoFromTelmerioTable(words[0], words[1], copies) };
                Directory.Delete(copies, true);
            }

            if (boms == null)
            {
                Console.WriteLine("(no result)");
                return 1;
            }
            foreach (var bom in boms)
            {
                Print(bom);
            }
            return 0;
        }

        /// <summary>
        /// A ValtaNix over the workbooks in folder, with the NAME=VALUE pairs as its inputs.
        /// </summary>
        public static ValtaNix Create(string folder, IEnumerable<string> pairs)
        {
            // Each pair splits at its first '=' only, so "Summary=a=b" gives Summary the value
            // "a=b". A name given twice makes ToDictionary throw.
            var valtaNix = new ValtaNix
            {
                ExcelPath = folder,
                InputParameter = pairs.Select(o => o.Split(new[] { '=' }, 2)).ToDictionary(o => o[0], o => o[1])
            };
            valtaNix.GetExcelFileHandler += CopyWorkbook;
            return valtaNix;
        }

        /// <summary>
        /// Copies NAME.xlsx (or .xls) from ExcelPath to the target name, NAME being the entry's
        /// drawing number, else its part number; null when there is none.
        /// </summary>
        public static string CopyWorkbook(ValtaNix valtaNix, BomInfo bom, string target)
        {
            // An empty drawing number counts as none, so a part known only by its part number is
            // looked up by that.
            var name = string.IsNullOrEmpty(bom.DrawingNo) ? bom.PartNo : bom.DrawingNo;
            // .xlsx is tried first, so when both NAME.xlsx and NAME.xls exist, the .xls file is
            // never used.
            foreach (var extension in new[] { ".xlsx", ".xls" })
            {
                var source = Path.Combine(valtaNix.ExcelPath, name + extension);
                if (File.Exists(source))
                {
                    // File.Copy does not overwrite, so it throws if a file already sits at the
                    // target with that extension.
                    File.Copy(source, target + extension);
                    return target + extension;
                }
            }
            // Neither file exists. The tests show that the library then records a "not exists"
            // error for that entry.
            return null;
        }

        private static void Print(BomInfo root)
        {
            Console.WriteLine();
            Console.WriteLine("== {0} {1}", root.PartNo, root.DrawingNo);
            Console.WriteLine("Desc: " + root.Desc);
            Console.WriteLine("LimitCheck: " + root.LimitCheck);
            Console.WriteLine("Inputs: " + Pairs(root.InputParameter));
            Console.WriteLine("Outputs: " + Pairs(root.InternalParameter));
            PrintCad("", root);
            foreach (var part in root.GetAllChildren())
            {
                var indent = "";
                // Adds four spaces for each level between the part and root. A direct child gets
                // none, while B-202 under B-201 under A-200 gets eight.
                for (var parent = part.Parent; parent != root; parent = parent.Parent)
                {
                    indent += "    ";
                }
                Console.WriteLine("  {0}{1}  Qty={2} Uom={3} Remark={4} Desc={5}", indent, part, part.Qty, part.Uom, part.Remark, part.Desc);
                // Only parts that head a sub-tree and carry their own outputs get this extra line,
                // which names the drawing those outputs came from.
                if (part.Children.Count > 0 && part.InternalParameter != null)
                {
                    Console.WriteLine("  {0}  from {1}: Desc={2} LimitCheck={3} Outputs: {4}", indent, part.DrawingNo, part.Desc, part.LimitCheck, Pairs(part.InternalParameter));
                }
                PrintCad("  " + indent, part);
            }
            // Errors are listed from the root first, then from each part in GetAllChildren order.
            foreach (var error in root.GetAllChildren().Prepend(root).SelectMany(o => o.ErrLog))
            {
                Console.WriteLine("ErrLog: " + error);
            }
        }

        private static void PrintCad(string indent, BomInfo bom)
        {
            foreach (var cad in bom.CadCommandsList)
            {
                Console.WriteLine("{0}  CAD: ModelName={1} ReferenceConfig={2} RelevanceModel={3} EngineeringDrawing={4} ExpandedDrawing={5}",
                    indent, cad.ModelName, cad.ReferenceConfig, cad.RelevanceModel, cad.EngineeringDrawing, cad.ExpandedDrawing);
                Console.WriteLine("{0}    Property: {1}", indent, Pairs(cad.CADPropertyDataList));
                Console.WriteLine("{0}    Dimension: {1}", indent, Pairs(cad.CADDimensionsList));
                Console.WriteLine("{0}    Feature: {1}", indent, Pairs(cad.CADFeatureDataList));
                Console.WriteLine("{0}    ChildStatus: {1}", indent, Pairs(cad.CADChildStatusDataList));
            }
        }

        /// <summary>
        /// The pairs as "NAME=VALUE, ...".
        /// </summary>
        public static string Pairs(IEnumerable<CustomKeyValue> pairs)
        {
            // A null list prints as an empty string.
            return pairs == null ? "" : string.Join(", ", pairs.Select(o => o.Name + "=" + o.Value));
        }

        public static string Pairs(IEnumerable<KeyValuePair<string, object>> pairs)
        {
            // Values are joined by concatenation, so a null value leaves nothing after its '='.
            return string.Join(", ", pairs.Select(o => o.Key + "=" + o.Value));
        }
    }
}
