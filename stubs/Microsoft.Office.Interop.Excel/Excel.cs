// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), which can't be had here.
// It holds only the members that Compression calls, and does their work on .xlsx files through ClosedXML.
using System.Reflection;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlPlatform { xlWindows }
    public enum XlDeleteShiftDirection { xlShiftToLeft, xlShiftUp }
    public enum XlSaveAsAccessMode { xlNoChange }
    public enum XlPasteType { xlPasteValues }
    public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone }

    public class Application
    {
        public Workbooks Workbooks = new Workbooks();
        public bool DisplayAlerts = true;
        /// <summary>
        /// Does nothing in this stub, unlike Excel, where Quit ends the Excel application.
        /// </summary>
        public void Quit() { }
    }

    public class ApplicationClass : Application { }

    public class Workbooks
    {
        /// <summary>
        /// The options are ignored here, unlike Excel's Open, which applies arguments such as
        /// ReadOnly.
        /// </summary>
        public Workbook Open(string filename, params object[] options)
        {
            return new Workbook { Path = filename, Book = new XLWorkbook(filename) };
        }
    }

    public class Workbook
    {
        internal string Path;
        internal XLWorkbook Book;
        public bool EnableAutoRecover = true;
        public Sheets Sheets { get { return new Sheets { Book = Book }; } }
        public Sheets Worksheets { get { return Sheets; } }

        public void SaveAs(string filename, params object[] options)
        {
            Book.SaveAs(filename);
            Path = filename;
        }

        public void Close(bool saveChanges, params object[] options)
        {
            if (saveChanges)
            {
                Book.SaveAs(Path);
            }
        }

        public void Activate() { }
    }

    public class Sheets
    {
        internal XLWorkbook Book;
        public int Count { get { return Book.Worksheets.Count; } }

        // index: 1-based position or sheet name
        [IndexerName("Items")]
        public Worksheet this[object index] { get { return get_Item(index); } }

        public Worksheet get_Item(object index)
        {
            return new Worksheet(index is string ? Book.Worksheet((string)index) : Book.Worksheet((int)index));
        }
    }

    public class Worksheet
    {
        readonly IXLWorksheet sheet;
        internal Worksheet(IXLWorksheet sheet) { this.sheet = sheet; }

        public string Name { get { return sheet.Name; } }
        public Range Cells { get { return new Range(sheet, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber); } }
        public Range Rows { get { return Cells.Rows; } }

        // Excel's used range: from the first to the last cell that holds a value (A1 on an empty sheet)
        public Range UsedRange
        {
            get
            {
                IXLRangeAddress used = (sheet.RangeUsed() ?? sheet.Range(1, 1, 1, 1)).RangeAddress;
                return new Range(sheet, used.FirstAddress.RowNumber, used.FirstAddress.ColumnNumber, used.LastAddress.RowNumber, used.LastAddress.ColumnNumber);
            }
        }

        public Range get_Range(object cell1, object cell2)
        {
            Range first = (Range)cell1, last = (Range)cell2;
            return new Range(sheet, first.row, first.column, last.lastRow, last.lastColumn);
        }

        /// <summary>
        /// Excel asks for confirmation before deleting a sheet while DisplayAlerts is true; this
        /// stub never reads DisplayAlerts.
        /// </summary>
        public void Delete() { sheet.Delete(); }
        public void Select(object replace) { }
    }

    public class Range
    {
        // what Copy took, for every workbook of the process, as Excel's clipboard holds it
        static object[,] clipboard;

        readonly IXLWorksheet sheet;
        internal readonly int row, column, lastRow, lastColumn;

        internal Range(IXLWorksheet sheet, int row, int column, int lastRow, int lastColumn, int count = 0)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
            this.lastRow = lastRow;
            this.lastColumn = lastColumn;
            Count = count;
        }

        // rows on Rows, columns on Columns
        public int Count { get; private set; }
        public Range Rows { get { return new Range(sheet, row, column, lastRow, lastColumn, lastRow - row + 1); } }
        public Range Columns { get { return new Range(sheet, row, column, lastRow, lastColumn, lastColumn - column + 1); } }
        public Range Cells { get { return this; } }

        // row and column count from this range's first cell; with Missing for the column, the whole row
        public object this[object rowIndex, object columnIndex]
        {
            get
            {
                int r = row + (int)rowIndex - 1;
                if (columnIndex is Missing)
                {
                    return new Range(sheet, r, column, r, lastColumn);
                }
                int c = column + (int)columnIndex - 1;
                return new Range(sheet, r, c, r, c);
            }
        }

        public object Value2
        {
            get
            {
                // Only the first cell is read here, unlike Excel, where Value2 of a multi-cell
                // range gives a two-dimensional array of its values.
                IXLCell cell = sheet.Cell(row, column);
                return cell.IsEmpty() ? null : cell.Value;
            }
        }

        public void Delete(XlDeleteShiftDirection shift)
        {
            sheet.Range(row, column, lastRow, lastColumn).Delete(shift == XlDeleteShiftDirection.xlShiftToLeft ? XLShiftDeletedCells.ShiftCellsLeft : XLShiftDeletedCells.ShiftCellsUp);
        }

        public void Copy()
        {
            clipboard = new object[lastRow - row + 1, lastColumn - column + 1];
            for (int r = 0; r < clipboard.GetLength(0); r++)
            {
                for (int c = 0; c < clipboard.GetLength(1); c++)
                {
                    clipboard[r, c] = sheet.Cell(row + r, column + c).Value;
                }
            }
        }

        public void Select() { }

        /// <summary>
        /// Paste type, operation, skipBlanks and transpose are all ignored here and values are
        /// written as copied, whereas Excel applies them.
        /// </summary>
        public void PasteSpecial(XlPasteType paste, XlPasteSpecialOperation operation, object skipBlanks, object transpose)
        {
            for (int r = 0; r < clipboard.GetLength(0); r++)
            {
                for (int c = 0; c < clipboard.GetLength(1); c++)
                {
                    sheet.Cell(row + r, column + c).Value = clipboard[r, c];
                }
            }
        }
    }
}
