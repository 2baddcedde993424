// Stand-in for the DevExpress grid (DevExpress.XtraGrid with its Columns and Views namespaces): a
// GridControl whose GridView reads a list of objects by field name (reflection), groups the rows by
// one column with group summaries, shows them in an inner ListView and exports them to .xls (NPOI).
namespace DevExpress.XtraGrid
{
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Forms;
    using DevExpress.Data;
    using DevExpress.XtraGrid.Columns;
    using DevExpress.XtraGrid.Views.Base;

    /// <summary>
    /// The grid control: holds the data source and shows its main view.
    /// </summary>
    public class GridControl : Control, ISupportInitialize
    {
        private BaseView mainView;
        private object dataSource;

        public GridControl()
        {
            InnerListView = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
            Controls.Add(InnerListView);
        }

        /// <summary>
        /// The list view that shows the main view's rows (stand-in only).
        /// </summary>
        public ListView InnerListView { get; }

        public ViewCollection ViewCollection { get; } = new ViewCollection();

        public BaseView MainView
        {
            get { return mainView; }
            set
            {
                mainView = value;
                if (value != null && value.GridControl != this)
                {
                    value.GridControl = this;
                }
                mainView?.RefreshData();
            }
        }

        /// <summary>
        /// Any IEnumerable (or IListSource such as a DataTable) of row objects.
        /// </summary>
        public object DataSource
        {
            get { return dataSource; }
            set
            {
                dataSource = value;
                mainView?.RefreshData();
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit() => mainView?.RefreshData();
    }

    public class ViewCollection : IEnumerable<BaseView>
    {
        private readonly List<BaseView> list = new List<BaseView>();

        public int Count => list.Count;

        public BaseView this[int index] => list[index];

        public void Add(BaseView view) => list.Add(view);

        public void AddRange(BaseView[] views) => list.AddRange(views);

        public IEnumerator<BaseView> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A summary over the values of one field.
    /// </summary>
    public class GridSummaryItem
    {
        public GridSummaryItem(SummaryItemType summaryType, string fieldName, string displayFormat)
        {
            SummaryType = summaryType;
            FieldName = fieldName;
            DisplayFormat = displayFormat;
        }

        public SummaryItemType SummaryType { get; set; }

        public string FieldName { get; set; }

        /// <summary>
        /// A composite format such as "{0:N0}"; empty shows the plain value.
        /// </summary>
        public string DisplayFormat { get; set; }
    }

    /// <summary>
    /// A summary computed per group and shown under a column (by default the field's column).
    /// </summary>
    public class GridGroupSummaryItem : GridSummaryItem
    {
        public GridGroupSummaryItem(SummaryItemType summaryType, string fieldName, GridColumn showInGroupColumnFooter,
            string displayFormat) : base(summaryType, fieldName, displayFormat)
        {
            ShowInGroupColumnFooter = showInGroupColumnFooter;
        }

        public GridColumn ShowInGroupColumnFooter { get; set; }
    }

    public class GridGroupSummaryItemCollection : IEnumerable<GridSummaryItem>
    {
        private readonly List<GridSummaryItem> list = new List<GridSummaryItem>();

        public int Count => list.Count;

        public GridSummaryItem this[int index] => list[index];

        public void Add(GridSummaryItem item) => list.Add(item);

        public void AddRange(GridSummaryItem[] items) => list.AddRange(items);

        public IEnumerator<GridSummaryItem> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    using System.ComponentModel;

    /// <summary>
    /// A view of a grid control's data.
    /// </summary>
    public abstract class BaseView : Component, ISupportInitialize
    {
        private GridControl gridControl;

        public string Name { get; set; }

        public GridControl GridControl
        {
            get { return gridControl; }
            set
            {
                gridControl = value;
                if (value != null && value.MainView == null)
                {
                    value.MainView = this;
                }
            }
        }

        /// <summary>
        /// Reloads the rows from the grid control's data source.
        /// </summary>
        public abstract void RefreshData();

        public void BeginInit()
        {
        }

