/*
 * Runs each public job of the library on the sample workbooks, wired exactly as the example
 * program wires it through Program.Create and Program.Pairs. It then checks the returned trees,
 * the events raised and the error entries. Failures are staged as files: a text file named like a
 * workbook gives a broken workbook, and an unknown drawing number gives a missing one. The PDF
 * test counts this process's live child processes before and after the conversion, so a leftover
 * Excel process shows up as a changed count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jalnovik.EDS.ValtaNix.Example;
using Xunit;

// One test at a time, as the conversion test counts the Excel processes left running.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalnovik.EDS.ValtaNix.Tests
{
    /// <summary>
    /// Each job run on the sample workbooks, joined as the example program joins the library.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Uses the same NAME=VALUE form the command line takes; Create splits these into the input
        /// table.
        /// </summary>
        private static readonly string[] Inputs = { "Width=1200", "Height=900", "Plates=3", "Material=Stainless" };

        /// <summary>
        /// Flattens one CAD command set into a single " | "-joined line so that a whole set is
        /// checked in one comparison. The flags print as True or False.
        /// </summary>
        private static string Commands(CustomCADCommands cad)
        {
            return string.Join(" | ", cad.ModelName, cad.ReferenceConfig, cad.RelevanceModel, cad.EngineeringDrawing, cad.ExpandedDrawing,
                Program.Pairs(cad.CADPropertyDataList), Program.Pairs(cad.CADDimensionsList), Program.Pairs(cad.CADFeatureDataList), Program.Pairs(cad.CADChildStatusDataList));
        }

        /// <summary>
        /// The processes this one started that still run, such as Excel's.
        /// </summary>
        private static int RunningChildren()
        {
            var self = Process.GetCurrentProcess().Id.ToString();
            // Each numeric folder under /proc is a process. Zombies (state Z) are left out because
            // they have already exited.
            return Directory.GetDirectories("/proc").Select(o =>
            {
                try
                {
                    var stat = File.ReadAllText(o + "/stat");
                    // Cuts after the last ')' because the command name in parentheses may itself
                    // hold spaces. The rest starts with a space, so index 1 is the state letter
                    // and index 2 the parent's id.
                    return stat.Substring(stat.LastIndexOf(')') + 1).Split(' ');
                }
                catch (Exception)
                {
                    // Folders that are not processes, and processes that exit while being read,
                    // count as nothing.
                    return new string[0];
                }
            }).Count(o => o.Length > 2 && o[1] != "Z" && o[2] == self);
        }

        [Fact]
        public void RunComputesEachDrawingAndGoesOnPastOneWithoutWorkbook()
        {
            var folder = TestFiles.SampleFolder();
            File.WriteAllText(Path.Combine(folder, "BROKEN.xlsx"), "not a workbook");
            var valtaNix = Program.Create(folder, Inputs);
            var totals = new List<int>();
            var completed = new List<string>();
            valtaNix.TotalFiles += (sender, count) => totals.Add(count);
            valtaNix.CompleteRunFile += (sender, bom, index) => completed.Add(bom.DrawingNo ?? bom.PartNo);

            // Asks for one good drawing, one with no workbook and one whose file is not a
            // workbook. Each still yields an entry, in the order asked.
            var boms = valtaNix.Run(new Dictionary<Guid, string> { { Guid.NewGuid(), "DRW-100" }, { Guid.NewGuid(), "NOPE" }, { Guid.NewGuid(), "BROKEN" } });

            // TotalFiles fires once with the number of drawings asked. CompleteRunFile fires only
            // for workbooks that were computed: the root and its sub-assembly DRW-200, not the two
            // that failed.
            Assert.Equal(new[] { 3 }, totals);
            Assert.Equal(new[] { "DRW-100", "DRW-200" }, completed);
            Assert.Equal(new[] { "DRW-100", "NOPE", "BROKEN" }, boms.Select(o => o.PartNo));
            var root = boms[0];
            Assert.Equal("Pump base frame", root.Desc);
            Assert.True(root.LimitCheck);
            Assert.Equal("Width=1200, Height=900, Plates=3, Material=Stainless", Program.Pairs(root.InputParameter));
            // Area and Perimeter follow from the inputs: 1200 × 900 = 1080000 and 2 × (1200 + 900)
            // = 4200.
            Assert.Equal("Area=1080000, Perimeter=4200, PlateWeight=85.64, Summary=Stainless 1200x900", Program.Pairs(root.InternalParameter));
            Assert.Empty(root.ErrLog);
            Assert.Equal(new[] { "P-101", "A-200", "P-102" }, root.Children.Select(o => o.PartNo));
            Assert.Equal(3, root.Children[0].Qty);

            var child = root.Children[1];
            // In the single-drawing test, Width=1600 and Plates=1 give BracketLength=800 and
            // Gussets=2 instead, so these outputs move with the inputs.
            Assert.Equal("BracketLength=600, Gussets=6", Program.Pairs(child.InternalParameter));
            Assert.Equal(new[] { "B-201", "B-204" }, child.Children.Select(o => o.PartNo));
            Assert.Equal(new[] { "B-202", "B-203" }, child.Children[0].Children.Select(o => o.PartNo));
            Assert.Equal(6, child.Children[0].Children[1].Qty);

            // The failed drawings keep their number as PartNo and carry the reason in ErrLog; the
            // run does not stop.
            Assert.Contains(boms[1].ErrLog, o => o.Contains("File NOPE not exists"));
            Assert.Contains("Excel File is Broken! Try to open 10 times!", boms[2].ErrLog);
        }

        [Fact]
        public void RunReturnsNullForNoDrawingsOrNoFolder()
        {
            var valtaNix = Program.Create(TestFiles.SampleFolder(), Inputs);
            // An empty request and a folder that does not exist both give null rather than an
            // empty list.
            Assert.Null(valtaNix.Run(new Dictionary<Guid, string>()));
            valtaNix.ExcelPath = Path.Combine(valtaNix.ExcelPath, "missing");
            Assert.Null(valtaNix.Run(new Dictionary<Guid, string> { { Guid.NewGuid(), "DRW-100" } }));
        }

        [Fact]
        public void OneDrawingIsComputedFromItsInputs()
        {
            var folder = TestFiles.SampleFolder();
            var valtaNix = Program.Create(folder, new[] { "Width=1600", "Plates=1" });

            // The sample folder itself is passed as the third argument, where the example program
            // passes a temporary one.
            var bom = valtaNix.GetBomInfoFromTelmerioTable("DRW-200", "A-200", folder);

            Assert.Equal("Motor bracket assembly", bom.Desc);
            Assert.False(bom.LimitCheck);
            Assert.Equal("BracketLength=800, Gussets=2", Program.Pairs(bom.InternalParameter));
            // Parents come first: B-202 and B-203 sit under B-201, so they come before its sibling
            // B-204.
            Assert.Equal(new[] { "B-201", "B-202", "B-203", "B-204" }, bom.GetAllChildren().Select(o => o.PartNo));
            Assert.Empty(bom.ErrLog);
        }

        [Fact]
        public void CadCommandsComeFromTheNamedRangesAndThePartColumns()
        {
            var valtaNix = Program.Create(TestFiles.SampleFolder(), Inputs);

            var root = valtaNix.Run(new Dictionary<Guid, string> { { Guid.NewGuid(), "DRW-100" } })[0];

            // The fields run model, configuration, the three flags, then properties, dimensions,
            // features and child status.
            Assert.Equal("BASE-FRAME | Large | True | True | False | Width=1200, Height=900, Material=Stainless"
                + " | FrameLength=1300, FrameWidth=1000 | LiftingLugs=YES | Cover=NO, POS1=12, POS2=21, POS3=21",
                Commands(Assert.Single(root.CadCommandsList)));
            Assert.Equal("PLT-101 | SS | True | True | False | Material=Stainless, Finish=Painted | W=1200, H=900"
                + " | DrainHoles=YES | Stiffener=YES",
                Commands(Assert.Single(root.Children[0].CadCommandsList)));
        }

        [Fact]
        public void ConvertToPdfWritesAPdfBesideEachWorkbook()
        {
            var folder = TestFiles.SampleFolder();
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a workbook");
            File.WriteAllText(Path.Combine(folder, "BROKEN.xlsx"), "not a workbook");
            var converter = new ExcelConverter();
            var running = RunningChildren();

            // A text file and a broken workbook sit among the good ones, which shows that failures
            // are recorded per file.
            var pdfs = converter.ConvertToPdf(new[] { "DRW-100.xlsx", "BROKEN.xlsx", "DRW-200.xlsx", "notes.txt" }, folder);

            // Results are keyed by the names given and hold only the PDF's file name, written
            // beside the workbook.
            Assert.Equal("DRW-100.pdf", pdfs["DRW-100.xlsx"]);
            Assert.Equal("DRW-200.pdf", pdfs["DRW-200.xlsx"]);
            Assert.Null(pdfs["notes.txt"]);
            Assert.Null(pdfs["BROKEN.xlsx"]);
            // An unchanged count means no Excel process outlived the conversions, the failed one
            // included.
            Assert.Equal(running, RunningChildren());
            var text = File.ReadAllText(Path.Combine(folder, "DRW-100.pdf"));
            Assert.StartsWith("%PDF-", text);
            // The PDF writer joins a row's shown cells with three spaces inside one text string,
            // so the Description row appears as this literal.
            Assert.Contains("(Description   Pump base frame)", text);
            Assert.True(File.Exists(Path.Combine(folder, "DRW-200.pdf")));
            // An empty list gives null rather than an empty map.
            Assert.Null(converter.ConvertToPdf(new string[0], folder));
        }
    }
}
