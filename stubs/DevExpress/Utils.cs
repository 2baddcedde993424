// Stand-in for the DevExpress utility types that the module uses: DefaultBoolean, the appearance
// property bag (DevExpress.Utils), SummaryItemType (DevExpress.Data), and a small .xls writer on
// NPOI that the grid and chart exports share.
namespace DevExpress.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using NPOI.HSSF.UserModel;

    /// <summary>
    /// A three-state boolean.
    /// </summary>
    public enum DefaultBoolean
    {
        True,
        False,
        Default
    }

    /// <summary>
    /// Which appearance settings are in use.
    /// </summary>
    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }
        public bool UseForeColor { get; set; }
        public bool UseBorderColor { get; set; }
        public bool UseFont { get; set; }
    }

    /// <summary>
    /// Colours and font of one visual element.
    /// </summary>
    public class AppearanceObject
    {
        public Color BackColor { get; set; }
        public Color BackColor2 { get; set; }
        public Color ForeColor { get; set; }
        public Color BorderColor { get; set; }
        public Font Font { get; set; }
        public LinearGradientMode GradientMode { get; set; }
        public AppearanceOptions Options { get; } = new AppearanceOptions();
    }

    /// <summary>
    /// Orders cell values: empty (null or DBNull) first, same-typed comparables by value, the rest
    /// by their text.
    /// </summary>
    internal static class ValueComparison
    {
        public static int Compare(object a, object b)
        {
            var aNull = a == null || a == DBNull.Value;
            var bNull = b == null || b == DBNull.Value;
            if (aNull || bNull)
            {
                return aNull == bNull ? 0 : aNull ? -1 : 1;
            }
            if (a is string || a.GetType() != b.GetType() || !(a is IComparable))
            {
                return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
            }
            return ((IComparable) a).CompareTo(b);
        }
    }

    /// <summary>
    /// Writes a table of cells to an .xls file (one sheet); numbers become numeric cells.
    /// </summary>
    internal static class XlsWriter
    {
        public static void Save(string path, string sheetName, IEnumerable<object[]> rows)
        {
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet(sheetName);
            var rowIndex = 0;
            foreach (var cells in rows)
            {
                var row = sheet.CreateRow(rowIndex++);
                for (var i = 0; i < cells.Length; i++)
                {
                    var value = cells[i];
                    if (value == null || value == DBNull.Value)
                    {
                        continue;
                    }
                    var cell = row.CreateCell(i);
                    if (value is IConvertible && !(value is string) && !(value is bool) && !(value is char)
                        && !(value is DateTime) && !(value is Enum))
                    {
                        cell.SetCellValue(Convert.ToDouble(value));
                    }
                    else
                    {
                        cell.SetCellValue(value.ToString());
                    }
                }
            }
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                workbook.Write(stream);
            }
        }
    }
}

namespace DevExpress.Data
{
    /// <summary>
    /// The kind of a summary computed over rows.
    /// </summary>
    public enum SummaryItemType
    {
        Sum,
        Min,
        Max,
        Count,
        Average,
        Custom,
        None
    }
}