        public void EndInit() => RefreshData();
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using DevExpress.Data;
    using DevExpress.Utils;
    using DevExpress.XtraGrid.Columns;
    using DevExpress.XtraGrid.Views.Base;

    public class GridOptionsBehavior
    {
        public bool Editable { get; set; } = true;
        public bool ReadOnly { get; set; }
    }

    public class GridOptionsView
    {
        public bool ShowGroupPanel { get; set; } = true;
        public bool ShowIndicator { get; set; } = true;
    }

    public class OptionsLayoutGrid
    {
        public bool StoreDataSettings { get; set; } = true;
    }

    /// <summary>
    /// A table view. With a grouped column, rows are shown per group value (ascending): a group
    /// row, its data rows (when groups are expanded) and a row of the group summaries. The grouped
    /// column is not shown among the data columns.
    /// </summary>
    public class GridView : BaseView
    {
        private readonly List<object> rows = new List<object>();
        private bool groupsExpanded;

        public GridView()
        {
            Columns = new GridColumnCollection(this);
        }

        public GridColumnCollection Columns { get; }

        public GridGroupSummaryItemCollection GroupSummary { get; } = new GridGroupSummaryItemCollection();

        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();

        public GridOptionsView OptionsView { get; } = new GridOptionsView();

        public OptionsLayoutGrid OptionsLayout { get; } = new OptionsLayoutGrid();

        /// <summary>
        /// The number of data rows (group and summary rows not counted).
        /// </summary>
        public int RowCount => rows.Count;

        /// <summary>
        /// The column the rows are grouped by (the lowest GroupIndex), or null.
        /// </summary>
        public GridColumn GroupedColumn =>
            Columns.Where(c => c.GroupIndex >= 0).OrderBy(c => c.GroupIndex).FirstOrDefault();

        /// <summary>
        /// The row object at this index of the data source.
        /// </summary>
        public object GetRow(int rowHandle) => rowHandle >= 0 && rowHandle < rows.Count ? rows[rowHandle] : null;

        public object GetRowCellValue(int rowHandle, string fieldName) => ReadField(GetRow(rowHandle), fieldName);

        public object GetRowCellValue(int rowHandle, GridColumn column) => GetRowCellValue(rowHandle, column?.FieldName);

        /// <summary>
        /// The distinct values of the grouped column in display order (empty when not grouped).
        /// </summary>
        public IList<object> GetGroupValues() => Groups().Select(g => g.Key).ToList();

        /// <summary>
        /// The data row indexes of one group.
        /// </summary>
        public IList<int> GetGroupRowHandles(object groupValue) =>
            Groups().Where(g => Equals(g.Key, groupValue ?? DBNull.Value)).SelectMany(g => g.Value).ToList();

        /// <summary>
        /// The group summary of a field within one group (null when no group summary names it).
        /// </summary>
        public object GetGroupSummary(object groupValue, string fieldName)
        {
            var item = GroupSummary.FirstOrDefault(s => s.FieldName == fieldName);
            return item == null ? null : Summarize(item, GetGroupRowHandles(groupValue));
        }

        public void ExpandAllGroups()
        {
            groupsExpanded = true;
            Render();
        }

        public override void RefreshData()
        {
            rows.Clear();
            var source = GridControl?.DataSource;
            if (source is IListSource listSource)
            {
                source = listSource.GetList();
            }
            if (source is IEnumerable items && !(source is string))
            {
                rows.AddRange(items.Cast<object>());
            }
            Render();
        }

        /// <summary>
        /// Writes the view to an .xls file: a header row of captions, then the data rows; when
        /// grouped, each group is a row holding the group value, its data rows and a row of its sums.
        /// </summary>
        public void ExportToXls(string filePath)
        {
            XlsWriter.Save(filePath, string.IsNullOrEmpty(Name) ? "Sheet1" : Name,
                Lines(true, true).Select(line => line.Cells));
        }

