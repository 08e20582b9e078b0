/*
 * Tests reading a drawing's workbook from start to finish. Each test writes small one-sheet
 * workbooks with TestFiles into a fresh folder of sample copies. RunOne then creates the program
 * over that folder and reads the BOM for one drawing and part number. The assertions cover named
 * inputs and outputs, how BOM rows nest and end, the PN filter, and the error log entries for
 * missing names or an unreadable file.
 */
using System.IO;
using System.Linq;
using Jalnovik.EDS.ValtaNix.Example;
using Xunit;

namespace Jalnovik.EDS.ValtaNix.Tests
{
    /// <summary>
    /// The rules a drawing's workbook is read by, and the mistakes the reading checks.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The inputs are "Name=value" strings, and the same folder goes both to Program.Create and
        /// to the read.
        /// </summary>
        private static BomInfo RunOne(string folder, string drawingNo, string partNo, params string[] inputs)
        {
            return Program.Create(folder, inputs).GetBomInfoFromTelmerioTable(drawingNo, partNo, folder);
        }

        [Fact]
        public void PartsNestByLevAndTheListEndsAtEndBom()
        {
            var folder = TestFiles.SampleFolder();
            TestFiles.Workbook(folder, "RULES", sheet =>
            {
                TestFiles.Rows(sheet, 1,
                    new object[] { "Length", 10, "", "=Length*2", "" },
                    new object[] { "Pieces", 2, "", 1, 2 });
                TestFiles.Name(sheet, "InputTable", "B1:B2");
                TestFiles.Name(sheet, "Length", "B1");
                // A second name of the same cell, in the table's first column.
                TestFiles.Name(sheet, "Size", "B1");
                TestFiles.Name(sheet, "Pieces", "B2");
                TestFiles.Name(sheet, "Double", "D1");
                // Pair spans two cells and Below lies under the InputTable's rows, so neither is
                // among the outputs the test expects.
                TestFiles.Name(sheet, "Pair", "D2:E2");
                TestFiles.Name(sheet, "Below", "D4");
                TestFiles.Rows(sheet, 6,
                    new object[] { "LEV", "M/L OR PART NO.", "DESCRIPTION", "QTY" },
                    new object[] { "1", "A", "Frame", "=Pieces" },
                    new object[] { "2", "B", "Plate", "=1/0" },
                    new object[] { "", "", "Note without part", "" },
                    new object[] { "1", "C", "Cover", 1 },
                    new object[] { "END BOM" },
                    new object[] { "1", "D", "After the end", 1 });
                TestFiles.Name(sheet, "BOMStart", "A6:D6");
            });

            // Worked case: Length=25 makes Double =Length*2 equal 50, and Pieces=3 makes A's QTY
            // =Pieces equal 3.
            var bom = RunOne(folder, "RULES", "R-1", "Length=25", "Pieces=3");

            // Without an OutputTable, the outputs are the single cells named right of the InputTable.
            Assert.Equal("Double=50", Program.Pairs(bom.InternalParameter));
            Assert.True(bom.LimitCheck);
            // The note row, with no LEV or part number, is dropped, and D comes after END BOM, so
            // it is not read.
            Assert.Equal(new[] { "A", "C" }, bom.Children.Select(o => o.PartNo));
            // B has LEV 2, so it sits under A rather than in the top list.
            var b = Assert.Single(bom.Children[0].Children);
            Assert.Equal("3", bom.Children[0].QtyStr);
            Assert.Equal("#DIV/0!", b.QtyStr);
            Assert.Null(b.Qty);
        }

        [Fact]
        public void PnColumnKeepsOnlyTheRowsOfTheRootsPartNumber()
        {
            var folder = TestFiles.SampleFolder();
            TestFiles.Workbook(folder, "PN", sheet =>
            {
                TestFiles.Rows(sheet, 1,
                    new object[] { "M/L OR PART NO.", "PN", "QTY" },
                    new object[] { "X-0", "", 1 },
                    new object[] { "", "ROOT-1", "" },
                    new object[] { "A", "", 1 },
                    new object[] { "B", "", 1 },
                    new object[] { "", "OTHER", "" },
                    new object[] { "C", "", 1 },
                    new object[] { "END BOM" });
                TestFiles.Name(sheet, "BOMStart", "A1:C1");
            });

            // Only the rows between the ROOT-1 PN row and the next PN row are kept. X-0, before
            // any PN row, and C, under OTHER, are dropped, and an unknown part gets an empty list.
            Assert.Equal(new[] { "A", "B" }, RunOne(folder, "PN", "ROOT-1").Children.Select(o => o.PartNo));
            Assert.Empty(RunOne(folder, "PN", "ROOT-9").Children);
        }

        [Fact]
        public void MissingPartsOfAWorkbookAreLoggedAsErrors()
        {
            var folder = TestFiles.SampleFolder();
            TestFiles.Workbook(folder, "NOINPUT", sheet =>
            {
                TestFiles.Rows(sheet, 1, new object[] { "M/L OR PART NO.", "QTY" }, new object[] { "A", 1 });
                TestFiles.Name(sheet, "BOMStart", "A1:B1");
            });
            TestFiles.Workbook(folder, "NOBOM", sheet =>
            {
                TestFiles.Rows(sheet, 1, new object[] { "Length", 1 });
                TestFiles.Name(sheet, "InputTable", "A1:B1");
            });
            // Plain text under an .xlsx name cannot be opened as a workbook.
            File.WriteAllText(Path.Combine(folder, "BROKEN.xlsx"), "not a workbook");

            var noInput = RunOne(folder, "NOINPUT", "N-1").ErrLog;
            Assert.Contains(noInput, o => o.Contains("InputTable"));
            // NOINPUT has no END BOM row, so the log is expected to say so as well as note the
            // missing InputTable.
            Assert.Contains(noInput, o => o.Contains("END BOM"));
            Assert.Contains(RunOne(folder, "NOBOM", "N-2").ErrLog, o => o.Contains("BOMStart"));
            Assert.Contains("Excel File is Broken! Try to open 10 times!", RunOne(folder, "BROKEN", "N-3").ErrLog);
        }
    }
}
