// Stand-in for Excel's Range and Validation, with only the members the library calls, over the
// cells of a ClosedXML worksheet. Values come and go as Excel's Value2 gives and takes them.
using System;
using System.Collections.Generic;
using System.Globalization;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Range
    {
        private enum Kind { Cells, Rows, Columns }

        /// <summary>
        /// Excel's codes for the error values, as Value2 gives them.
        /// </summary>
        private static readonly Dictionary<XLError, int> ErrorCodes = new Dictionary<XLError, int>
        {
            { XLError.NullValue, -2146826288 },
            { XLError.DivisionByZero, -2146826281 },
            { XLError.IncompatibleValue, -2146826273 },
            { XLError.CellReference, -2146826265 },
            { XLError.NameNotRecognized, -2146826259 },
            { XLError.NumberInvalid, -2146826252 },
            { XLError.NoValueAvailable, -2146826246 }
        };

        private readonly Worksheet sheet;
        private readonly int rowCount;
        private readonly int columnCount;
        private readonly Kind kind;

        internal Range(Worksheet sheet, int row, int column, int rowCount, int columnCount)
            : this(sheet, row, column, rowCount, columnCount, Kind.Cells)
        {
        }

        private Range(Worksheet sheet, int row, int column, int rowCount, int columnCount, Kind kind)
        {
            this.sheet = sheet;
            Row = row;
            Column = column;
            this.rowCount = rowCount;
            this.columnCount = columnCount;
            this.kind = kind;
        }

        public int Row { get; }

        public int Column { get; }

        public object Parent => sheet;

        public Range Rows => new Range(sheet, Row, Column, rowCount, columnCount, Kind.Rows);

        public Range Columns => new Range(sheet, Row, Column, rowCount, columnCount, Kind.Columns);

        public Range Cells => new Range(sheet, Row, Column, rowCount, columnCount, Kind.Cells);

        public int Count => kind == Kind.Rows ? rowCount : kind == Kind.Columns ? columnCount : rowCount * columnCount;

        /// <summary>
        /// The cell at that row and column, counted from this range's top-left cell.
        /// </summary>
        public Range this[int RowIndex, int ColumnIndex] => new Range(sheet, Row + RowIndex - 1, Column + ColumnIndex - 1, 1, 1);

        /// <summary>
        /// The index-th row of Rows, column of Columns, or cell of Cells.
        /// </summary>
        public Range this[int Index]
        {
            get
            {
                switch (kind)
                {
                    case Kind.Rows:
                        return new Range(sheet, Row + Index - 1, Column, 1, columnCount);
                    case Kind.Columns:
                        return new Range(sheet, Row, Column + Index - 1, rowCount, 1);
                    default:
                        return this[(Index - 1) / columnCount + 1, (Index - 1) % columnCount + 1];
                }
            }
        }

        public Validation Validation => new Validation(CellRange);

        /// <summary>
        /// One cell's value, or a 1-based object[,] for several cells.
        /// </summary>
        public object Value2
        {
            get
            {
                if (rowCount == 1 && columnCount == 1)
                {
                    return ToValue2(sheet.Sheet.Cell(Row, Column).Value);
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { rowCount, columnCount }, new[] { 1, 1 });
                foreach (var cell in CellRange.CellsUsed())
                {
                    values[cell.Address.RowNumber - Row + 1, cell.Address.ColumnNumber - Column + 1] = ToValue2(cell.Value);
                }
                return values;
            }
            set
            {
                // A typed entry that reads as a number is stored as a number, as in Excel.
                CellRange.Value = value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number)
                    ? number
                    : XLCellValue.FromObject(value, CultureInfo.CurrentCulture);
            }
        }

        private IXLRange CellRange => sheet.Sheet.Range(Row, Column, Row + rowCount - 1, Column + columnCount - 1);

        private static object ToValue2(XLCellValue value)
        {
            switch (value.Type)
            {
                case XLDataType.Blank:
                    return null;
                case XLDataType.Boolean:
                    return value.GetBoolean();
                case XLDataType.Text:
                    return value.GetText();
                case XLDataType.Error:
                    return ErrorCodes[value.GetError()];
                default:
                    // Numbers, and dates and times as Excel's serial numbers.
                    return value.GetUnifiedNumber();
            }
        }
    }

    public class Validation
    {
        private readonly IXLRange range;

        internal Validation(IXLRange range)
        {
            this.range = range;
        }

        /// <summary>
        /// Takes the range's cells out of every data validation rule.
        /// </summary>
        public void Delete()
        {
            range.Clear(XLClearOptions.DataValidation);
        }
    }
}