        internal void Render()
        {
            var view = GridControl?.InnerListView;
            if (view == null || GridControl.IsDisposed)
            {
                return;
            }
            var columns = ShownColumns();
            var bold = new Font(view.Font, FontStyle.Bold);
            var italic = new Font(view.Font, FontStyle.Italic);
            view.BeginUpdate();
            view.Items.Clear();
            view.Columns.Clear();
            foreach (var column in columns)
            {
                view.Columns.Add(column.Caption ?? column.FieldName, column.Width);
            }
            foreach (var line in Lines(false, groupsExpanded))
            {
                var texts = line.Cells.Select(c => c == null || c == DBNull.Value ? string.Empty : c.ToString()).ToArray();
                var item = new ListViewItem(texts.Length > 0 ? texts : new[] { string.Empty });
                if (line.Kind == LineKind.Group)
                {
                    item.Font = bold;
                    item.BackColor = SystemColors.Control;
                }
                else if (line.Kind == LineKind.Summary)
                {
                    item.Font = italic;
                }
                view.Items.Add(item);
            }
            view.EndUpdate();
        }

        private enum LineKind
        {
            Header,
            Group,
            Data,
            Summary
        }

        private struct Line
        {
            public LineKind Kind;
            public object[] Cells;
        }

        private List<GridColumn> ShownColumns()
        {
            var grouped = GroupedColumn;
            return Columns.Where(c => c.Visible && c != grouped)
                .OrderBy(c => c.VisibleIndex >= 0 ? c.VisibleIndex : int.MaxValue)
                .ThenBy(c => Columns.IndexOf(c)).ToList();
        }

        /// <summary>
        /// The group values (ascending) with their data row indexes; empty when not grouped.
        /// </summary>
        private List<KeyValuePair<object, List<int>>> Groups()
        {
            var grouped = GroupedColumn;
            var groups = new List<KeyValuePair<object, List<int>>>();
            if (grouped == null)
            {
                return groups;
            }
            for (var i = 0; i < rows.Count; i++)
            {
                var key = ReadField(rows[i], grouped.FieldName) ?? DBNull.Value;
                var index = groups.FindIndex(g => Equals(g.Key, key));
                if (index < 0)
                {
                    groups.Add(new KeyValuePair<object, List<int>>(key, new List<int>()));
                    index = groups.Count - 1;
                }
                groups[index].Value.Add(i);
            }
            return groups.OrderBy(g => g.Key, Comparer<object>.Create(ValueComparison.Compare)).ToList();
        }

        private IEnumerable<Line> Lines(bool header, bool withDataRows)
        {
            var columns = ShownColumns();
            if (header)
            {
                yield return new Line { Kind = LineKind.Header, Cells = columns.Select(c => (object) (c.Caption ?? c.FieldName)).ToArray() };
            }
            var grouped = GroupedColumn;
            if (grouped == null)
            {
                for (var i = 0; i < rows.Count; i++)
                {
                    yield return DataLine(columns, i);
                }
                yield break;
            }
            foreach (var group in Groups())
            {
                var cells = new object[Math.Max(columns.Count, 1)];
                cells[0] = header ? group.Key : (grouped.Caption ?? grouped.FieldName) + ": " + group.Key;
                yield return new Line { Kind = LineKind.Group, Cells = cells };
                if (withDataRows)
                {
                    foreach (var i in group.Value)
                    {
                        yield return DataLine(columns, i);
                    }
                }
                var sums = new object[columns.Count];
                for (var c = 0; c < columns.Count; c++)
                {
                    var item = GroupSummary.FirstOrDefault(s => (s as GridGroupSummaryItem)?.ShowInGroupColumnFooter == columns[c])
                        ?? GroupSummary.FirstOrDefault(s => (s as GridGroupSummaryItem)?.ShowInGroupColumnFooter == null
                            && s.FieldName == columns[c].FieldName);
                    if (item != null)
                    {
                        var value = Summarize(item, group.Value);
                        sums[c] = header || string.IsNullOrEmpty(item.DisplayFormat) ? value : string.Format(item.DisplayFormat, value);
                    }
                }
                yield return new Line { Kind = LineKind.Summary, Cells = sums };
            }
        }

