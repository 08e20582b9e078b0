/*
 * Checks BomInfo, CustomCADCommands and CADConfig on hand-built objects, with no workbook
 * involved. The tests cover how the part tree is walked, how quantity text and CAD flag text are
 * read, and when a CAD setup counts as empty.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Jalnovik.EDS.ValtaNix.Tests
{
    /// <summary>
    /// The rules a caller reads the result by.
    /// </summary>
    public class ResultTests
    {
        [Fact]
        public void BomInfoListsItsPartsParentsFirstAndReadsItsQuantity()
        {
            // C is built first so that its own children can be asked for after it is nested two
            // levels down.
            var c = new BomInfo { PartNo = "C" };
            var root = new BomInfo
            {
                Children = new List<BomInfo> { new BomInfo { PartNo = "B", Children = new List<BomInfo> { c } }, new BomInfo { PartNo = "D" } }
            };
            // The walk is depth first with parents before their children: B, then B's child C,
            // then D. A leaf gives an empty sequence, not null.
            Assert.Equal(new[] { "B", "C", "D" }, root.GetAllChildren().Select(o => o.PartNo));
            Assert.Empty(c.GetAllChildren());

            // Qty is QtyStr read as a number, and null for empty or non-numeric text.
            Assert.Equal(2.5, new BomInfo { QtyStr = "2.5" }.Qty);
            Assert.Null(new BomInfo { QtyStr = "" }.Qty);
            Assert.Null(new BomInfo { QtyStr = "two" }.Qty);
            // ToString gives Row:Lev, the part number, "Qty:" with the quantity text, and the
            // child count.
            Assert.Equal("5:2 P-100 Qty:3 Children:0", new BomInfo { Row = 5, Lev = "2", PartNo = "P-100", QtyStr = "3" }.ToString());
        }

        [Fact]
        public void CadFlagsAreYesForAnyTextButTheNoWords()
        {
            // Each of these no-words, in the cases used here, reads as false for all three flags,
            // and so do null and empty.
            foreach (var no in new[] { null, "", "n", "No", "FALSE", "0", "否" })
            {
                var cad = new CustomCADCommands { RelevanceModelEx = no, EngineeringDrawingEx = no, ExpandedDrawingEx = no };
                Assert.False(cad.RelevanceModel || cad.EngineeringDrawing || cad.ExpandedDrawing, no);
            }
            foreach (var yes in new[] { "Y", "1", "yes" })
            {
                var cad = new CustomCADCommands { RelevanceModelEx = yes, EngineeringDrawingEx = yes, ExpandedDrawingEx = yes };
                Assert.True(cad.RelevanceModel && cad.EngineeringDrawing && cad.ExpandedDrawing, yes);
            }
            // Setting a flag writes its text back as YES or NO.
            var written = new CustomCADCommands { RelevanceModel = true, ExpandedDrawing = false };
            Assert.Equal("YES", written.RelevanceModelEx);
            Assert.Equal("NO", written.ExpandedDrawingEx);
        }

        [Fact]
        public void CadConfigIsEmptyWithoutRangesOrColumns()
        {
            CADConfig Config(string[] modelPosition, string[] titles) => new CADConfig
            {
                TitleRange = new string[0], DimensionRange = new string[0], PropertyRange = new string[0],
                FeatureRange = new string[0], ChildStatusRange = new string[0], ModelName = new string[0],
                ReferenceConfig = new string[0], RelevanceModel = new string[0], EngineeringDrawing = new string[0],
                ExpandedDrawing = new string[0], ColModelPosition = modelPosition,
                TitleProperty = titles, TitleDimension = titles, TitleFeature = titles, TitleChildStatus = titles
            };
            // With every range empty, IsEmpty turns on the model position column alone. Titles
            // without it still count as empty, and a position column without titles does not.
            Assert.True(Config(new string[0], new string[0]).IsEmpty());
            Assert.True(Config(new string[0], new[] { "Property" }).IsEmpty());
            Assert.False(Config(new[] { "MODEL POS" }, new string[0]).IsEmpty());
        }
    }
}
