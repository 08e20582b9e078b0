// Stand-in for Excel's Workbook, Name and Worksheet, with only the members the library calls,
// over a workbook loaded by ClosedXML.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType
    {
        xlTypePDF = 0
    }

    public class Workbook
    {
        private readonly Workbooks owner;
        private readonly Dictionary<IXLWorksheet, Worksheet> sheets = new Dictionary<IXLWorksheet, Worksheet>();
        internal readonly XLWorkbook Book;

        internal Workbook(Workbooks owner, string fileName)
        {
            this.owner = owner;
            Book = new XLWorkbook(fileName);
        }

        /// <summary>
        /// The workbook's names, then each sheet's, these called "Sheet!Name" as Excel calls them.
        /// </summary>
        public IEnumerable<Name> Names =>
            Book.DefinedNames.Select(o => (Name)new DefinedName(this, o, o.Name))
                .Concat(Book.Worksheets.SelectMany(s => s.DefinedNames.Select(o => new DefinedName(this, o, s.Name + "!" + o.Name))))
                .ToList();

        /// <summary>
        /// One object per sheet for the workbook's life, so sheets compare with ==.
        /// </summary>
        internal Worksheet Sheet(IXLWorksheet sheet)
        {
            if (!sheets.TryGetValue(sheet, out var worksheet))
            {
                worksheet = sheets[sheet] = new Worksheet(sheet);
            }
            return worksheet;
        }

        /// <summary>
        /// Closes without saving: what was written is discarded.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            owner.Opened.Remove(this);
            Book.Dispose();
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename)
        {
            Pdf.Write(Book, (string)Filename);
        }
    }

    public interface Name
    {
        string Name { get; }

        object RefersTo { get; }

        Range RefersToRange { get; }
    }

    internal class DefinedName : Name
    {
        private readonly Workbook workbook;
        private readonly IXLDefinedName definedName;

        internal DefinedName(Workbook workbook, IXLDefinedName definedName, string name)
        {
            this.workbook = workbook;
            this.definedName = definedName;
            Name = name;
        }

        public string Name { get; }

        public object RefersTo => "=" + definedName.RefersTo.TrimStart('=');

        /// <summary>
        /// The one range the name refers to; throws, as Excel does, where it is no range.
        /// </summary>
        public Range RefersToRange
        {
            get
            {
                var ranges = definedName.IsValid ? definedName.Ranges.ToList() : new List<IXLRange>();
                if (ranges.Count != 1)
                {
                    throw new COMException("Name " + Name + " refers to no range: " + RefersTo);
                }
                var address = ranges[0].RangeAddress;
                return new Range(workbook.Sheet(ranges[0].Worksheet), address.FirstAddress.RowNumber,
                    address.FirstAddress.ColumnNumber, address.RowSpan, address.ColumnSpan);
            }
        }
    }

    public class Worksheet
    {
        internal readonly IXLWorksheet Sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
        }

        public Range Cells => new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);

        public void Activate()
        {
            Sheet.SetTabActive();
        }

        /// <summary>
        /// The range from one cell to the other.
        /// </summary>
        public Range get_Range(Range Cell1, Range Cell2)
        {
            int top = System.Math.Min(Cell1.Row, Cell2.Row), left = System.Math.Min(Cell1.Column, Cell2.Column);
            return new Range(this, top, left, System.Math.Max(Cell1.Row, Cell2.Row) - top + 1,
                System.Math.Max(Cell1.Column, Cell2.Column) - left + 1);
        }
    }
}