        private Line DataLine(List<GridColumn> columns, int row)
        {
            return new Line { Kind = LineKind.Data, Cells = columns.Select(c => ReadField(rows[row], c.FieldName)).ToArray() };
        }

        /// <summary>
        /// Sum and Average give a decimal, Count an int, Min and Max the value itself.
        /// </summary>
        private object Summarize(GridSummaryItem item, IList<int> handles)
        {
            var values = handles.Select(h => ReadField(rows[h], item.FieldName)).Where(v => v != null && v != DBNull.Value).ToList();
            switch (item.SummaryType)
            {
                case SummaryItemType.Sum:
                    return values.Sum(v => Convert.ToDecimal(v));
                case SummaryItemType.Average:
                    return values.Count == 0 ? (object) null : values.Average(v => Convert.ToDecimal(v));
                case SummaryItemType.Count:
                    return handles.Count;
                case SummaryItemType.Min:
                    return values.OrderBy(v => v, Comparer<object>.Create(ValueComparison.Compare)).FirstOrDefault();
                case SummaryItemType.Max:
                    return values.OrderBy(v => v, Comparer<object>.Create(ValueComparison.Compare)).LastOrDefault();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads a field of a row object: a DataRowView/DataRow column, or a public property or field.
        /// </summary>
        internal static object ReadField(object row, string fieldName)
        {
            if (row == null || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }
            var dataRow = (row as DataRowView)?.Row ?? row as DataRow;
            if (dataRow != null)
            {
                return dataRow.Table.Columns.Contains(fieldName) ? dataRow[fieldName] : null;
            }
            var type = row.GetType();
            var property = type.GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                return property.GetValue(row, null);
            }
            return type.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(row);
        }
    }
}

namespace DevExpress.XtraGrid.Columns
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using DevExpress.XtraGrid.Views.Grid;

    /// <summary>
    /// A grid column; Group() groups the view's rows by it.
    /// </summary>
    public class GridColumn
    {
        private string caption;
        private int groupIndex = -1;

        public GridView View { get; internal set; }

        public string Name { get; set; }

        public string FieldName { get; set; }

        public bool Visible { get; set; } = true;

        /// <summary>
        /// Display position among the visible columns; -1 keeps the collection order.
        /// </summary>
        public int VisibleIndex { get; set; } = -1;

        public int Width { get; set; } = 75;

        public string Caption
        {
            get { return caption; }
            set
            {
                caption = value;
                View?.Render();
            }
        }

        /// <summary>
        /// Grouping level; -1 when the column does not group (only the lowest level is used).
        /// </summary>
        public int GroupIndex
        {
            get { return groupIndex; }
            set
            {
                groupIndex = value;
                View?.Render();
            }
        }

        public void Group()
        {
            if (groupIndex < 0)
            {
                GroupIndex = View == null ? 0 : View.Columns.Max(c => c.GroupIndex) + 1;
            }
        }
    }

    /// <summary>
    /// The columns of a grid view; the string indexer finds by FieldName; misses give null.
    /// </summary>
    public class GridColumnCollection : IEnumerable<GridColumn>
    {
        private readonly GridView view;
        private readonly List<GridColumn> list = new List<GridColumn>();

        internal GridColumnCollection(GridView view)
        {
            this.view = view;
        }

        public int Count => list.Count;

        public GridColumn this[int index] => index >= 0 && index < list.Count ? list[index] : null;

        public GridColumn this[string fieldName] => list.FirstOrDefault(c => c.FieldName == fieldName);

        public int IndexOf(GridColumn column) => list.IndexOf(column);

        public void Add(GridColumn column) => AddRange(new[] { column });

        public void AddRange(GridColumn[] columns)
        {
            foreach (var column in columns)
            {
                column.View = view;
                list.Add(column);
            }
            view.Render();
        }

        public IEnumerator<GridColumn> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
